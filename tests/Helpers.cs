using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Utilities;
using Xunit;

// The tests share the service port, the program's statics and the forms: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxtaVio.Tests
{
    /// <summary>
    /// Points the settings folder and the registry of the test process at temporary ones.
    /// </summary>
    public abstract class TestBase
    {
        protected static readonly string Temp = Path.Combine(Path.GetTempPath(), "ixtavio-tests-" + Process.GetCurrentProcess().Id);
        protected static readonly string RegistryPath = Path.Combine(Temp, "registry");

        static TestBase()
        {
            Directory.CreateDirectory(Temp);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
            Program.Settings = new Settings();

            // Mono ends a message loop without a form by a quit message to the window of the
            // thread that first used Windows Forms, so the program's loop runs on that thread.
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                IntPtr handle = new Control().Handle;
                ready.Set();
                foreach (Action job in UiJobs.GetConsumingEnumerable())
                    job();
            });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.WaitOne();
        }

        internal static readonly BlockingCollection<Action> UiJobs = new BlockingCollection<Action>();

        protected static string NewFolder()
        {
            string folder = Path.Combine(Temp, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Saves a block list as the service does, into the given folder.</summary>
        protected static void SaveRules(string folder, params BlockInfo[] rules)
        {
            string current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            BlockInfo.SaveBlockInfo(rules.ToList());
            Environment.CurrentDirectory = current;
        }

        protected static BlockInfo Rule(string path, BlockStatus hook)
        {
            return new BlockInfo(path, BlockStatus.ASK, hook, BlockStatus.ASK, BlockStatus.ASK, BlockStatus.ASK);
        }
    }

    /// <summary>
    /// Finds the forms the program shows and works them from their own threads, as a user would.
    /// </summary>
    static class Ui
    {
        static readonly HashSet<Form> answered = new HashSet<Form>();

        /// <summary>An open form that matches, or null.</summary>
        public static T OpenForm<T>(Func<T, bool> match = null) where T : Form
        {
            Form[] forms;
            try { forms = Application.OpenForms.Cast<Form>().ToArray(); }
            catch (InvalidOperationException) { return null; }
            foreach (Form form in forms)
            {
                T t = form as T;
                if (t != null && t.IsHandleCreated && t.Visible && !answered.Contains(t) && (match == null || match(t)))
                    return t;
            }
            return null;
        }

        public static T WaitForm<T>(Func<T, bool> match = null) where T : Form
        {
            for (int i = 0; i < 400; i++)
            {
                T form = OpenForm(match);
                if (form != null)
                    return form;
                Thread.Sleep(50);
            }
            throw new TimeoutException("No " + typeof(T).Name + " was shown");
        }

        /// <summary>Answers the next message box with its first button and gives its text.</summary>
        public static string AnswerMessageBox()
        {
            Form box = WaitForm<Form>(f => f.GetType().Name == "MessageBoxForm");
            answered.Add(box);
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            Click(box.Controls.OfType<Button>().First());
            WaitClosed(box);
            return text;
        }

        /// <summary>Types a path into the next file dialog and opens it.</summary>
        public static void ChooseFile(string path)
        {
            Form dialog = WaitForm<Form>(f => f.GetType().Name == "DialogForm");
            Do(dialog, () =>
            {
                dialog.Controls.OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = path;
                dialog.Controls.OfType<Button>().Single(b => b.Text == "Open").PerformClick();
            });
        }

        public static void WaitClosed(Form form)
        {
            for (int i = 0; i < 400 && form.Visible; i++)
                Thread.Sleep(50);
            Assert.False(form.Visible);
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        public static void Do(Control control, Action action)
        {
            control.Invoke(action);
        }

        /// <summary>Clicks without waiting, since a click may open a modal dialog.</summary>
        public static void Click(Button button)
        {
            button.BeginInvoke(new Action(button.PerformClick));
        }
    }

    /// <summary>
    /// The service stand-in in a process of its own, in the given working folder, and what it prints.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();

        public StandIn(string folder, string registryPath)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Service.exe"));
            info.WorkingDirectory = folder;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryPath;
            process = Process.Start(info);
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            WaitLine("listening");
        }

        /// <summary>Waits for a line that starts with the text, and takes it.</summary>
        public string WaitLine(string start)
        {
            for (int i = 0; i < 400; i++)
            {
                lock (lines)
                {
                    string line = lines.FirstOrDefault(l => l.StartsWith(start));
                    if (line != null)
                    {
                        lines.Remove(line);
                        return line;
                    }
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("The stand-in did not print " + start + "; it printed:\n" + string.Join("\n", lines));
        }

        public void Send(string command)
        {
            process.StandardInput.WriteLine(command);
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// The program behind its licence check (Program.Run) on a thread of its own, against a stand-in.
    /// </summary>
    sealed class Tray : IDisposable
    {
        public readonly StandIn Service;
        readonly ManualResetEvent ended = new ManualResetEvent(false);

        public Tray(string folder, string registryPath = null)
        {
            Service = new StandIn(folder, registryPath ?? Path.Combine(folder, "registry"));
            Program.TrayIcon = null;
            TestBase.UiJobs.Add(() =>
            {
                // A quit message left by the program before has no loop to end yet.
                Application.DoEvents();
                Program.Run();
                ended.Set();
            });
            Connected = Service.WaitLine("client connected");
            for (int i = 0; i < 400 && Program.TrayIcon == null; i++)
                Thread.Sleep(50);
        }

        /// <summary>What the stand-in printed when the program connected.</summary>
        public readonly string Connected;

        ContextMenuStrip Menu
        {
            get { return Program.TrayIcon.menu; }
        }

        public ToolStripMenuItem Item(string text)
        {
            return Menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
        }

        public void Click(string text)
        {
            ToolStripMenuItem item = Item(text);
            Menu.BeginInvoke(new Action(item.PerformClick));
        }

        /// <summary>Opens the menu and closes it again, as a user who looks at it.</summary>
        public void Open()
        {
            Ui.Do(Menu, () => { Menu.Show(0, 0); Menu.Close(); });
        }

        public bool Ended(int milliseconds = 20000)
        {
            return ended.WaitOne(milliseconds);
        }

        /// <summary>Stops the stand-in and waits until the program and its client are gone.</summary>
        public void Dispose()
        {
            Service.Dispose();
            ended.WaitOne(20000);
            for (int i = 0; i < 400 && Program.client.isConnected(); i++)
                Thread.Sleep(50);
            Thread.Sleep(500);
        }
    }
}
