using System.Runtime.InteropServices;

namespace Utilities
{
    /// <summary>
    /// Marshalled by the client to the service when it connects (message 0) or leaves (message 1).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct clientConnect
    {
        public int id;
        public bool ready;
    }
}
