/*
 * Keeps a stream created for a renderer together with the name, extension, encoding, MIME type,
 * seek flag and operation it was requested with, so the stream can later be read back and named as
 * a zip entry. The two subclasses differ in the buffer they create and in how CloseStream releases
 * it. One uses a plain MemoryStream. The other uses a MemoryStream that ignores Close until
 * AllowClose is set, so its bytes stay readable after someone else closes it.
 */
using System.Text;
using System.IO;
using Microsoft.ReportingServices.Interfaces;

namespace ZipRenderer
{
    abstract class CreateAndRegisterStreamStream
    {
        string name;
        string extension;
        Encoding encoding;
        string mimeType;
        bool willSeek;
        StreamOper operation;
        /// <summary>
        /// Protected so each subclass constructor can assign it; the base constructor leaves it
        /// null.
        /// </summary>
        protected Stream stream;

        internal string Name
        {
            get { return name; }
            set { name = value; }
        }
        internal string Extension
        {
            get { return extension; }
            set { extension = value; }
        }
        internal Encoding Encoding
        {
            get { return encoding; }
            set { encoding = value; }
        }
        internal string MimeType
        {
            get { return mimeType; }
            set { mimeType = value; }
        }
        internal bool WillSeek
        {
            get { return willSeek; }
            set { willSeek = value; }
        }
        internal StreamOper Operation
        {
            get { return operation; }
            set { operation = value; }
        }

        internal Stream Stream
        {
            get { return stream; }
            set { stream = value; }
        }

        internal CreateAndRegisterStreamStream(string name, string extension, Encoding encoding, string mimeType, bool willSeek, StreamOper operation)
        {
            this.name = name;
            this.encoding = encoding;
            this.extension = extension;
            this.mimeType = mimeType;
            this.operation = operation;
            this.willSeek = willSeek;

        }
        /// <summary>
        /// Callers use this as the release step once they have finished reading Stream.
        /// </summary>
        internal abstract void CloseStream();
    }


    class CreateAndRegisterStreamOther : CreateAndRegisterStreamStream
    {
        internal CreateAndRegisterStreamOther(string name, string extension, Encoding encoding, string mimeType, bool willSeek, StreamOper operation)
            : base(name, extension, encoding, mimeType, willSeek, operation)
        {
            this.stream = new MemoryStream();
        }
        internal override void CloseStream()
        {
            this.stream.Close();
        }
    }
    class CreateAndRegisterStreamExcel : CreateAndRegisterStreamStream
    {
        internal CreateAndRegisterStreamExcel(string name, string extension, Encoding encoding, string mimeType, bool willSeek, StreamOper operation)
            : base(name, extension, encoding, mimeType, willSeek, operation)
        {
            // A Close from the code writing into this stream is ignored, so the data can still be
            // rewound and read afterwards.
            this.stream = new UnclosableMemoryStream();
        }
        internal override void CloseStream()
        {
            ((UnclosableMemoryStream)this.stream).AllowClose = true;
            // AllowClose is set on the line above first; without it this Close would be ignored by
            // the override.
            this.stream.Close();
        }
    }


    internal class UnclosableMemoryStream : MemoryStream
    {

        /// <summary>
        /// Starts false, so every Close before CloseStream leaves the buffer open.
        /// </summary>
        bool allowClose = false;
        public bool AllowClose
        {
            get { return allowClose; }
            set { allowClose = value; }
        }
        public override void Close()
        {
            if (AllowClose) base.Close();
        }
        /// <summary>
        /// Forwards unchanged to MemoryStream and does not check the flag.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

    }
}
