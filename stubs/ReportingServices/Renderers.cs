// Stand-in for the report server's built-in Excel, CSV and PDF renderers, which can't be had here.
// They render nothing: each writes a plain text naming the report and its format, so that a
// caller can see which renderer ran on which report.
using System.Collections.Specialized;
using System.IO;
using System.Text;
using Microsoft.ReportingServices.Interfaces;
using Microsoft.ReportingServices.ReportRendering;

namespace Microsoft.ReportingServices.Rendering
{
    public abstract class StandInRenderer
    {
        readonly string format;
        readonly string extension;
        readonly string mimeType;

        protected StandInRenderer(string format, string extension, string mimeType)
        {
            this.format = format;
            this.extension = extension;
            this.mimeType = mimeType;
        }

        /// <summary>The stand-in has no settings, so the configuration is not read.</summary>
        public void SetConfiguration(string configuration)
        {
        }

        /// <summary>Asks for one stream named after the report and writes the report's name and format to it.</summary>
        public bool Render(Report report, NameValueCollection reportServerParameters, NameValueCollection deviceInfo, NameValueCollection clientCapabilities, EvaluateHeaderFooterExpressions evaluateHeaderFooterExpressions, CreateAndRegisterStream createAndRegisterStream)
        {
            Stream stream = createAndRegisterStream(report.Name, extension, Encoding.UTF8, mimeType, false, StreamOper.CreateAndRegister);
            Write(stream, "Report '" + report.Name + "' rendered as " + format);
            Finish(report, stream, createAndRegisterStream);
            return false;
        }

        /// <summary>Called once the main stream is written; it stays open unless a renderer closes it.</summary>
        protected virtual void Finish(Report report, Stream stream, CreateAndRegisterStream createAndRegisterStream)
        {
        }

        protected static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}

namespace Microsoft.ReportingServices.Rendering.ExcelRenderer
{
    public class ExcelRenderer : StandInRenderer
    {
        public ExcelRenderer() : base("EXCEL", "xls", "application/vnd.ms-excel")
        {
        }

        /// <summary>Like the real one, it also uses a working stream, and closes its main stream itself.</summary>
        protected override void Finish(Report report, Stream stream, CreateAndRegisterStream createAndRegisterStream)
        {
            Write(createAndRegisterStream(report.Name + "_work", "bin", Encoding.UTF8, "application/octet-stream", true, StreamOper.CreateOnly), "working data");
            stream.Close();
        }

        /// <summary>Writes the renderer's one resource.</summary>
        public void GetRenderingResource(CreateAndRegisterStream createAndRegisterStreamCallback, NameValueCollection deviceInfo)
        {
            Write(createAndRegisterStreamCallback("ExcelRenderer", "txt", Encoding.UTF8, "text/plain", false, StreamOper.CreateAndRegister), "Excel rendering resource");
        }
    }
}

namespace Microsoft.ReportingServices.Rendering.CsvRenderer
{
    public class CsvReport : StandInRenderer
    {
        public CsvReport() : base("CSV", "csv", "text/csv")
        {
        }
    }
}

namespace Microsoft.ReportingServices.Rendering.ImageRenderer
{
    public class PdfReport : StandInRenderer
    {
        public PdfReport() : base("PDF", "pdf", "application/pdf")
        {
        }
    }
}
