using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Utilities;

namespace IxtaVio.UACDialog
{
    public enum UACDialogType
    {
        DriverBlock
    }

    /// <summary>
    /// Asks the user whether a program or driver may be loaded: Allow answers DialogResult.OK,
    /// Block DialogResult.Cancel, and a lost service DialogResult.Abort.
    /// </summary>
    public class UACDialog : Form
    {
        private IContainer components = null;
        private Label messageLabel;
        private Label imageNameLabel;
        private Button allowButton;
        private Button blockButton;
        private Timer connectionTimer;

        private System.Windows.Forms.Screen screen;
        private UACDialogType dialogType;
        private BlockRequest blockRequest;

        public UACDialog()
        {
            InitializeComponent();
        }

        public System.Windows.Forms.Screen Screen
        {
            get { return screen; }
            set { screen = value; }
        }

        public UACDialogType UACDialogType
        {
            get { return dialogType; }
            set { dialogType = value; }
        }

        public BlockRequest BlockRequest
        {
            get { return blockRequest; }
            set
            {
                blockRequest = value;
                imageNameLabel.Text = value.imageName;
            }
        }

        private void UACDialog_Load(object sender, EventArgs e)
        {
            Rectangle bounds = screen.Bounds;
            this.Location = new Point(bounds.X + (bounds.Width - this.Width) / 2, bounds.Y + (bounds.Height - this.Height) / 2);
            Program.client.SwitchDesktop(true);
            connectionTimer.Start();
        }

        private void UACDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            connectionTimer.Stop();
            Program.client.SwitchDesktop(false);
        }

        private void connectionTimer_Tick(object sender, EventArgs e)
        {
            if (!Program.client.isConnected())
            {
                this.DialogResult = DialogResult.Abort;
            }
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
            this.components = new Container();
            this.messageLabel = new Label();
            this.imageNameLabel = new Label();
            this.allowButton = new Button();
            this.blockButton = new Button();
            this.connectionTimer = new Timer(this.components);
            this.SuspendLayout();
            // 
            // messageLabel
            // 
            this.messageLabel.AutoSize = true;
            this.messageLabel.Location = new Point(12, 12);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new Size(222, 13);
            this.messageLabel.TabIndex = 0;
            this.messageLabel.Text = "This driver or DLL is about to be loaded:";
            // 
            // imageNameLabel
            // 
            this.imageNameLabel.Location = new Point(12, 34);
            this.imageNameLabel.Name = "imageNameLabel";
            this.imageNameLabel.Size = new Size(373, 40);
            this.imageNameLabel.TabIndex = 1;
            // 
            // allowButton
            // 
            this.allowButton.DialogResult = DialogResult.OK;
            this.allowButton.Location = new Point(229, 80);
            this.allowButton.Name = "allowButton";
            this.allowButton.Size = new Size(75, 23);
            this.allowButton.TabIndex = 2;
            this.allowButton.Text = "Allow";
            this.allowButton.UseVisualStyleBackColor = true;
            // 
            // blockButton
            // 
            this.blockButton.DialogResult = DialogResult.Cancel;
            this.blockButton.Location = new Point(310, 80);
            this.blockButton.Name = "blockButton";
            this.blockButton.Size = new Size(75, 23);
            this.blockButton.TabIndex = 3;
            this.blockButton.Text = "Block";
            this.blockButton.UseVisualStyleBackColor = true;
            // 
            // connectionTimer
            // 
            this.connectionTimer.Interval = 500;
            this.connectionTimer.Tick += new EventHandler(this.connectionTimer_Tick);
            // 
            // UACDialog
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.blockButton;
            this.ClientSize = new Size(397, 115);
            this.Controls.Add(this.blockButton);
            this.Controls.Add(this.allowButton);
            this.Controls.Add(this.imageNameLabel);
            this.Controls.Add(this.messageLabel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UACDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "IxtaVio";
            this.TopMost = true;
            this.Load += new EventHandler(this.UACDialog_Load);
            this.FormClosed += new FormClosedEventHandler(this.UACDialog_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
