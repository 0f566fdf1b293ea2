namespace Dalvavia.Versioning
{
    /// <summary>
    /// Only the success code is named; any other status counts as failure.
    /// </summary>
    public enum NTSTATUS : uint
    {
        /// <summary>
        /// The return value is a success code.
        /// </summary>
        Success = 0x00000000
    }
}
