/*
 * Tests the zip extension through its interfaces. Host records every stream the extension asks
 * for, in call order, turns name/value pairs into device info for Render, and opens the single
 * registered archive with Ionic.Zip. The tests check four things: the localized name follows
 * configuration; each format becomes one entry holding the inner renderer's text; zip options take
 * effect; and bad options or formats throw ConfigurationErrorsException before anything is
 * registered.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Text;
using Ionic.Zip;
using Microsoft.ReportingServices.Interfaces;
using Microsoft.ReportingServices.ReportRendering;
using Xunit;

namespace ZipRenderer.Tests
{
    /// <summary>Calls the extension through its interfaces, as the report server does, and keeps what it registers.</summary>
    public class Host
    {
        public readonly IRenderingExtension Extension = new ZipRenderingProvider();
        /// <summary>
        /// Encoding and willSeek are dropped. The stream is kept so its bytes can be read after the
        /// extension has finished with it.
        /// </summary>
        public readonly List<(string Name, string Extension, string MimeType, StreamOper Operation, MemoryStream Stream)> Registered = new();

        public Stream Register(string name, string extension, Encoding encoding, string mimeType, bool willSeek, StreamOper operation)
        {
            // Every call gets a new MemoryStream, so each registration's bytes stay separate.
            var stream = new MemoryStream();
            Registered.Add((name, extension, mimeType, operation, stream));
            return stream;
        }

        public bool Render(string report, NameValueCollection reportServerParameters, params string[] deviceInfo)
        {
            var info = new NameValueCollection();
            // Arguments are read as name then value, so ("ZippedReportFormat", "PDF") sets
            // info["ZippedReportFormat"] = "PDF". An odd count throws IndexOutOfRangeException on
            // the last name.
            for (int i = 0; i < deviceInfo.Length; i += 2)
                info[deviceInfo[i]] = deviceInfo[i + 1];
            return Extension.Render(new Report(report), reportServerParameters, info, new NameValueCollection(), null, Register);
        }

        /// <summary>The one registered archive, which must be application/zip named after the report.</summary>
        public ZipFile Zip(string report)
        {
            // Assert.Single counts every Register call, CreateOnly ones included. If the extension
            // passed a working-stream request through, this check would fail.
            var (name, extension, mimeType, _, stream) = Assert.Single(Registered);
            Assert.Equal((report, "zip", "application/zip"), (name, extension, mimeType));
            // ToArray still works after the extension closes the stream, and the copy starts at
            // position 0 for ZipFile.Read.
            return ZipFile.Read(new MemoryStream(stream.ToArray()));
        }

        public static string Read(ZipEntry entry, string password = null)
        {
            var output = new MemoryStream();
            if (password == null)
                entry.Extract(output);
            else
                entry.ExtractWithPassword(output, password);
            return Encoding.UTF8.GetString(output.ToArray());
        }
    }

    public class RenderTests
    {
        /// <summary>
        /// xUnit creates a new RenderTests for each test, so no Host or extension state carries
        /// over between tests.
        /// </summary>
        readonly Host host = new Host();

        [Fact]
        public void ConfigurationSetsTheLocalizedName()
        {
            // "Zipped" holds before any configuration, and also after a configuration without
            // ZipExtensionDescription. An XML declaration and a comment before DeviceInfo do not
            // prevent the description from being read.
            Assert.Equal("Zipped", host.Extension.LocalizedName);
            host.Extension.SetConfiguration("<DeviceInfo><Other>x</Other></DeviceInfo>");
            Assert.Equal("Zipped", host.Extension.LocalizedName);
            host.Extension.SetConfiguration("<?xml version=\"1.0\"?><!-- c --><DeviceInfo><ZipExtensionDescription>Zip archive</ZipExtensionDescription></DeviceInfo>");
            Assert.Equal("Zip archive", host.Extension.LocalizedName);
            // Assert.Throws needs exactly Exception, not a subclass.
            var e = Assert.Throws<Exception>(() => host.Extension.SetConfiguration("not xml"));
            Assert.StartsWith("Failed to retrieve configuration data: ", e.Message);
        }

        [Theory]
        [InlineData("EXCEL", "xls")]
        [InlineData("CSV", "csv")]
        [InlineData("PDF", "pdf")]
        public void EachFormatIsZippedAsOneEntry(string format, string extension)
        {
            // A successful render returns false.
            Assert.False(host.Render("Sales", new NameValueCollection(), "ZippedReportFormat", format));
            var entry = Assert.Single(host.Zip("Sales"));
            Assert.Equal("Sales." + extension, entry.FileName);
            Assert.Equal("Report 'Sales' rendered as " + format, Host.Read(entry));
        }

        [Fact]
        public void ZipOptionsAreApplied()
        {
            // Arguments are pairs: format PDF, comment "monthly", best compression, WinZip AES-256
            // encryption and password "secret".
            host.Render("Sales", new NameValueCollection(), "ZippedReportFormat", "PDF", "Comment", "monthly",
                "CompressionLevel", "BestCompression", "Encryption", "WinZipAes256", "Password", "secret");
            using var zip = host.Zip("Sales");
            Assert.Equal("monthly", zip.Comment);
            var entry = Assert.Single(zip);
            Assert.Equal(EncryptionAlgorithm.WinZipAes256, entry.Encryption);
            Assert.Throws<BadPasswordException>(() => Host.Read(entry, "wrong"));
            Assert.Equal("Report 'Sales' rendered as PDF", Host.Read(entry, "secret"));
        }

        [Theory]
        [InlineData("CompressionLevel", "Bogus")]
        [InlineData("IgnoreCase", "maybe")]
        public void AnUnparsableOptionIsAConfigurationError(string option, string value)
        {
            // Both a bad enum name and a bad boolean fail with the same message prefix.
            var e = Assert.Throws<ConfigurationErrorsException>(() => host.Render("Sales", new NameValueCollection(), "ZippedReportFormat", "CSV", option, value));
            Assert.StartsWith("Invalid DeviceInfo configuration value", e.Message);
        }

        [Fact]
        public void AMissingOrUnknownFormatIsAConfigurationError()
        {
            // No ZippedReportFormat at all is rejected. So is lowercase "excel", which shows the
            // format is matched case-sensitively.
            Assert.Throws<ConfigurationErrorsException>(() => host.Render("Sales", new NameValueCollection()));
            Assert.Throws<ConfigurationErrorsException>(() => host.Render("Sales", new NameValueCollection(), "ZippedReportFormat", "excel"));
            // Neither failure reached Register.
            Assert.Empty(host.Registered);
        }

        [Fact]
        public void RenderingResourceComesFromTheExcelRenderer()
        {
            // host.Register is handed over directly as the resource callback.
            host.Extension.GetRenderingResource(host.Register, new NameValueCollection());
            var (name, extension, _, _, stream) = Assert.Single(host.Registered);
            Assert.Equal(("ExcelRenderer", "txt"), (name, extension));
            Assert.Equal("Excel rendering resource", Encoding.UTF8.GetString(stream.ToArray()));
        }
    }
}
