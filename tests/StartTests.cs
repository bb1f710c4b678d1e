using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace IxtaVio.Tests
{
    public class StartTests : TestBase
    {
        [Fact]
        public void MainEndsAtTheLicenceCheck()
        {
            Program.client = null;
            Program.TrayIcon = null;

            typeof(Program).Assembly.EntryPoint.Invoke(null, null);

            Assert.Null(Program.client);
            Assert.Null(Program.TrayIcon);
        }

        [Fact]
        public void AKeyTypedAndUnlockedIsRefused()
        {
            LicenseForm form = new LicenseForm();
            Task<string> answer = Task.Run(() =>
            {
                Ui.WaitForm<LicenseForm>();
                Ui.Do(form, () => Ui.Find<TextBox>(form, "keyTextBox").Text = "0123-4567-89AB");
                Ui.Click(Ui.Find<Button>(form, "unlockButton"));
                return Ui.AnswerMessageBox();
            });

            DialogResult result = form.ShowDialog();

            Assert.StartsWith("The license key could not be validated", answer.Result);
            Assert.NotEqual(DialogResult.OK, result);
        }

        [Fact]
        public void AProxyPortThatIsNoNumberIsRefused()
        {
            Program.Settings.ProxyEnabled = true;
            Program.Settings.ProxyPort = "eighty";
            try
            {
                Task<string> answer = Task.Run(() => Ui.AnswerMessageBox());

                Assert.Equal(6u, LicenseForm.ValidLicense(null));
                Assert.Equal("Invalid Port Format", answer.Result);
            }
            finally
            {
                Program.Settings.ProxyEnabled = false;
            }
        }
    }
}
