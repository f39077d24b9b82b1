// Plays the report server's part: loads the extension by its type name, configures it and asks it
// to render one report, writing what it registers to a file.
//   example [--config FILE] REPORT OUTPUT [rs:Name=Value ...] [rc:Name=Value ...]
//   example [--config FILE] --resource OUTPUT [rc:Name=Value ...]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using Microsoft.ReportingServices.Interfaces;
using Microsoft.ReportingServices.ReportRendering;
using ReportViewer;

string config = Path.Combine(AppContext.BaseDirectory, "rsreportserver.config");
bool resource = false;
var positional = new List<string>();
var reportServerParameters = new NameValueCollection();
var deviceInfo = new NameValueCollection();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--config" && i + 1 < args.Length)
        config = args[++i];
    else if (args[i] == "--resource")
        resource = true;
    else if ((args[i].StartsWith("rs:") || args[i].StartsWith("rc:")) && args[i].Contains('='))
    {
        int equals = args[i].IndexOf('=');
        (args[i].StartsWith("rs:") ? reportServerParameters : deviceInfo)[args[i][3..equals]] = args[i][(equals + 1)..];
    }
    else
        positional.Add(args[i]);
}
if (positional.Count != (resource ? 1 : 2))
{
    Console.Error.WriteLine("usage: example [--config FILE] REPORT OUTPUT [rs:Name=Value ...] [rc:Name=Value ...]");
    Console.Error.WriteLine("       example [--config FILE] --resource OUTPUT [rc:Name=Value ...]");
    return 2;
}
string output = positional[^1];

Stream written = null;
Stream Register(string name, string extension, Encoding encoding, string mimeType, bool willSeek, StreamOper operation)
{
    Console.WriteLine($"Registered stream: {name}.{extension} ({mimeType}) -> {output}");
    written?.Dispose();
    return written = File.Create(output);
}

ReportViewerHandler handler = null;
try
{
    var extension = (IRenderingExtension)Activator.CreateInstance(Type.GetType("ZipRenderer.ZipRenderingProvider, ZipRenderer", true));
    extension.SetConfiguration(File.ReadAllText(config));
    Console.WriteLine("LocalizedName: " + extension.LocalizedName);
    if (resource)
    {
        extension.GetRenderingResource(Register, deviceInfo);
    }
    else
    {
        // With a SessionID the extension asks the report viewer's handler, which the viewer's web application serves.
        if (reportServerParameters["SessionID"] != null)
            handler = ReportViewerHandler.Start();
        extension.Render(new Report(positional[0]), reportServerParameters, deviceInfo, new NameValueCollection(), null, Register);
    }
    if (written == null)
        Console.WriteLine("Nothing was registered.");
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine("Error: " + e.Message);
    return 1;
}
finally
{
    written?.Dispose();
    handler?.Dispose();
}
