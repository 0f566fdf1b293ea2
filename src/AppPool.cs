#pragma warning disable CS8618
using System;
using System.Threading;

using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Dalvavia
{
	/// <summary>
	/// Pool of worker processes reached over redirected stdin/stdout. Slots are filled lazily by
	/// GetFreeProcess; a null slot has never been started.
	/// </summary>
	public class AppPool
	{
		private WorkerProcessInfo[] _pool;                  // Array of worker processes

		private int _MaxUsageCount = -1;                    // number of uses of single worker process before it's recreated (-1 = endless) 
		private string _ExecPath;                           // Executable path (ex: '/opt/bin/701_wp_pdf')
		private string _WorkingDirectory;                   // Process working directory
		private string _Arguments;                          // Arguments passed to process (ex: '-config my_config_file.conf')
		private bool _WaitForStartupResponse;               // Boolean specifying if Startup response must be received after process is started
		private bool _IgnoreUnexpectedResponse;             // Do not stop worker process in case of unexpected output from WP
		private string _StartupResponse = "";               // Response sent when process is started
 		
		private string _InitCommand = "";                   // Init command/data specific for the appropriate worker process type
		private string _ConfigCommand = string.Empty;       // Config command/data specific for the appropriate worker process type

		/// <summary>
		/// Counts threads inside the GetFreeProcess critical section; it is raised on entry and
		/// lowered on exit.
		/// </summary>
		private int Locker;

		private object GetFreeProcLock = new();

		public bool setDebugLogInProcessCommand = false;        // Set global debug log path before each worker process command
        public bool DontEndOnUnexpectedResponse;


        public AppPool(string ExecPath, string WorkingDirectory, string Arguments)
        {
			Init(ExecPath, WorkingDirectory, Arguments, 32, -1, false, "", "", "", false);
        }
		public AppPool(string ExecPath, string WorkingDirectory, string Arguments, int MaxProcesses) 
		{
			Init(ExecPath, WorkingDirectory, Arguments, MaxProcesses, -1, false, "", "", "", false);
        }

		public AppPool(string ExecPath, string WorkingDirectory, string Arguments, int MaxProcesses, int MaxUsageCount)
		{
			Init(ExecPath, WorkingDirectory, Arguments, MaxProcesses, MaxUsageCount, false, "", "", "", false);
		}

		public AppPool(string ExecPath, string WorkingDirectory, string Arguments, int MaxProcesses, int MaxUsageCount, bool WaitForStartupResponse, string StartupResponse)
		{
			Init(ExecPath, WorkingDirectory, Arguments, MaxProcesses, MaxUsageCount, WaitForStartupResponse, StartupResponse, "", "", false);
		}

		public AppPool(string ExecPath, string WorkingDirectory, string Arguments, int MaxProcesses, int MaxUsageCount, bool WaitForStartupResponse, string StartupResponse, bool IgnoreUnexpectedResponse)
		{
			Init(ExecPath, WorkingDirectory, Arguments, MaxProcesses, MaxUsageCount, WaitForStartupResponse, StartupResponse, "", "", IgnoreUnexpectedResponse);
		}

		public AppPool(string ExecPath, string WorkingDirectory, string Arguments, int MaxProcesses, int MaxUsageCount, bool WaitForStartupResponse, string StartupResponse, string InitCommand, bool IgnoreUnexpectedResponse)
		{
			Init(ExecPath, WorkingDirectory, Arguments, MaxProcesses, MaxUsageCount, WaitForStartupResponse, StartupResponse, InitCommand, "", IgnoreUnexpectedResponse);
		}

		public AppPool(string ExecPath, string WorkingDirectory, string Arguments, int MaxProcesses, int MaxUsageCount, bool WaitForStartupResponse, string StartupResponse, string InitCommand, string ConfigCommand, bool IgnoreUnexpectedResponse)
		{
			Init(ExecPath, WorkingDirectory, Arguments, MaxProcesses, MaxUsageCount, WaitForStartupResponse, StartupResponse, InitCommand, ConfigCommand, IgnoreUnexpectedResponse);
		}

		private void Init(string ExecPath, string WorkingDirectory, string Arguments, int MaxProcesses, int MaxUsageCount, bool WaitForStartupResponse, string StartupResponse, string InitCommand, string ConfigCommand, bool IgnoreUnexpectedResponse)
		{
			// Checked once here and again in ProcessCommand, so a missing executable fails
			// construction rather than the first request.
			if (!File.Exists(ExecPath))
				throw new FileNotFoundException(String.Format("Worker process not found: '{0}'", ExecPath));			
			
			// Hide password in arguments
			_Arguments = Arguments;
			// Only this masked copy is logged; the real password reaches the process solely
			// through PasswordMatchEvaluator when it starts.
			string SafeArguments = new Regex("PWD\\(.*?\\)").Replace(Arguments, "***");

			Utils.Log(Utils.LogLevels.Info, "Creating application pool for {0}", Path.GetFileName(ExecPath));
			Utils.Log(Utils.LogLevels.Info, " - Executable path: '{0}'", _ExecPath = ExecPath);
			Utils.Log(Utils.LogLevels.Info, " - Working dir: '{0}'", _WorkingDirectory = WorkingDirectory);
			Utils.Log(Utils.LogLevels.Info, " - Arguments: '{0}'", SafeArguments);
			Utils.Log(Utils.LogLevels.Info, " - WaitForStartupResponse: {0}", _WaitForStartupResponse = WaitForStartupResponse);
			Utils.Log(Utils.LogLevels.Info, " - IgnoreUnexpectedResponse: '{0}", _IgnoreUnexpectedResponse = IgnoreUnexpectedResponse);
			Utils.Log(Utils.LogLevels.Info, " - MaxUsageCount: {0}", _MaxUsageCount = MaxUsageCount);
			Utils.Log(Utils.LogLevels.Info, " - StartupResponse: '{0}'", _StartupResponse = StartupResponse);

			// Log length of configuration commands (they may contain sensitive data)
			Utils.Log(Utils.LogLevels.Info, " - MaxProceses: {0}", MaxProcesses);
			// Only the length is logged because these commands may carry secrets; for example a
			// 120-character command logs as "120B".
			Utils.Log(Utils.LogLevels.Info, " - InitCommand: {0}", !String.IsNullOrEmpty(InitCommand) ? InitCommand.Length + "B" : "null");
			_InitCommand = InitCommand;
			Utils.Log(Utils.LogLevels.Info, " - ConfigCommand: {0}", !String.IsNullOrEmpty(ConfigCommand) ? ConfigCommand.Length + "B" : "null");
			_ConfigCommand = ConfigCommand;

			// MaxProcesses fixes the slot count and never changes afterwards, so a zero value
			// leaves GetFreeProcess without any free slot.
			_pool = new WorkerProcessInfo[MaxProcesses];
		}

		~AppPool()
		{
		}

		// Regex replacer for PWD(xxx) fragments in commands.
		// Removes PWD() wrapper and returns data inside brackets 
		string PasswordMatchEvaluator(Match match)
		{
			// Returns the text between the first '(' and the first ')' after it, so "PWD(abc)"
			// becomes "abc". A password that contains ')' is cut at that character.
			int PwdStart = match.Value.IndexOf('(');
			int PwdEnd = match.Value.IndexOf(')', PwdStart);

			return match.Value.Substring(PwdStart + 1, PwdEnd - PwdStart - 1);
		}

		/// <summary>
		/// Runs on its own thread for each worker and logs every stderr line until the stream ends
		/// when the process exits.
		/// </summary>
		void StdErrorHandler(object obj)
		{
			Process ProcessInstance = (Process)obj;
			StreamReader sr = ProcessInstance.StandardError;

			String Line;
			String FileName = Path.GetFileName(ProcessInstance.StartInfo.FileName);

			Utils.Log(Utils.LogLevels.Error, "Monitoring stderr of {0}, processID = {1}", FileName, ProcessInstance.Id);

			while ((Line = sr.ReadLine()) != null)
				Utils.Log(Utils.LogLevels.Error, "{0} error: {1}", FileName, Line);			
		}


		
		
		/// <summary>
		/// Limits the "all busy" message to at most one per 60 seconds, because GetProcess polls
		/// every 100 ms.
		/// </summary>
		private DateTime LastBusyLog = DateTime.MinValue;

		/// <summary>
		/// Returns reference to unused worker process instance
		/// </summary>
		/// <returns></returns>
		private WorkerProcessInfo? GetFreeProcess()
		{
			String Result = "";
			WorkerProcessInfo? wp = null;

			lock (GetFreeProcLock)
			{
				Locker++;

				try
				{
					int i = 0;
					// find first empty, waiting or exitted slot
					for (i = 0; i < _pool.Length; i++)
					{
						// The first match wins. Empty, idle and exited slots count as free, so an
						// exited worker is replaced in its old slot.
						if (_pool[i] == null || _pool[i].Status == WorkerProcessStatus.WaitingForCommand || _pool[i].HasExited)
							break;
					}

					// Free process not found
					if (i == _pool.Length)
					{
						if ((DateTime.Now - LastBusyLog).TotalSeconds > 60)
						{
							Utils.Log("AppPool - All processes are busy");
							LastBusyLog = DateTime.Now;
						}
						wp = null;
					}

					// Process reference is empty, creating new one
					else if (_pool[i] == null || _pool[i].Process == null || _pool[i].HasExited)
					{
						// Exit details are read inside try/catch because ExitCode and ExitTime can
						// throw for a process that is gone or no longer accessible.
						if (_pool[i] != null && _pool[i].Process != null && _pool[i].HasExited)
						{
							try
							{
								Utils.Log("AppPool - Process #{0} exitted. ExitCode = {1}, ExitTime = {2}", i, _pool[i].Process.ExitCode, _pool[i].Process.ExitTime);
							}
							catch { }
						}

						Utils.Log("AppPool - Creating new process in slot #{0}", i);
						_pool[i] = new WorkerProcessInfo();
						_pool[i].IgnoreUnexpectedLines = _IgnoreUnexpectedResponse;

						Process? p = _pool[i].Process = new Process();
						// The real arguments with the PWD() wrappers removed are passed to the
						// process; SafeArguments is used only for logging.
						string PasswordProtectedArguments = new Regex("PWD\\(.*?\\)").Replace(_Arguments, new MatchEvaluator(PasswordMatchEvaluator));
						string SafeArguments = new Regex("PWD\\(.*?\\)").Replace(_Arguments, "***");

						p.StartInfo.FileName = _ExecPath;

						if (_WorkingDirectory != null && _WorkingDirectory != "")
							p.StartInfo.WorkingDirectory = _WorkingDirectory;
						
						p.StartInfo.Arguments = PasswordProtectedArguments;
						Utils.Log("Starting process {0} {1}", p.StartInfo.FileName, SafeArguments);
						p.StartInfo.UseShellExecute = false;
						p.StartInfo.RedirectStandardInput = true;
						p.StartInfo.RedirectStandardOutput = true;
						p.StartInfo.RedirectStandardError = true;
						p.StartInfo.CreateNoWindow = true;
						p.StartInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;
						p.StartInfo.StandardErrorEncoding = System.Text.Encoding.UTF8;

						p.Start();

						Utils.Log("Default StandardInput.AutoFlush = {0}", p.StandardInput.AutoFlush);
						// Each command must reach the worker immediately; without flushing, the
						// worker waits for input while the caller waits for its reply.
						p.StandardInput.AutoFlush = true;

						// With logging on, stderr is consumed here from the start; otherwise it is
						// left for the startup-failure path to read and drained once the worker
						// has started, so a worker that writes heavily to it never blocks on a
						// full pipe.
						if (Configuration.GetBool("LogStdErrOfWorkerProcesses", false))
						{
							Thread ErrorCatcher = new Thread(new ParameterizedThreadStart(StdErrorHandler));
							ErrorCatcher.Start(p);
						}

						// wait for process initialization
						if (_WaitForStartupResponse && _StartupResponse != "")
						{
							Utils.Log("Waiting for worker process startup response...");
							string Line = "";
							while (true)
							{
								Line = p.StandardOutput.ReadLine();
								// Lines before the startup banner are skipped only when unexpected
								// output is ignored; otherwise the first line must be the banner.
								// A null line means end of stream, which breaks out of the loop.
								if (!_IgnoreUnexpectedResponse || Line == null || Line.StartsWith(_StartupResponse)) break;
								Utils.Log("Skipping WP response: {0}", Line);
							}

							Utils.Log("Worker process response: '{0}'", Line);

							// Check for ready response
							p.Refresh();
							bool HasExited = p.HasExited;
							Utils.Log(Utils.LogLevels.Info, "HasExited = {0}", HasExited);

							if (HasExited)
							{
								Result = String.Format("Unable to start worker process: {0} {1}", _ExecPath, SafeArguments);

								// Get error message, first from standard error, if not empty, then from standard output
								string ErrorMessage = p.StandardError.ReadToEnd();
								// stderr is preferred. Otherwise the line already consumed is put
								// back in front of the remaining stdout so the message is
								// complete.
								if (ErrorMessage == "") 
									ErrorMessage = (Line ?? "") + p.StandardOutput.ReadToEnd();

								if (ErrorMessage != "")
									Result += ". Process returned error: " + ErrorMessage.Replace("\r\n", "; ").Replace('\t', ' ');
							}
							else
							{
								// Trim possible CR, LF, CRLF separator
								Line = Line.TrimEnd(new char[] { '\r', '\n' });

								// Report error if first line is not as desired
								if (Line != _StartupResponse)
									Result = String.Format("Unexpected worker process response: '{0}'", Line);
							}

							Utils.Log(Utils.LogLevels.Info, "StartupError = '{0}'", Result);
						}

						// A startup failure leaves the slot holding an exited process, so the next
						// call logs its exit details and starts a new one.
						if (Result == "")
						{
							// The slot is marked Assigned before the init and config commands are
							// sent, so no other caller can take it while it is being set up.
							_pool[i].Status = WorkerProcessStatus.Assigned;
							wp = _pool[i];

							Utils.Log("AppPool - process created, ID = {0}", wp != null ? wp.Process.Id.ToString() : "(null)");

							if (!Configuration.GetBool("LogStdErrOfWorkerProcesses", false))
								p.BeginErrorReadLine();

							// Send init command
							if (!String.IsNullOrEmpty(_InitCommand))
							{
								Utils.Log(Utils.LogLevels.Trace, "Sending init command...");
								wp.WriteString(_InitCommand);
								wp.CheckResponseError("AdES_WP response");
								Utils.Log(Utils.LogLevels.Trace, "Init command sent");
							}

							// Send config command
							if (!String.IsNullOrEmpty(_ConfigCommand) && !_ConfigCommand.Trim().Equals("AdES_WP_config"))
							{
								Utils.Log(Utils.LogLevels.Trace, "Sending config command...");
								wp.WriteString(_ConfigCommand);
								wp.CheckResponseError("AdES_WP response");
								Utils.Log(Utils.LogLevels.Trace, "Config command sent");
							}
						}
					}
					else
					{					
						Utils.Log("AppPool - Returning worker process #{0}", i);
						_pool[i].Status = WorkerProcessStatus.Assigned;
						wp = _pool[i];
					}

				}
				catch (Exception E)
				{
					Utils.Log(Utils.LogLevels.Error, "AppPool - Exception in GetFreeProcess: {0}", E.ToString());
					// Only a failed init or config command leaves wp set: that worker is killed and
					// the failure is reported like a startup failure.
					if (wp != null)
					{
						wp.KillProcess();
						Result = E.Message;
					}
				}

				Locker--;

			}

			if (Result != "")
				throw new System.InvalidOperationException(Result);

			return wp;
		}


		/// <summary>
		/// Returns a reference to an AppPool process instance. Waits until the process is there.
		/// </summary>
		/// <returns></returns>
		public WorkerProcessInfo? GetProcess()
		{
			WorkerProcessInfo? wp = null;
			
			Utils.Log("Waiting for free worker process...");

			DateTime start = DateTime.Now;
			// The first startup failure is tolerated and retried once after 100 ms; a second
			// failure propagates to the caller.
			bool RetryAllowed = true;
			do
			{
				try
				{
					wp = GetFreeProcess();
					if (wp != null)
						break;
				}
				catch (InvalidOperationException E)
				{
					if (RetryAllowed)
						RetryAllowed = false;
					else
						throw E;
				}

				// Process pool is full, wait until some process is freed
				Thread.Sleep(100);

			} while (true);

			Utils.Log("Free worker process received in {0}ms", (DateTime.Now - start).TotalMilliseconds);

			if (wp != null)
				wp.Status = WorkerProcessStatus.Working;

			return wp;
		}

		/// <summary>
		/// SetAsExitting marks the worker WaitingForExitCode, which GetFreeProcess never hands out
		/// until the process has exited and the slot is replaced.
		/// </summary>
		public void FreeProcess(WorkerProcessInfo? wp, bool SetAsExitting)
		{
			if (wp != null)
				wp.Status = SetAsExitting ? WorkerProcessStatus.WaitingForExitCode : WorkerProcessStatus.WaitingForCommand;
		}

		public void FreeProcess(WorkerProcessInfo wp)
		{
			FreeProcess(wp, false);
		}


		

		/// <summary>
		/// Processes an input comand and returns the result
		/// </summary>
		/// <param name="Input">Input command</param>
		/// <param name="Output">Process output</param>
		public int ProcessCommand(string Input, out string Output, int timeout = -1)
        {
            Output = "";
            DateTime start = DateTime.Now;

            Utils.Log("AppPool.ProcessCommand({0}) - START", Input);
            // A zero or negative timeout falls back to the configured default of 300 seconds.
            if (timeout <= 0)
                timeout = Configuration.GetInt("DefaultConversionTimeoutSec", 300);

            if (!File.Exists(_ExecPath))
            {
                Utils.Log(Utils.LogLevels.Error, "AppPool.ProcessCommand({0}) - ERROR, file not found: {1}", Input, _ExecPath);
                return 1;
            }

            WorkerProcessInfo? wp = GetProcess();

            if (wp == null)
                return 2;

            // The count rises before the command is sent, so a command that times out still counts
            // as a use.
            wp.UsageCount++;

            bool bTimeout = false;

            // Set debug log directory in SignPDF worker process
            for (int i = 0; setDebugLogInProcessCommand && i < _pool.Length; i++)
            {
                wp.GetResponse("SetDebugLogID|" + Utils.LogID, timeout, out bTimeout);
                if (!bTimeout && Configuration.GetBool("DebugLogSignPDF", true))
                    wp.GetResponse("SetDebugLogSignPDF|true", timeout, out bTimeout);
                if (!bTimeout)
                    break;
                wp.KillProcess();
                wp = GetProcess();
            }

            Output = wp.GetResponse(Input, timeout, out bTimeout);

            // Check out for possible timeout -> worker process is frozen, terminate it.
            if (Output == "Timeout")
            {
                wp.KillProcess();

                return 3;
            }

            // Once uses exceed the limit, for example 11 uses with a limit of 10, the worker is
            // told to exit. With the default of -1 workers are never retired.
            // The command's own timeout flag is kept; the Exit reply does not change it.
            bool retired = _MaxUsageCount > 0 && wp.UsageCount > _MaxUsageCount;
            if (retired)
            {
                wp.GetResponse("Exit", timeout, out _);
            }


            // A retired worker, or status code 128 in any pipe-separated field, marks the worker
            // as exiting, so it is not reused before it is restarted.
            this.FreeProcess(wp, retired || !String.IsNullOrEmpty(Output) && Output.Split('|').Contains("128")); // 128 - exit after usage count reach exceeded
            double time = (DateTime.Now - start).TotalMilliseconds;
            Utils.Log("AppPool.ProcessCommand finished in {0}ms", time);

            if (Output == null)
            {
                Utils.Log("ReadLine returned null !!!");
                Output = "";
            }

            Utils.Log("AppPool.ProcessCommand - END('{0}')", Output.Length < 32 ? Output : Output.Substring(0, 32) + "...");

            // Returns 0 on success, 1 if the executable is missing, 2 on no worker or a timeout
            // flag, and 3 on a literal "Timeout" reply.
            return !bTimeout ? 0 : 2;
        }

		/// <summary>
		/// Parses response from worker process in format HEADER|STATUS|ERROR_MESSAGE
		/// </summary>
		/// <param name="Response">Process response</param>
		/// <param name="ExpectedHeader">Expected header</param>
		/// <param name="StatusMessage">Error message if status != Ok</param>
		/// <returns>Status code</returns>
		public int ParseResponse(string Response, string ExpectedHeader, out string StatusMessage)
		{
			StatusMessage = "";
			string[] Data = Response.Split(new char[] {'|'});
			// At least HEADER|STATUS is required; for example "X|0" with header "X" returns 0 and
			// an empty message.
			if (Data.Length < 2 || Data[0] != ExpectedHeader)
				throw new Exception(String.Format("Unexpected worker process response: '{0}'", Response));
			
			int Status = 0;
			try
			{
				Status = Convert.ToInt32(Data[1]);
			}
			catch (Exception E)
			{
				throw new Exception("Error parsing worker process status code: " + E.Message);
			}

			if (Data.Length > 2)
				StatusMessage = Data[2];

			Utils.Log("AppPool.ParseResponse returning {0} ({1})", Status, StatusMessage);

			return Status;
		}

		/// <summary>
		/// Closing stdin signals end of input to each started worker; the processes are neither
		/// waited for nor killed here.
		/// </summary>
		public void Recycle()
		{
			int exitted = 0;
			foreach (WorkerProcessInfo? wp in _pool)
				if (wp != null && wp.Process != null && wp.Process.StandardInput != null && wp.Process.StandardInput.BaseStream != null)
				{
					try
					{
						Utils.Log("Closing stdin stream of process #{0}", wp.Process.Id);
						wp.Process.StandardInput.BaseStream.Close();
						exitted++;
					}
					catch (Exception e)
					{
						Utils.Log(Utils.LogLevels.Error, "Exception raised: {0}", e.ToString());
					}
				}			

			Utils.Log("AppPool.Recycle - {0} processes detached", exitted);
		}

		private static void WatchDogThread(object param)
		{
		}

		
	}
}
