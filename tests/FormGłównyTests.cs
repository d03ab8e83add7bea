/*
 * Exercises the installer's main form against the real file system and the HKLM registry, and each
 * test starts and ends by removing the program folder, desktop shortcut and Uninstall key. A test
 * opens the form and clicks a button through Kliknij, which answers the modal message boxes from a
 * timer. It then checks the button states and, through Stan, what exists on disk and in the
 * registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Instalator_Liczarka_2000.Tests
{
	// Pod Mono folder programu i Menu Start to "/Liczarka 2000", a wspólny pulpit to pusta ścieżka, więc skrót to "/Liczarka 2000.lnk"
	public class FormGłównyTests : IDisposable
	{
		private const string Folder = "/Liczarka 2000";
		private const string Klucz = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Liczarka 2000";
		private const string Skrót = "/Liczarka 2000.lnk";
		private FormGłówny form;

		public FormGłównyTests()
		{
			// Clearing first keeps leftovers from a failed run from deciding the form's start
			// state.
			Sprzątaj();
		}

		public void Dispose()
		{
			form?.Dispose();
			Sprzątaj();
		}

		private static void Sprzątaj()
		{
			// Directory.Delete throws on a missing folder, while File.Delete and DeleteSubKeyTree
			// with false do nothing.
			if (Directory.Exists(Folder))
			{
				Directory.Delete(Folder, true);
			}
			File.Delete(Skrót);
			Registry.LocalMachine.DeleteSubKeyTree(Klucz, false);
		}

		private void Otwórz()
		{
			form = new FormGłówny();
			form.Show();
		}

		private static Button Przycisk(Form form, string nazwa)
		{
			return (Button)form.Controls[nazwa];
		}

		// Klika przycisk i odpowiada na każde okno komunikatu; zwraca ich tytuły
		private static List<string> Kliknij(Form form, string nazwa, Func<string, DialogResult> odpowiedź)
		{
			List<string> tytuły = new List<string>();
			// PerformClick blocks while a message box is modal, but the timer still ticks inside
			// that dialog's message loop and answers it.
			using (Timer timer = new Timer { Interval = 100 })
			{
				timer.Tick += delegate
				{
					// The list is copied first because closing a window changes
					// Application.OpenForms during the loop.
					foreach (Form okno in Application.OpenForms.Cast<Form>().ToArray())
					{
						// A window whose DialogResult is already set is closing, so skipping it
						// answers each dialog once.
						if (okno != form && okno.DialogResult == DialogResult.None)
						{
							tytuły.Add(okno.Text);
							okno.DialogResult = odpowiedź(okno.Text);
						}
					}
				};
				timer.Start();
				Przycisk(form, nazwa).PerformClick();
			}
			return tytuły;
		}

		// Czy są: folder programu, skrót na pulpicie, klucz Uninstall
		private bool[] Stan()
		{
			using (RegistryKey klucz = Registry.LocalMachine.OpenSubKey(Klucz))
			{
				return new[] { Directory.Exists(Folder), File.Exists(Skrót), klucz != null };
			}
		}

		[Fact]
		public void StartWłączaInstalujBezFolderuAOdinstalujZFolderem()
		{
			Otwórz();
			Assert.True(Przycisk(form, "buttonInstaluj").Enabled);
			Assert.False(Przycisk(form, "buttonOdinstaluj").Enabled);

			// The first form is disposed so the second one sees the newly created folder when it
			// opens.
			form.Dispose();
			Directory.CreateDirectory(Folder);
			Otwórz();
			Assert.False(Przycisk(form, "buttonInstaluj").Enabled);
			Assert.True(Przycisk(form, "buttonOdinstaluj").Enabled);
		}

		[Fact]
		public void InstalujRozpakowujeProgramAPoBłędziePrawWycofuje()
		{
			MemoryStream zasób = new MemoryStream();
			using (Stream stream = typeof(FormGłówny).Assembly.GetManifestResourceStream("Instalator_Liczarka_2000.Resources.Liczarka.exe"))
			{
				stream.CopyTo(zasób);
			}
			byte[] rozpakowany = null;
			bool instalator = false;
			Otwórz();

			List<string> tytuły = Kliknij(form, "buttonInstaluj", tytuł =>
			{
				// Read while the error box is still open, before the folder is gone again.
				rozpakowany = File.Exists(Folder + "/Liczarka.exe") ? File.ReadAllBytes(Folder + "/Liczarka.exe") : null;
				instalator = File.Exists(Folder + "/Instalator.exe");
				return DialogResult.OK;
			});

			Assert.Equal(new[] { "Błąd" }, tytuły);
			Assert.Equal(zasób.ToArray(), rozpakowany);
			Assert.True(instalator);
			Assert.False(Directory.Exists(Folder));
			Assert.True(Przycisk(form, "buttonInstaluj").Enabled);
		}

		[Fact]
		public void OdinstalujPoNieZostawiaWszystkoAPoTakUsuwa()
		{
			Directory.CreateDirectory(Folder);
			File.WriteAllText(Folder + "/Liczarka.exe", "");
			File.WriteAllText(Skrót, "");
			Registry.LocalMachine.CreateSubKey(Klucz).Close();
			Otwórz();

			Assert.Equal(new[] { "Pytanie" }, Kliknij(form, "buttonOdinstaluj", tytuł => DialogResult.No));
			Assert.Equal(new[] { true, true, true }, Stan());

			// Yes to the question and OK to the following information box, after which all three
			// items are gone and the buttons swap back.
			Assert.Equal(new[] { "Pytanie", "Informacja" }, Kliknij(form, "buttonOdinstaluj", tytuł => tytuł == "Pytanie" ? DialogResult.Yes : DialogResult.OK));
			Assert.Equal(new[] { false, false, false }, Stan());
			Assert.True(Przycisk(form, "buttonInstaluj").Enabled);
			Assert.False(Przycisk(form, "buttonOdinstaluj").Enabled);
		}

		[Fact]
		public void ZamknijZamykaOkno()
		{
			Otwórz();
			Przycisk(form, "buttonAnuluj").PerformClick();
			Assert.True(form.IsDisposed);
		}
	}
}
