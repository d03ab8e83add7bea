/*
 * Starts the Windows Forms message loop with the installer's main form as its window.
 */
using System;
using System.Windows.Forms;

namespace Instalator_Liczarka_2000
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new FormGłówny());
		}
	}
}
