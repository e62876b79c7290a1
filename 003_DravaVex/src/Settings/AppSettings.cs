/*
 * Reads the database name and two on/off switches from the application config on every access,
 * using defaults when a key is missing.
 */
using System.Windows.Forms;
using System.Configuration;

namespace DravaVex.Settings
{
    internal sealed class AppSettings
    {
        public static AppSettings Instance { get; } = new AppSettings();

        public string Database
        {
            get
            {
                return ConfigurationManager.AppSettings["Database"] ?? "Cards.db";
            }
        }

        public bool HasDeEnroll
        {
            get
            {
                // A missing key counts as true; any value other than "true" or "false" makes
                // bool.Parse throw a FormatException.
                return bool.Parse(ConfigurationManager.AppSettings["HasDeEnroll"] ?? "true");
            }
        }

        public bool DoSensorSelfCheck
        {
            get
            {
                return bool.Parse(ConfigurationManager.AppSettings["DoSensorSelfCheck"] ?? "true");
            }
        }
    }
}
