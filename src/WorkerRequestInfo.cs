/*
 * Runs the same worker protocol over streams assigned from outside instead of a process's pipes.
 * Its stream properties return only the assigned fields, and its line reader never consults the
 * process. Response checking skips lines that begin with StartupResponse and treats any empty line
 * as the end of the worker.
 */
using System;
using System.Text;
using System.IO;

namespace Dalvavia
{
    public class WorkerRequestInfo : WorkerProcessInfo
    {
        private const string LOG_BEGIN = "WorkerRequestInfo::";

        #region - overridden streams

        /// <summary>
        /// Unlike the base properties, these have no fallback to Process, so each stream must be
        /// assigned before use or reads and writes hit a null reference.
        /// </summary>
        public override Stream stdIn
        {
            get { return _stdIn; }
            set { _stdIn = value; }
        }
        public override Stream stdOut
        {
            get { return _stdOut; }
            set { _stdOut = value; }
        }
        public override Stream stdErr
        {
            get { return _stdErr; }
            set { _stdErr = value; }
        }
        #endregion

        public override void CheckResponseError(string header)
        {
            Utils.Log(LOG_BEGIN + "CheckResponseError({0}) - START", header);
            int q = header.Trim().IndexOf(' ');

            // The timeout setting is looked up from the header's first word plus "_Timeout", as in
            // the base class. When it is zero, the response is read and parsed inline, and a
            // nonzero Error is thrown as WorkerProcessException.
            int watchdogTimeout = Configuration.GetInt((q > 0 ? header.Substring(0, q) : header) + "_Timeout", 0);
            CheckResponseErrorParam param = new CheckResponseErrorParam { Header = header };
            if (watchdogTimeout == 0) // watchdog not applicable
            {
                CheckResponseError_internal(param);
                Utils.Log(LOG_BEGIN + "CheckResponseError_internal finished, Error = {0}, InternalError = {1}, ErrorMessage = '{2}'",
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
                if (param.Error != 0)
                {
                    Utils.Log(Utils.LogLevels.Warning, LOG_BEGIN + "Throwing WorkerProcessException...");
                    throw new WorkerProcessException(param.ErrorMessage.Trim(), param.Error, param.InternalError);
                }

                Utils.Log(LOG_BEGIN + "CheckResponseError - END");
            }
        }

        /// <summary>
        /// Prefix of lines that CheckResponseError_internal skips while waiting for the header. It
        /// must be set before a response is checked, because StartsWith with a null prefix throws
        /// and the read then ends as Error 1.
        /// </summary>
        public string StartupResponse
        {
            get;
            set;
        }

        /// <summary>
        /// Parses like the base version, but the loop differs in two ways. Any empty or null line
        /// counts as the worker having exited, with no process check. Lines starting with
        /// StartupResponse are skipped before the header test, so such a line is skipped even if it
        /// also starts with the header.
        /// </summary>
        protected override void CheckResponseError_internal(object param)
        {
            CheckResponseErrorParam p = param == null ? new CheckResponseErrorParam() : (CheckResponseErrorParam)param;
            try
            {
                string s = "";
                while (true)
                {
                    s = ReadLine();

                    // is worker process alive?
                    if (String.IsNullOrEmpty(s))
                    {
                        string message = "Worker process exited unexpectedly";
                        Utils.Log(Utils.LogLevels.Warning, LOG_BEGIN + "CheckResponseError_internal: " + message);
                        throw new Exception(message);
                    }

                    // is it the real response?
                    if (s.StartsWith(StartupResponse))
                        continue;
                    else if (!s.StartsWith(p.Header))
                    {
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
                // Fields follow the base format: "hdr|0" gives Error 0 and an empty message,
                // "hdr|3|failed" gives Error 3 and "failed", and "hdr|3|7|code 9: x" gives
                // InternalError 7 and message "x".
                p.Error = r.Length > 1 ? Convert.ToInt32(r[1]) : -1;
                if (r.Length > 3)
                {
                    p.InternalError = Convert.ToInt32(r[2]);
                    p.ErrorMessage = r[3];
                    if (p.ErrorMessage.StartsWith("code "))
                    {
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

        /// <summary>
        /// Uses the same byte-wise reading and CRLF handling as the base ReadLine, but never
        /// consults the process, so WPFailed is always false and no Process needs to be set.
        /// </summary>
        public override string ReadLine(out bool WPFailed)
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
                    break; // stop reading
                }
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
                LogEx(LOG_BEGIN + "Reading final newline...");
                v = stdOut.ReadByte();
            }
            string s = Encoding.UTF8.GetString(b);
            LogEx(LOG_BEGIN + "<<< {0}", (s.Length > 128) ? s.Substring(0, 128) + "..." : s);
            if (ReadNullOnEOF && s == "" && v == -1)
            {
                LogEx(LOG_BEGIN + "ReadLine - END (null)");
                return null;
            }
            LogEx(LOG_BEGIN + "ReadLine - END");
            return s;
        }
    }
}
