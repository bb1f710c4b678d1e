/*
 * Runs a borderless, topmost splash form on its own background STA thread with its own message
 * loop, so the thread that shows it is not blocked. ShowDialog starts that thread, and the thread
 * creates the single static instance and runs it. Close waits until that instance has a window
 * handle, then marshals Close onto the splash thread. WndProc lets the form be dragged from any
 * client point and still raises mouse events for those clicks.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;

namespace IxtaVio
{
    /// <summary>
    /// Summary description for Splash.
    /// </summary>
    public class Splash
        : Form
    {
        /// <summary>
        /// The running instance is created by DisplayThread, not by the object whose ShowDialog was
        /// called. Nothing here resets it to null, so a second ShowDialog throws.
        /// </summary>
        private static Splash splashInstance = null;
        private static object lockObject = new Object();
        private Thread formThread;
        /// <summary>
        /// Set by a non-client button-down and cleared by the next non-client mouse move, which is
        /// raised as MouseUp.
        /// </summary>
        private bool AwaitingRelease;

        public Splash()
        {
            InitializeComponent();
            ClientSize = this.BackgroundImage.Size;
        }

        /// <summary>
        /// Hides Form.ShowDialog with new and returns at once. A call made through a Form reference
        /// runs the base method instead.
        /// </summary>
        public new void ShowDialog()
        {
            lock (lockObject)
            {

                if (splashInstance != null)
                    throw new Exception("An instance of the splash screen is already running.");
            }

            formThread = new Thread(new ThreadStart(DisplayThread));

            // A background thread does not keep the process alive after the main thread ends.
            formThread.IsBackground = true;
            formThread.TrySetApartmentState(ApartmentState.STA);
            formThread.Start();
        }

        public new void Close()
        {
            // The splash is created on its own thread; it may not be there yet.
            while (splashInstance == null || !splashInstance.IsHandleCreated)
                Thread.Sleep(10);

            lock (lockObject)
            {
                try
                {
                    // Closed on the splash's own thread, the one that runs it.
                    splashInstance.Invoke(new MethodInvoker(((Form)splashInstance).Close));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Application.Run returns when the splash closes, and the thread ends with it.
        /// </summary>
        private void DisplayThread()
        {
            lock (lockObject)
            {
                splashInstance = new Splash();
            }

            Application.Run(splashInstance);
        }

        const int WM_NCLBUTTONDOWN = 0xA1;
        const int WM_NCMOUSEMOVE = 0xA0;

        /// <summary>
        /// Because the hit test below reports client clicks as caption, they arrive as non-client
        /// messages, and these branches re-raise them as MouseDown and MouseUp. LParam carries
        /// screen x in the low 16 bits and y in the high 16, which Point(int) splits the same way.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_NCLBUTTONDOWN)
            {
                AwaitingRelease = true;
                Point clientPoint = this.PointToClient(new Point(m.LParam.ToInt32()));
                MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 0, clientPoint.X, clientPoint.Y, 0);
                OnMouseDown(e);
            }
            else if (m.Msg == WM_NCMOUSEMOVE && AwaitingRelease)
            {
                AwaitingRelease = false;
                Point clientPoint = this.PointToClient(new Point(m.LParam.ToInt32()));
                MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 0, clientPoint.X, clientPoint.Y, 0);
                OnMouseUp(e);
            }

            base.WndProc(ref m);

            // Runs after base.WndProc so that it replaces the hit-test result the default
            // processing produced.
            const int HTCLIENT = 1;
            const int WM_NCHITTEST = 0x0084;

            switch (m.Msg)
            {
                case WM_NCHITTEST:
                    // 0x01 = HTCLIENT == the client area.
                    if (m.Result.ToInt32() == HTCLIENT)
                        // We return 0x02 (HTCAPTION) wherever the user clicks on the FORM (not the menu)
                        // This fools/tricks Windows/.NET into thinking the user is 
                        // dragging the caption bar, enabling us to move the form by clicking anywhere.
                        m.Result = (IntPtr)(2);
                    break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private System.ComponentModel.IContainer components;

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Splash));
            this.SuspendLayout();
            // 
            // Splash
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.ClientSize = new System.Drawing.Size(534, 150);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "Splash";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Splash";
            this.TopMost = true;
            this.ResumeLayout(false);

        }
        #endregion


    }
}
