/*
 * Edits a list of BlockInfo entries, one per program path, that the caller passes in and reads
 * back through BlockInfoList. The list box shows each entry's BlockPath, and five
 * BlockRadioControl instances show and change the statuses of the selected entry. The list box and
 * all five bindings use the one CurrencyManager that the form's BindingContext holds for the list,
 * so moving the selection moves every radio control to the new entry. Add and Remove change the
 * list and then refresh that manager.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Utilities;

namespace IxtaVio
{
    public class BlockForm : Form
    {
        /// <summary>
        /// This is the caller's own list, not a copy, so adding and removing here change what the
        /// caller sees.
        /// </summary>
        List<BlockInfo> blockInfoList;
        /// <summary>
        /// Its Position is the selected row, shared by the list box and the radio bindings.
        /// </summary>
        CurrencyManager currencyManager;

        private IContainer components = null;
        private ListBox pathListBox;
        private Button doneButton;
        private Button removeButton;
        private Button addButton;
        private BlockRadioControl screenshotsRadioController;
        private BlockRadioControl hookRadioController;
        private BlockRadioControl remoteThreadRadioController;
        private BlockRadioControl findWindowRadioControl;
        private BlockRadioControl clipboardBlockRadioControl;
        private LinkLabel faqLinkLabel;

        internal BlockForm()
            : this(new List<BlockInfo>())
        {
        }

        internal BlockForm(List<BlockInfo> blockInfoList)
        {
            this.blockInfoList = blockInfoList;

            InitializeComponent();
            // The list box and the bindings below bind this same list object, so they all follow
            // this one manager's Position.
            currencyManager = (CurrencyManager)this.BindingContext[blockInfoList];
            this.pathListBox.DataSource = blockInfoList;
            this.pathListBox.DisplayMember = "BlockPath";

            // Each binding ties a control's BlockStatus to one property of the BlockInfo at the
            // manager's current position.
            screenshotsRadioController.DataBindings.Add("BlockStatus", blockInfoList, "BlockScreenshot");
            hookRadioController.DataBindings.Add("BlockStatus", blockInfoList, "BlockHook");
            remoteThreadRadioController.DataBindings.Add("BlockStatus", blockInfoList, "BlockRemoteThread");
            findWindowRadioControl.DataBindings.Add("BlockStatus", blockInfoList, "BlockFindWindow");
            clipboardBlockRadioControl.DataBindings.Add("BlockStatus", blockInfoList, "BlockClipboard");
        }

        internal List<BlockInfo> BlockInfoList
        {
            get
            {
                return blockInfoList;
            }
        }

        private void doneButton_Click(object sender, EventArgs e)
        {
            // OK tells the caller the dialog was closed through Done.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void removeButton_Click(object sender, EventArgs e)
        {
            // -1 means nothing is selected, which is always so when the list is empty.
            if (-1 == this.pathListBox.SelectedIndex)
            {
                MessageBox.Show("You must choose an item to remove", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);

                return;
            }
            // The position moves back before the item goes: Mono's CurrencyManager would keep
            // the position of a removed last item, and Refresh reads it.
            currencyManager.RemoveAt(currencyManager.Position--);
            currencyManager.Refresh();
        }

        private void addButton_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Executable files (*.exe)|*.exe|All files (*.*)|*.*";

            if (DialogResult.OK == dialog.ShowDialog())
            {
                this.blockInfoList.Add(
                    new BlockInfo(
                        dialog.FileName,
                        BlockStatus.ALLOW,
                        BlockStatus.ALLOW,
                        BlockStatus.ALLOW,
                        BlockStatus.ALLOW,
                        BlockStatus.ALLOW));
                // A plain List raises no change events, so without Refresh the list box would not
                // show the new entry.
                currencyManager.Refresh();
                // Count is one past the last index, and the CurrencyManager clamps it, so the new
                // entry (now last) becomes selected.
                currencyManager.Position = currencyManager.Count;
            }

        }

        private void faqLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.jaldera.example/Cloak/ikm/");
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(BlockForm));
            this.pathListBox = new ListBox();
            this.doneButton = new Button();
            this.removeButton = new Button();
            this.addButton = new Button();
            this.faqLinkLabel = new LinkLabel();
            this.clipboardBlockRadioControl = new BlockRadioControl();
            this.findWindowRadioControl = new BlockRadioControl();
            this.remoteThreadRadioController = new BlockRadioControl();
            this.hookRadioController = new BlockRadioControl();
            this.screenshotsRadioController = new BlockRadioControl();
            this.SuspendLayout();
            // 
            // pathListBox
            // 
            this.pathListBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.pathListBox.FormattingEnabled = true;
            this.pathListBox.Location = new Point(12, 12);
            this.pathListBox.Name = "pathListBox";
            this.pathListBox.Size = new Size(373, 173);
            this.pathListBox.TabIndex = 0;
            // 
            // doneButton
            // 
            this.doneButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.doneButton.Location = new Point(310, 346);
            this.doneButton.Name = "doneButton";
            this.doneButton.Size = new Size(75, 23);
            this.doneButton.TabIndex = 2;
            this.doneButton.Text = "Done";
            this.doneButton.UseVisualStyleBackColor = true;
            this.doneButton.Click += new EventHandler(this.doneButton_Click);
            // 
            // removeButton
            // 
            this.removeButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.removeButton.Location = new Point(309, 191);
            this.removeButton.Name = "removeButton";
            this.removeButton.Size = new Size(75, 23);
            this.removeButton.TabIndex = 3;
            this.removeButton.Text = "Remove";
            this.removeButton.UseVisualStyleBackColor = true;
            this.removeButton.Click += new EventHandler(this.removeButton_Click);
            // 
            // addButton
            // 
            this.addButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.addButton.Location = new Point(228, 191);
            this.addButton.Name = "addButton";
            this.addButton.Size = new Size(75, 23);
            this.addButton.TabIndex = 4;
            this.addButton.Text = "Add";
            this.addButton.UseVisualStyleBackColor = true;
            this.addButton.Click += new EventHandler(this.addButton_Click);
            // 
            // faqLinkLabel
            // 
            this.faqLinkLabel.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.faqLinkLabel.AutoSize = true;
            this.faqLinkLabel.Location = new Point(356, 330);
            this.faqLinkLabel.Name = "faqLinkLabel";
            this.faqLinkLabel.Size = new Size(28, 13);
            this.faqLinkLabel.TabIndex = 15;
            this.faqLinkLabel.TabStop = true;
            this.faqLinkLabel.Text = "FAQ";
            this.faqLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.faqLinkLabel_LinkClicked);
            // 
            // clipboardBlockRadioControl
            // 
            this.clipboardBlockRadioControl.Location = new Point(12, 329);
            this.clipboardBlockRadioControl.Name = "clipboardBlockRadioControl";
            this.clipboardBlockRadioControl.Size = new Size(210, 40);
            this.clipboardBlockRadioControl.TabIndex = 14;
            this.clipboardBlockRadioControl.Text = "Clipboard";
            // 
            // findWindowRadioControl
            // 
            this.findWindowRadioControl.Location = new Point(12, 283);
            this.findWindowRadioControl.Name = "findWindowRadioControl";
            this.findWindowRadioControl.Size = new Size(210, 40);
            this.findWindowRadioControl.TabIndex = 13;
            this.findWindowRadioControl.Text = "Find Window";
            // 
            // remoteThreadRadioController
            // 
            this.remoteThreadRadioController.Location = new Point(12, 444);
            this.remoteThreadRadioController.Name = "remoteThreadRadioController";
            this.remoteThreadRadioController.Size = new Size(210, 40);
            this.remoteThreadRadioController.TabIndex = 12;
            this.remoteThreadRadioController.Text = "Remote Thread";
            this.remoteThreadRadioController.Visible = false;
            // 
            // hookRadioController
            // 
            this.hookRadioController.Location = new Point(12, 237);
            this.hookRadioController.Name = "hookRadioController";
            this.hookRadioController.Size = new Size(210, 40);
            this.hookRadioController.TabIndex = 11;
            this.hookRadioController.Text = "Hooks";
            // 
            // screenshotsRadioController
            // 
            this.screenshotsRadioController.Location = new Point(12, 191);
            this.screenshotsRadioController.Name = "screenshotsRadioController";
            this.screenshotsRadioController.Size = new Size(210, 40);
            this.screenshotsRadioController.TabIndex = 10;
            this.screenshotsRadioController.Text = "Screenshots";
            // 
            // BlockForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(397, 378);
            this.Controls.Add(this.faqLinkLabel);
            this.Controls.Add(this.clipboardBlockRadioControl);
            this.Controls.Add(this.findWindowRadioControl);
            this.Controls.Add(this.remoteThreadRadioController);
            this.Controls.Add(this.hookRadioController);
            this.Controls.Add(this.screenshotsRadioController);
            this.Controls.Add(this.addButton);
            this.Controls.Add(this.removeButton);
            this.Controls.Add(this.doneButton);
            this.Controls.Add(this.pathListBox);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximumSize = new Size(600, 412);
            this.MinimumSize = new Size(405, 412);
            this.Name = "BlockForm";
            this.Text = "JaldeRa - Cloak";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
