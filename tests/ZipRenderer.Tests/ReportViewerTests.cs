/*
 * With a SessionID in the report server parameters, the export goes through the handler on
 * localhost port 80. Each render that needs it starts the handler and disposes it around the call.
 * The tests check that a report name full of URL-special characters comes back unchanged, and that
 * a missing or refused format throws ConfigurationErrorsException with nothing registered.
 */
using System.Collections.Specialized;
using System.Configuration;
using System.Net;
using ReportViewer;
using Xunit;

namespace ZipRenderer.Tests
{
    /// <summary>Renders with a SessionID, through the stand-in export handler on localhost port 80.</summary>
    public class ReportViewerTests
    {
        readonly Host host = new Host();
        readonly NameValueCollection session = new NameValueCollection { ["SessionID"] = "42" };

        [Fact]
        public void TheHandlersExportIsZipped()
        {
            // A space, &, # and + must all be escaped in a query string, or the name would come
            // back cut short or changed.
            const string name = "Sales R&D #1+2";
            using (ReportViewerHandler.Start())
                Assert.False(host.Render(name, session, "ZippedReportFormat", "CSV", "ZippedReportExtension", "csv"));
            var entry = Assert.Single(host.Zip(name));
            Assert.Equal(name + ".csv", entry.FileName);
            Assert.Equal("Report '" + name + "' rendered as CSV", Host.Read(entry));
        }

        [Fact]
        public void AMissingOrRefusedFormatIsAConfigurationError()
        {
            // This render needs no handler: it fails on the missing format.
            Assert.Throws<ConfigurationErrorsException>(() => host.Render("Sales", session));
            using (ReportViewerHandler.Start())
            {
                // The handler answers 400 for WORD. That response reaches the test as the inner
                // WebException.
                var e = Assert.Throws<ConfigurationErrorsException>(() => host.Render("Sales", session, "ZippedReportFormat", "WORD"));
                var response = Assert.IsType<HttpWebResponse>(Assert.IsType<WebException>(e.InnerException).Response);
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            }
            Assert.Empty(host.Registered);
        }
    }
}
