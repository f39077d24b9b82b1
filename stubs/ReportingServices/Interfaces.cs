// Stand-in for the report server's extension interfaces (Microsoft.ReportingServices.Interfaces),
// which can't be had here. Only the members that ZipRenderer calls.
using System.IO;
using System.Text;

namespace Microsoft.ReportingServices.Interfaces
{
    public interface IExtension
    {
        string LocalizedName { get; }
        void SetConfiguration(string configuration);
    }

    public enum StreamOper
    {
        CreateAndRegister,
        CreateOnly
    }

    /// <summary>
    /// Hands a renderer a stream to write to. CreateAndRegister streams are the render's output;
    /// CreateOnly streams are the renderer's own working storage.
    /// </summary>
    public delegate Stream CreateAndRegisterStream(string name, string extension, Encoding encoding, string mimeType, bool willSeek, StreamOper operation);
}
