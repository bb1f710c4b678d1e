/*
 * A three-way Allow/Deny/Ask selector in a group box that exposes its choice as a bindable
 * BlockStatus property. Clicking a radio button sets BlockStatus. Setting BlockStatus, whether
 * from a click or from a data binding, checks the matching button, and the group box keeps only
 * one button checked.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Utilities;

namespace IxtaVio
{
    /// <summary>
    /// These attributes make BlockStatus the property that a binding or the designer uses when none
    /// is named.
    /// </summary>
    [DefaultBindingProperty("BlockStatus")]
    [DefaultProperty("BlockStatus")]
    sealed class BlockRadioControl : UserControl
    {
        public event PropertyChangedEventHandler blockStatusChanged;

        private IContainer components = null;
        private GroupBox groupBox1;
        private RadioButton askRadioButton;
        private RadioButton denyRadioButton;
        private RadioButton allowRadioButton;

        /// <summary>
        /// Text is forwarded to the group box caption, so a form sets the label above the three
        /// buttons, as BlockForm does with names such as Hooks.
        /// </summary>
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public override string Text
        {
            get { return groupBox1.Text; }
            set { groupBox1.Text = value; }
        }

        BlockStatus blockStatus;
        [Browsable(true), Bindable(true), EditorBrowsable(EditorBrowsableState.Advanced), DefaultValue(BlockStatus.ASK)]
        public BlockStatus BlockStatus
        {
            get { return blockStatus; }
            set
            {
                // Returning on an equal value means a click that sets the current status does no
                // further work.
                if (blockStatus == value)
                {
                    return;
                }
                blockStatus = value;

                // Checking one button unchecks the others in groupBox1, as radio buttons in one
                // container do. A value outside the three cases is stored but changes no button.
                switch (value)
                {
                    case BlockStatus.ALLOW:
                        allowRadioButton.Checked = true;
                        break;
                    case BlockStatus.ASK:
                        askRadioButton.Checked = true;
                        break;
                    case BlockStatus.BLOCK:
                        denyRadioButton.Checked = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Raises blockStatusChanged with the given arguments and does nothing when no handler is
        /// attached.
        /// </summary>
        public void OnBlockStatusChanged(PropertyChangedEventArgs e)
        {
            if (null != blockStatusChanged)
            {
                this.blockStatusChanged(this, e);
            }
        }
        public BlockRadioControl()
        {
            InitializeComponent();
        }

        private void askRadioButton_Click(object sender, EventArgs e)
        {
            // The status follows the button only when it has ended up checked.
            if (this.askRadioButton.Checked)
            {
                this.BlockStatus = BlockStatus.ASK;
            }
        }

        private void denyRadioButton_Click(object sender, EventArgs e)
        {
            if (this.denyRadioButton.Checked)
            {
                this.BlockStatus = BlockStatus.BLOCK;
            }
        }

        private void allowRadioButton_Click(object sender, EventArgs e)
        {
            if (this.allowRadioButton.Checked)
            {
                this.BlockStatus = BlockStatus.ALLOW;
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
            this.groupBox1 = new GroupBox();
            this.askRadioButton = new RadioButton();
            this.denyRadioButton = new RadioButton();
            this.allowRadioButton = new RadioButton();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.askRadioButton);
            this.groupBox1.Controls.Add(this.denyRadioButton);
            this.groupBox1.Controls.Add(this.allowRadioButton);
            this.groupBox1.Dock = DockStyle.Fill;
            this.groupBox1.Location = new Point(0, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(233, 40);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "groupBox1";
            // 
            // askRadioButton
            // 
            this.askRadioButton.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Right)));
            this.askRadioButton.AutoSize = true;
            this.askRadioButton.Checked = true;
            this.askRadioButton.Location = new Point(177, 15);
            this.askRadioButton.Name = "askRadioButton";
            this.askRadioButton.Size = new Size(43, 17);
            this.askRadioButton.TabIndex = 2;
            this.askRadioButton.TabStop = true;
            this.askRadioButton.Text = "Ask";
            this.askRadioButton.UseVisualStyleBackColor = true;
            this.askRadioButton.Click += new EventHandler(this.askRadioButton_Click);
            // 
            // denyRadioButton
            // 
            this.denyRadioButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Bottom)));
            this.denyRadioButton.AutoSize = true;
            this.denyRadioButton.Location = new Point(91, 15);
            this.denyRadioButton.Name = "denyRadioButton";
            this.denyRadioButton.Size = new Size(50, 17);
            this.denyRadioButton.TabIndex = 1;
            this.denyRadioButton.Text = "Deny";
            this.denyRadioButton.UseVisualStyleBackColor = true;
            this.denyRadioButton.Click += new EventHandler(this.denyRadioButton_Click);
            // 
            // allowRadioButton
            // 
            this.allowRadioButton.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)));
            this.allowRadioButton.AutoSize = true;
            this.allowRadioButton.Location = new Point(7, 15);
            this.allowRadioButton.Name = "allowRadioButton";
            this.allowRadioButton.Size = new Size(50, 17);
            this.allowRadioButton.TabIndex = 0;
            this.allowRadioButton.Text = "Allow";
            this.allowRadioButton.UseVisualStyleBackColor = true;
            this.allowRadioButton.Click += new EventHandler(this.allowRadioButton_Click);
            // 
            // BlockRadioControl
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Name = "BlockRadioControl";
            this.Size = new Size(233, 40);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
