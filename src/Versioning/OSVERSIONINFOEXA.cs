/*
 * Mirrors the native version record that RtlGetVersion fills in place, with fields laid out in
 * declared order so the record can be passed by reference.
 */
using System.Runtime.InteropServices;

namespace Dalvavia.Versioning
{
    /// <summary>Defines os information</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OSVERSIONINFOEXA
    {
        /// <summary>
        /// Must hold the marshalled size of this struct before the native call;
        /// DetectWindowsVersion sets it.
        /// </summary>
        public int OSVersionInfoSize;

        public int MajorVersion;

        public int MinorVersion;

        public int BuildNumber;

        public int PlatformId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string CSDVersion;

        public short ServicePackMajor;

        public short ServicePackMinor;

        public SuiteMask SuiteMask;

        public WinProductType WinProductType;

        public byte Reserved;
    }
}
