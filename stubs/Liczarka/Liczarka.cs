// Zastępnik programu Liczarka 2000, który instalator dostarcza: jego kod nie należy do tego projektu.
using System;
using System.Windows.Forms;

static class Liczarka
{
	[STAThread]
	static void Main()
	{
		MessageBox.Show("Liczarka 2000");
	}
}
