/*
 * A Windows Forms dialog that installs or removes a custom URL protocol entry under
 * HKEY_CLASSES_ROOT\quake2. On load it reads any existing open command, cuts it back to the
 * executable path for display, and enables only Remove; with no entry it shows "(None)" and
 * enables only Browse. Browse picks an executable and enables Install, which builds the key chain
 * and writes the marker, icon and command values in the format main_Load parses. Remove deletes
 * the whole tree, and the buttons' enabled states carry the dialog's state between these handlers.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Quake2Handler
{
	public class main : System.Windows.Forms.Form
	{
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button btnInstall;
		private System.Windows.Forms.Button btnRemove;
		private System.Windows.Forms.Button btnBrowse;
		private System.Windows.Forms.TextBox txtQ2;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public main()
		{
			InitializeComponent();
		}
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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
		
		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.txtQ2 = new System.Windows.Forms.TextBox();
			this.btnBrowse = new System.Windows.Forms.Button();
			this.btnInstall = new System.Windows.Forms.Button();
			this.btnRemove = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.AddExtension = false;
			this.openFileDialog1.Filter = "Quake II Executable Files (*.exe)|*.exe|All Files (*.*)|*.*";
			this.openFileDialog1.Title = "Select Quake II Executable";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.txtQ2);
			this.groupBox1.Controls.Add(this.btnBrowse);
			this.groupBox1.Location = new System.Drawing.Point(8, 8);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(320, 48);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Curent Quake II URL Handler";
			// 
			// txtQ2
			// 
			this.txtQ2.Location = new System.Drawing.Point(8, 17);
			this.txtQ2.Name = "txtQ2";
			this.txtQ2.ReadOnly = true;
			this.txtQ2.Size = new System.Drawing.Size(224, 21);
			this.txtQ2.TabIndex = 5;
			this.txtQ2.TabStop = false;
			this.txtQ2.Text = "";
			// 
			// btnBrowse
			// 
			this.btnBrowse.Location = new System.Drawing.Point(240, 16);
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.TabIndex = 1;
			this.btnBrowse.Text = "Browse...";
			this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
			// 
			// btnInstall
			// 
			this.btnInstall.Location = new System.Drawing.Point(8, 64);
			this.btnInstall.Name = "btnInstall";
			this.btnInstall.Size = new System.Drawing.Size(112, 23);
			this.btnInstall.TabIndex = 2;
			this.btnInstall.Text = "Install Handler";
			this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
			// 
			// btnRemove
			// 
			this.btnRemove.Location = new System.Drawing.Point(216, 64);
			this.btnRemove.Name = "btnRemove";
			this.btnRemove.Size = new System.Drawing.Size(112, 23);
			this.btnRemove.TabIndex = 3;
			this.btnRemove.Text = "Remove Handler";
			this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
			// 
			// main
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.ClientSize = new System.Drawing.Size(338, 95);
			this.Controls.Add(this.btnRemove);
			this.Controls.Add(this.btnInstall);
			this.Controls.Add(this.groupBox1);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "main";
			this.Text = "Quake2:// Protocol Handler Setup";
			this.Load += new System.EventHandler(this.main_Load);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// Before any window appears, this checks that code-access security grants both the
			// open-file dialog and full access to the quake2 key; if either is denied it explains
			// why and exits without running the form.
			if (System.Security.SecurityManager.IsGranted(new System.Security.Permissions.FileDialogPermission(System.Security.Permissions.FileDialogPermissionAccess.Open)) == false ||
				System.Security.SecurityManager.IsGranted(new System.Security.Permissions.RegistryPermission(System.Security.Permissions.RegistryPermissionAccess.AllAccess,@"HKEY_CLASSES_ROOT\quake2")) == false)
			{
				MessageBox.Show("Insufficient .NET permissions to run from this location. Please try downloading and running the executable from the local computer or granting permissions with the 'Trust An Assembly' wizard found in '.NET Framework 1.1 Wizards' under control panel / administrative tools.","Quake2HandlerSetup - Insufficient Permission",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
				return;
			}
			Application.Run(new main());
		}

		private void main_Load(object sender, EventArgs e)
		{
			// Check the current Quake 2 Protocol Handler
			RegistryKey regQ2 = null;
			// OpenSubKey returns null when the command key is absent, which selects the "(None)"
			// branch.
			regQ2 = Registry.ClassesRoot.OpenSubKey(@"quake2\shell\open\command");

			if (regQ2 != null)
			{
				String strGame = (String) regQ2.GetValue("", "");

				// This reverses the format btnInstall_Click writes: a stored "C:\g\q2.exe"
				// +connect "%1" is cut before the suffix, and then the surrounding quotes are
				// trimmed, leaving C:\g\q2.exe.
				if ((strGame.IndexOf(" +connect \"%1\"")) != -1)
					strGame = strGame.Substring(0,strGame.IndexOf(" +connect \"%1\""));

				strGame = strGame.Trim('"');
				

				// With a handler present, only Remove is usable, so a new path can only be
				// installed after removing the old entry.
				btnBrowse.Enabled = false;
				btnInstall.Enabled = false;
				btnRemove.Enabled = true;

				txtQ2.Text = strGame;

				regQ2.Close();
			}
			else
			{
				txtQ2.Text = "(None)";
				btnBrowse.Enabled = true;
				btnRemove.Enabled = false;
				btnInstall.Enabled = false;
			}

		}

		private void btnRemove_Click(object sender, System.EventArgs e)
		{
			try 
			{
				// This deletes quake2 and every subkey beneath it; if it throws, the catch leaves
				// the text and buttons unchanged.
				Registry.ClassesRoot.DeleteSubKeyTree("quake2");

				txtQ2.Text = "(None)";
				btnBrowse.Enabled = true;
				btnRemove.Enabled = false;
				btnInstall.Enabled = false;

				MessageBox.Show("Quake II URL protocol handler removed.","URL Handler Removed",MessageBoxButtons.OK,MessageBoxIcon.Information);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Unable to delete HKEY_CLASSES_ROOT\\quake2. Please check you have administrator privileges.\r\n\r\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}
		}

		private void btnBrowse_Click(object sender, System.EventArgs e)
		{
			DialogResult result;
			// Cancelling the dialog returns early and keeps the current text and button states.
			result = openFileDialog1.ShowDialog();

			String strGame;

			if (result != DialogResult.OK)
				return;

			strGame = openFileDialog1.FileName;
			// Install is enabled only after a file is chosen, because btnInstall_Click takes its
			// path from txtQ2.
			btnBrowse.Enabled = true;
			btnInstall.Enabled = true;
			btnRemove.Enabled = false;
			txtQ2.Text = strGame;
		}

		/// <summary>
		/// Creates or opens the subkey under HKEY_CLASSES_ROOT and closes it at once; on failure it
		/// shows the error and returns false so the caller can stop.
		/// </summary>
		private bool CreateKey(string keyName)
		{
			try
			{
				RegistryKey regTemp;
				regTemp = Registry.ClassesRoot.CreateSubKey(keyName);
				regTemp.Close();
			}
			catch (Exception ex)
			{
				MessageBox.Show("Unable to create " + keyName + ". Please check you have administrator privileges.\r\n\r\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return false;
			}
			return true;
		}

		private void btnInstall_Click(object sender, System.EventArgs e)
		{
			string strGame;
			strGame = txtQ2.Text;

			// Keys are created parent first, and the first failure stops before any value is
			// written; keys created earlier stay in place.
			if (CreateKey("quake2") == false)
				return;

			if (CreateKey(@"quake2\DefaultIcon") == false)
				return;

			if (CreateKey(@"quake2\shell") == false)
				return;

			if (CreateKey(@"quake2\shell\open") == false)
				return;

			if (CreateKey(@"quake2\shell\open\command") == false)
				return;

			try
			{
				RegistryKey regTemp;
				regTemp = Registry.ClassesRoot.OpenSubKey("quake2",true);
				// The "URL Protocol" value marks the key as a URL protocol handler for the shell.
				regTemp.SetValue("","URL:Quake2 Protocol");
				regTemp.SetValue("URL Protocol","http://en.wikipedia.org/wiki/Quake_II");
				regTemp.Close();

				regTemp = Registry.ClassesRoot.OpenSubKey(@"quake2\DefaultIcon",true);
				// ",0" selects the first icon resource in the executable.
				regTemp.SetValue("",String.Format("{0},0",strGame));
				regTemp.Close();

				regTemp = Registry.ClassesRoot.OpenSubKey(@"quake2\shell\open\command",true);
				// The path is quoted so spaces survive, and the shell replaces %1 with the clicked
				// URL; this exact suffix is what main_Load searches for.
				regTemp.SetValue("",String.Format("\"{0}\" +connect \"%1\"",strGame));
				regTemp.Close();

				btnBrowse.Enabled = false;
				btnInstall.Enabled = false;
				btnRemove.Enabled = true;

				MessageBox.Show("Quake II URL protocol handler installed.\r\n\r\nPlease be aware that you will need a URL protocol compatible client for quake2:// links to work.","URL Handler Installed",MessageBoxButtons.OK,MessageBoxIcon.Information);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Quake II URL protocol handler installation failed.\r\n\r\nPlease check you have administrator privileges.\r\n\r\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}
		}
		
	}
}
