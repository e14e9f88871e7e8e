/*
 * Holds the persisted app settings: stored firmware version, last update prompt time and license
 * agreement. Each property setter writes the whole object to "settings.dat" through Save, so no
 * separate save step is needed after a change. Load reads the file back and returns null when the
 * content is not AppSettings.
 */
using System;

namespace Dallatia
{
    [Serializable()]
    public class AppSettings
    {
        private FirmwareVersion currentFirmwareVersion;
        private DateTime lastUpdatePromptTime;
        private bool agreed;
        
        public FirmwareVersion CurrentFirmwareVersion
        {
            get { return currentFirmwareVersion; }
            set
            {
                currentFirmwareVersion = value;
                Save();
            }
        }

        public DateTime LastUpdatePromptTime
        {
            get { return lastUpdatePromptTime; }
            set
            {
                lastUpdatePromptTime = value;
                Save();
            }
        }

		public bool LicenseAgreed
		{
			get { return agreed; }
			set
			{
				agreed = value;
				Save();
			}
		}

        public AppSettings()
        {
			// Zero ticks is earlier than any real prompt time.
			lastUpdatePromptTime = DateTime.FromBinary(0);
			agreed = false;
        }
        
        /// <summary>
        /// Writes all fields. It is called by every setter, so each single change rewrites the
        /// file.
        /// </summary>
        public void Save()
        {
            CoolTools.CoolUtility.SaveFile(this, "settings.dat", false);
        }

        public static AppSettings Load()
        {
            return CoolTools.CoolUtility.LoadFile("settings.dat", false) as AppSettings;
        }
    }
}
