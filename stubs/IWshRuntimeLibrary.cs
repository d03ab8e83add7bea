// Zastępnik obiektu Windows Script Host (COM IWshRuntimeLibrary), którego nie ma poza Windows:
// tylko to, czego używa FormGłówny; Save() zapisuje w pliku skrótu ścieżkę jego celu.
using System.IO;

namespace IWshRuntimeLibrary
{
	public interface WshShell
	{
		object CreateShortcut(string PathLink);
	}

	public interface IWshShortcut
	{
		string TargetPath { get; set; }
		void Save();
	}

	public class WshShellClass : WshShell
	{
		public object CreateShortcut(string PathLink)
		{
			return new Skrót(PathLink);
		}

		private class Skrót : IWshShortcut
		{
			private readonly string ścieżka;

			public Skrót(string PathLink)
			{
				ścieżka = PathLink;
			}

			public string TargetPath { get; set; }

			public void Save()
			{
				File.WriteAllText(ścieżka, TargetPath);
			}
		}
	}
}
