using System;
using System.IO;
using System.Text;

namespace Dalvavia
{
    /// <summary>
    /// Write-only stream that passes everything to the target stream and appends a copy to the
    /// dump file. The dump file is opened for each write only, so it is never left open.
    /// </summary>
    public class CopyStream : Stream
    {
        private Stream Target;
        private string DumpFile;

        public CopyStream(Stream target, string dumpFile)
        {
            Target = target;
            DumpFile = dumpFile;
        }

        /// <summary>
        /// Writes the formatted text and "\n" as UTF-8.
        /// </summary>
        public void WriteLine(string format, params object[] args)
        {
            byte[] b = Encoding.UTF8.GetBytes(String.Format(format, args) + "\n");
            Write(b, 0, b.Length);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Target.Write(buffer, offset, count);
            using (FileStream dump = new FileStream(DumpFile, FileMode.Append, FileAccess.Write))
                dump.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            Target.Flush();
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
