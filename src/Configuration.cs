using System;
using System.IO;
using System.Xml;

namespace Dalvavia
{
    /// <summary>
    /// Settings read from one XML file whose root element holds one element per setting, e.g.
    /// &lt;Settings&gt;&lt;DumpWPInput&gt;true&lt;/DumpWPInput&gt;&lt;/Settings&gt;. A missing
    /// file or element gives the default.
    /// </summary>
    public static class Configuration
    {
        private static string _FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dalvavia.config.xml");
        private static XmlDocument Settings = null;
        private static readonly object SettingsLock = new();

        /// <summary>
        /// Path of the settings file; setting it makes the next read load the new file.
        /// </summary>
        public static string FileName
        {
            get { return _FileName; }
            set { lock (SettingsLock) { _FileName = value; Settings = null; } }
        }

        public static bool GetBool(string name, bool defValue)
        {
            return GetBool(name, defValue, false);
        }

        /// <summary>
        /// With reload true the file is read again first, so a change made while the program runs
        /// is seen.
        /// </summary>
        public static bool GetBool(string name, bool defValue, bool reload)
        {
            return XmlUtils.GetBoolValue(GetNode(name, reload), defValue);
        }

        public static int GetInt(string name, int defValue)
        {
            return XmlUtils.GetIntValue(GetNode(name, false), defValue);
        }

        private static XmlNode GetNode(string name, bool reload)
        {
            lock (SettingsLock)
            {
                if (Settings == null || reload)
                {
                    Settings = new XmlDocument();
                    if (File.Exists(_FileName))
                        Settings.Load(_FileName);
                }
                return Settings.DocumentElement?[name];
            }
        }
    }
}
