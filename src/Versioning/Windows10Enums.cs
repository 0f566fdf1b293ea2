using System;

namespace Dalvavia.Versioning
{
    /// <summary>
    /// Values that describe the suites for Windows.
    /// </summary>
    [Flags]
    public enum SuiteMask : ushort
    {
        /// <summary>
        /// Indicates that Microsoft Small Business Server is installed.
        /// </summary>
        VER_SUITE_SMALLBUSINESS = 0x00000001,

        /// <summary>
        /// Windows Server 2008, Windows Vista, Windows Server 2003, or Windows XP Professional: Terminal Services is installed.
        /// </summary>
        VER_SUITE_TERMINAL = 0x00000010,

        /// <summary>
        /// Microsoft Small Business Server was once installed on the system, but may have been upgraded to another version of Windows.
        /// </summary>
        VER_SUITE_SMALLBUSINESS_RESTRICTED = 0x00000020,

        /// <summary>
        /// Windows XP Embedded: Terminal Services is installed.
        /// </summary>
        VER_SUITE_EMBEDDEDNT = 0x00000040,

        /// <summary>
        /// Windows Vista: Terminal Services is installed.
        /// </summary>
        VER_SUITE_SINGLEUSERTS = 0x00000100,

        /// <summary>
        /// Windows Home Server is installed.
        /// </summary>
        VER_SUITE_WH_SERVER = 0x00008000
    }

    /// <summary>
    /// System metrics that can be retrieved through the GetSystemMetrics function.
    /// </summary>
    public enum SystemMetric
    {
        /// <summary>
        /// The build number if the system is Windows Server 2003 R2; otherwise, 0.
        /// </summary>
        SM_SERVERR2 = 89,
    }

    /// <summary>
    /// Additional flags that are specific to Windows. This member can be one of the following values.
    /// </summary>
    public enum WinProductType : byte
    {
        /// <summary>
        /// The operating system is Windows Vista, Windows XP Professional, Windows XP Home Edition, or Windows 2000 Professional, Virtual machine completed
        /// </summary>
        Workstation = 0x00000001,

        /// <summary>
        /// The system is a domain controller and the operating system is Windows Server.
        /// </summary>
        DomainController = 0x00000002,

        /// <summary>
        /// The operating system is Windows Server. Note that a server that is also a domain controller is reported as VER_NT_DOMAIN_CONTROLLER, not VER_NT_SERVER.
        /// </summary>
        Server = 0x00000003
    }
}
