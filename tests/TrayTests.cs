using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Utilities;
using Xunit;

namespace IxtaVio.Tests
{
    public class TrayTests : TestBase
    {
        static readonly int pid = Process.GetCurrentProcess().Id;

        [Fact]
        public void TheTrayConnects()
        {
            using (Tray tray = new Tray(NewFolder()))
                Assert.Equal("client connected " + pid + " ready True", tray.Connected);
        }

        [Fact]
        public void TheBlockListIsEditedAndKeptByTheService()
        {
            string folder = NewFolder();
            string added = Path.Combine(folder, "added.exe");
            File.WriteAllText(added, "");
            SaveRules(folder, Rule(@"C:\denied.exe", BlockStatus.ALLOW), Rule(@"C:\removed.exe", BlockStatus.ALLOW));

            using (Tray tray = new Tray(folder))
            {
                tray.Click("Block List...");
                BlockForm form = Ui.WaitForm<BlockForm>();
                ListBox list = Ui.Find<ListBox>(form, "pathListBox");
                Button remove = Ui.Find<Button>(form, "removeButton");

                Ui.Do(form, () => list.ClearSelected());
                Ui.Click(remove);
                Assert.Equal("You must choose an item to remove", Ui.AnswerMessageBox());
                Assert.Equal(2, form.BlockInfoList.Count);

                Ui.Do(form, () => { list.SelectedIndex = 1; remove.PerformClick(); });
                Ui.Click(Ui.Find<Button>(form, "addButton"));
                Ui.ChooseFile(added);
                RadioButton deny = Ui.Find<RadioButton>(Ui.Find<BlockRadioControl>(form, "hookRadioController"), "denyRadioButton");
                Button done = Ui.Find<Button>(form, "doneButton");
                Ui.Do(form, () => { list.SelectedIndex = 0; deny.Focus(); deny.PerformClick(); done.Focus(); });
                Ui.Click(done);

                tray.Service.WaitLine("block list 2 rules");
            }
            using (Tray tray = new Tray(folder))
            {
                List<BlockInfo> served = Program.client.GetBlockList();
                Assert.Equal(new[] { @"C:\denied.exe", added }, served.ConvertAll(b => b.BlockPath));
                Assert.Equal(BlockStatus.BLOCK, served[0].BlockHook);
                Assert.Equal(BlockStatus.ALLOW, served[1].BlockHook);
            }
        }

        [Fact]
        public void StartWithWindowsIsKeptByTheService()
        {
            using (Tray tray = new Tray(NewFolder()))
            {
                ToolStripMenuItem item = tray.Item("Start with Windows");
                tray.Open();
                Assert.False(item.Checked);

                tray.Click("Start with Windows");
                tray.Service.WaitLine("autostart True");
                tray.Open();
                Assert.True(item.Checked);

                tray.Click("Start with Windows");
                tray.Service.WaitLine("autostart False");
                tray.Open();
                Assert.False(item.Checked);
            }
        }

        [Fact]
        public void ABlockRequestIsAnswered()
        {
            using (Tray tray = new Tray(NewFolder()))
            {
                foreach (string answer in new[] { "block", "allow" })
                {
                    tray.Service.Send("block 4242 /opt/x/driver.exe");
                    UACDialog.UACDialog dialog = Ui.WaitForm<UACDialog.UACDialog>();
                    Assert.Equal("/opt/x/driver.exe", Ui.Find<Label>(dialog, "imageNameLabel").Text);
                    tray.Service.WaitLine("desktop switch True");

                    Ui.Click(Ui.Find<Button>(dialog, answer + "Button"));

                    tray.Service.WaitLine("block result 4242 " + answer);
                    tray.Service.WaitLine("desktop switch False");
                }
            }
        }

        static string ChangePassword(ChangePasswordForm form, string old, string password, string confirm, bool refused = true)
        {
            Ui.Do(form, () =>
            {
                Ui.Find<TextBox>(form, "oldPasswordTextBox").Text = old;
                Ui.Find<TextBox>(form, "passwordTextBox").Text = password;
                Ui.Find<TextBox>(form, "confirmTextBox").Text = confirm;
            });
            Ui.Click(Ui.Find<Button>(form, "okButton"));
            return refused ? Ui.AnswerMessageBox() : null;
        }

        [Fact]
        public void AFirstPasswordIsSetAndThenTheOldOneIsNeeded()
        {
            Program.Settings.Password = "";
            using (Tray tray = new Tray(NewFolder()))
            {
                tray.Click("Change Password...");
                ChangePasswordForm form = Ui.WaitForm<ChangePasswordForm>();
                ChangePassword(form, "", "first1", "first1", false);
                Ui.WaitClosed(form);
                string stored = Program.Settings.Password;
                Assert.NotEqual("", stored);
                // The next start reads the settings again.
                Program.Settings = new Settings();

                tray.Click("Change Password...");
                form = Ui.WaitForm<ChangePasswordForm>();
                Assert.Equal("Invalid password", ChangePassword(form, "wrong1", "second2", "second2"));
                Assert.StartsWith("Your password must be", ChangePassword(form, "first1", "abc", "abc"));
                Assert.StartsWith("Your password must be", ChangePassword(form, "first1", "abcdef!", "abcdef!"));
                Assert.Equal("Passwords do not match.", ChangePassword(form, "first1", "second2", "second3"));
                Ui.Click(Ui.Find<Button>(form, "cancelButton"));
                Ui.WaitClosed(form);
                Assert.Equal(stored, new Settings().Password);

                // A password stored before, as a single SHA-512, is still known, and is stored
                // again with a salt of its own.
                string unsalted = Convert.ToBase64String(new SHA512Managed().ComputeHash(Encoding.ASCII.GetBytes("first1saltvaluegoeshere")));
                Program.Settings.Password = unsalted;
                tray.Click("Change Password...");
                form = Ui.WaitForm<ChangePasswordForm>();
                ChangePassword(form, "first1", "first1", "first1", false);
                Ui.WaitClosed(form);
                Assert.NotEqual(unsalted, Program.Settings.Password);
            }
        }

        [Fact]
        public void TheProgramEndsOnKillWhenTheServiceGoesAndOnExit()
        {
            using (Tray tray = new Tray(NewFolder()))
            {
                tray.Service.Send("kill");
                Assert.True(tray.Ended());
            }
            using (Tray tray = new Tray(NewFolder()))
            {
                tray.Service.Dispose();
                Assert.True(tray.Ended());
            }
            using (Tray tray = new Tray(NewFolder()))
            {
                tray.Click("Exit");
                tray.Service.WaitLine("client disconnected " + pid);
                Assert.True(tray.Ended());
            }
        }
    }
}
