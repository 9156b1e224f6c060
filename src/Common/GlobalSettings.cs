/*
 * Reads optional appSettings entries from the application config and returns a fixed default when
 * a key is absent. The defaults are null for the upgrade locations, FileCopy for the transport,
 * "Default" for the log level, 5000 messages per file and 500 per page. Each property rereads
 * ConfigurationManager on every access, so nothing is cached.
 */
using GalraNo.iFX.AutoUpgrade;
using System;
using System.Configuration;
using System.Linq;
using System.Windows.Forms;

namespace GalraNo.AuditMessageRecovery.Common
{
    public static class GlobalSettings
    {
        public static string AutoUpgradeRepository
        {
            get
            {
                if (ConfigurationManager.AppSettings.AllKeys.Any(k => k == "ProgramsRepository"))
                    return ConfigurationManager.AppSettings["ProgramsRepository"];
                return null;
            }
        }

        public static string AutoUpgradeUri
        {
            get
            {
                if (ConfigurationManager.AppSettings.AllKeys.Any(k => k == "ProductUpdatesUri"))
                    return ConfigurationManager.AppSettings["ProductUpdatesUri"];
                return null;
            }
        }

        public static FileTransport AutoUpgradeTransport
        {
            get
            {
                var defaultValue = FileTransport.FileCopy;
                if (ConfigurationManager.AppSettings.AllKeys.Any(k => k == "ProductUpdatesTransport"))
                {
                    var productUpdatesTransport = ConfigurationManager.AppSettings["ProductUpdatesTransport"];
                    // Enum.IsDefined compares names case-sensitively, so only a value spelled
                    // exactly as a FileTransport member passes; any other value leaves FileCopy.
                    if (Enum.IsDefined(typeof(FileTransport), productUpdatesTransport))
                    {
                        defaultValue = (FileTransport)Enum.Parse(typeof(FileTransport), productUpdatesTransport, true);
                    }
                }

                return defaultValue;
            }
        }

        public static string WorkingDirectory
        {
            // Cuts the executable path at its last backslash, so C:\App\Tool.exe gives C:\App.
            get { return Application.ExecutablePath.Substring(0, Application.ExecutablePath.LastIndexOf('\\')); }
        }

        public static string LogLevel
        {
            get
            {
                if (ConfigurationManager.AppSettings.AllKeys.Any(k => k == "LogLevel"))
                    return ConfigurationManager.AppSettings["LogLevel"];
                return "Default";
            }
        }

        public static int MaxMessagesPerFile
        {
            get
            {
                // A non-numeric value makes Convert.ToInt32 throw a FormatException at the caller
                // instead of falling back to 5000.
                if (ConfigurationManager.AppSettings.AllKeys.Any(k => k == "MaxMessagesPerFile"))
                    return Convert.ToInt32(ConfigurationManager.AppSettings["MaxMessagesPerFile"]);
                return 5000;
            }
        }

        public static int MessagesPerPage
        {
            get
            {
                if (ConfigurationManager.AppSettings.AllKeys.Any(k => k == "MessagesPerPage"))
                    return Convert.ToInt32(ConfigurationManager.AppSettings["MessagesPerPage"]);
                return 500;
            }
        }
    }
}
