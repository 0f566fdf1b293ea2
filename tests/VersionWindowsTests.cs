using System;
using System.IO;
using Dalvavia.Versioning;
using Microsoft.Win32;
using Xunit;

namespace Dalvavia.Tests
{
    /// <summary>
    /// VersionWindows reads the version once, so each case runs in a new AppDomain, against the
    /// stand-ins for ntdll.dll and user32.dll (stubs/*.c) and Mono's registry in a folder of the test.
    /// </summary>
    public class VersionWindowsTests
    {
        static string InNewDomain(CrossAppDomainDelegate callback)
        {
            AppDomain domain = AppDomain.CreateDomain("VersionWindows", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                // The callback runs inside the new domain and leaves its answer in that domain's
                // data under "result", which is read back before the unload.
                domain.DoCallBack(callback);
                return (string)domain.GetData("result");
            }
            finally
            {
                // Unloading in finally drops the cached version even when the callback throws.
                AppDomain.Unload(domain);
            }
        }

        static void OperatingSystem()
        {
            // Gives for example "Windows 10 10.0.19045 True", the last field being IsWorkstation.
            AppDomain.CurrentDomain.SetData("result", String.Format("{0} {1}.{2}.{3} {4}", VersionWindows.GetOperatingSystem(),
                VersionWindows.MajorVersion, VersionWindows.MinorVersion, VersionWindows.BuildNumber, VersionWindows.IsWorkstation));
        }

        /// <summary>
        /// suiteMask and serverR2 default to "0", so only the cases that name them report a suite
        /// or an R2 value.
        /// </summary>
        static string Windows(string version, int productType, string suiteMask = "0", string serverR2 = "0")
        {
            Environment.SetEnvironmentVariable("WINDOWS_VERSION", version);
            Environment.SetEnvironmentVariable("WINDOWS_PRODUCT_TYPE", productType.ToString());
            Environment.SetEnvironmentVariable("WINDOWS_SUITE_MASK", suiteMask);
            Environment.SetEnvironmentVariable("WINDOWS_SERVERR2", serverR2);
            return InNewDomain(OperatingSystem);
        }

        [Fact]
        public void NamesTheReportedSystem()
        {
            // Builds 22631 and 19045 share version 10.0, so the build number picks Windows 11 or
            // 10; product type 1 is a workstation, while 2 and 3 are not.
            Assert.Equal("Windows 11 10.0.22631 True", Windows("10.0.22631", 1));
            Assert.Equal("Windows 10 10.0.19045 True", Windows("10.0.19045", 1));
            Assert.Equal("Windows Server 2022 10.0.20348 False", Windows("10.0.20348", 3));
            Assert.Equal("Windows Server 2019 10.0.17763 False", Windows("10.0.17763", 2));
            Assert.Equal("Windows Server 2016 10.0.14393 False", Windows("10.0.14393", 3));
            Assert.Equal("Windows 8.1 6.3.9600 True", Windows("6.3.9600", 1));
            // The same 6.3.9600 gives Windows 8.1 or Server 2012 R2 depending only on the product
            // type.
            Assert.Equal("Windows Server 2012 R2 6.3.9600 False", Windows("6.3.9600", 3));
            // On 5.2.3790 a nonzero R2 value adds "R2", and suite mask 0x8000 gives Home Server
            // instead of Server 2003.
            Assert.Equal("Windows Server 2003 R2 5.2.3790 False", Windows("5.2.3790", 3, serverR2: "3790"));
            Assert.Equal("Windows Server 2003 5.2.3790 False", Windows("5.2.3790", 3));
            Assert.Equal("Windows Home Server 5.2.3790 False", Windows("5.2.3790", 3, suiteMask: "0x8000"));
            Assert.Equal("Windows XP 5.1.2600 True", Windows("5.1.2600", 1));
            // A version with no known name gives "Unknown".
            Assert.Equal("Unknown 4.0.1381 True", Windows("4.0.1381", 1));
        }

        static void ReleaseData()
        {
            const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            // Before any value is written each read gives an empty string, hence the leading "||".
            string missing = String.Format("{0}|{1}|{2}", VersionWindows.GetReleaseId(), VersionWindows.GetUBR(), VersionWindows.GetDisplayVersion());
            Registry.SetValue(key, "ReleaseId", "2009");
            Registry.SetValue(key, "UBR", 613);
            // With no DisplayVersion present, the ReleaseId "2009" is returned instead.
            string fallback = VersionWindows.GetDisplayVersion();
            Registry.SetValue(key, "DisplayVersion", "21H2");
            AppDomain.CurrentDomain.SetData("result", String.Format("{0} {1} {2} {3} {4}", missing, VersionWindows.GetReleaseId(),
                VersionWindows.GetUBR(), fallback, VersionWindows.GetDisplayVersion()));
        }

        [Fact]
        public void ReadsReleaseDataFromTheRegistry()
        {
            string registry = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // A fresh registry folder makes Mono's registry start empty for this test.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            Environment.SetEnvironmentVariable("WINDOWS_VERSION", "10.0.19045");
            Assert.Equal("|| 2009 613 2009 21H2", InNewDomain(ReleaseData));
        }
    }
}
