// Stand-in for the report viewer's export handler, Reserved.ReportViewerWebControl.axd, which the
// web application that hosts the report viewer serves and which can't be had here. It is not the
// viewer: it exports a report by running the stand-in renderer for the format asked for.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.ReportingServices.Interfaces;
using Microsoft.ReportingServices.Rendering;
using Microsoft.ReportingServices.Rendering.CsvRenderer;
using Microsoft.ReportingServices.Rendering.ExcelRenderer;
using Microsoft.ReportingServices.Rendering.ImageRenderer;
using Microsoft.ReportingServices.ReportRendering;

namespace ReportViewer
{
    /// <summary>Serves exports on this machine, at http://localhost/Reports/, until it is disposed.</summary>
    public sealed class ReportViewerHandler : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Task serving;
        volatile bool disposed;

        ReportViewerHandler()
        {
            listener.Prefixes.Add("http://localhost:80/Reports/");
            listener.Start();
            serving = Task.Run(Serve);
        }

        public static ReportViewerHandler Start()
        {
            return new ReportViewerHandler();
        }

        public void Dispose()
        {
            disposed = true;
            listener.Close();
            serving.Wait();
        }

        async Task Serve()
        {
            while (true)
            {
                // Closing the listener cuts off a wait for the next request, or a response the
                // client has stopped reading.
                try
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    using (HttpListenerResponse response = context.Response)
                    {
                        (int status, byte[] body) = Export(context.Request);
                        response.StatusCode = status;
                        response.OutputStream.Write(body, 0, body.Length);
                    }
                }
                catch (Exception) when (disposed)
                {
                    return;
                }
            }
        }

        static (int, byte[]) Export(HttpListenerRequest request)
        {
            if (request.HttpMethod != "GET" || request.Url.AbsolutePath != "/Reports/Reserved.ReportViewerWebControl.axd")
                return (404, Encoding.UTF8.GetBytes("Not found"));
            NameValueCollection query = request.QueryString;
            if (query["OpType"] != "Export" || string.IsNullOrEmpty(query["ReportSession"]) || string.IsNullOrEmpty(query["FileName"]))
                return (400, Encoding.UTF8.GetBytes("An export needs OpType=Export, a ReportSession and a FileName"));
            StandInRenderer renderer;
            switch (query["Format"])
            {
                case "EXCEL": renderer = new ExcelRenderer(); break;
                case "CSV": renderer = new CsvReport(); break;
                case "PDF": renderer = new PdfReport(); break;
                default: return (400, Encoding.UTF8.GetBytes("Unknown format: " + query["Format"]));
            }
            MemoryStream export = null;
            renderer.Render(new Report(query["FileName"]), new NameValueCollection(), new NameValueCollection(), new NameValueCollection(), null,
                (name, extension, encoding, mimeType, willSeek, operation) =>
                {
                    MemoryStream stream = new MemoryStream();
                    if (operation == StreamOper.CreateAndRegister)
                        export = stream;
                    return stream;
                });
            return (200, export.ToArray());
        }
    }
}
