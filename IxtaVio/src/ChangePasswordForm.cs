/*
 * Replaces the stored password in Program.Settings.Password after the user proves the current one.
 * The OK handler first checks the old password against the stored value, in whichever of two
 * formats it is kept. It then checks the new password's form and its confirmation, and only after
 * that stores a salted PBKDF2 hash of the new password. A failed check shows a message and leaves
 * the form open, while a successful change closes it.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace IxtaVio
{
    public class ChangePasswordForm : Form
    {
        /// <summary>
        /// The pattern is unanchored, so callers compare the match with the whole text: only text
        /// of 6 to 30 letters or digits equals its match. For example, abc-123456 matches only
        /// 123456 and is rejected, and a 31-character string matches just its first 30 characters.
        /// </summary>
        static Regex passwordRegex = new Regex("[0-9a-zA-Z]{6,30}");

        private IContainer components = null;
        private Button okButton;
        private GroupBox groupBox1;
        private TextBox oldPasswordTextBox;
        private Label label3;
        private TextBox confirmTextBox;
        private Label label2;
        private TextBox passwordTextBox;
        private Label label1;
        private Button cancelButton;

        public ChangePasswordForm()
        {
            InitializeComponent();
            oldPasswordTextBox.Focus();
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            SHA512 sha512 = new SHA512Managed();
            byte[] oldHash;
            string newPassword;

            try
            {
                oldHash = sha512.ComputeHash(Encoding.ASCII.GetBytes(oldPasswordTextBox.Text + "saltvaluegoeshere"));
                // The Base64 of a 64-byte SHA-512 digest is 88 characters and never contains ':',
                // so the colon test below tells this format apart from the salted one.
                newPassword = Convert.ToBase64String(oldHash);
                // A password stored with a salt of its own is checked with that salt; one stored
                // before that is the single SHA-512 above.
                if (Program.Settings.Password.Contains(":"))
                    newPassword = HashPassword(oldPasswordTextBox.Text, Program.Settings.Password.Split(':')[0]);

                // While no password is stored yet, a first one is set without an old one.
                if (Program.Settings.Password != "" && newPassword != Program.Settings.Password)
                {
                    MessageBox.Show("Invalid password",
                        "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    oldPasswordTextBox.Clear();
                    oldPasswordTextBox.Focus();
                    return;
                }
            }
            catch
            {
            }
            if (passwordRegex.Match(passwordTextBox.Text).Groups[0].ToString() != passwordTextBox.Text)
            {
                MessageBox.Show("Your password must be atlast six characters.\r\nAnd can nonly contain alpha/numeric characters.",
                    "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (passwordRegex.Match(passwordTextBox.Text).Groups[0].ToString() != passwordTextBox.Text)
            {
                MessageBox.Show("Your password must be atlast six characters.\r\nAnd can only contain alpha/numeric characters.",
                    "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // This runs only after the format test, so the mismatch message appears only for a
            // password that would otherwise be accepted.
            if (passwordTextBox.Text != confirmTextBox.Text)
            {
                MessageBox.Show("Passwords do not match.",
                    "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // A fresh 16-byte salt is made on every change, so setting the same password twice
            // stores two different values.
            byte[] salt = new byte[16];
            new RNGCryptoServiceProvider().GetBytes(salt);
            // HashPassword takes and stores the salt as text, so it is passed as Base64, where 16
            // bytes become 24 characters.
            newPassword = HashPassword(passwordTextBox.Text, Convert.ToBase64String(salt));
            Program.Settings.Password = newPassword;
            this.Close();
        }

        /// <summary>
        /// A password is stored as its salt and its PBKDF2 hash (SHA-512), each in Base64, joined
        /// by ':'.
        /// </summary>
        static string HashPassword(string password, string salt)
        {
            // Uses 210000 PBKDF2 iterations with SHA-512 and 64 output bytes, giving 24 salt
            // characters, ':', then 88 hash characters. Verification recomputes this from the
            // stored salt and compares the whole string.
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, Convert.FromBase64String(salt), 210000, HashAlgorithmName.SHA512))
                return salt + ":" + Convert.ToBase64String(pbkdf2.GetBytes(64));
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void ChangePasswordForm_Shown(object sender, EventArgs e)
        {
            this.BringToFront();
            this.Activate();
            // The constructor sets focus before the window is visible, so focus is set again once
            // the form has been shown.
            this.oldPasswordTextBox.Focus();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.okButton = new Button();
            this.groupBox1 = new GroupBox();
            this.oldPasswordTextBox = new TextBox();
            this.label3 = new Label();
            this.confirmTextBox = new TextBox();
            this.label2 = new Label();
            this.passwordTextBox = new TextBox();
            this.label1 = new Label();
            this.cancelButton = new Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // okButton
            // 
            this.okButton.Location = new Point(180, 116);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(75, 23);
            this.okButton.TabIndex = 4;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new EventHandler(this.okButton_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.oldPasswordTextBox);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.confirmTextBox);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.passwordTextBox);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(243, 98);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Set Password";
            // 
            // oldPasswordTextBox
            // 
            this.oldPasswordTextBox.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.oldPasswordTextBox.Location = new Point(90, 19);
            this.oldPasswordTextBox.Name = "oldPasswordTextBox";
            this.oldPasswordTextBox.PasswordChar = '*';
            this.oldPasswordTextBox.Size = new Size(147, 20);
            this.oldPasswordTextBox.TabIndex = 0;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(11, 22);
            this.label3.Name = "label3";
            this.label3.Size = new Size(75, 13);
            this.label3.TabIndex = 5;
            this.label3.Text = "Old Password:";
            // 
            // confirmTextBox
            // 
            this.confirmTextBox.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.confirmTextBox.Location = new Point(90, 72);
            this.confirmTextBox.Name = "confirmTextBox";
            this.confirmTextBox.PasswordChar = '*';
            this.confirmTextBox.Size = new Size(147, 20);
            this.confirmTextBox.TabIndex = 2;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(11, 75);
            this.label2.Name = "label2";
            this.label2.Size = new Size(45, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Confirm:";
            // 
            // passwordTextBox
            // 
            this.passwordTextBox.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.passwordTextBox.Location = new Point(90, 45);
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.PasswordChar = '*';
            this.passwordTextBox.Size = new Size(147, 20);
            this.passwordTextBox.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(11, 48);
            this.label1.Name = "label1";
            this.label1.Size = new Size(56, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Password:";
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(102, 116);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
            // 
            // ChangePasswordForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(264, 150);
            this.ControlBox = false;
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ChangePasswordForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Change Password";
            this.Shown += new EventHandler(this.ChangePasswordForm_Shown);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
