using System.Runtime.InteropServices;

namespace Utilities
{
    /// <summary>
    /// The user's answer to a BlockRequest, marshalled by the client to the service (message 2).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BlockResult
    {
        public int processId;
        public bool block;
    }
}
