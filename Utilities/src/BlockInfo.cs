/*
 * Holds one entry of a block list: a file path plus a BlockStatus for each of five kinds of
 * blocking, laid out sequentially so it can be marshalled to native code. GetDrivePath turns a
 * drive-letter path into its device form before it is stored or compared. SaveBlockInfo writes a
 * whole list to a data file in the current directory with binary serialization, and LoadBlockInfo
 * reads it back through a binder that accepts only the list's own types. Two entries count as
 * equal when their paths match, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Permissions;

namespace Utilities
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public class BlockInfo
    {
        /// <summary>
        /// When marshalled, the path goes into a fixed buffer of 1024 UTF-16 characters, so longer
        /// paths are cut to fit the buffer and its terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string blockPath;
        public BlockStatus blockScreenshot;
        public BlockStatus blockHook;
        public BlockStatus blockRemoteThread;
        public BlockStatus blockFindWindow;
        public BlockStatus blockClipboard;

        [DllImport("kernel32.dll")]
        public static extern UInt32 QueryDosDevice(String lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

        public BlockStatus BlockScreenshot { get { return blockScreenshot; } set { blockScreenshot = value; } }
        public BlockStatus BlockHook { get  {  return blockHook; } set {  blockHook = value; }  }
        public BlockStatus BlockRemoteThread { get { return blockRemoteThread; } set { blockRemoteThread = value; } }
        public BlockStatus BlockFindWindow { get { return blockFindWindow; } set { blockFindWindow = value; } }
        public BlockStatus BlockClipboard { get { return blockClipboard; } set { blockClipboard = value; } }
        public string BlockPath { get { return blockPath; } }

        /// <summary>
        /// Every status is set here, and the path is set only here, since BlockPath has no setter.
        /// </summary>
        public BlockInfo(string blockPath, BlockStatus blockScreenshot, BlockStatus blockHook, BlockStatus blockRemoteThread, BlockStatus blockFindWindow, BlockStatus blockClipboard)
        {
            this.blockPath = blockPath;
            this.blockScreenshot = blockScreenshot;
            this.blockHook = blockHook;
            this.blockRemoteThread = blockRemoteThread;
            this.blockFindWindow = blockFindWindow;
            this.blockClipboard = blockClipboard;
        }

        /// <summary>
        /// The copy shares nothing that can change, because strings are immutable and the statuses
        /// are value fields.
        /// </summary>
        public BlockInfo Clone()
        {
            return new BlockInfo(blockPath, blockScreenshot, blockHook, blockRemoteThread, blockFindWindow, blockClipboard);
        }

        /// <summary>
        /// Converts a path such as C:\app\x.exe by looking up the device name behind "C:" and
        /// putting it in place of the drive letter. On Windows version 5.0 the path is returned
        /// unchanged.
        /// </summary>
        public static string GetDrivePath(string realPath)
        {
            if (System.Environment.OSVersion.Version.Major == 5 && System.Environment.OSVersion.Version.Minor < 1)
                return realPath;
            
            // GetPathRoot gives "C:\", and removing the backslash leaves "C:", the form the device
            // query takes. A relative path has an empty root, so it is returned as is.
            string driveLetter = Path.GetPathRoot(realPath).Replace("\\", "");
            if (driveLetter.Length == 0)
                return realPath;

            StringBuilder drivePath = new StringBuilder(250);
            // A drive that the device query does not know keeps its name.
            if (QueryDosDevice(driveLetter, drivePath, 250) == 0)
                return realPath;
            return realPath.Replace(driveLetter, drivePath.ToString());
        }

        public static void SaveBlockInfo(List<BlockInfo> blockInfo)
        {
            // FileMode.Create overwrites any earlier file, and the relative name resolves against
            // the current directory.
            Stream SaveFileStream = new FileStream("MyApplicationData.dat", FileMode.Create);
            try
            {
                IFormatter serializer = new BinaryFormatter();
                serializer.Serialize(SaveFileStream, blockInfo);
            }
            finally
            {
                SaveFileStream.Close();
            }
        }

        /// <summary>
        /// Never returns null: a missing file, a read failure or a type rejected by the binder is
        /// written to the trace, and an empty list is returned.
        /// </summary>
        public static List<BlockInfo> LoadBlockInfo()
        {
            List<BlockInfo> blockInfo = null;
            try
            {
                using (Stream OpenFileStream = new FileStream("MyApplicationData.dat", FileMode.Open))
                {
                    IFormatter serializer = new BinaryFormatter();
                    // Without this binder the formatter would create whatever types the file
                    // names.
                    serializer.Binder = new BlockInfoBinder();
                    blockInfo = (List<BlockInfo>)serializer.Deserialize(OpenFileStream);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
            if (blockInfo == null)
            {
                blockInfo = new List<BlockInfo>();
            }
            return blockInfo;
        }


        /// <summary>
        /// Returns false for null or for any object that is not a BlockInfo, and otherwise defers
        /// to the == operator.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is BlockInfo))
                return false;

            return this == (obj as BlockInfo);
        }

        public static bool operator ==(BlockInfo left, BlockInfo right)
        {
            // Only the path decides equality, so two entries with different statuses but paths
            // differing only in case are equal.
            return left.blockPath.Equals(right.blockPath, StringComparison.OrdinalIgnoreCase);
        }

        public static bool operator !=(BlockInfo left, BlockInfo right)
        {
            return !(left == right);
        }

        // Only the types of a saved block list may be read back from the data file.
        private sealed class BlockInfoBinder : SerializationBinder
        {
            private static readonly Type[] allowedTypes = { typeof(List<BlockInfo>), typeof(BlockInfo), typeof(BlockInfo[]), typeof(BlockStatus) };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Passing false makes GetType return null for an unknown type, and the same
                // exception then covers both unknown and unlisted types.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || Array.IndexOf(allowedTypes, type) < 0)
                    throw new SerializationException("Unexpected type in block list: " + typeName);
                return type;
            }
        }
    }

}
