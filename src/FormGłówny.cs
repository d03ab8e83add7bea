/*
 * Runs a Windows Forms installer that must be started with administrator rights. Install unpacks
 * the assembly's embedded resources into a folder under Program Files and copies the running
 * executable there as the uninstaller. It then grants read access to the built-in Users group,
 * adds desktop and Start menu shortcuts, and writes an uninstall registry entry. Uninstall removes
 * those same items, and a failed install calls it silently to roll back. When the executable is
 * started from the install folder, it relaunches a copy from the temp folder so the install folder
 * can be deleted.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using Microsoft.Win32;
using IWshRuntimeLibrary;

namespace Instalator_Liczarka_2000
{
	public class FormGłówny : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button buttonInstaluj;
		private System.Windows.Forms.Button buttonOdinstaluj;
		private System.Windows.Forms.Button buttonAnuluj;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.PictureBox pictureBox1;

		/// <summary>
		/// The four paths are computed once in the constructor, and install, uninstall and the Load
		/// check all read them, so every step targets the same locations.
		/// </summary>
		private string CommonDesktop;
		private string CommonPrograms;
		private string ShortcutPath;
		private string LiczarkaPath;


		public FormGłówny()
		{
			InitializeComponent();

			// Common Desktop
			CommonDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
			// Common Programs
			CommonPrograms = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
			// Shotcut destination
			ShortcutPath = CommonPrograms + @"\Liczarka 2000";
			// Liczarka destination
			LiczarkaPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Liczarka 2000";

			// Stan przycisku w zależności od zawartości folderu docelowego
			if (Directory.Exists(LiczarkaPath) == true)
			{
				buttonOdinstaluj.Enabled = true;
			}
			else
			{
				buttonOdinstaluj.Enabled = false;
			}
			// The Install and Uninstall buttons are kept mutually exclusive, and the click
			// handlers keep it that way after each successful action.
			buttonInstaluj.Enabled = !buttonOdinstaluj.Enabled;
		}


		/// <summary>
		/// Replaces every occurrence of the segment "\&lt;current user name&gt;\" in the path with
		/// "\All Users\". For example, "C:\Documents and Settings\&lt;name&gt;\Desktop" becomes
		/// "C:\Documents and Settings\All Users\Desktop". Paths without that exact segment come
		/// back unchanged.
		/// </summary>
		private string ReplaceUser(string path)
		{
			string User	 = @"\" + Environment.UserName + @"\";
			string Public = @"\All Users\";
			StringBuilder sb = new StringBuilder(path);
			return sb.Replace(User, Public).ToString(); 
		}


		/// <summary>
		/// A false result means nothing may be left half-installed. The caller then runs a silent
		/// uninstall. Failures in the shortcut and registry steps only show warnings and still
		/// return true.
		/// </summary>
		private bool Instaluj()
		{
			const int BUFSIZE = 65536;
			string Message;
			string FilePath;


			if (Directory.Exists(LiczarkaPath) == true)
			{
				Message = string.Format("Folder '{0}' już istnieje.\nCała dotychczasowa zawartość tego folderu zostanie usunięta.\nCzy chcesz kontynuować instalację ?", LiczarkaPath);
				if (MessageBox.Show(Message, "Uwaga !", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
				{
					try
					{
						// The whole existing folder is removed recursively, so no stale files from
						// a previous install mix with the newly extracted ones.
						Directory.Delete(LiczarkaPath, true);
					}
					catch
					{
						MessageBox.Show(string.Format("Nie można usunąć folderu '{0}'.\nInstalacja została przerwana.", LiczarkaPath), "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
						return false;
					}
				}
				else
				{
					// Cancel pressed
					return false;
				}
			}


			try
			{
				Directory.CreateDirectory(LiczarkaPath);
			}
			catch
			{
				MessageBox.Show("Nie udało się utworzyć folderu '" + LiczarkaPath + "'.\nInstalacja została przerwana.", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}


			try
			{
				int BytesReaded;
				byte[] Buffer = new byte[BUFSIZE];

				const string PathInAssembly = @"Instalator_Liczarka_2000.Resources.";
				Assembly asm = Assembly.GetExecutingAssembly();
				string[] resourceNames = asm.GetManifestResourceNames();

				// Porrównuj rozpoczęcie nazwy odczytanego zasobu ze ścieżką pliku  w Manifest 
				foreach (string resName in resourceNames)
				{
					// Only resources whose manifest name starts with this prefix are extracted,
					// and the rest of the name becomes the file name. For example,
					// "Instalator_Liczarka_2000.Resources.Liczarka.exe" is written as
					// "Liczarka.exe" in the install folder.
					if (resName.StartsWith(PathInAssembly))
					{
						FilePath = LiczarkaPath + @"\" + resName.Substring(PathInAssembly.Length);
						using (Stream stream = asm.GetManifestResourceStream(resName))
						using (FileStream fileStream = new FileStream(FilePath, FileMode.Create))
						{
							// The resource is copied in chunks of up to 64 KiB until Read returns
							// 0. A 150000-byte resource takes reads of 65536, 65536 and 18928
							// bytes.
							BytesReaded = stream.Read(Buffer, 0, BUFSIZE);
							while (BytesReaded > 0)
							{
								fileStream.Write(Buffer, 0, BytesReaded);
								BytesReaded = stream.Read(Buffer, 0, BUFSIZE);
							}
						}
					}
				}
			}
			catch
			{
				MessageBox.Show("Nie udało się rozpakować plików instalatora." + Environment.NewLine + "Instalacja została przerwana.", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}


			try
			{
				// The installer copies itself into the folder because the Start menu uninstall
				// shortcut and the registry UninstallString both point at this Instalator.exe.
				File.Copy(Application.ExecutablePath, Path.Combine(LiczarkaPath, @"Instalator.exe"), true);
			}
			catch
			{
				MessageBox.Show("Nie udało się skopiować pliku '" + Application.ExecutablePath + "'" + Environment.NewLine + "do folderu '" + LiczarkaPath + "'" + Environment.NewLine + "Instalacja została przerwana.", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}


			SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

			try
			{
				DirectoryInfo pInfo = new DirectoryInfo(LiczarkaPath);
				DirectorySecurity dSecurity = pInfo.GetAccessControl();
				FileSystemRights fsr = FileSystemRights.ReadAndExecute;
				AccessControlType act = AccessControlType.Allow;
				// With these inheritance flags, the ReadAndExecute rule for Users also applies to
				// every file and subfolder already extracted or added later.
				InheritanceFlags inheritanceFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
				PropagationFlags propagationFlags = PropagationFlags.None;

				FileSystemAccessRule fsAccessRule = new FileSystemAccessRule(sid, fsr, inheritanceFlags, propagationFlags, act);
				dSecurity.AddAccessRule(fsAccessRule);
				pInfo.SetAccessControl(dSecurity);
			}
			catch
			{
				MessageBox.Show("Nie można przyznać praw dostępu do programu wszystkim użytkownikom.\nInstalacja została przerwana.", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}




			try
			{
				WshShell wsh								= new WshShellClass();
				IWshRuntimeLibrary.IWshShortcut shortcut	= (IWshRuntimeLibrary.IWshShortcut)wsh.CreateShortcut(CommonDesktop + @"\Liczarka 2000.lnk");
				shortcut.TargetPath							= LiczarkaPath + @"\Liczarka.exe";
				shortcut.Save();
			}
			catch
			{
				MessageBox.Show("Nie można utworzyć skrótu na pulpicie.", "Uwaga", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}



			try
			{
				Directory.CreateDirectory(ShortcutPath);

				WshShell wsh								= new WshShellClass();
				IWshRuntimeLibrary.IWshShortcut shortcut	= (IWshRuntimeLibrary.IWshShortcut)wsh.CreateShortcut(ShortcutPath + @"\Uruchom program Liczarka 2000.lnk");
				shortcut.TargetPath							= LiczarkaPath + @"\Liczarka.exe";
				shortcut.Save();

				shortcut									= (IWshRuntimeLibrary.IWshShortcut)wsh.CreateShortcut(ShortcutPath + @"\Odinstaluj program Liczarka 2000.lnk");
				shortcut.TargetPath							= LiczarkaPath + @"\Instalator.exe";
				shortcut.Save();
			}
			catch
			{
				MessageBox.Show("Nie można utworzyć skrótów w Menu Start.", "Uwaga", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}



			try
			{
				// An old entry is deleted before being recreated, so values left from an earlier
				// install don't survive next to the new DisplayName and UninstallString.
				RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", RegistryKeyPermissionCheck.ReadWriteSubTree);
				RegistryKey subKey = uninstall.OpenSubKey("Liczarka 2000");
				if (subKey != null)
				{
					subKey.Close();
					uninstall.DeleteSubKeyTree("Liczarka 2000");
				}
				subKey = uninstall.CreateSubKey("Liczarka 2000");

				subKey.SetValue("DisplayName", "Liczarka 2000");
				subKey.SetValue("UninstallString", LiczarkaPath + @"\Instalator.exe");
				subKey.Close();
				uninstall.Close();
			}
			catch
			{
				MessageBox.Show("Nie można utworzyć odpowiednich wpisów w rejestrze.\nDeinstalacja programu nie będzie dostępna z poziomu \"Panel Sterowania\\Dodaj lub Usuń programy\".", "Uwaga", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}


			return true;
		}


		/// <summary>
		/// When Silent is true, no confirmation or error box is shown. Only a failure to delete the
		/// program folder returns false. Shortcut and registry removals swallow their errors, so
		/// this also works as rollback after a partial install where those items never existed.
		/// </summary>
		private bool Odinstaluj(bool Silent)
		{
			if (Silent == false)
			{
				// Zapytaj czy na pewno chcesz odinstalować
				if (MessageBox.Show("Czy na pewno chcesz odinstalować program Liczarka 2000 ?", "Pytanie", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
				{
					return false;
				}
			}


			// The program folder is deleted first. If that fails, the method returns before
			// touching the shortcuts and the registry, so the uninstall entry is still there for
			// another attempt.
			if (Directory.Exists(LiczarkaPath) == true)
			{
				try
				{
					Directory.Delete(LiczarkaPath, true);
				}
				catch
				{
					if (Silent == false)
					{
						MessageBox.Show(string.Format("Nie można usunąć folderu '{0}'.\nDeinstalacja została przerwana.", LiczarkaPath), "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					return false;
				}
			}


			try
			{
				Directory.Delete(ShortcutPath, true);
			}
			catch
			{
			}



			try
			{
				File.Delete(CommonDesktop + @"\Liczarka 2000.lnk");
			}
			catch
			{
			}



			try
			{
				RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", RegistryKeyPermissionCheck.ReadWriteSubTree);
				RegistryKey subKey = uninstall.OpenSubKey("Liczarka 2000");
				if (subKey != null)
				{
					subKey.Close();
					uninstall.DeleteSubKeyTree("Liczarka 2000");
				}
				uninstall.Close();
			}
			catch
			{
			}


			return true;
		}













		private void buttonInstaluj_Click(object sender, System.EventArgs e)
		{
			try
			{
				if (Instaluj() == true)
				{
			  		MessageBox.Show("Instalacja została pomyślnie ukończona.", "Informacja", MessageBoxButtons.OK, MessageBoxIcon.Information);
					buttonInstaluj.Enabled = false;
					buttonOdinstaluj.Enabled = true;
				}
				else
				{
					// Rolls back whatever the failed install created. Its own failures are ignored
					// here.
					Odinstaluj(true);
				}
			}
			catch (FileNotFoundException ex)
			{
				MessageBox.Show(ex.Message + "\nInstalacja została przerwana.", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}



		private void buttonOdinstaluj_Click(object sender, System.EventArgs e)
		{
		  if (Odinstaluj(false) == true)
		  {
  			MessageBox.Show("Deinstalacja została pomyślnie ukończona.", "Informacja", MessageBoxButtons.OK, MessageBoxIcon.Information);
		    buttonInstaluj.Enabled = true;
		    buttonOdinstaluj.Enabled = false;
		  }		
		}



		private void buttonAnuluj_Click(object sender, System.EventArgs e)
		{
			Close();
		}


		/// <summary>
		/// Runs after the constructor, so LiczarkaPath is already set when it is compared with the
		/// startup folder.
		/// </summary>
		private void FormGłówny_Load(object sender, System.EventArgs e)
		{
			// Sprawdź czy jest uruchomiony jako Administrator
			WindowsIdentity identity = WindowsIdentity.GetCurrent();
			WindowsPrincipal principal = new WindowsPrincipal(identity);
			if (principal.IsInRole(WindowsBuiltInRole.Administrator) == false)
			{
   				MessageBox.Show("Musisz posiadać prawa Administratora systemu, aby móc zainstalować lub odinstalować program.", "Ostrzeżenie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				Close();
				return;
			}

			// A running executable cannot delete the folder it lives in. When started from the
			// install folder, for example through the uninstall shortcut, the installer copies
			// itself to the temp folder as inst.exe, starts that copy and closes this instance.
			// The comparison is an exact string match against LiczarkaPath.
			if (Application.StartupPath == LiczarkaPath)
			{
				// Odinstalacja z folderu docelowego
				// Kopiuj Instalator.exe do folderu Temp i uruchom go stamtąd
				string TempInstalator = Path.Combine(Path.GetTempPath(), "inst.exe");
				// Overwrites any inst.exe left in the temp folder by an earlier run.
				File.Copy(Application.ExecutablePath, TempInstalator, true);
				ProcessStartInfo startInfo = new ProcessStartInfo(TempInstalator);
				Process.Start(startInfo);
				Close();
			}
		}


		/// <summary>
		/// Disposes the designer's component container along with the form.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}


		/// <summary>
		/// Designer layout code: the picture, the two labels and the three buttons. It wires each
		/// button's Click and the form's Load to the handlers above.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormGłówny));
			this.buttonInstaluj = new System.Windows.Forms.Button();
			this.buttonOdinstaluj = new System.Windows.Forms.Button();
			this.buttonAnuluj = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.label2 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// buttonInstaluj
			// 
			this.buttonInstaluj.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.buttonInstaluj.Location = new System.Drawing.Point(30, 150);
			this.buttonInstaluj.Name = "buttonInstaluj";
			this.buttonInstaluj.Size = new System.Drawing.Size(89, 72);
			this.buttonInstaluj.TabIndex = 0;
			this.buttonInstaluj.Text = "Instaluj";
			this.buttonInstaluj.UseVisualStyleBackColor = true;
			this.buttonInstaluj.Click += new System.EventHandler(this.buttonInstaluj_Click);
			// 
			// buttonOdinstaluj
			// 
			this.buttonOdinstaluj.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.buttonOdinstaluj.Location = new System.Drawing.Point(146, 150);
			this.buttonOdinstaluj.Name = "buttonOdinstaluj";
			this.buttonOdinstaluj.Size = new System.Drawing.Size(89, 72);
			this.buttonOdinstaluj.TabIndex = 1;
			this.buttonOdinstaluj.Text = "Odinstaluj";
			this.buttonOdinstaluj.UseVisualStyleBackColor = true;
			this.buttonOdinstaluj.Click += new System.EventHandler(this.buttonOdinstaluj_Click);
			// 
			// buttonAnuluj
			// 
			this.buttonAnuluj.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.buttonAnuluj.Location = new System.Drawing.Point(261, 150);
			this.buttonAnuluj.Name = "buttonAnuluj";
			this.buttonAnuluj.Size = new System.Drawing.Size(89, 72);
			this.buttonAnuluj.TabIndex = 2;
			this.buttonAnuluj.Text = "Zamknij";
			this.buttonAnuluj.UseVisualStyleBackColor = true;
			this.buttonAnuluj.Click += new System.EventHandler(this.buttonAnuluj_Click);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 26.25F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label1.ForeColor = System.Drawing.Color.Black;
			this.label1.Location = new System.Drawing.Point(72, 72);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(233, 39);
			this.label1.TabIndex = 3;
			this.label1.Text = "Liczarka 2000";
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(30, 12);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(320, 48);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.pictureBox1.TabIndex = 4;
			this.pictureBox1.TabStop = false;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.label2.ForeColor = System.Drawing.Color.Black;
			this.label2.Location = new System.Drawing.Point(153, 111);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(74, 16);
			this.label2.TabIndex = 5;
			this.label2.Text = "wersja 3.07";
			// 
			// FormGłówny
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(382, 243);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.buttonAnuluj);
			this.Controls.Add(this.buttonOdinstaluj);
			this.Controls.Add(this.buttonInstaluj);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "FormGłówny";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Instalator programu Liczarka 2000";
			this.Load += new System.EventHandler(this.FormGłówny_Load);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
    }
}
