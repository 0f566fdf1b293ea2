using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;
using static Dalvavia.Tests.TestFiles;

namespace Dalvavia.Tests
{
    public class WorkerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test starts from an empty settings file
        /// and thus default settings.
        /// </summary>
        public WorkerTests()
        {
            Settings("");
        }

        public void Dispose()
        {
            // Sends logging back to standard error after tests that set a log folder.
            Utils.LogDir = "";
        }

        [Fact]
        public void AppPoolRunsCommandOnPooledWorker()
        {
            AppPool pool = new AppPool(Worker, "", "READY", 1, -1, true, "READY", "AdES_WP|0|init", "AdES_WP|0|config", false);

            Assert.Equal(0, pool.ProcessCommand("Sign|0|Hello World", out string output));
            Assert.Equal("Sign response|0|hello world", output);
            // The status is the field after the first bar, and the message is the rest after the
            // second bar.
            Assert.Equal(0, pool.ParseResponse(output, "Sign response", out string message));
            Assert.Equal("hello world", message);
            // The same process answers, and it got the init and config commands before.
            Assert.Equal(0, pool.ProcessCommand("Last", out output));
            Assert.Equal("Last response|0|sign|0|hello world", output);
            // More stderr text than a pipe holds, with stderr logging off.
            Assert.Equal(0, pool.ProcessCommand("Stderr|" + new string('x', 100000), out output, 5));
            pool.Recycle();
        }

        [Fact]
        public void PoolRetiresAndReplacesWorkers()
        {
            // With 1 as the fifth argument the first process does not stay in service: once B is
            // answered it is WaitingForExitCode, and "Last" then sees no earlier command, so a new
            // worker answered.
            AppPool pool = new AppPool(Worker, "", "", 1, 1);
            WorkerProcessInfo wp = pool.GetProcess();
            pool.FreeProcess(wp);
            pool.ProcessCommand("A|0|one", out string output);
            Assert.Equal(0, pool.ProcessCommand("B|0|two", out output));
            Assert.Equal("B response|0|two", output);
            Assert.Equal(WorkerProcessStatus.WaitingForExitCode, wp.Status);
            pool.ProcessCommand("Last", out output);
            Assert.Equal("Last response|0|", output);

            pool = new AppPool(Worker, "", "", 2);
            // The empty previous command in the reply to "Last" shows that the process which
            // handled A is not the one answering.
            pool.ProcessCommand("A|128|bye", out output);
            pool.ProcessCommand("Last", out output);
            Assert.Equal("Last response|0|", output);
            pool.Recycle();

            pool = new AppPool(Worker, "", "", 1);
            // After this call the next "Last" again reaches a worker that saw no earlier command.
            Assert.Equal(3, pool.ProcessCommand("Sleep|3", out output, 1));
            Assert.Equal(0, pool.ProcessCommand("Last", out output));
            Assert.Equal("Last response|0|", output);
            wp = pool.GetProcess();
            pool.FreeProcess(wp);
            pool.Recycle();
            // Recycle also ends a process that was freed back to the pool.
            Assert.True(wp.Process.WaitForExit(5000));

            // A missing executable is reported by the constructor, before any command is sent.
            Assert.Throws<FileNotFoundException>(() => new AppPool("/nonexistent/worker", "", ""));

            pool = new AppPool(Worker, "", "--fail boom", 1, -1, true, "READY");
            // The worker's own failure text ends up in the exception message.
            Exception e = Assert.Throws<InvalidOperationException>(() => pool.ProcessCommand("A", out output));
            Assert.StartsWith("Unable to start worker process", e.Message);
            Assert.Contains("boom", e.Message);

            pool = new AppPool(Worker, "", "", 1, -1, false, "", "AdES_WP|1|bad init", false);
            // A nonzero status in the reply to the init command stops the command, with the text
            // after the status as the message.
            e = Assert.Throws<InvalidOperationException>(() => pool.ProcessCommand("A", out output));
            Assert.Equal("bad init", e.Message);
        }

        [Fact]
        public void WorkerProcessInfoSpeaksTheProtocol()
        {
            AppPool pool = new AppPool(Worker, "", "");
            WorkerProcessInfo wp = pool.GetProcess();

            // The newline inside the formatted command does not end it early: the reply carries
            // "Hi" and "There" joined on one line.
            wp.WriteCommand("Cmd|0|Hi\n{0}", "There");
            Assert.Equal("Cmd response|0|hithere", wp.ReadLine());

            byte[] data = { 0, 10, 13, 255 };
            MemoryStream dest = new MemoryStream();
            wp.WriteCommand("Echo");
            // Binary data travels as a length line followed by raw bytes, as the dump in
            // InputIsDumpedWhenEnabled shows, so bytes 10 and 13 survive; WriteStream returns the
            // count sent.
            Assert.Equal(4, wp.WriteStream(new MemoryStream(data)));
            wp.ReadStream(dest);
            Assert.Equal(data, dest.ToArray());
            wp.WriteCommand("Echo");
            wp.WriteByteArray(Encoding.UTF8.GetBytes("žluťoučký"));
            Assert.Equal("žluťoučký", wp.ReadString());
            wp.WriteCommand("Echo");
            // A null array is sent as empty and comes back with length zero.
            wp.WriteByteArray(null);
            Assert.Empty(wp.ReadByteArray());

            wp.WriteString("X|0|ok");
            // Status 0 passes without an exception.
            wp.CheckResponseError("X response");
            // With a nonzero status the next two fields become Error and InternalError, and the
            // "code 7: " prefix is stripped from the message.
            wp.WriteString("X|5|12|code 7: bad input");
            WorkerProcessException e = Assert.Throws<WorkerProcessException>(() => wp.CheckResponseError("X response"));
            Assert.Equal((5, 12, "bad input"), (e.Error, e.InternalError, e.Message));

            wp.KillProcess();
            Assert.True(wp.Process.WaitForExit(5000));
        }

        [Fact]
        public void WatchdogKillsSilentWorker()
        {
            // A Sleep_Timeout of 1 makes the wait for the three-second sleeper fail; the worker is
            // then marked WaitingForExit and its process ends.
            Settings("<Sleep_Timeout>1</Sleep_Timeout>");
            WorkerProcessInfo wp = new AppPool(Worker, "", "").GetProcess();

            wp.WriteString("Sleep|3");
            Assert.Throws<TimeoutException>(() => wp.CheckResponseError("Sleep response"));
            Assert.Equal(WorkerProcessStatus.WaitingForExit, wp.Status);
            Assert.True(wp.Process.WaitForExit(5000));
        }

        [Fact]
        public void InputIsDumpedWhenEnabled()
        {
            string dir = NewLogDir();
            Settings("<DumpWPInput>true</DumpWPInput>");
            AppPool pool = new AppPool(Worker, "", "");
            WorkerProcessInfo wp = pool.GetProcess();

            wp.WriteCommand("Echo");
            wp.WriteByteArray(new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, wp.ReadByteArray());
            // The dump holds only what was written to the worker: the command line, the length
            // line "3" and the raw bytes, but not the reply.
            Assert.Equal(Encoding.UTF8.GetBytes("Echo\n3\n").Concat(new byte[] { 1, 2, 3 }), File.ReadAllBytes(dir + "WP_input.bin"));
            pool.Recycle();
        }

        [Fact]
        public void WorkerRequestInfoReadsAssignedStreams()
        {
            MemoryStream stdIn = new MemoryStream();
            // No process is involved: the streams are set directly, and the "READY" line is
            // consumed as the startup response before the first reply.
            WorkerRequestInfo wr = new WorkerRequestInfo
            {
                StartupResponse = "READY",
                stdIn = stdIn,
                stdOut = new MemoryStream(Encoding.UTF8.GetBytes("READY\nX response|0|ok\n\n")),
                stdErr = new MemoryStream(Encoding.UTF8.GetBytes("oops\n"))
            };

            wr.WriteCommand("X|0|ok");
            Assert.Equal("X|0|ok\n", Encoding.UTF8.GetString(stdIn.ToArray()));
            wr.CheckResponseError("X response");
            // Past the reply only an empty line and the stream's end remain, which count as the
            // worker having exited.
            WorkerProcessException e = Assert.Throws<WorkerProcessException>(() => wr.CheckResponseError("X response"));
            Assert.Equal("Worker process exited unexpectedly", e.Message);
            Assert.Equal("oops\n", wr.ReadError());
        }

        [Fact]
        public void PasswordIsHiddenAndWorkerOutputIsLogged()
        {
            string dir = NewLogDir();
            Settings("<LogStdErrOfWorkerProcesses>true</LogStdErrOfWorkerProcesses>");
            Utils.LogID = "log42";
            // The worker is started with "READY PWD(secret)" but is expected to answer "READY
            // secret", so it gets the arguments without the PWD( ) wrapper, while the log shows
            // them as "READY ***".
            AppPool pool = new AppPool(Worker, "", "READY PWD(secret)", 1, -1, true, "READY secret") { setDebugLogInProcessCommand = true };

            Assert.Equal(0, pool.ProcessCommand("Stderr|oops", out string output));
            Assert.Equal("Stderr response|oops", output);
            Assert.Equal(0, pool.ProcessCommand("Last", out output));
            // With setDebugLogInProcessCommand on, a debug-log command reaches the worker ahead of
            // the command, so "Last" reports that one.
            Assert.Equal("Last response|0|setdebuglogsignpdf|true", output);
            WorkerProcessInfo wp = pool.GetProcess();
            wp.ExtLogging = true;
            // With ExtLogging on, commands are logged after ">>> ", and the values put in through
            // "{0}" are logged as "***".
            wp.WriteCommand("sign|{0}|doc", "key1");
            wp.WriteCommand("load pfxpass={0}", "key2");
            pool.Recycle();

            string log = "";
            // Worker stderr reaches the log later, so the file is polled for up to five seconds.
            for (int i = 0; i < 50 && !log.Contains("worker.sh error: oops"); i++, Thread.Sleep(100))
                log = File.ReadAllText(dir + "Dalvavia.log");
            Assert.Contains("worker.sh error: oops", log);
            Assert.Contains("Arguments: 'READY ***'", log);
            Assert.Contains(">>> sign|***|doc|", log);
            // Neither key value appears anywhere in the log.
            Assert.DoesNotContain("key", log);
        }
    }
}
