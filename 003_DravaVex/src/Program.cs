using System;
using System.Windows.Forms;
using log4net.Config;
using DravaVex.Forms;

namespace DravaVex
{
	internal static class Program
	{
		/// <summary>
		///  The main entry point for the application.
		/// </summary>
		[STAThread]
		private static void Main()
		{
			// log4net reads its settings from the application config file here, so this must come
			// before any logger writes.
			XmlConfigurator.Configure();

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainForm());
		}
	}
}
