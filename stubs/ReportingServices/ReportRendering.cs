// Stand-in for the report server's rendering interfaces (Microsoft.ReportingServices.ReportRendering),
// which can't be had here. Only the members that ZipRenderer calls.
using System.Collections.Specialized;
using Microsoft.ReportingServices.Interfaces;

namespace Microsoft.ReportingServices.ReportRendering
{
    /// <summary>The report being rendered; the server gives it its name.</summary>
    public class Report
    {
        public Report(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>Only passed on to the renderers; nothing here calls it.</summary>
    public delegate void EvaluateHeaderFooterExpressions();

    public interface IRenderingExtension : IExtension
    {
        void GetRenderingResource(CreateAndRegisterStream createAndRegisterStreamCallback, NameValueCollection deviceInfo);
        bool Render(Report report, NameValueCollection reportServerParameters, NameValueCollection deviceInfo, NameValueCollection clientCapabilities, EvaluateHeaderFooterExpressions evaluateHeaderFooterExpressions, CreateAndRegisterStream createAndRegisterStream);
        bool RenderStream(string streamName, Report report, NameValueCollection reportServerParameters, NameValueCollection deviceInfo, NameValueCollection clientCapabilities, EvaluateHeaderFooterExpressions evaluateHeaderFooterExpressions, CreateAndRegisterStream createAndRegisterStream);
    }
}
