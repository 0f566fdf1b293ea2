using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Dalvavia.Versioning;

namespace Dalvavia.Example
{
    /// <summary>
    /// Usage: mono Example.exe [--cert FILE] COMMAND...
    /// Prints the QcStatements of the certificate, the Windows version that the stand-in reports,
    /// and the reply of a pooled stand-in worker (stubs/worker.sh) to each command.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            int first = 0;
            if (args.Length > 1 && args[0] == "--cert")
            {
                string[] statements = ASN1.ParseQcStatements(new X509Certificate2(args[1]), out bool isOnSecureDevice, out bool isQualified, out string qcType);
                Console.WriteLine("QcStatements: {0}", String.Join(", ", statements));
                Console.WriteLine("Qualified: {0}, on secure device: {1}, type: {2}", isQualified, isOnSecureDevice, qcType);
                first = 2;
            }
            Console.WriteLine("Operating system: {0}", VersionWindows.GetOperatingSystem());

            AppPool pool = new AppPool(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "worker.sh"), "", "");
            for (int i = first; i < args.Length; i++)
            {
                int result = pool.ProcessCommand(args[i], out string reply);
                int status = pool.ParseResponse(reply, args[i].Split('|')[0] + " response", out string message);
                Console.WriteLine("{0} -> {1} (result {2}, status {3}, message '{4}')", args[i], reply, result, status, message);
            }
            pool.Recycle();
        }
    }
}
