using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Management;
using Utilities;
using System.Security.Principal;
using System.Security.AccessControl;
using IxtaVio.UACDialog;
using System.IO;

namespace IxtaVio
{
    class CheckRegistry
    {
        const int SPI_SETSCREENSAVEACTIVE = 17;
        const int SPI_GETSCREENSAVEACTIVE = 16;

        #region DLLImports
        [DllImport("user32.dll")]
        static extern bool SystemParametersInfo(int uAction, int uParam, ref bool lpvParam, int fuWinIni);
        [DllImport("user32.dll")]
        static extern bool SystemParametersInfo(int uAction, bool uParam, Int32 lpvParam, int fuWinIni);
        #endregion

        public CheckRegistry()
        {

        }

        /// <summary>
        /// Returns true only when the user rejected an unknown entry in the dialog; ALLOW, BLOCK,
        /// Abort, a disconnected client and any other dialog result all return false.
        /// </summary>
        private bool checkBlocked(string filename, string key, string subkey, bool deleteValue)
        {
            if (!Program.client.isConnected()) { return false; }
            List<BlockInfo> block_list;

            do
            {
                block_list = Program.client.GetBlockList();
            } while (block_list == null);

            BlockRequest blockRequest = new BlockRequest(0, BlockType.DRIVER, filename);
            BlockInfo newBlockInfo = new BlockInfo(blockRequest.imageName, BlockStatus.ASK, BlockStatus.ASK, BlockStatus.ASK, BlockStatus.ASK, BlockStatus.ASK);
            // IndexOf relies on BlockInfo equality by image name; the five ASK states are only
            // filler for the lookup.
            int index = block_list.IndexOf(newBlockInfo);

            if (index != -1)
            {
                if (block_list[index].BlockHook == BlockStatus.ALLOW)
                {
                    return false;
                }
                else if (block_list[index].BlockHook == BlockStatus.BLOCK)
                {
                    // DeleteKey always receives the inverse of deleteValue: BHO subkeys are passed
                    // false here (so true is sent), while delay-load values are passed true (so
                    // false is sent).
                    if (deleteValue)
                    {
                        Program.client.DeleteKey(key, subkey, false);
                    }
                    else
                    {
                        Program.client.DeleteKey(key, subkey, true);
                    }
                
                    return false;
                }
            }

            UACDialog.UACDialog dialog = new UACDialog.UACDialog();
            dialog.Screen = System.Windows.Forms.Screen.PrimaryScreen;
            dialog.UACDialogType = IxtaVio.UACDialog.UACDialogType.DriverBlock;
            dialog.BlockRequest = blockRequest;

            bool oldState = false;
            // The screen saver is switched off while the modal dialog waits and the previous
            // setting is restored afterwards, so the prompt cannot be hidden behind it; the
            // restore runs only if ShowDialog returns normally.
            SystemParametersInfo(SPI_GETSCREENSAVEACTIVE, 0, ref oldState, 0);
            SystemParametersInfo(SPI_SETSCREENSAVEACTIVE, false, 0, 0);
            DialogResult result = dialog.ShowDialog();
            SystemParametersInfo(SPI_SETSCREENSAVEACTIVE, oldState, 0, 0);

            if (DialogResult.Abort == result)
            {
                // Controller is disconnected
                return false;
            }

            // Cancel means the user refused the entry; it is removed the same way as a BLOCK
            // entry, and true is returned only on this path so the caller shows the reboot advice.
            if (result == DialogResult.Cancel)
            {
                if (deleteValue)
                {
                    Program.client.DeleteKey(key, subkey, false);
                }
                else
                {
                    Program.client.DeleteKey(key, subkey, true);
                }
                return true;
            }

            return false;
        }

        public void checkBrowserHelperObject()
        {
            if (!Program.client.isConnected()) { return; }
            Log.Info(LogType.FILE, "checkBrowserHelperObject called");
            
            string key = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Browser Helper Objects";

            string[] subkeys = Program.client.EnumKeys(key,true);
            if (subkeys == null) { return; }

            foreach (string subkey in subkeys)
            {
                // The default value of InprocServer32 holds the DLL path for the CLSID; subkeys
                // without it are skipped.
                string value = (string)Program.client.ReadKey("ClassesRoot", "CLSID\\" + subkey + "\\InprocServer32", "");
                if (value != null)
                {
                    // A value without a drive marker is treated as a file name in the system
                    // folder, e.g. "x.dll" becomes "C:\Windows\system32\x.dll".
                    if (!value.Contains(":\\"))
                    {
                        value = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "\\" + value;
                    }

                    if (checkBlocked(value.ToLower(), key, subkey, false))
                    {
                        MessageBox.Show("You should reboot your computer so that the Browser Helper Object is no longer loaded into Internet Explorer and/or Explorer.exe.");
                    }
                }
            }
        }

        public void checkShellServiceObjectDelayLoad()
        {
            if (!Program.client.isConnected()) { return; }
            Log.Info(LogType.FILE, "checkShellServiceObjectDelayLoad called");

            string key = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\ShellServiceObjectDelayLoad";

            string[] key_values = Program.client.EnumKeys(key, false);
            if (key_values == null) { return; }

            foreach (string key_value in key_values)
            {
                // Each value of this key names an entry whose data is a CLSID; that CLSID is
                // resolved to its DLL the same way as for Browser Helper Objects.
                string class_id = (string) Program.client.ReadKey("LocalMachine", key, key_value);
                if (class_id != null)
                {
                    string value = (string)Program.client.ReadKey("ClassesRoot", "CLSID\\" + class_id + "\\InprocServer32", "");
                    if (value != null)
                    {
                        if (!value.Contains(":\\"))
                        {
                            value = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "\\" + value;
                        }

                        if (checkBlocked(value.ToLower(), key, key_value, true))
                        {
                            MessageBox.Show("You should reboot your computer so that the DLL is no longer loaded with Explorer.exe.");
                        }
                    }
                }
            }
        }

        public void checkAppInitDlls()
        {
            if (!Program.client.isConnected()) { return; }
            Log.Info(LogType.FILE, "checkAppInitDlls");

            string key = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Windows";

            string value = (string)Program.client.ReadKey("LocalMachine",key, "AppInit_DLLs");

            if (value == null || value.Trim().Equals("")) { return; }
            // Entries may be separated by spaces or commas; an empty piece from adjacent
            // separators is cleared and skipped.
            string[] files = value.Split(new char[] { ' ', ',' });

            for (int i = 0; i < files.Length; i++)
            {
                if (files[i].Trim().Equals(""))
                {
                    files[i] = "";
                    continue;
                }
                
                // An entry without a drive marker is a file name in the system folder; one that
                // holds ":\" is already a full path, as for Browser Helper Objects.
                string filename = files[i];
                if (!filename.Contains(":\\"))
                {
                    filename = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "\\" + filename;
                }
                filename = filename.ToLower();

                List<BlockInfo> block_list;

                do
                {
                    block_list = Program.client.GetBlockList();
                } while (block_list == null);

                BlockRequest blockRequest = new BlockRequest(0, BlockType.DRIVER, filename);
                BlockInfo newBlockInfo = new BlockInfo(blockRequest.imageName, BlockStatus.ASK, BlockStatus.ASK, BlockStatus.ASK, BlockStatus.ASK, BlockStatus.ASK);
                int index = block_list.IndexOf(newBlockInfo);

                if (index != -1)
                {
                    if (block_list[index].BlockHook == BlockStatus.ALLOW)
                    {
                        continue;
                    }
                    else if (block_list[index].BlockHook == BlockStatus.BLOCK)
                    {
                        // Cleared entries are dropped when the value is rebuilt below; cleared
                        // BLOCK entries get no reboot message, unlike entries refused in the
                        // dialog.
                        files[i] = "";
                        continue;
                    }
                }

                UACDialog.UACDialog dialog = new UACDialog.UACDialog();
                dialog.Screen = System.Windows.Forms.Screen.PrimaryScreen;
                dialog.UACDialogType = IxtaVio.UACDialog.UACDialogType.DriverBlock;
                dialog.BlockRequest = blockRequest;

                bool oldState = false;
                SystemParametersInfo(SPI_GETSCREENSAVEACTIVE, 0, ref oldState, 0);
                SystemParametersInfo(SPI_SETSCREENSAVEACTIVE, false, 0, 0);
                DialogResult result = dialog.ShowDialog();
                SystemParametersInfo(SPI_SETSCREENSAVEACTIVE, oldState, 0, 0);

                if (result == DialogResult.Cancel)
                {
                    files[i] = "";
                    MessageBox.Show("You should reboot your computer so that this DLL is no longer loaded with User32.dll");
                }
            }

            // Kept entries are rejoined with commas, e.g. "a.dll b.dll" with b blocked becomes
            // "a.dll"; if all are cleared the value becomes empty.
            string newValue = "";
            for (int i = 0; i < files.Length; i++)
            {
                if (files[i] != "")
                {
                    newValue += files[i] + ",";
                }
            }
            if (!newValue.Equals(""))
            {
                newValue = newValue.Substring(0, newValue.Length - 1);
            }

            // The registry is written only when the rebuilt string differs, so a space-separated
            // original that is unchanged in content is still rewritten with commas.
            if (!newValue.Equals(value))
            {
                Program.client.SetKeyValue(key, "AppInit_DLLs", newValue);
            }
        }

        public void checkServices()
        {
            if (!Program.client.isConnected()) { return; }
            Log.Info(LogType.FILE, "checkServices called");

            string key = @"SYSTEM\CurrentControlSet\Services";

            string[] subkeys = Program.client.EnumKeys(key, true);
            if (subkeys == null) { return; }

            foreach (string subkey in subkeys)
            {
                Log.Info(LogType.FILE, String.Format("Trying service: {0}", subkey));

                // This reassigns key on every iteration; the delete calls below pass the parent
                // Services path and the subkey name instead of this variable.
                key = @"SYSTEM\CurrentControlSet\Services\" + subkey;
                Log.Info(LogType.FILE, String.Format("Key is: {0}", key));

                Object start_temp = Program.client.ReadKey("LocalMachine", key, "Start");

                if (start_temp != null)
                {
                    int start = (int)start_temp;
                    Log.Info(LogType.FILE, String.Format("Start is: {0}", start));

                    if (start.Equals(0))
                    {
                        Object type_temp = Program.client.ReadKey("LocalMachine", key, "Type");

                        if (type_temp != null)
                        {
                            int type = (int)type_temp;

                            string display_name = (string)Program.client.ReadKey("LocalMachine", key, "DisplayName");
                            string image_path = (string)Program.client.ReadKey("LocalMachine", key, "ImagePath");

                            Log.Info(LogType.FILE, String.Format("Type is: {0}", type));
                            Log.Info(LogType.FILE, String.Format("DisplayName is: {0}", display_name));
                            Log.Info(LogType.FILE, String.Format("ImagePath is: {0}", image_path));

                            // Type 1 is a kernel driver and 2 a file system driver; only these,
                            // with start 0 (boot), are checked, and only when DisplayName is
                            // absent and ImagePath is present.
                            if (type.Equals(1) || type.Equals(2))
                            {
                                if (display_name == null && image_path != null)
                                {
                                    // ImagePath is taken as relative to SystemRoot, e.g.
                                    // "system32\drivers\x.sys" becomes
                                    // "C:\Windows\system32\drivers\x.sys"; the result is
                                    // lower-cased next so it matches the form used in the block
                                    // list.
                                    string filename = System.Environment.GetEnvironmentVariable("SystemRoot") + "\\" + image_path; 
                                    Log.Info(LogType.FILE, String.Format("Filename is: {0}", filename));

                                    filename = filename.ToLower();

                                    Log.Info(LogType.FILE, String.Format("Filename is: {0}", filename));

                                    // The tool's own sccdrv.sys driver is skipped so it is never
                                    // offered for blocking, and File.Exists drops entries whose
                                    // computed path does not exist on disk, so no prompt is shown
                                    // for them.
                                    if (!filename.Equals((System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "\\drivers\\sccdrv.sys").ToLower()) && File.Exists(filename))
                                    {
                                        List<BlockInfo> block_list;

                                        do
                                        {
                                            block_list = Program.client.GetBlockList();
                                        } while (block_list == null);

                                        Log.Info(LogType.FILE, "Got blocklist");

                                        BlockRequest blockRequest = new BlockRequest(0, BlockType.CLASSDRIVER, filename);
                                        BlockInfo newBlockInfo = new BlockInfo(blockRequest.imageName, BlockStatus.ASK, BlockStatus.ASK, BlockStatus.ASK, BlockStatus.ASK, BlockStatus.ASK);
                                        int index = block_list.IndexOf(newBlockInfo);

                                        if (index != -1)
                                        {
                                            if (block_list[index].BlockHook == BlockStatus.ALLOW)
                                            {
                                                continue;
                                            }
                                            else if (block_list[index].BlockHook == BlockStatus.BLOCK)
                                            {
                                                Program.client.DeleteKey(@"SYSTEM\CurrentControlSet\Services", subkey, true);
                                                continue;
                                            }
                                        }

                                        Log.Info(LogType.FILE, "Showing user");

                                        UACDialog.UACDialog dialog = new UACDialog.UACDialog();
                                        dialog.Screen = System.Windows.Forms.Screen.PrimaryScreen;
                                        dialog.UACDialogType = IxtaVio.UACDialog.UACDialogType.DriverBlock;
                                        dialog.BlockRequest = blockRequest;

                                        bool oldState = false;
                                        SystemParametersInfo(SPI_GETSCREENSAVEACTIVE, 0, ref oldState, 0);
                                        SystemParametersInfo(SPI_SETSCREENSAVEACTIVE, false, 0, 0);
                                        DialogResult result = dialog.ShowDialog();
                                        Log.Info(LogType.FILE, "Done Showing user");
                                        SystemParametersInfo(SPI_SETSCREENSAVEACTIVE, oldState, 0, 0);

                                        if (result == DialogResult.Cancel)
                                        {
                                            Log.Info(LogType.FILE, "Killing it");
                                            Program.client.DeleteKey(@"SYSTEM\CurrentControlSet\Services", subkey, true);
                                            MessageBox.Show("You should reset the computer so that the driver is no longer loaded.");
                                        }

                                        Log.Info(LogType.FILE, "Finished it");
                                    }

                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a tree of Hashtables: the empty-string key holds a table of value name to {kind,
        /// data}, and every other key holds the child subkey's own tree.
        /// </summary>
        public void backupNode(string key, ref Hashtable root)
        {
            string[] subkeys = Program.client.EnumKeys(key, false);

            // Backup values in key; the empty-string entry is there even for a key without values.
            root.Add(string.Empty, new Hashtable());
            if (subkeys != null)
            {
                foreach (string sub_key in subkeys)
                {
                    object[] obj = new object[2];
                    obj[0] = Program.client.ReadKeyValueKind("LocalMachine", key, sub_key);
                    obj[1] = Program.client.ReadKey("LocalMachine", key, sub_key);

                    ((Hashtable)root[string.Empty]).Add(sub_key, obj);
                }
            }

            subkeys = Program.client.EnumKeys(key, true);

            // Backup subkeys of key
            if (subkeys != null)
            {
                foreach (string subkey in subkeys)
                {
                    Hashtable child = new Hashtable();

                    backupNode(key + "\\" + subkey, ref child);

                    // Add throws if a subkey name repeats or equals the empty string, since both
                    // share the table keyspace.
                    root.Add(subkey, child);
                }
            }
        }

        /// <summary>
        /// Walks a tree built by backupNode and writes each value to the trace output; it reads the
        /// empty-string entry that backupNode gives every level.
        /// </summary>
        public void restoreNode(Hashtable root, string key)
        {
            Hashtable values = (Hashtable)root[string.Empty];

            // Restore keys in values
            foreach (string value in values.Keys)
            {
                object[] obj = (object[])values[value];

                // Each line reads as key path, value name, kind, then data.
                Trace.WriteLine(String.Format("{3} {0} {1} {2}", value, obj[0], obj[1], key));
            }

            // Restore subkeys of key
            foreach (string subkey in root.Keys)
            {
                // The empty-string key holds values, not a child, so it is excluded from
                // recursion.
                if (subkey != string.Empty)
                {
                    restoreNode((Hashtable)root[subkey], key + "\\" + subkey);
                }
            }
        }
    }
}
