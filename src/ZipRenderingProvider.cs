/*
 * Renders a report through Reporting Services and returns it as a zip archive with a single entry.
 * Render chooses a path from whether the server parameters carry a SessionID. Without one, the
 * PDF, CSV or Excel renderer named by ZippedReportFormat writes into streams handed out by this
 * class's callbacks. The stream it wrote is rewound and copied into a ZipOutputStream over a
 * MemoryStream, and the archive is then written to the stream the server registers. With a
 * SessionID, the report is exported over HTTP from the local ReportViewer handler, and the
 * response is zipped in the same way. The callbacks and the render methods share the intermediate
 * fields, so one render has to finish and clear them before the next one starts on the same
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.ReportingServices.ReportRendering;
using Microsoft.ReportingServices.Interfaces;
using System.Collections.Specialized;
using Microsoft.ReportingServices.Rendering.ImageRenderer;
using Microsoft.ReportingServices.Rendering.CsvRenderer;
using Microsoft.ReportingServices.Rendering.ExcelRenderer;
using System.IO;
using Ionic.Zip;
using Ionic.Zlib;
using System.Net;
using System.Configuration;
using System.Xml;
using System.Globalization;

namespace ZipRenderer
{
    public class ZipRenderingProvider : IRenderingExtension, IExtension
    {
        PdfReport pdfRenderer;
        CsvReport csvRenderer;
        ExcelRenderer excelRenderer;
        /// <summary>
        /// The stream whose bytes become the zip entry: the last stream the CSV or PDF callback
        /// handed out, or the last non-CreateOnly stream from the Excel callback.
        /// </summary>
        CreateAndRegisterStreamStream intermediateStream;
        /// <summary>
        /// CreateOnly streams from the Excel renderer; they are never added to the archive and are
        /// kept here only so they can be closed once zipping is done.
        /// </summary>
        List<CreateAndRegisterStreamStream> intermediateStreams;
        /// <summary>
        /// Null until SetConfiguration runs; passed unchanged to whichever inner renderer is used.
        /// </summary>
        string configuration;
        /// <summary>
        /// Returned as LocalizedName unless the configuration supplies a ZipExtensionDescription
        /// element.
        /// </summary>
        string description = "Zipped";

        public ZipRenderingProvider()
        {
            // DotNetZip needs the IBM437 code page, which .NET has only through this provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            this.csvRenderer = new CsvReport();
            this.excelRenderer = new ExcelRenderer();
            this.pdfRenderer = new PdfReport();
            intermediateStreams = new List<CreateAndRegisterStreamStream>();
        }
        #region IRenderingExtension Members

        /// <summary>
        /// Resource requests always go to the Excel renderer, whatever format is configured.
        /// </summary>
        void IRenderingExtension.GetRenderingResource(CreateAndRegisterStream createAndRegisterStreamCallback, NameValueCollection deviceInfo)
        {
            this.excelRenderer.GetRenderingResource(createAndRegisterStreamCallback, deviceInfo);
        }

        bool IRenderingExtension.Render(Report report, NameValueCollection reportServerParameters, NameValueCollection deviceInfo, NameValueCollection clientCapabilities, EvaluateHeaderFooterExpressions evaluateHeaderFooterExpressions, CreateAndRegisterStream createAndRegisterStream)
        {
            // A missing SessionID selects the built-in renderers, and a present one selects the
            // HTTP export; either path returns false.
            if (reportServerParameters["SessionID"] == null) //Report Server
            {
                return RenderBuiltIn(report, reportServerParameters, deviceInfo, clientCapabilities, evaluateHeaderFooterExpressions, createAndRegisterStream);
            }
            else //ReportViewer
            {
                return RenderReportViewer(report, reportServerParameters, deviceInfo, clientCapabilities, evaluateHeaderFooterExpressions, createAndRegisterStream);
            }
        }

        /// <summary>
        /// No secondary streams are served, so every request returns false.
        /// </summary>
        bool IRenderingExtension.RenderStream(string streamName, Report report, NameValueCollection reportServerParameters, NameValueCollection deviceInfo, NameValueCollection clientCapabilities, EvaluateHeaderFooterExpressions evaluateHeaderFooterExpressions, CreateAndRegisterStream createAndRegisterStream)
        {
            return false;
        }

        /// <summary>
        /// Needs ZippedReportFormat. A missing ZippedReportExtension concatenates as an empty
        /// string, so for a report named Sales the entry is named "Sales.".
        /// </summary>
        private bool RenderReportViewer(Report report, NameValueCollection reportServerParameters, NameValueCollection deviceInfo, NameValueCollection clientCapabilities, EvaluateHeaderFooterExpressions evaluateHeaderFooterExpressions, CreateAndRegisterStream createAndRegisterStream)
        {
            String zippedReportFormat = deviceInfo["ZippedReportFormat"];
            if (zippedReportFormat == null)
            {
                throw new ConfigurationErrorsException("Missing <ZippedReportFormat> configuration entry in <DeviceInfo>");
            }
            String fileExtension = deviceInfo["ZippedReportExtension"];
            // Report name, session id and format are URL-encoded, so characters such as '&' or
            // spaces in them can't change the query.
            String uri = "http://localhost/Reports/Reserved.ReportViewerWebControl.axd" + "?ReportSession=" + Uri.EscapeDataString(reportServerParameters["SessionID"]) + "&FileName=" + Uri.EscapeDataString(report.Name) + "&ControlId=" + Guid.Empty +
            "&Culture=" + CultureInfo.CurrentCulture.LCID.ToString(CultureInfo.InvariantCulture) + "&UICulture=" + CultureInfo.CurrentUICulture.LCID.ToString(CultureInfo.InvariantCulture) + "&ReportStack=1" +
            "&OpType=Export" + "&ContentDisposition=OnlyHtmlInline" + "&Format=" + Uri.EscapeDataString(zippedReportFormat);
            // One 32 KB buffer is reused for every read of the response body.
            byte[] buffer = new byte[32768];
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // The request authenticates as the identity the process runs under.
            request.Credentials = CredentialCache.DefaultCredentials;
            HttpWebResponse response;
            try
            {
                // GetResponse throws a WebException for HTTP error statuses, so an unknown export
                // format ends up in the catch below as well.
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (Exception e)
            {
                throw new ConfigurationErrorsException("Internal error while processing the request. There may be a problem in configuration e.g. an invalid <ZippedReportFormat> entry.", e);
            }
            using (Stream stream = response.GetResponseStream())
            {
                // This path registers with willSeek true and CreateAndRegister, whereas the
                // built-in paths copy both values from the renderer's own stream.
                Stream outputStream = createAndRegisterStream(report.Name, "zip", Encoding.UTF8, "application/zip", true, StreamOper.CreateAndRegister);
                using (MemoryStream ms = new MemoryStream())
                {
                    // The second argument leaves ms open, so disposing zos finishes the archive
                    // while ms stays usable for the copy below.
                    using (ZipOutputStream zos = new ZipOutputStream(ms, true))
                    {
                        zos.PutNextEntry(report.Name + "." + fileExtension);
                        int read = 0;
                        while (true)
                        {
                            // Read returns 0 only at the end of the response body, which ends the
                            // loop; shorter reads are written as they come.
                            if ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                zos.Write(buffer, 0, read);
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    // Runs after zos is disposed, so the bytes copied out form a complete archive
                    // rather than a partial one.
                    ms.WriteTo(outputStream);
                }
            }

            return false;
        }

        /// <summary>
        /// Format names are matched exactly, so a lowercase "pdf" reaches the default branch and
        /// throws.
        /// </summary>
        private bool RenderBuiltIn(Report report, NameValueCollection reportServerParameters, NameValueCollection deviceInfo, NameValueCollection clientCapabilities, EvaluateHeaderFooterExpressions evaluateHeaderFooterExpressions, CreateAndRegisterStream createAndRegisterStream)
        {
            String zippedReportFormat = deviceInfo["ZippedReportFormat"];
            if (zippedReportFormat == null)
            {
                throw new ConfigurationErrorsException("Missing <ZippedReportFormat> configuration entry in <DeviceInfo>");
            }
            // The match is case-sensitive. Any other value, such as "excel", is a configuration error.
            switch (zippedReportFormat)
            {
                case "EXCEL":
                    return RenderExcel(report, reportServerParameters, deviceInfo, clientCapabilities, evaluateHeaderFooterExpressions, createAndRegisterStream);
                case "CSV":
                    return RenderCSV(report, reportServerParameters, deviceInfo, clientCapabilities, evaluateHeaderFooterExpressions, createAndRegisterStream);
                case "PDF":
                    return RenderPDF(report, reportServerParameters, deviceInfo, clientCapabilities, evaluateHeaderFooterExpressions, createAndRegisterStream);
                default:
                    throw new ConfigurationErrorsException("Invalid <ZippedReportFormat> configuration entry in <DeviceInfo>: " + zippedReportFormat);
            }
        }
        /// <summary>
        /// Callback given to the Excel renderer. Its streams ignore Close, so the renderer can
        /// close them without losing the data. A CreateOnly request is only kept for cleanup, and
        /// any other request replaces intermediateStream and becomes the zip entry.
        /// </summary>
        public Stream IntermediateCreateAndRegisterStreamExcel(string name, string extension, Encoding encoding, string mimeType, bool willSeek, StreamOper operation)
        {
            CreateAndRegisterStreamStream s = new CreateAndRegisterStreamExcel(name, extension, encoding, mimeType, willSeek, operation);
            if (operation == StreamOper.CreateOnly)
                intermediateStreams.Add(s);
            else
                intermediateStream = s;
            return s.Stream;
        }

        /// <summary>
        /// Callback for the CSV and PDF renderers. Every call replaces intermediateStream whatever
        /// the operation, so only the last stream requested is zipped, and earlier ones are neither
        /// kept nor closed here.
        /// </summary>
        public Stream IntermediateCreateAndRegisterStream(string name, string extension, Encoding encoding, string mimeType, bool willSeek, StreamOper operation)
        {

            CreateAndRegisterStreamStream s = new CreateAndRegisterStreamOther(name, extension, encoding, mimeType, willSeek, operation);
            intermediateStream = s;
            return s.Stream;
        }

        /// <summary>
        /// Excel is rendered into memory through the Excel callback, then zipped; the outer stream
        /// is requested only after the inner render has returned.
        /// </summary>
        private bool RenderExcel(Report report, NameValueCollection reportServerParameters, NameValueCollection deviceInfo, NameValueCollection clientCapabilities, EvaluateHeaderFooterExpressions evaluateHeaderFooterExpressions, CreateAndRegisterStream createAndRegisterStream)
        {
            // The whole configuration string given to this extension is passed on, not just the
            // parts this class reads.
            this.excelRenderer.SetConfiguration(configuration);
            this.excelRenderer.Render(report, reportServerParameters, deviceInfo, clientCapabilities, evaluateHeaderFooterExpressions, IntermediateCreateAndRegisterStreamExcel);

            // The renderer leaves Position at the end of what it wrote; without rewinding, the
            // first Read returns 0 and the entry is empty.
            intermediateStream.Stream.Position = 0;

            byte[] buffer = new byte[32768];

            //IMPORTANT: This is our own registered stream! We needn't worry about closing this stream, the framework will do it "somewhere".
            Stream outputStream = createAndRegisterStream(report.Name, "zip", Encoding.UTF8, "application/zip", intermediateStream.WillSeek, intermediateStream.Operation);

            using (MemoryStream ms = new MemoryStream())
            {
                // Archive options are set before PutNextEntry so the single entry is written with
                // them.
                using (ZipOutputStream zos = new ZipOutputStream(ms, true))
                {
                    try
                    {
                        // Every key is optional. The third argument makes enum names
                        // case-insensitive, so "bestcompression" matches BestCompression.
                        if (deviceInfo["CompressionLevel"] != null)
                            zos.CompressionLevel = (CompressionLevel)Enum.Parse(typeof(CompressionLevel), deviceInfo["CompressionLevel"], true);
                        if (deviceInfo["CompressionMethod"] != null)
                            zos.CompressionMethod = (CompressionMethod)Enum.Parse(typeof(CompressionMethod), deviceInfo["CompressionMethod"], true);
                        if (deviceInfo["Strategy"] != null)
                            zos.Strategy = (CompressionStrategy)Enum.Parse(typeof(CompressionStrategy), deviceInfo["Strategy"], true);
                        if (deviceInfo["Comment"] != null)
                            zos.Comment = deviceInfo["Comment"];
                        if (deviceInfo["EnableZip64"] != null)
                            zos.EnableZip64 = (Zip64Option)Enum.Parse(typeof(Zip64Option), deviceInfo["EnableZip64"], true);
                        // bool.Parse accepts "true" or "false" in any case; any other text throws
                        // and is caught below.
                        if (deviceInfo["IgnoreCase"] != null)
                            zos.IgnoreCase = bool.Parse(deviceInfo["IgnoreCase"]);
                        if (deviceInfo["Encryption"] != null)
                            zos.Encryption = (EncryptionAlgorithm)Enum.Parse(typeof(EncryptionAlgorithm), deviceInfo["Encryption"], true);
                        if (deviceInfo["Password"] != null)
                            zos.Password = deviceInfo["Password"];
                    }
                    catch (Exception e)
                    {
                        // A bad value for any of these keys surfaces as one configuration error,
                        // with the parse exception kept as the inner exception.
                        throw new ConfigurationErrorsException("Invalid DeviceInfo configuration value", e);
                    }

                    // The entry name joins the name and extension the renderer requested, so a
                    // stream Sales with extension xlsx gives Sales.xlsx.
                    zos.PutNextEntry(intermediateStream.Name + "." + intermediateStream.Extension);
                    int read = 0;
                    while (true)
                    {
                        if ((read = intermediateStream.Stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            zos.Write(buffer, 0, read);

                        }
                        else
                        {
                            break;
                        }
                    }

                }
                // Copied only after zos is disposed, when the archive trailer has been written
                // into ms.
                ms.WriteTo(outputStream);

            }
            // For the Excel subclass this sets AllowClose first; otherwise the Close would be
            // ignored.
            intermediateStream.CloseStream();
            //Free up intermediate stream
            foreach (CreateAndRegisterStreamStream s in intermediateStreams)
            {
                s.CloseStream();

            }
            // Cleared so the next render neither closes these streams again nor keeps them alive.
            intermediateStreams.Clear();
            return false;
        }

        /// <summary>
        /// Same sequence as RenderExcel, except that the CSV renderer gets the plain-MemoryStream
        /// callback, which never adds to intermediateStreams.
        /// </summary>
        private bool RenderCSV(Report report, NameValueCollection reportServerParameters, NameValueCollection deviceInfo, NameValueCollection clientCapabilities, EvaluateHeaderFooterExpressions evaluateHeaderFooterExpressions, CreateAndRegisterStream createAndRegisterStream)
        {
            this.csvRenderer.SetConfiguration(configuration);
            // After this returns, intermediateStream holds the last stream the CSV renderer
            // requested, and that stream is the one zipped.
            this.csvRenderer.Render(report, reportServerParameters, deviceInfo, clientCapabilities, evaluateHeaderFooterExpressions, IntermediateCreateAndRegisterStream);

            // Rewinds to the start of the written CSV data so the copy loop reads all of it.
            intermediateStream.Stream.Position = 0;

            byte[] buffer = new byte[32768];

            //IMPORTANT: This is our own registered stream! We needn't worry about closing this stream, the framework will do it "somewhere".
            Stream outputStream = createAndRegisterStream(report.Name, "zip", Encoding.UTF8, "application/zip", intermediateStream.WillSeek, intermediateStream.Operation);
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipOutputStream zos = new ZipOutputStream(ms, true))
                {
                    try
                    {
                        // The same optional keys and parsing as in RenderExcel; any key left out
                        // keeps the ZipOutputStream default.
                        if (deviceInfo["CompressionLevel"] != null)
                            zos.CompressionLevel = (CompressionLevel)Enum.Parse(typeof(CompressionLevel), deviceInfo["CompressionLevel"], true);
                        if (deviceInfo["CompressionMethod"] != null)
                            zos.CompressionMethod = (CompressionMethod)Enum.Parse(typeof(CompressionMethod), deviceInfo["CompressionMethod"], true);
                        if (deviceInfo["Strategy"] != null)
                            zos.Strategy = (CompressionStrategy)Enum.Parse(typeof(CompressionStrategy), deviceInfo["Strategy"], true);
                        if (deviceInfo["Comment"] != null)
                            zos.Comment = deviceInfo["Comment"];
                        if (deviceInfo["EnableZip64"] != null)
                            zos.EnableZip64 = (Zip64Option)Enum.Parse(typeof(Zip64Option), deviceInfo["EnableZip64"], true);
                        if (deviceInfo["IgnoreCase"] != null)
                            zos.IgnoreCase = bool.Parse(deviceInfo["IgnoreCase"]);
                        if (deviceInfo["Encryption"] != null)
                            zos.Encryption = (EncryptionAlgorithm)Enum.Parse(typeof(EncryptionAlgorithm), deviceInfo["Encryption"], true);
                        if (deviceInfo["Password"] != null)
                            zos.Password = deviceInfo["Password"];
                    }
                    catch (Exception e)
                    {
                        throw new ConfigurationErrorsException("Invalid DeviceInfo configuration value", e);
                    }

                    zos.PutNextEntry(intermediateStream.Name + "." + intermediateStream.Extension);
                    int read = 0;
                    while (true)
                    {
                        // Copies the CSV data in chunks of up to 32 KB until Read returns 0.
                        if ((read = intermediateStream.Stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            zos.Write(buffer, 0, read);

                        }
                        else
                        {
                            break;
                        }
                    }

                }
                ms.WriteTo(outputStream);

            }
            // Closes the plain MemoryStream directly, since the CSV callback creates no unclosable
            // streams.
            intermediateStream.CloseStream();
            //Free up intermediate stream
            foreach (CreateAndRegisterStreamStream s in intermediateStreams)
            {
                s.CloseStream();

            }
            intermediateStreams.Clear();

            return false;
        }

        /// <summary>
        /// Same sequence as RenderCSV, with the PDF renderer writing into the plain-MemoryStream
        /// callback.
        /// </summary>
        private bool RenderPDF(Report report, NameValueCollection reportServerParameters, NameValueCollection deviceInfo, NameValueCollection clientCapabilities, EvaluateHeaderFooterExpressions evaluateHeaderFooterExpressions, CreateAndRegisterStream createAndRegisterStream)
        {

            this.pdfRenderer.SetConfiguration(configuration);
            // The PDF renderer is not given the Excel callback, so every stream it requests
            // replaces intermediateStream in turn.
            this.pdfRenderer.Render(report, reportServerParameters, deviceInfo, clientCapabilities, evaluateHeaderFooterExpressions, IntermediateCreateAndRegisterStream);

            // Rewinds so the PDF bytes are read from their first byte.
            intermediateStream.Stream.Position = 0;

            byte[] buffer = new byte[32768];

            //IMPORTANT: This is our own registered stream! We needn't worry about closing this stream, the framework will do it "somewhere".
            Stream outputStream = createAndRegisterStream(report.Name, "zip", Encoding.UTF8, "application/zip", intermediateStream.WillSeek, intermediateStream.Operation);
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipOutputStream zos = new ZipOutputStream(ms, true))
                {
                    try
                    {
                        // The same optional zip settings as for the other formats, parsed
                        // case-insensitively and wrapped as a configuration error on failure.
                        if (deviceInfo["CompressionLevel"] != null)
                            zos.CompressionLevel = (CompressionLevel)Enum.Parse(typeof(CompressionLevel), deviceInfo["CompressionLevel"], true);
                        if (deviceInfo["CompressionMethod"] != null)
                            zos.CompressionMethod = (CompressionMethod)Enum.Parse(typeof(CompressionMethod), deviceInfo["CompressionMethod"], true);
                        if (deviceInfo["Strategy"] != null)
                            zos.Strategy = (CompressionStrategy)Enum.Parse(typeof(CompressionStrategy), deviceInfo["Strategy"], true);
                        if (deviceInfo["Comment"] != null)
                            zos.Comment = deviceInfo["Comment"];
                        if (deviceInfo["EnableZip64"] != null)
                            zos.EnableZip64 = (Zip64Option)Enum.Parse(typeof(Zip64Option), deviceInfo["EnableZip64"], true);
                        if (deviceInfo["IgnoreCase"] != null)
                            zos.IgnoreCase = bool.Parse(deviceInfo["IgnoreCase"]);
                        if (deviceInfo["Encryption"] != null)
                            zos.Encryption = (EncryptionAlgorithm)Enum.Parse(typeof(EncryptionAlgorithm), deviceInfo["Encryption"], true);
                        if (deviceInfo["Password"] != null)
                            zos.Password = deviceInfo["Password"];
                    }
                    catch (Exception e)
                    {
                        throw new ConfigurationErrorsException("Invalid DeviceInfo configuration value", e);
                    }

                    // The entry name comes from the PDF renderer's request, not from report.Name.
                    zos.PutNextEntry(intermediateStream.Name + "." + intermediateStream.Extension);
                    int read = 0;
                    while (true)
                    {
                        if ((read = intermediateStream.Stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            zos.Write(buffer, 0, read);

                        }
                        else
                        {
                            break;
                        }
                    }

                }
                // Written once the using block above has finished the archive.
                ms.WriteTo(outputStream);

            }
            intermediateStream.CloseStream();
            //Free up intermediate streams
            foreach (CreateAndRegisterStreamStream s in intermediateStreams)
            {
                s.CloseStream();

            }
            // Leaves the list empty for the next render on this instance.
            intermediateStreams.Clear();
            return false;
        }

        #endregion

        #region IExtension Members

        /// <summary>
        /// Returns either "Zipped" or the last ZipExtensionDescription read by SetConfiguration.
        /// </summary>
        string IExtension.LocalizedName
        {
            get { return description; }
        }

        void IExtension.SetConfiguration(string configuration)
        {
            // Stored before parsing, so the string reaches the inner renderers even when the
            // parsing below throws.
            this.configuration = configuration;
            XmlDocument doc = new XmlDocument();
            try
            {
                using (StringReader stringReader = new StringReader(configuration))
                {
                    using (XmlReader reader = XmlReader.Create(stringReader))
                    {
                        // MoveToContent skips any declaration and whitespace, so ReadOuterXml
                        // takes the first element and ignores anything after it.
                        reader.MoveToContent();
                        doc.LoadXml(reader.ReadOuterXml());
                    }
                }
                // A root element with any other name leaves description unchanged.
                if (doc.DocumentElement.Name == "DeviceInfo")
                {
                    // Only the first child named ZipExtensionDescription is used; break ignores
                    // any later ones.
                    foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                    {
                        if (node.Name == "ZipExtensionDescription")
                        {
                            description = node.InnerText;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A null or malformed configuration ends up here; only the message text of the
                // original exception is carried over, not the exception itself.
                throw new Exception("Failed to retrieve configuration data: " + e.Message);
            }
        }

        #endregion
    }
}
