/*
 * Runs the SoundSign form as the single-threaded application's main window.
 */
using System;
using System.Windows.Forms;

namespace SolvoZo.SoundSign
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(new SoundSign());
		}
	}
}
