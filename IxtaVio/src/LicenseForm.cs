/*
 * Builds a per-machine key when the type loads by hashing the processor identifiers with a fixed
 * suffix, and sends it to a license server through the native sendRequest or sendRequestProxy
 * entry points. ValidLicense runs up to three requests in a fixed order and turns the replies into
 * a numeric result and the shared static version and day-count values. When a trial has run out,
 * it may open this form as a dialog. The Unlock button sends the typed key together with the
 * machine key. Each native call writes its reply into a 1024-byte unmanaged buffer that the caller
 * allocates and frees.
 */
namespace IxtaVio
{
	using System;
	using System.Drawing;
	using System.Runtime.InteropServices;
	using System.Security.Principal;
	using Microsoft.Win32;
	using System.Management;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Security.Cryptography;
	using System.Text;

	/// <summary>
	/// Summary description for LicenseForm.
	/// </summary>
	public sealed class LicenseForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.Container components;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox keyTextBox;
		private System.Windows.Forms.Button unlockButton;
		private System.Windows.Forms.Button keyButton;
		/// <summary>
		/// Uppercase hex MD5 set once by the static constructor: 16 hash bytes give 32 characters.
		/// It is sent as the cpuid argument of every request and is returned by getKey.
		/// </summary>
		static string ValidKey;
		/// <summary>
		/// Overwritten with the third request's reply text by ValidLicense, or with "Registered"
		/// after a successful unlock.
		/// </summary>
		static string version = "Validating Installation";
		/// <summary>
		/// ValidLicense sets this to the server date minus the end date in whole days, so a
		/// positive value means the end date has passed.
		/// </summary>
		static int daysremaining = 0;

		/// <summary>
		/// The caller owns the response and server-date buffers and passes their sizes. The server
		/// date may be null with size 0 when it is not wanted, and the status comes back through
		/// responsecode.
		/// </summary>
		[DllImport("scckbd.dll")] 
        private static extern unsafe void sendRequest(uint cid, uint pid, char* cpuid, char* uniqueid, int* responsecode, char* response, int responsesz, char* serverdate, int serverdatesz);

		/// <summary>
		/// Takes the same arguments plus a proxy host, a port and a "user:password" string, which
		/// may be a null pointer.
		/// </summary>
		[DllImport("scckbd.dll")] 
		private static extern unsafe void sendRequestProxy(uint cid, uint pid, char* cpuid, char* uniqueid, int* responsecode, char* response, int responsesz, char* serverdate, int serverdatesz, char* server, int port, char* auth);

		public static string getKey()
		{
			return ValidKey;
		}

		public static string getVersion()
		{
			return version;
		}
		public static int getDaysRemaining()
		{
			return daysremaining;
		}

		public LicenseForm()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Runs before any static member is first used, so ValidKey is ready before ValidLicense or
		/// getKey. If the WMI query throws, a fixed string is hashed instead, which gives every
		/// such machine the same key.
		/// </summary>
		static LicenseForm()
		{
			MD5 md5 = MD5.Create();
            String driveid;

            try
            {
                driveid = GetCPUId();
            }
            catch
            {
			    driveid = "getharddriveid";
            }

			byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes( driveid + "SALT_PLACEHOLDER" );
			byte[] hash = md5.ComputeHash(inputBytes);
			

			// BitConverter gives dash-separated pairs such as "0A-1B-..."; removing the dashes
			// leaves 32 hex characters.
			ValidKey = BitConverter.ToString(hash).Replace("-", string.Empty).ToUpper();
		}

        /// <summary>
        /// Results: 0 means not expired, 1 means the first request failed, 2 means the date request
        /// failed, 3 means a parse or other exception, and 4 means the end date does not have three
        /// parts. 5 means unlocked from the trial dialog. 6 means a bad proxy port or a cancelled
        /// dialog. 7 means expired while "Registered", and 8 means expired in any other state. The
        /// requests run in order with cid 1, then 4, then 3.
        /// </summary>
        public static unsafe uint ValidLicense (Splash splash)
		{
			int responsecode;
			// One reply buffer is shared by all three requests, so each reply is read into a
			// string before the next call overwrites it.
			IntPtr response = Marshal.AllocHGlobal( 1024 );
			IntPtr vkey = Marshal.StringToHGlobalAnsi( ValidKey );
			string responseMessage;
			IntPtr proxyaddr = IntPtr.Zero;
			IntPtr auth = IntPtr.Zero;
			int iproxyport = 0;

			if (Program.Settings.ProxyEnabled)
			{
				proxyaddr = Marshal.StringToHGlobalAnsi(Program.Settings.ProxyServer);
				if (!int.TryParse(Program.Settings.ProxyPort, out iproxyport))
				{
					MessageBox.Show("Invalid Port Format", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return 6;
				}
				// Credentials are built only when a proxy host is set; otherwise a null pointer is
				// passed.
				if (Program.Settings.ProxyServer != string.Empty)
				{
					string sProxyAuth = string.Format("{0}:{1}", Program.Settings.ProxyUsername, Program.Settings.ProxyPassword);
					auth = Marshal.StringToHGlobalAnsi(sProxyAuth);
				}
				else
				{
					auth = IntPtr.Zero;
				}

			}

			if (false == Program.Settings.ProxyEnabled)
			{
				sendRequest( 1/*cid*/, 1/*pid*/, (char*)vkey.ToPointer(), null/*uniqueid*/, &responsecode, (char*)response.ToPointer(), 1024/*responsesz*/, null/*serverdate*/, 0/*serverdatesz*/);
			}
			else
			{
				sendRequestProxy(1, 1,(char*)vkey.ToPointer(), null, &responsecode, (char*)response.ToPointer(), 1024, null, 0,(char*)proxyaddr.ToPointer(), iproxyport,(char*)auth.ToPointer());
			}

			responseMessage = Marshal.PtrToStringAnsi( response );

			// Continues on 200, or on 400 whose body is exactly "0"; any other reply returns 1.
			if (responsecode == 200 || (responsecode == 400 && responseMessage.Equals("0")))
			{
				IntPtr serverdate = Marshal.AllocHGlobal( 1024 );

				if (false == Program.Settings.ProxyEnabled)
				{
					sendRequest( 4/*cid*/, 1/*pid*/, (char*)vkey.ToPointer(), null/*uniqueid*/, &responsecode, (char*)response.ToPointer(), 1024/*responsesz*/, (char*)serverdate.ToPointer(), 1024/*serverdatesz*/);
				}
				else
				{
					sendRequestProxy(4, 1, (char*)vkey.ToPointer(), null, &responsecode, (char*)response.ToPointer(), 1024, (char*)serverdate.ToPointer(), 1024, (char*)proxyaddr.ToPointer(), iproxyport, (char*)auth.ToPointer());

				}

				responseMessage = Marshal.PtrToStringAnsi( response );
				string serverdays = Marshal.PtrToStringAnsi( serverdate );
		
				if (responsecode == 200)
				{
					try
					{
						// DateTime.Parse follows the current culture, and a failure here ends in
						// the catch that returns 3.
						DateTime servertime = DateTime.Parse(serverdays);
						// The reply must be three dash-separated integers in year, month and day
						// order; any other count returns 4.
						string [] expsplit = responseMessage.Split(new char[] { '-' } );

						if (expsplit.Length != 3)
						{
							Marshal.FreeHGlobal( response );
							Marshal.FreeHGlobal( vkey );
							return 4;
						}
			
						DateTime end = new DateTime(int.Parse(expsplit[0]), int.Parse(expsplit[1]), int.Parse(expsplit[2]));

						// Span.Days truncates toward zero. A server date 10 days past the end
						// gives 10, and 3 days before gives -3. Less than a full day past the end
						// gives 0, which is not treated as expired.
						TimeSpan span = servertime.Subtract(end);
				
						daysremaining = span.Days;

						if (false == Program.Settings.ProxyEnabled)
						{
							sendRequest( 3/*cid*/, 1/*pid*/, (char*)vkey.ToPointer(), null/*uniqueid*/, &responsecode, (char*)response.ToPointer(), 1024/*responsesz*/, null/*serverdate*/, 0/*serverdatesz*/);
						}
						else
						{
							sendRequestProxy(3, 1, (char*)vkey.ToPointer(), null, &responsecode, (char*)response.ToPointer(), 1024, null, 0, (char*)proxyaddr.ToPointer(), iproxyport, (char*)auth.ToPointer());
						}
			
						responseMessage = Marshal.PtrToStringAnsi( response );


						// Stored whatever the third request's status code is.
						version = responseMessage;
						if (span.Days > 0)
						{
							// The dialog reopens until it returns OK (result 5) or Cancel (result
							// 6). A failed unlock closes it with No, so it comes back again.
							if (responsecode == 200 && responseMessage.Equals("Trial"))
							{
								MessageBox.Show(splash, "Your trial period has expired.\r\n Please purchase a copy of JaldeRa Cloak.");
                                DialogResult res;

                                do
                                {
                                    res = new LicenseForm().ShowDialog(splash);

                                    if (DialogResult.OK == res)
                                    {
                                        MessageBox.Show(splash, "Please restart JaldeRa Cloak.");
                                        Marshal.FreeHGlobal( response );
                                        Marshal.FreeHGlobal( vkey );
                                        return 5;
                                    }
                                }
                                while (DialogResult.Cancel != res);

                                Marshal.FreeHGlobal( response );
                                Marshal.FreeHGlobal( vkey );
                                return 6;
							}
							else if (responsecode == 200 && responseMessage.Equals("Registered"))
							{
								MessageBox.Show(splash, "Your license is currently expired.\r\n Please purchase additional time for your license.");
								Marshal.FreeHGlobal( response );
								Marshal.FreeHGlobal( vkey );
								return 7;							
							}

							// Expired, but the status is neither "Trial" nor "Registered".
							Marshal.FreeHGlobal( response );
							Marshal.FreeHGlobal( vkey );
							return 8;
						}
					}
					catch (Exception)
					{
						Marshal.FreeHGlobal( response );
						Marshal.FreeHGlobal( vkey );
						return 3;
					}
					finally
					{
						// Frees the date buffer on every exit from the try, including the returns
						// inside it.
						Marshal.FreeHGlobal( serverdate );
					}
				}
				else
				{
					Marshal.FreeHGlobal( serverdate );
					Marshal.FreeHGlobal( response );
					Marshal.FreeHGlobal( vkey );
					return 2;
				}
			}
			else
			{
				Marshal.FreeHGlobal( response );
				Marshal.FreeHGlobal( vkey );
				return 1;
			}

			// Reached only when the end date has not passed (span.Days of zero or less).
			Marshal.FreeHGlobal( response );
			Marshal.FreeHGlobal( vkey );

			return 0;
		}

	    /// <summary>
	    /// Joins the ProcessorId of every processor WMI reports, in enumeration order, with no
	    /// separator. With no processors the result is an empty string.
	    /// </summary>
	    public static string GetCPUId()
	    {
            string CPUID = string.Empty;

            foreach (ManagementObject mo in new ManagementObjectSearcher(
            "SELECT * FROM Win32_Processor").Get())
            {
                CPUID += (string)mo["ProcessorId"];
            }

            return CPUID;
	    }

	    /// <summary>
	    /// Finds the logical disk whose DeviceID matches the first two characters of the system
	    /// folder path (e.g. "C:"). It follows that disk to its first partition's DiskIndex and
	    /// builds the interface type, the model and the media serial. The result is empty when
	    /// there is no partition, no media or a blank serial. An exception is displayed, and
	    /// whatever was built so far is returned.
	    /// </summary>
	    public static string GetDiskDriveId ()
		{
			string serial = string.Empty;

			try
			{

                foreach(ManagementObject mo in new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia").Get())
                {
                    System.Diagnostics.Trace.WriteLine((string)mo["SerialNumber"]);
                }

				foreach(ManagementObject olditem in new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk").Get())
				{
					if ((string)olditem["DeviceID"] == Environment.GetFolderPath(
						System.Environment.SpecialFolder.System).Substring(0,2))
					{
				
						// Get the logical disks partition
						ManagementObjectCollection partitions = olditem.GetRelated("Win32_DiskPartition");
		
						// uint.MaxValue marks "no partition found"; the break then leaves the
						// outer loop with an empty result.
						uint diskIndex = uint.MaxValue;
		
						// Loop thru all the results, although only 1 is really expected
						foreach(ManagementObject item in partitions)
						{
							diskIndex = (uint)item["DiskIndex"];
							break;
						}

						if (diskIndex == uint.MaxValue)
						{
							break;
						}

						foreach(ManagementObject o2 in new ManagementObjectSearcher(
							string.Format("SELECT * FROM Win32_DiskDrive WHERE Index = {0}",diskIndex)).Get())
						{
							// For example, "IDE" and a model name, followed directly by the serial
							// with no separator.
							serial += (string)o2["InterfaceType"] + " " + (string)o2["Model"];

							ManagementObjectCollection partitions2 = o2.GetRelated("Win32_PhysicalMedia");
		
							bool found = false;

							// Loop thru all the results, although only 1 is really expected
							foreach(ManagementObject item in partitions2)
							{
								found = true;

								string sSerial = (string)item["SerialNumber"];
                                MessageBox.Show("@!#@!#!" + sSerial + "@!@!#!@#");
								if (sSerial.Trim() == string.Empty)
								{
									serial = string.Empty;
									break;
								}

								serial += sSerial;
								break;
							}

							if (!found)
							{
								serial = string.Empty;
                                MessageBox.Show("No media?");
							}
						}

						// Only the system disk is examined.
						break;
					}
				}
			}
			catch (Exception doh)
			{
                System.Windows.Forms.MessageBox.Show(doh.ToString());
			}

			return serial;
		}

		/// <summary>
		/// Lays out the key box with the Unlock and Purchase Key buttons inside one group box; the
		/// buttons' handlers decide what the dialog does.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LicenseForm));
			this.keyTextBox = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.keyButton = new System.Windows.Forms.Button();
			this.unlockButton = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// keyTextBox
			// 
			this.keyTextBox.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
			this.keyTextBox.Location = new System.Drawing.Point(104, 19);
			this.keyTextBox.Name = "keyTextBox";
			this.keyTextBox.Size = new System.Drawing.Size(248, 20);
			this.keyTextBox.TabIndex = 1;
			this.keyTextBox.Text = "";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(-80, -8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(67, 16);
			this.label1.TabIndex = 2;
			this.label1.Text = "Identifier:";
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																										this.keyButton,
																										this.unlockButton,
																										this.label3,
																										this.label1,
																										this.keyTextBox});
			this.groupBox1.Location = new System.Drawing.Point(8, 8);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(360, 77);
			this.groupBox1.TabIndex = 3;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "license Information";
			// 
			// keyButton
			// 
			this.keyButton.BackColor = System.Drawing.SystemColors.Control;
			this.keyButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.keyButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.keyButton.Location = new System.Drawing.Point(176, 45);
			this.keyButton.Name = "keyButton";
			this.keyButton.Size = new System.Drawing.Size(85, 23);
			this.keyButton.TabIndex = 5;
			this.keyButton.Text = "Purchase Key";
			this.keyButton.UseVisualStyleBackColor = false;
			this.keyButton.Click += new System.EventHandler(this.keyButton_Click);
			// 
			// unlockButton
			// 
			this.unlockButton.BackColor = System.Drawing.SystemColors.Control;
			this.unlockButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.unlockButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.unlockButton.Location = new System.Drawing.Point(267, 45);
			this.unlockButton.Name = "unlockButton";
			this.unlockButton.Size = new System.Drawing.Size(85, 23);
			this.unlockButton.TabIndex = 2;
			this.unlockButton.Text = "Unlock";
			this.unlockButton.UseVisualStyleBackColor = false;
			this.unlockButton.Click += new System.EventHandler(this.unlockButton_Click);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(16, 19);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(80, 16);
			this.label3.TabIndex = 4;
			this.label3.Text = "Software Key:";
			this.label3.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// LicenseForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(376, 91);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.groupBox1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;

			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));

			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LicenseForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "JaldeRa Cloak - License";
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);

		}

		/// <summary>
		/// Sets the result to No first, so every path except success ends the modal dialog with No.
		/// On a 200 reply it marks the installation registered and ends with OK. A 400 reply with
		/// body "1" means the key has no licenses left, and anything else shows the code and the
		/// reply.
		/// </summary>
		private unsafe void unlockButton_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.No;

			int responsecode;
			IntPtr response = Marshal.AllocHGlobal( 1024 );
			IntPtr vkey = Marshal.StringToHGlobalAnsi( ValidKey );
			// The typed key is sent in the uniqueid slot, alongside the machine key.
			IntPtr vlic = Marshal.StringToHGlobalAnsi( keyTextBox.Text );
			IntPtr ipdate = IntPtr.Zero;
			string responseMessage;
			IntPtr proxyaddr = IntPtr.Zero;
			IntPtr auth = IntPtr.Zero;
			int iproxyport = 0;

			if (Program.Settings.ProxyEnabled)
			{
				proxyaddr = Marshal.StringToHGlobalAnsi(Program.Settings.ProxyServer);
				if (!int.TryParse(Program.Settings.ProxyPort, out iproxyport))
				{
					MessageBox.Show("Invalid Port Format", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				if (Program.Settings.ProxyServer != string.Empty)
				{
					string sProxyAuth = string.Format("{0}:{1}", Program.Settings.ProxyUsername, Program.Settings.ProxyPassword);
					auth = Marshal.StringToHGlobalAnsi(sProxyAuth);
				}
				else
				{
					auth = IntPtr.Zero;
				}

			}

			if (false == Program.Settings.ProxyEnabled)
			{
				sendRequest( 2/*cid*/, 1/*pid*/, (char*)vkey.ToPointer(), (char*)vlic.ToPointer() /*uniqueid*/, &responsecode, (char*)response.ToPointer(), 1024/*responsesz*/, null/*serverdate*/, 0/*serverdatesz*/);
			}
			else
			{
				sendRequestProxy( 2/*cid*/, 1/*pid*/, (char*)vkey.ToPointer(), (char*)vlic.ToPointer() , &responsecode, (char*)response.ToPointer(), 1024, null, 0, (char*)proxyaddr.ToPointer(), iproxyport, (char*)auth.ToPointer());
			}

			responseMessage = Marshal.PtrToStringAnsi( response );

			if (responsecode == 200)
			{
				MessageBox.Show("You have entered a correct license key. A license has been assigned to this installation.");
				version = "Registered";
				daysremaining = 365000;
				DialogResult = DialogResult.OK;
				
			}
			else if (responsecode == 400 && responseMessage.Equals("1"))
			{
				MessageBox.Show("All licenses for this key have been used. Please purchase additional licenses.");
			}
			else
			{
				MessageBox.Show(string.Format("The license key could not be validated. ({0} - {1})", responsecode, responseMessage));
			}

			Marshal.FreeHGlobal( vlic );
			Marshal.FreeHGlobal( response );
			Marshal.FreeHGlobal( vkey );
			 
			// Closing a modal form returns the DialogResult set above to ShowDialog's caller.
			Close();
		}

		/// <summary>
		/// Opens the purchase page through the shell, in the default browser.
		/// </summary>
		private void keyButton_Click(object sender, System.EventArgs e)
		{
			System.Diagnostics.Process.Start("http://www.jaldera.com/Cloak");
		}

	}
}
