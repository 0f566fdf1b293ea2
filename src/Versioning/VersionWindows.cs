/*
 * Reports the running Windows version. When the class is first touched, it fills one version
 * record through RtlGetVersion in ntdll and caches it in a static field. The major, minor and
 * build properties read that cached record, while the release, update-build and display-version
 * strings are read fresh from the registry on each call. GetOperatingSystem maps the cached
 * numbers and product type to a product name, and it consults GetSystemMetrics and the process
 * environment only for the 5.2 family.
 */
using Microsoft.Win32;
using System;
using System.Security;
using System.Runtime.InteropServices;

namespace Dalvavia.Versioning
{
    [SecurityCritical]
    public static class VersionWindows
    {
        private const string NTDLL = "ntdll.dll";
        private const string USER32 = "user32.dll";
        /// <summary>
        /// Filled once by the static constructor and never refreshed afterwards; every version
        /// property and GetOperatingSystem read it.
        /// </summary>
        private static OSVERSIONINFOEXA versionInfo;

        private const string FullPathToCurrentVersion = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        [DllImport(NTDLL, SetLastError = true, CharSet = CharSet.Unicode ,EntryPoint = "RtlGetVersion")]
        [SecurityCritical]
        internal static extern NTSTATUS ntdll_RtlGetVersion(ref OSVERSIONINFOEXA versionInfo);

        [DllImport(USER32, EntryPoint = "GetSystemMetrics")]
        internal static extern int user32_GetSystemMetrics(SystemMetric smIndex);

        static NTSTATUS RtlGetVersion(ref OSVERSIONINFOEXA versionInfo)
        {
            return ntdll_RtlGetVersion(ref versionInfo);
        }

        static int ReadSystemMetrics(SystemMetric smIndex)
        {
            return user32_GetSystemMetrics(smIndex);
        }

        public static int MajorVersion
        {
            get
            {
                return versionInfo.MajorVersion;
            }
        }

        public static int MinorVersion
        {
            get
            {
                return versionInfo.MinorVersion;
            }
        }

        public static int BuildNumber
        {
            get
            {
                return versionInfo.BuildNumber;
            }
        }

        /// <summary>
        /// True only for the Workstation product type, so domain controllers and servers both count
        /// as not a workstation.
        /// </summary>
        public static bool IsWorkstation
        {
            get
            {
                return GetIfWorkStation();
            }
        }

        public static bool Is64BitOperatingSystem
        {
            get
            {
                return GetIf64BitOperatingSystem();
            }
        }

        public static string GetReleaseId()
        {
            // e.g. 2009
            object v = Registry.GetValue(FullPathToCurrentVersion, "ReleaseId", null);
            // Registry.GetValue gives null here when the value or key is missing, so the result is
            // null rather than an exception.
            return v?.ToString();
        }

        public static string GetUBR()
        {
            // e.g. 613
            object v = Registry.GetValue(FullPathToCurrentVersion, "UBR", null);
            return v?.ToString();
        }

        public static string GetDisplayVersion()
        {
            // e.g. 21H2
            object v = Registry.GetValue(FullPathToCurrentVersion, "DisplayVersion", null);
            // Falls back to ReleaseId when DisplayVersion is absent, so the result is null only
            // when both values are missing.
            return v?.ToString() ?? GetReleaseId();
        }

        [SecurityCritical]
        static VersionWindows()
        {
            // Runs before the first member access; if the native call fails, the exception
            // surfaces as a TypeInitializationException and the class stays unusable for the rest
            // of the process.
            versionInfo = DetectWindowsVersion();
        }

        /// <summary>
        /// Gets the operating system name from the detected version info.
        /// </summary>
        /// <returns>Operating system name</returns>
        public static string GetOperatingSystem()
        {
            // Checks run top to bottom and the first match wins, so their order matters. A 10.0
            // workstation at build 22000 gives Windows 11, while one at build 19045 fails the
            // first two tests and gives Windows 10. A 10.0 server at build 20348, 17763 or 14393
            // gives 2022, 2019 or 2016.
            SuiteMask suiteMask = versionInfo.SuiteMask;

            if (MajorVersion == 10 &&
                MinorVersion == 0 &&
                BuildNumber >= 22000 &&
                IsWorkstation)
                return "Windows 11";

            if (MajorVersion == 10 &&
                MinorVersion == 0 &&
                BuildNumber >= 20348 &&
                !IsWorkstation)
                return "Windows Server 2022";

            if (MajorVersion == 10 && MinorVersion == 0 && IsWorkstation)
                return "Windows 10";

            if (MajorVersion == 10 &&
                MinorVersion == 0 &&
                BuildNumber >= 17763 &&
                !IsWorkstation)
                return "Windows Server 2019";

            if (MajorVersion == 10 && MinorVersion == 0 && !IsWorkstation)
                return "Windows Server 2016";

            if (MajorVersion == 6 && MinorVersion == 3 && !IsWorkstation)
                return "Windows Server 2012 R2";

            if (MajorVersion == 6 && MinorVersion == 3 && IsWorkstation)
                return "Windows 8.1";

            if (MajorVersion == 6 && MinorVersion == 2 && IsWorkstation)
                return "Windows 8";

            if (MajorVersion == 6 && MinorVersion == 2 && !IsWorkstation)
                return "Windows Server 2012";

            if (MajorVersion == 6 && MinorVersion == 1 && IsWorkstation)
                return "Windows 7";

            if (MajorVersion == 6 && MinorVersion == 1 && !IsWorkstation)
                return "Windows Server 2008 R2";

            if (MajorVersion == 6 && MinorVersion == 0 && !IsWorkstation)
                return "Windows Server 2008";

            if (MajorVersion == 6 && MinorVersion == 0 && IsWorkstation)
                return "Windows Vista";

            // For 5.2 servers, a nonzero SM_SERVERR2 metric selects R2; otherwise the Home Server
            // suite bit decides between plain 2003 and Home Server below.
            if (MajorVersion == 5 && MinorVersion == 2 && !IsWorkstation && ReadSystemMetrics(SystemMetric.SM_SERVERR2) != 0)
                return "Windows Server 2003 R2";

            if (MajorVersion == 5 && MinorVersion == 2 && !IsWorkstation && ReadSystemMetrics(SystemMetric.SM_SERVERR2) == 0 && (suiteMask & SuiteMask.VER_SUITE_WH_SERVER) != SuiteMask.VER_SUITE_WH_SERVER)
                return "Windows Server 2003";

            // There is no product-type test here, so any 5.2 system with the Home Server suite bit
            // that reaches this line is reported as Home Server.
            if (MajorVersion == 5 && MinorVersion == 2 && (suiteMask & SuiteMask.VER_SUITE_WH_SERVER) == SuiteMask.VER_SUITE_WH_SERVER)
                return "Windows Home Server";

            // A 5.2 workstation on a 32-bit system matches none of the tests and ends as Unknown.
            if (MajorVersion == 5 && MinorVersion == 2 && IsWorkstation && Is64BitOperatingSystem)
                return "Windows XP Pro x64";

            if (MajorVersion == 5 && MinorVersion == 1)
                return "Windows XP";

            if (MajorVersion == 5 && MinorVersion == 0)
                return "Windows 2000";

            return "Unknown";
        }

        private static OSVERSIONINFOEXA DetectWindowsVersion()
        {
            // The size field must be set before RtlGetVersion reads the record; here it is set to
            // the marshalled size of this struct.
            OSVERSIONINFOEXA versionInfo = new OSVERSIONINFOEXA
            {
                OSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEXA))
            };

            var status = RtlGetVersion(ref versionInfo);
            // Any non-success status is fatal, and because this runs from the static constructor
            // it leaves the whole class unusable.
            if (status != NTSTATUS.Success)
            {
                // This should never happen.
                throw new InvalidOperationException("Failed to call internal RtlGetVersion.");
            }
            return versionInfo;
        }

        private static bool GetIfWorkStation()
        {
            return versionInfo.WinProductType == WinProductType.Workstation;
        }

        private static bool GetIf64BitOperatingSystem()
        {
            // Reports the bitness of the operating system, not of the process, so a 32-bit process
            // on 64-bit Windows still gets true.
            return Environment.Is64BitOperatingSystem;
        }
    }
}
