/*
 * Drives a worker process over its standard streams with a line-based protocol. Commands go out as
 * single UTF-8 lines, and binary payloads travel in both directions as a decimal length line
 * followed by raw bytes. Replies are lines of pipe-separated fields whose first field starts with
 * the command header. CheckResponseError reads lines until the matching header, parses the error
 * fields into a shared parameter object and throws when the error code is nonzero; it can run the
 * read on a watchdog thread that kills the process on timeout. The stream properties default to
 * the process's own pipes unless replaced, and input can be mirrored to a dump file in the log
 * directory.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace Dalvavia
{
    public class WorkerProcessInfo
    {
        /// <summary>
        /// Chunk size in bytes that WriteStream uses when copying a payload to stdIn.
        /// </summary>
        static int BuffSize = 32767;

        public int UsageCount = 0;
        /// <summary>
        /// When true, CheckResponseError_internal skips lines that don't start with the expected
        /// header instead of failing on the first one.
        /// </summary>
        public bool IgnoreUnexpectedLines = false;

        private const string LOG_BEGIN = "WorkerProcessInfo::";

        /// <summary>
        /// When true, ReadLine returns null instead of an empty string if the stream ends before
        /// any byte of the line is read.
        /// </summary>
        public bool ReadNullOnEOF = false;

        public Process Process = null;
        /// <summary>
        /// Overrides for the three streams. While a field is null, the matching property falls back
        /// to the process's standard stream, so in that case Process must be set before use.
        /// </summary>
        protected Stream _stdIn = null;
        protected Stream _stdOut = null;
        protected Stream _stdErr = null;

        public bool ExtLogging = false;
        protected void LogEx(string format, params object[] args)
        {
            if (ExtLogging)
                Utils.Log(format, args);
        }
        public virtual Stream stdIn
        {
            get { return _stdIn == null ? Process.StandardInput.BaseStream : _stdIn; }
            set { _stdIn = value; }
        }
        public virtual Stream stdOut
        {
            get { return _stdOut == null ? Process.StandardOutput.BaseStream : _stdOut; }
            set { _stdOut = value; }
        }
        public virtual Stream stdErr
        {
            get { return _stdErr == null ? Process.StandardError.BaseStream : _stdErr; }
            set { _stdErr = value; }
        }

        /// <summary>
        /// Status of the worker process.
        /// </summary>
        public WorkerProcessStatus Status = WorkerProcessStatus.WaitingForCommand;

        #region - copy input stream feature ---------------------------------------------------

        /// <summary>
        /// Path of the input dump. An empty value disables mirroring, and each write method checks
        /// it to choose between writing stdIn directly and going through a CopyStream.
        /// </summary>
        private string DumpFile = "";

        public WorkerProcessInfo()
        {
            if (Configuration.GetBool("DumpWPInput", false, true))
            {
                // The log directory is prefixed as it is, with no separator added, and an empty
                // log directory leaves dumping off even when the setting is on.
                DumpFile = Utils.LogDir == "" ? "" : Utils.LogDir + "WP_input.bin";
                Utils.Log("WorkerProcessInfo::WorkerProcessInfo - dumping input to {0}", DumpFile);
                try
                {
                    // Deletes any earlier dump so this instance starts a new file; a failed delete
                    // is ignored and does not stop construction.
                    if (DumpFile != "")
                        File.Delete(DumpFile);
                }
                catch { }
            }
            else
                Utils.Log("WorkerProcessInfo::WorkerProcessInfo - input dumping disabled");
        }

        #endregion

        /// <summary>
        /// Writes one-line command to the Worker process.
        /// </summary>
        /// <param name="format">string format</param>
        /// <param name="args">format arguments</param>
        public void WriteCommand(string format, params object[] args)
        {
            string s = String.Format(format, args);
            // Carriage returns and line feeds are removed so the command stays one protocol line
            // (for example "a\r\nb" becomes "ab"). The finished text is then passed as the
            // argument of a "{0}" format, so braces inside it are not parsed again as format
            // items.
            WriteString("{0}", s.Replace("\r", "").Replace("\n", ""));

        }

        public void WriteString(string format, params object[] args)
        {
            // For "sign|" commands the second field is masked as *** in the log, so only the log
            // text changes; the real text is still sent below. The formatted text is checked,
            // since WriteCommand passes the whole command as an argument.
            string text = String.Format(format, args);
            if (text.Contains("sign|"))
            {
                // The split drops empty fields, so index 1 is the second non-empty field. For
                // example, "sign|secret|x" logs as "sign|***|x|" and "sign||x" masks "x"; every
                // logged field gets a trailing pipe.
                string[] s = text.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                string res = "";
                for (int i = 0; i < s.Length; i++)
                {
                    if (i == 1)
                        res += "***|";
                    else
                        res += s[i] + "|";
                }
                LogEx(LOG_BEGIN + ">>> " + res);
            }
            else if (text.Contains("pfxpass="))
                LogEx(LOG_BEGIN + ">>> " + text.Substring(0, text.IndexOf("pfxpass=")) + "' + hidden password");

            else
                LogEx(LOG_BEGIN + ">>> " + format, args);
            // The direct path encodes the formatted text as UTF-8 with a single "\n" terminator
            // and flushes it immediately.
            if (DumpFile == "")
            {
                byte[] b = Encoding.UTF8.GetBytes(String.Format(format, args) + "\n");
                stdIn.Write(b, 0, b.Length);
                stdIn.Flush();
            }
            else
            {
                // With dumping on, a new CopyStream over stdIn and the dump path is created for
                // this one write and flushed before returning.
                CopyStream w = new CopyStream(stdIn, DumpFile);
                w.WriteLine(format, args);
                w.Flush();
            }
        }

        /// <summary>
        /// Sends a payload as a length line followed by the raw bytes; a null or empty source sends
        /// just "0" and returns 0. The source is rewound first, so it must be seekable and is sent
        /// whole whatever its position. For example, 70000 bytes go out as the line "70000" and
        /// then chunks of 32767, 32767 and 4466, and the method returns 70000.
        /// </summary>
        public long WriteStream(Stream src)
        {
            // This CopyStream is separate from the one WriteString creates for the length line.
            Stream w = DumpFile == "" ? stdIn : new CopyStream(stdIn, DumpFile);
            long totalWritten = 0;
            if (src == null || src.Length == 0)
                WriteString("0");
            else
            {
                WriteString("{0}", src.Length);
                byte[] b = new byte[BuffSize];
                src.Seek(0, SeekOrigin.Begin);
                int read;
                while ((read = src.Read(b, 0, BuffSize)) > 0)
                {
                    LogEx(LOG_BEGIN + ">>> {0} Bytes", read);
                    if (DumpFile == "")
                        w.Write(b, 0, read);
                    else
                        ((CopyStream)w).Write(b, 0, read);
                    totalWritten += read;
                }
                if (DumpFile == "")
                    w.Flush();
                else
                    ((CopyStream)w).Flush();
            }
            return totalWritten;
        }

        public long WriteByteArray(byte[] Data)
        {
            // A null array becomes a null stream, which WriteStream answers with the "0" length
            // line.
            MemoryStream ms = Data == null ? null : new MemoryStream(Data);
            long res = WriteStream(ms);
            if (ms != null)
                ms.Close();
            return res;
        }

        /// <summary>
        /// Shared between CheckResponseError and the thread that runs CheckResponseError_internal:
        /// the reader fills Error, InternalError and ErrorMessage, and the caller reads them after
        /// the join.
        /// </summary>
        internal class CheckResponseErrorParam
        {
            public string Header = "";

            public int Error = 0, InternalError = 0;
            public string ErrorMessage = "";
        }

        public virtual void CheckResponseError(string header)
        {
            Utils.Log(LOG_BEGIN + "CheckResponseError({0}) - START", header);
            int q = header.Trim().IndexOf(' ');

            // The timeout setting name is the header's first word plus "_Timeout", so header "sign
            // abc" reads "sign_Timeout". The value is in seconds, and zero, which is also the
            // default, reads inline without a watchdog.
            int watchdogTimeout = Configuration.GetInt((q > 0 ? header.Substring(0, q) : header) + "_Timeout", 0);
            CheckResponseErrorParam param = new CheckResponseErrorParam { Header = header };
            if (watchdogTimeout == 0) // watchdog not applicable
            {
                CheckResponseError_internal(param);
                Utils.Log(Utils.LogLevels.Info, LOG_BEGIN + "CheckResponseError_internal finished, Error = {0}, InternalError = {1}, ErrorMessage = '{2}'",
                      param.Error, param.InternalError, param.ErrorMessage);
                if (param.Error != 0)
                {
                    Utils.Log(Utils.LogLevels.Warning, LOG_BEGIN + "Throwing WorkerProcessException...");
                    throw new WorkerProcessException(param.ErrorMessage.Trim(), param.Error, param.InternalError);
                }
                Utils.Log(LOG_BEGIN + "CheckResponseError - END");
            }
            else
            {
                bool finished = false;

                try
                {
                    Thread th = new Thread(CheckResponseError_internal);
                    Utils.Log(LOG_BEGIN + "Running CheckResponseError_internal in thread...");
                    th.Start(param);
                    // Join waits the configured seconds converted to milliseconds (30 becomes
                    // 30000 ms) and returns false if the reader is still running.
                    finished = th.Join(watchdogTimeout * 1000);
                    Utils.Log(LOG_BEGIN + "Join({0}) returned {1}", watchdogTimeout * 1000, finished);
                    if (!finished)
                    {
                        Utils.Log(LOG_BEGIN + "Killing worker process #{0}", Process.Id);
                        Process.Kill();
                        // The killed worker is marked as waiting for exit, so it is not handed out again.
                        Status = WorkerProcessStatus.WaitingForExit;
                        Utils.Log(LOG_BEGIN + "Aborting CheckResponseError_internal thread #{0}", th.ManagedThreadId);
                        th.Abort();
                        th.Join(1); // join to avoid ThreadAbortException occurence outside try/catch
                        Utils.Log(LOG_BEGIN + "Worker process cleaned up");
                    }

                    Utils.Log(LOG_BEGIN + "CheckResponseError_internal thread finished, Error = {0}, InternalError = {1}, ErrorMessage = '{2}'",
                          param.Error, param.InternalError, param.ErrorMessage);
                }
                catch (Exception e)
                {
                    // Any exception from starting, joining, killing or aborting is logged here and
                    // rethrown unchanged to the caller.
                    Utils.Log(Utils.LogLevels.Error, LOG_BEGIN + "Worker process watchdog exception: {0}", e.ToString());
                    throw;
                }

                // A timeout is reported before any parsed error, so a param that was only partly
                // filled is never turned into a WorkerProcessException.
                if (!finished)
                {
                    Utils.Log(Utils.LogLevels.Warning, LOG_BEGIN + "Throwing TimeoutException...");
                    throw new TimeoutException("Worker process timeout of " + watchdogTimeout.ToString() + "s exceeded");
                }

                if (param.Error != 0)
                {
                    Utils.Log(Utils.LogLevels.Warning, LOG_BEGIN + "Throwing WorkerProcessException...");
                    throw new WorkerProcessException(param.ErrorMessage.Trim(), param.Error, param.InternalError);
                }

                Utils.Log(LOG_BEGIN + "CheckResponseError - END");
            }
        }

        /// <summary>
        /// Failures while reading, matching or parsing are caught and stored as Error 1 with the
        /// exception message, and the caller decides whether to throw. A reply "hdr|5|12|code 123:
        /// bad key" gives Error 5, InternalError 12 and message "bad key"; "hdr|5|msg" gives Error
        /// 5 and "msg"; "hdr|0" gives Error 0; a bare "hdr" gives Error -1.
        /// </summary>
        protected virtual void CheckResponseError_internal(object param)
        {
            CheckResponseErrorParam p = param == null ? new CheckResponseErrorParam() : (CheckResponseErrorParam)param;
            try
            {
                string s = "";
                while (true)
                {
                    s = ReadLine();

                    // is worker process alive?
                    if (String.IsNullOrEmpty(s) && Process.HasExited)
                    {
                        // An empty line counts as a crash only when the process has also exited;
                        // an empty line from a live process goes on to the header test.
                        string message = "Worker process exited unexpectedly";
                        Utils.Log(Utils.LogLevels.Warning, LOG_BEGIN + "CheckResponseError_internal: " + message);
                        throw new Exception(message);
                    }

                    // is it the real response?
                    if (!s.StartsWith(p.Header))
                    {
                        // Skipping reads the next line, so with this flag set the loop keeps
                        // waiting until a matching header arrives or the process exits.
                        if (IgnoreUnexpectedLines)
                            continue;

                        string message = "Unexpected response from worker process: " + s;
                        Utils.Log(Utils.LogLevels.Warning, LOG_BEGIN + "CheckResponseError_internal: " + message);
                        throw new Exception(message);
                    }

                    break;
                }
                Utils.Log(LOG_BEGIN + "CheckResponseError_internal: {0}", s);
                string[] r = s.Split(new char[] { '|' });
                // The second field goes through Convert.ToInt32, so non-numeric text throws and
                // the catch records it as Error 1.
                p.Error = r.Length > 1 ? Convert.ToInt32(r[1]) : -1;
                if (r.Length > 3)
                {
                    p.InternalError = Convert.ToInt32(r[2]);
                    p.ErrorMessage = r[3];
                    if (p.ErrorMessage.StartsWith("code "))
                    {
                        // Strips a "code <digits>:" prefix from the message, so "code 42: denied"
                        // becomes "denied"; when no colon follows the digits, as in "code 42
                        // denied", the message is kept unchanged.
                        int i = 5;
                        while (i < p.ErrorMessage.Length && (p.ErrorMessage[i] >= '0') && (p.ErrorMessage[i] <= '9'))
                            i++;
                        if (i < p.ErrorMessage.Length && p.ErrorMessage[i] == ':')
                            p.ErrorMessage = p.ErrorMessage.Substring(i + 1).Trim();
                    }
                }
                else if (r.Length > 2)
                    p.ErrorMessage = r[2];
                Utils.Log(LOG_BEGIN + "CheckResponseError_internal: ErrCode = {0}, InternalError = {1}, Message = '{2}'",
                          p.Error, p.InternalError, p.ErrorMessage);
            }
            catch (Exception e)
            {
                p.Error = 1;
                p.ErrorMessage = e.Message;
            }
        }

        public string ReadLine()
        {
            bool dummy;
            return ReadLine(out dummy);
        }

        /// <summary>
        /// Reads one byte at a time until end of stream, "\n" or "\r", and decodes the collected
        /// bytes as UTF-8 only at the end, so multibyte characters are decoded whole. WPFailed is
        /// set when the process has exited by the time the line ends.
        /// </summary>
        public virtual string ReadLine(out bool WPFailed)
        {
            LogEx(LOG_BEGIN + "ReadLine - START");
            WPFailed = false;

            int v;
            int buffSize = 1000, index = 0;
            byte[] b = new byte[buffSize];
            while (true)
            {
                v = stdOut.ReadByte();
                if ((v == -1) || (v == '\n') || (v == '\r'))
                {
                    LogEx(LOG_BEGIN + "ReadByte returned {0} -> stop reading", v);
                    // This reads Process even when the streams are replaced, so Process must be
                    // set for this base reader.
                    if (Process.HasExited) WPFailed = true;
                    break; // stop reading
                }
                // The buffer doubles when full, so a 2500-byte line grows it from 1000 to 2000 and
                // then 4000 bytes before the final trim to 2500.
                if (index >= buffSize)
                {
                    Array.Resize<byte>(ref b, buffSize * 2);
                    buffSize *= 2;
                }
                b[index] = (byte)v;
                index++;
            }
            Array.Resize<byte>(ref b, index);
            // reading final '\n' if '\r' was read
            if (v == '\r')
            {
                // After a carriage return, one more byte is consumed as the line feed of a CRLF
                // pair, so "OK\r\n" yields "OK" and leaves the stream just after the "\n".
                LogEx(LOG_BEGIN + "Reading final newline...");
                v = stdOut.ReadByte();
            }
            string s = Encoding.UTF8.GetString(b);
            LogEx(LOG_BEGIN + "<<< {0}", (s.Length > 128) ? s.Substring(0, 128) + "..." : s);
            // Null comes back only when ReadNullOnEOF is set, no bytes were collected and the last
            // read hit end of stream; otherwise an empty line is returned as an empty string.
            if (ReadNullOnEOF && s == "" && v == -1)
            {
                LogEx(LOG_BEGIN + "ReadLine - END (null)");
                return null;
            }
            LogEx(LOG_BEGIN + "ReadLine - END");
            return s;
        }

        private class ReadLineParams
        {
            public string Text;
            /// <summary>
            /// Starts as true and is replaced by the WPFailed result of ReadLine once a line has
            /// been read.
            /// </summary>
            public bool failed = true;
        }

        private void ReadLineProc(object obj)
        {
            ReadLineParams p = (ReadLineParams)obj;
            p.Text = ReadLine(out p.failed);
        }

        /// <summary>
        /// Runs ReadLine on a separate thread and waits up to the given seconds. On timeout it
        /// returns the literal text "Timeout" with failed set, and the reading thread is left
        /// blocked on stdOut rather than stopped.
        /// </summary>
        public string ReadLineWithTimeout(int TimeoutSeconds, out bool failed)
        {
            try
            {
                ReadLineParams p = new ReadLineParams();
                Thread th = new Thread(ReadLineProc);
                th.Start(p);
                bool res = th.Join(TimeoutSeconds * 1000);
                if (!res)
                {
                    Utils.Log(Utils.LogLevels.Debug, LOG_BEGIN + "Console.ReadLine timeout of {0}s exceeded", TimeoutSeconds);
                    failed = true;
                    return "Timeout";
                }
                failed = p.failed;
                return (p.Text);
            }
            catch (Exception e)
            {
                Utils.Log(Utils.LogLevels.Error, LOG_BEGIN + "ReadLineWithTimeout exception raised: {0}", e.ToString());
                // An exception from starting or joining the thread gives null with failed set,
                // which GetResponse turns into an empty string.
                failed = true;
                return null;
            }
        }

        /// <summary>
        /// Reads a decimal length line and then that many bytes, looping because Read may return
        /// fewer than asked; an empty length line returns null. A null line converts to 0 and
        /// yields an empty array. If the stream ends early, the array keeps its full length with a
        /// zero tail, so length 10 with only 6 bytes available gives 6 data bytes and 4 zeros.
        /// </summary>
        private byte[] ReadBuffer()
        {
            string length = ReadLine();
            LogEx(LOG_BEGIN + "Data length: {0}", length);
            if (length != "")
            {
                int index = 0;
                int len = Convert.ToInt32(length);
                byte[] b = new byte[len];
                LogEx(LOG_BEGIN + "Reading {0}B of data...", len);
                while (len > 0)
                {
                    int read = stdOut.Read(b, index, len);
                    LogEx(LOG_BEGIN + "<<< {0} Bytes", read);
                    if (read == 0)
                        break;
                    index += read;
                    len -= read;
                }
                LogEx(LOG_BEGIN + "{0}B total read", index);
                return b;
            }
            else
                return null;
        }

        public string ReadString()
        {
            LogEx(LOG_BEGIN + "ReadStream - START");
            byte[] b = ReadBuffer();
            // A missing payload, signalled by an empty length line, becomes an empty string.
            string res = b != null ? Encoding.UTF8.GetString(b) : "";
            LogEx(LOG_BEGIN + "<<< {0}", (res.Length > 128) ? res.Substring(0, 128) + "..." : res);
            return res;
        }

        /// <summary>
        /// The destination is truncated first and rewound afterwards, so it must support seeking
        /// and length changes and can be read from the start right away; with no payload it is left
        /// empty.
        /// </summary>
        public void ReadStream(Stream dest)
        {
            LogEx(LOG_BEGIN + "ReadStream - START");
            dest.Seek(0, SeekOrigin.Begin);
            dest.SetLength(0);
            LogEx(LOG_BEGIN + "Destination stream cleaned");
            byte[] b = ReadBuffer();
            if (b != null)
                dest.Write(b, 0, b.Length);
            dest.Seek(0, SeekOrigin.Begin);
            LogEx(LOG_BEGIN + "ReadStream - END");
        }

        public byte[] ReadByteArray()
        {
            LogEx(LOG_BEGIN + "ReadStream - START");
            byte[] b = ReadBuffer();
            LogEx(LOG_BEGIN + "ReadStream - END ({0}B", b == null ? 0 : b.Length);
            return b;
        }

        #region StdErr methods

        /// <summary>
        /// Reads stderr until end of stream, so it blocks until the process closes its error
        /// output, then decodes only the bytes actually filled.
        /// </summary>
        public string ReadError()
        {
            int buffSize = 1024, index = 0;
            byte[] b = new byte[buffSize];
            int v;
            while ((v = stdErr.ReadByte()) != -1)
            {
                if (index >= buffSize - 1)
                    Array.Resize<byte>(ref b, b.Length + 1024);
                b[index++] = (byte)v;
            }
            return Encoding.UTF8.GetString(b, 0, index);
        }

        #endregion

        /// <summary>
        /// Writes straight to the process's standard input with a CRLF terminator, bypassing any
        /// stdIn override and the input dump, then waits for one reply line. A timeout yields
        /// "Timeout", and an exception inside the wait yields an empty string.
        /// </summary>
        public string GetResponse(string Input, int timeout, out bool failed)
        {
            Utils.Log(Utils.LogLevels.Trace, LOG_BEGIN + "Sending command...");
            byte[] InBytes = Encoding.UTF8.GetBytes(Input + "\r\n");
            Stream stdIn = Process.StandardInput.BaseStream;
            stdIn.Write(InBytes, 0, InBytes.Length);
            stdIn.Flush();
            Utils.Log(Utils.LogLevels.Trace, LOG_BEGIN + "Waiting for response...");
            return ReadLineWithTimeout(timeout, out failed) ?? "";
        }

        /// <summary>
        /// Is worker process runnning?
        /// </summary>
        public bool HasExited
        {
            get
            {
                // Refreshes the cached process state first; any exception, including one from a
                // null Process or a process that was never started, is logged and treated as
                // exited.
                try
                {
                    Process.Refresh();
                    return Process.HasExited;
                }
                catch (Exception ex)
                {
                    Utils.Log(Utils.LogLevels.Error,
                                LOG_BEGIN + string.Format("WorkerProcessInfo.get_HasExited caught an exception:\r\n{0}", ex)
                             );
                    return true;
                }
            }
        }

        /// <summary>
        /// Kills the process
        /// </summary>
        public void KillProcess()
        {
            // Status moves to WaitingForExit only after a successful kill; a failure is logged and
            // swallowed, leaving Status unchanged.
            try
            {
                Process.Refresh();
                Utils.Log(LOG_BEGIN + string.Format("Killing process id {0}.", Process.Id));
                Process.Kill();
                Utils.Log(LOG_BEGIN + "Successfully killed process.");
                Status = WorkerProcessStatus.WaitingForExit;
            }
            catch (Exception ex)
            {
                Utils.Log(Utils.LogLevels.Error, LOG_BEGIN + string.Format("Killing process exception: {0}.", ex));
            }
        }

    }
}
