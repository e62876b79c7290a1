/*
 * Entry point: configures log4net from the application configuration before any form exists, so
 * MainForm's logger works, then applies visual styles and runs MainForm.
 */
using System;
using System.Windows.Forms;
using DravaVex.Forms;

namespace DravaVex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
