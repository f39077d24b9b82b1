using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Net;
using System.Reflection;
using System.Xml;
using Microsoft.ReportingServices.Interfaces;
using Microsoft.ReportingServices.OnDemandReportRendering;
using Microsoft.ReportingServices.Rendering.ExcelOpenXmlRenderer;
using Microsoft.ReportingServices.Rendering.ExcelRenderer;

namespace ZipRenderer
{
  /// <summary> Part of the <see cref="ZipRenderer"/> implementation.
  /// Abstract base class for renderers managed by the <see cref="ZipRenderer"/> to render sub reports. </summary>
  abstract internal class SubRenderer
  {
    /// <summary> Subclass protocol constructor.
    /// Initializes the format property of the instance. </summary>
    protected SubRenderer(string format) {this.format = format;}

    /// <summary> The extension of the file produced by the concrete subrenderer instance. </summary>
    public string Extension {get {return extension;} set {extension = value;}}
      protected string extension;
    
    /// <summary> The subrenderers configuration. </summary>
    public string Configuration {get {return configuration;} set {configuration = value;}}
      protected string configuration;
    
    /// <summary> The subrenderers device info. </summary>
    public NameValueCollection DeviceInfo {get {return this.deviceInfo;} set {this.deviceInfo = value;}}
      protected NameValueCollection deviceInfo;
    
    /// <summary> The Stream registered with <see cref="ZipRenderer"/> as the default stream. </summary>
    internal Stream RegisteredStream {get {return registeredStream;} set {registeredStream = value;}}
      protected Stream registeredStream;
    
    /// <summary> The render format this subrenderer produces. </summary>
    internal string Format {get {return format;}}
      private string format;
    
    /// <summary> Close all streams the subrenderer opened while rendering. </summary>
    internal abstract void CloseStreams();

    /// <summary> Render the report file or sub-report file for this render Format to a previously registered Stream instance. 
    /// Return at <paramref name="renderProperties"/> the collection of render properties the subRenderer computed while rendering. </summary>
    internal abstract bool Render(Report/*!*/ report, 
                                  NameValueCollection reportServerParameters, NameValueCollection deviceInfo, NameValueCollection clientCapabilities,
                                  ref Hashtable renderProperties);
    
    /// <summary> Add the device info stored in the embedded configuration to the given deviceInfo. </summary>
    internal NameValueCollection AddDeviceInfo(NameValueCollection deviceInfo, string configuration)
    {
      XmlDocument doc = new XmlDocument();
      try
      {
        doc.LoadXml(configuration);
        // Works on a copy, so the caller's deviceInfo is left unchanged.
        NameValueCollection newDeviceInfo = new NameValueCollection(deviceInfo);
        foreach (XmlNode childNode in doc.DocumentElement.ChildNodes)
        {
          // Each child element of the root sets or replaces one entry, and a later duplicate
          // element overrides an earlier one. For example, an incoming StartPage=1 plus a
          // configuration of <DeviceInfo><StartPage>3</StartPage></DeviceInfo> yields StartPage=3.
          newDeviceInfo[childNode.Name] = childNode.InnerText;
        }
        return newDeviceInfo;
      }
      catch (XmlException) {/* Configuration is not in fact XML */ return deviceInfo;}
    }
    
    /// <summary> Create a <see cref="BuiltInSubRenderer"/> subrenderer of <paramref name="format"/>. </summary>
    internal static SubRenderer CreateSubRenderer(string format, string Extension, string Configuration)
    {
      // Always builds a BuiltInSubRenderer. An unsupported format throws from its constructor, so
      // no half-built instance is returned.
      BuiltInSubRenderer sr = new BuiltInSubRenderer(format);
      sr.Extension = Extension;
      sr.Configuration = Configuration;
      return sr;
    }
  }

  /// <summary> Part of the <see cref="ZipRenderer"/> rendering extension implementation. 
  /// A "stub" subclass of <see cref="SubRenderer"/> that renders nothing. </summary>
  internal class WebServiceSubRenderer : SubRenderer
  {
    /// <summary> Only stores the format given to the constructor. </summary>
    public WebServiceSubRenderer(string format) : base(format){}

    /// <summary>
    /// Always reports failure and never sets RegisteredStream.
    /// </summary>
    internal override bool Render(Report/*!*/ report, 
                                  NameValueCollection reportServerParameters, NameValueCollection deviceInfo, NameValueCollection clientCapabilities, 
                                  ref Hashtable renderProperties) {return false;}
                                    
    /// <summary>
    /// Render never opens a stream, so there is nothing to close.
    /// </summary>
    internal override void CloseStreams() {} // NOP
  }
    
  /// <summary> A <see cref="SubRenderer"/> subclass that obtains its report by making a recursive HTTP request to the local Reserved.ReportViewerWebControl.axd handler. </summary>
  internal class ReportViewerSubRenderer : SubRenderer
  {
    /// <summary> Create the query URI , send it to the server,
    /// register the response stream. </summary>
    internal override bool Render(Report/*!*/ report, 
                                  NameValueCollection reportServerParameters, NameValueCollection deviceInfo, NameValueCollection clientCapabilities, 
                                  ref Hashtable renderProperties)
    {
      string sessionID = reportServerParameters["SessionID"];
      // Without a SessionID there is no execution to export, so no request is made.
      if (sessionID == null) return false;
     
      string __ViewerWebControlUrl = "http://"+"localhost:80/Reports"+"/Reserved.ReportViewerWebControl.axd"; 
      // LCIDs are formatted with the invariant culture so the digits are never localized; en-US,
      // for example, gives Culture=1033. ControlID is deliberately sent empty.
      string __reportExecOnDemandUrl = __ViewerWebControlUrl + "?ExecutionID=" + reportServerParameters["SessionID"]+"&FileName=" + Uri.EscapeDataString(report.Name) +"&ControlID=" + "&Culture=" + System.Globalization.CultureInfo.CurrentCulture.LCID.ToString(System.Globalization.CultureInfo.InvariantCulture) + "&CultureOverrides=False" + "&UICulture=" + System.Globalization.CultureInfo.CurrentUICulture.LCID.ToString(System.Globalization.CultureInfo.InvariantCulture) + "&UICultureOverrides=False" + "&OpType=Export" + "&ContentDisposition=OnlyHtmlInline" + "&Format=" + this.Format;
      byte[]  buffer = new byte[32768];
      HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(__reportExecOnDemandUrl);
      // Sends the process identity's credentials so the local handler can authenticate the
      // request.
      request.Credentials = CredentialCache.DefaultNetworkCredentials;
      HttpWebResponse fileResponse;
      // Any failure is rethrown as ConfigurationErrorsException, with the original exception kept
      // as the inner exception.
      try {fileResponse = (HttpWebResponse) request.GetResponse();}
      catch (Exception e) {throw new ConfigurationErrorsException("Internal error while processing the request. There may be a problem in configuration e.g. an invalid <SubRenderer> entry.", e);}
      // The response body is not buffered. The stream stays open until CloseStreams, and only the
      // stream is kept, not the response object.
      this.RegisteredStream = fileResponse.GetResponseStream();
      return true;
    }

    /// <summary>Close the response stream.</summary>
    internal override void CloseStreams()
    {
      // This assumes an earlier Render returned true; otherwise RegisteredStream is not set.
      RegisteredStream.Close(); RegisteredStream.Dispose();
    } // end CloseStreams

    public ReportViewerSubRenderer(string format) : base(format){}
  }
  
  /// <summary> <see cref="SubRenderer"/> subclass that renders the report with one of the built in renderers.
  /// EXCEL -> <see cref="ExcelRenderer"/>
  /// EXCELOPENXML -> <see cref="ExcelOpenXmlRenderer"/>
  /// PDF -> Microsoft.ReportingServices.Rendering.ImageRenderer.PDFRenderer, loaded from Microsoft.ReportingServices.ImageRendering, Version=11.0.0.0 </summary>
  internal class BuiltInSubRenderer : SubRenderer
  {
    /// <summary> Subclass constructor to create a concrete subrenderer. </summary>
    public BuiltInSubRenderer(string format) : base(format) 
    {
      Assembly assembly;
      // The match is case-sensitive; only the three exact strings are accepted.
      switch(format)
      {
        case "EXCEL" : this.renderer = new ExcelRenderer();
        break;	      
        case "EXCELOPENXML" : this.renderer = new ExcelOpenXmlRenderer();
        break;  
        case "PDF": 
          // The PDF renderer type is resolved once and cached in a static field, but each
          // subrenderer still gets its own renderer instance.
          if (pdfRendererType == null)
          {
            assembly = Assembly.Load(new AssemblyName("Microsoft.ReportingServices.ImageRendering, Version=11.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91"));
            pdfRendererType = assembly.GetType("Microsoft.ReportingServices.Rendering.ImageRenderer.PDFRenderer");
          }
          // Requires the type to have a public parameterless constructor.
          this.renderer = (IRenderingExtension)pdfRendererType.GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null).Invoke(null); 
        break;  
        default: throw new ConfigurationErrorsException("Bad format string.");  
      }// end switch
      // The list is created only after the format check has passed.
      this.intermediateStreams = new List<CreateAndRegisterStreamStream>();
    }
    private static Type pdfRendererType = null;

    private IRenderingExtension renderer;
    
    private List<CreateAndRegisterStreamStream> intermediateStreams;

    /// <summary> Create an intermediate stream to collect the sub-report being rendered. The last intermediate stream created is registered as RegisteredStream. </summary>
    public Stream IntermediateCreateAndRegisterStream(string name, /* file base name */ string extension  , System.Text.Encoding encoding, string mimeType, bool willSeek, StreamOper operation  )
    {
      // Each stream the renderer asks for is tracked so that CloseStreams can release it.
      CreateAndRegisterStreamStream intermediateStream = new CreateAndRegisterStreamUnclosableMemoryStream(name, extension  , encoding, mimeType, willSeek, operation);
      this.intermediateStreams.Add(intermediateStream);
      // Only CreateAndRegister streams become RegisteredStream, and the last one wins. Streams
      // with other operations are kept in the list only so that CloseStreams can release them.
      if (operation == StreamOper.CreateAndRegister) this.RegisteredStream = intermediateStream.Stream; // last one sticks
      return intermediateStream.Stream;
    }

    internal override void CloseStreams() 
    {
      // Clearing the list means a second call closes nothing twice, and the next Render starts
      // with an empty list.
      foreach (var stream in this.intermediateStreams) stream.CloseStream();
      this.intermediateStreams.Clear();
    } // end CloseStreams

    /// <inheritdoc /> <summary> Render the report with the built in renderer into intermediate streams. </summary>
    internal override bool Render(Report/*!*/ report, 
                                  NameValueCollection reportServerParameters, NameValueCollection deviceInfo, NameValueCollection clientCapabilities, 
                                  ref Hashtable renderProperties) 
    {
      if (this.renderer == null) return false;
      this.renderer.SetConfiguration(this.configuration); // XML string
      this.renderer.Render(report, 
                           reportServerParameters,
                           this.AddDeviceInfo(deviceInfo, this.configuration),
                           clientCapabilities,
                           ref renderProperties, 
                           this.IntermediateCreateAndRegisterStream); 
      // Rewinds the registered stream so the packager reads it from the start. This requires the
      // renderer to have created a CreateAndRegister stream during this call; otherwise
      // RegisteredStream keeps whatever value it had before.
      this.RegisteredStream.Position = 0;
      return true;
    }
  }//end internal class BuiltInSubRenderer
  
  /// <summary> A <see cref="SubRenderer"/> subclass that renders the report with a PDFRenderer instance.
  /// The class: "Microsoft.ReportingServices.Rendering.ImageRenderer.PDFRenderer".
  /// The Assembly: "Microsoft.ReportingServices.ImageRendering, Version=10.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91" </summary>
  internal class PdfSubRenderer : SubRenderer
    {
      /// <summary> Subclass constructor to create a concrete pdf subrenderer. </summary>
      public PdfSubRenderer() : base("PDF") 
      {
        // This static cache is separate from the one in BuiltInSubRenderer, which loads a
        // different assembly version.
        if (pdfRendererType == null)
        {
          Assembly assembly;
          assembly = Assembly.Load(new AssemblyName("Microsoft.ReportingServices.ImageRendering, Version=10.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91"));
          pdfRendererType = assembly.GetType("Microsoft.ReportingServices.Rendering.ImageRenderer.PDFRenderer");
        }
        this.pdfRenderer = (IRenderingExtension)pdfRendererType.GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null).Invoke(null);
        this.intermediateStreams = new List<CreateAndRegisterStreamStream>();
    }
    private static Type pdfRendererType = null;


    private IRenderingExtension pdfRenderer;
    
    private List<CreateAndRegisterStreamStream> intermediateStreams;

    /// <summary> Create an intermediate stream to collect the sub-report being rendered. The last intermediate stream created is registered as RegisteredStream. </summary>
    public Stream IntermediateCreateAndRegisterStream(string name, /* file base name */ string extension  , System.Text.Encoding encoding, string mimeType, bool willSeek, StreamOper operation  )
    {
      // Unlike BuiltInSubRenderer, this wraps a plain MemoryStream.
      CreateAndRegisterStreamStream intermediateStream = new CreateAndRegisterStreamStream(name, extension  , encoding, mimeType, willSeek, operation, new MemoryStream());
      this.intermediateStreams.Add(intermediateStream);
      // Only CreateAndRegister streams replace RegisteredStream; the last one created wins.
      if (operation == StreamOper.CreateAndRegister) this.RegisteredStream = intermediateStream.Stream; // last one sticks
      return intermediateStream.Stream;
    }
    
    /// <inheritdoc /> <summary> Render the report with the PDF renderer into intermediate streams. </summary>
    internal override bool Render(Report/*!*/ report, 
                                  NameValueCollection reportServerParameters, NameValueCollection deviceInfo, NameValueCollection clientCapabilities, 
                                  ref Hashtable renderProperties) 
    {
      this.pdfRenderer.SetConfiguration(this.configuration); // keep XML string
      this.pdfRenderer.Render(report, 
                              reportServerParameters,
                              this.AddDeviceInfo(deviceInfo, this.configuration),
                              clientCapabilities,
                              ref renderProperties, 
                              this.IntermediateCreateAndRegisterStream); 
      // Rewinds so the packager reads from the start. As in BuiltInSubRenderer, this relies on the
      // PDF renderer having registered a stream in this call.
      this.RegisteredStream.Position = 0;
      return true;
    }

    internal override void CloseStreams() {foreach (var stream in this.intermediateStreams) stream.CloseStream(); this.intermediateStreams.Clear();} // end CloseStreams
  }
  
  internal class CreateAndRegisterStreamUnclosableMemoryStream : CreateAndRegisterStreamStream
  {
    /// <summary>
    /// AllowClose is switched on immediately before Close. The cast holds because this class's
    /// constructor always passes an UnclosableMemoryStream to the base.
    /// </summary>
    internal override void CloseStream() {var unclosable = (UnclosableMemoryStream)this.stream; unclosable.AllowClose = true; this.stream.Close();}

    internal CreateAndRegisterStreamUnclosableMemoryStream(string name, string extension  , System.Text.Encoding encoding, string mimeType, bool willSeek, StreamOper operation)
    : base(name, extension  , encoding, mimeType, willSeek, operation, new UnclosableMemoryStream())
    {}
  }//end public class CreateAndRegisterStreamUnclosableMemoryStream
}// end namespace ZipRenderer
