/*
 * Builds a configuration directory path for one application and version, and can seed that
 * directory once from an older application's configuration. The constructor stores the name and
 * version, and derives the name of a machine-level environment variable that may override the base
 * directory. ConfigurationPath recomputes the path through GetConfigPath on every read.
 * CopyConfigFromOldConfig resolves the old path with the same scheme and copies only when the new
 * directory is absent and the old one exists without a marker file. After copying, it leaves that
 * marker in the old directory.
 */
using System;
using System.IO;


namespace Obrinex.Common.IO
{
    public class ConfigurationPathManager
    {
        private const string CONFIG_CONVERTED = "converted";


        #region Construction

        public ConfigurationPathManager (string application_name, string version_number)
        {
            ApplicationName = application_name;
            VersionNumber = version_number;
            // Example: "my-app" becomes "MY_APP_CONFIG_DIR".
            ConfigDirEnvironnmentName = ApplicationName.ToUpper ().Replace ("-", "_");
            ConfigDirEnvironnmentName += "_CONFIG_DIR";
        }

        #endregion


        #region Public Methods

        public void CopyConfigFromOldConfig (string old_application_name, string olc_version_number, string old_env_config_dir_name)
        {
            var old_config_dir_path = GetConfigPath (old_application_name, olc_version_number, old_env_config_dir_name);

            if (Directory.Exists (ConfigurationPath)) // if directory exist, no action needed.
            {
                return;
            }

            if (!Directory.Exists (old_config_dir_path)) // if no archive directory exist, no copy action needed.
            {
                return;
            }

            // The marker lives in the old directory, so once it is written the copy is skipped for
            // good, even if the new directory is deleted later.
            string converted = Path.Combine (old_config_dir_path, CONFIG_CONVERTED);

            if (File.Exists (converted)) // old configuration was already copied before
            {
                return;
            }

            Directory.CreateDirectory (ConfigurationPath); // if only old directory exists the new structure will be initiated now.

            // A copy failure propagates and the marker is not written, but the new directory
            // already exists, so the next call returns at the first check.
            FileIOHelper.CopyDirectory (old_config_dir_path, ConfigurationPath);

            try
            {
                // A failure here is only printed to the console; the copied configuration stays in
                // place.
                File.Create (converted).Close (); // empty file just for indication that archive was already copied by this procedure.
            }
            catch (Exception)
            {
                System.Console.WriteLine ("Could not copy archive converted file: " + converted);
            }
        }

        #endregion


        #region Private Methodes

        private string GetConfigPath (string application_name, string version_number, string env_config_dir_name)
        {
            // Only the machine-level variable is read; a missing or empty value falls back to the
            // user's application data folder.
            var first_part = Environment.GetEnvironmentVariable (env_config_dir_name, EnvironmentVariableTarget.Machine);

            if (String.IsNullOrEmpty (first_part))
            {
                first_part = Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData);
            }

            // GetFullPath turns a relative value from the variable into an absolute path based on
            // the current directory.
            first_part = Path.GetFullPath (first_part);

            // ReSharper disable StringLiteralTypo
            var second_part = application_name.Replace ("-", "").Replace ("_", "").ToLower ();
            // Example: name "My-App_2" with version "1.0" gives "<base>/myapp2_evidencehere/1.0",
            // because the dash and underscore are dropped and the rest is lowercased.
            second_part += "_evidencehere";
            // ReSharper restore StringLiteralTypo

            return Path.Combine (first_part, second_part, version_number);
        }

        #endregion


        #region Properties

        public string ConfigurationPath
        {
            // The path is recomputed on each read, so a changed environment variable affects later
            // reads.
            get { return GetConfigPath (ApplicationName, VersionNumber, ConfigDirEnvironnmentName); }
        }

        private string ApplicationName
        {
            get;
            set;
        }

        private string VersionNumber
        {
            get;
            set;
        }

        private string ConfigDirEnvironnmentName
        {
            get;
            set;
        }

        #endregion
    }
}
