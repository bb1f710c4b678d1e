using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Utilities;
using Xunit;

namespace IxtaVio.Tests
{
    public class RegistryTests : TestBase
    {
        const string BHO = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects";
        const string DelayLoad = @"SOFTWARE\Microsoft\Windows\CurrentVersion\ShellServiceObjectDelayLoad";
        const string Windows = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows";
        const string Services = @"SYSTEM\CurrentControlSet\Services";

        [DllImport("user32.dll")]
        static extern bool SystemParametersInfo(int uAction, int uParam, ref bool lpvParam, int fuWinIni);

        static bool ScreenSaverActive()
        {
            bool active = false;
            SystemParametersInfo(16, 0, ref active, 0);
            return active;
        }

        /// <summary>
        /// Answers every prompt until disposed: Block where block(path) holds, else Allow, and the
        /// advice that a Block brings.
        /// </summary>
        sealed class Prompts : IDisposable
        {
            public readonly List<string> Asked = new List<string>();
            public readonly List<string> Advice = new List<string>();
            public readonly List<bool> ScreenSaver = new List<bool>();
            readonly Thread thread;
            volatile bool stopped;

            public Prompts(Func<string, bool> block)
            {
                thread = new Thread(() =>
                {
                    while (!stopped)
                    {
                        UACDialog.UACDialog dialog = Ui.OpenForm<UACDialog.UACDialog>();
                        if (dialog == null)
                        {
                            Thread.Sleep(50);
                            continue;
                        }
                        string path = Ui.Find<Label>(dialog, "imageNameLabel").Text;
                        Asked.Add(path);
                        ScreenSaver.Add(ScreenSaverActive());
                        Ui.Click(Ui.Find<Button>(dialog, block(path) ? "blockButton" : "allowButton"));
                        Ui.WaitClosed(dialog);
                        if (block(path))
                            Advice.Add(Ui.AnswerMessageBox());
                    }
                });
                thread.IsBackground = true;
                thread.Start();
            }

            public void Dispose()
            {
                stopped = true;
                thread.Join();
            }
        }

        static void Set(RegistryKey hive, string key, string name, object value)
        {
            using (RegistryKey subkey = hive.CreateSubKey(key))
                if (name != null)
                    subkey.SetValue(name, value);
        }

        /// <summary>
        /// Fills an emptied registry and starts the tray on it with the rules; returns once the
        /// tray's last check, the one of Services, has had its answer.
        /// </summary>
        static Tray StartTray(Action fill, params BlockInfo[] rules)
        {
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
            Registry.ClassesRoot.DeleteSubKeyTree("CLSID", false);
            fill();
            string folder = NewFolder();
            SaveRules(folder, rules);
            Tray tray = new Tray(folder, RegistryPath);
            try
            {
                tray.Service.WaitLine("enumerate " + Services);
            }
            catch
            {
                tray.Dispose();
                throw;
            }
            return tray;
        }

        [Fact]
        public void BrowserHelperObjectsAreDecidedByTheRulesOrTheUser()
        {
            Prompts prompts = new Prompts(path => path.Contains("refused"));
            using (Tray tray = StartTray(() =>
            {
                foreach (string name in new[] { "blocked", "allowed", "refused", "accepted" })
                {
                    Set(Registry.LocalMachine, BHO + @"\{" + name + "}", null, null);
                    Set(Registry.ClassesRoot, @"CLSID\{" + name + @"}\InprocServer32", "", @"C:\BHO\" + name + ".dll");
                }
            }, Rule(@"C:\bho\blocked.dll", BlockStatus.BLOCK), Rule(@"C:\bho\allowed.dll", BlockStatus.ALLOW)))
            {
                prompts.Dispose();
                Assert.Equal(new[] { @"c:\bho\accepted.dll", @"c:\bho\refused.dll" }, prompts.Asked.OrderBy(p => p));
                Assert.StartsWith("You should reboot your computer so that the Browser Helper Object", prompts.Advice.Single());
                Assert.Equal(new[] { "{accepted}", "{allowed}" }, Program.client.EnumKeys(BHO, true).OrderBy(k => k));
                Assert.Equal(new[] { false, false }, prompts.ScreenSaver);
                Assert.True(ScreenSaverActive());
            }
        }

        [Fact]
        public void ADelayLoadValueLeadingToABlockedDllIsDeleted()
        {
            using (Tray tray = StartTray(() =>
            {
                Set(Registry.LocalMachine, DelayLoad, "Blocked", "{blocked}");
                Set(Registry.LocalMachine, DelayLoad, "Allowed", "{allowed}");
                Set(Registry.ClassesRoot, @"CLSID\{blocked}\InprocServer32", "", @"C:\x\blocked.dll");
                Set(Registry.ClassesRoot, @"CLSID\{allowed}\InprocServer32", "", @"C:\x\allowed.dll");
            }, Rule(@"C:\x\blocked.dll", BlockStatus.BLOCK), Rule(@"C:\x\allowed.dll", BlockStatus.ALLOW)))
            {
                Assert.Equal(new[] { "Allowed" }, Program.client.EnumKeys(DelayLoad, false));
            }
        }

        [Fact]
        public void AppInitDllsKeepsWhatTheRulesAndTheUserAllow()
        {
            string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            Prompts prompts = new Prompts(path => false);
            using (Tray tray = StartTray(() => Set(Registry.LocalMachine, Windows, "AppInit_DLLs", @"a.dll b.dll,C:\x\c.dll C:\x\d.dll"),
                Rule(system + @"\a.dll", BlockStatus.ALLOW), Rule(system + @"\b.dll", BlockStatus.BLOCK), Rule(@"C:\x\c.dll", BlockStatus.BLOCK)))
            {
                prompts.Dispose();
                Assert.Equal(new[] { @"c:\x\d.dll" }, prompts.Asked);
                Assert.Equal(@"a.dll,C:\x\d.dll", Program.client.ReadKey("LocalMachine", Windows, "AppInit_DLLs"));
            }
        }

        [Fact]
        public void ABootDriverIsAskedAboutButNotTheProgramsOwnNorANamedOne()
        {
            string current = Environment.CurrentDirectory;
            using (Tray tray = StartTray(() => { }))
            {
                // With no SystemRoot, as here, an ImagePath is taken from the working folder.
                Environment.SetEnvironmentVariable("SystemRoot", null);
                Environment.CurrentDirectory = NewFolder();
                try
                {
                    foreach (string name in new[] { "x", "named", "sccdrv" })
                    {
                        string image = name == "sccdrv" ? @"drivers\sccdrv.sys" : name + ".sys";
                        Set(Registry.LocalMachine, Services + @"\" + name, "Start", 0);
                        Set(Registry.LocalMachine, Services + @"\" + name, "Type", 1);
                        Set(Registry.LocalMachine, Services + @"\" + name, "ImagePath", image);
                        File.WriteAllText(@"\" + image, "");
                    }
                    Set(Registry.LocalMachine, Services + @"\named", "DisplayName", "Named driver");

                    Prompts prompts = new Prompts(path => true);
                    new CheckRegistry().checkServices();
                    prompts.Dispose();

                    Assert.Equal(new[] { @"\x.sys" }, prompts.Asked);
                    Assert.StartsWith("You should reset the computer", prompts.Advice.Single());
                    Assert.Equal(new[] { "named", "sccdrv" }, Program.client.EnumKeys(Services, true).OrderBy(k => k));
                }
                finally
                {
                    Environment.CurrentDirectory = current;
                }
            }
        }

        [Fact]
        public void ABackedUpTreeIsRestoredValueByValue()
        {
            using (Tray tray = StartTray(() =>
            {
                Set(Registry.LocalMachine, @"SOFTWARE\Backup", "top", "1");
                Set(Registry.LocalMachine, @"SOFTWARE\Backup\empty\leaf", "leaf", 2);
            }))
            {
                CheckRegistry check = new CheckRegistry();
                Hashtable root = new Hashtable();
                check.backupNode(@"SOFTWARE\Backup", ref root);

                StringWriter trace = new StringWriter();
                TextWriterTraceListener listener = new TextWriterTraceListener(trace);
                Trace.Listeners.Add(listener);
                try
                {
                    check.restoreNode(root, @"SOFTWARE\Backup");
                }
                finally
                {
                    Trace.Listeners.Remove(listener);
                }
                listener.Flush();

                string[] lines = trace.ToString().Split('\n').Where(l => l.StartsWith(@"SOFTWARE\Backup")).OrderBy(l => l).ToArray();
                Assert.Equal(new[] { @"SOFTWARE\Backup top String 1", @"SOFTWARE\Backup\empty\leaf leaf DWord 2" }, lines);
            }
        }
    }
}
