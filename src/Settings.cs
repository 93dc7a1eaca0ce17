/*
 * Stores the application settings as a JSON file and hands out one shared instance. AppSettings<T>
 * fixes the file path in its static constructor. Load reads the file into a new T or, when no file
 * exists, writes the defaults out first. Save serializes the instance back, reports failure as
 * false instead of throwing, and on Windows changes the file's access rule. WelroFenSettings holds
 * the saved public fields, and Settings.Instance loads them once under a lock and returns the same
 * object to every caller, so changes made to it are seen everywhere even before they are saved.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Security.AccessControl;
using System.Security.Principal;

namespace WelroFen
{
    public class AppSettings<T> where T : new()
    {
        /// <summary>
        /// This is static, so one path is shared by every instance of the same T. A Load given a
        /// name changes where every later Save writes.
        /// </summary>
        private static string fileName;

        /// <summary>
        /// Writes the current settings data to the settings file
        /// </summary>
        public bool Save()
        {
            try
            {
                var dir = Path.GetDirectoryName(fileName);
                if (dir != null)
                {
                    Directory.CreateDirectory(dir);
                }

                // IncludeFields is needed because the settings are public fields, not properties.
                // IgnoreReadOnlyProperties keeps the get-only FileName out of the JSON.
                var jsonOptions = new JsonSerializerOptions() { IncludeFields = true, WriteIndented = true, IgnoreReadOnlyProperties = true };

                File.WriteAllText(fileName, JsonSerializer.Serialize(this, GetType(), jsonOptions));
                #pragma warning disable CA1416 // Validate platform compatibility
                // Authenticated users may only read the settings file, since the service runs
                // privileged with it; the rule replaces the full control that earlier saves gave.
                if (OperatingSystem.IsWindows() && File.Exists(fileName))
                {
                    var fileinfo = new FileInfo(fileName);
                    var permCtrl = fileinfo.GetAccessControl();
                    permCtrl.SetAccessRule(
                            new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                            FileSystemRights.Read, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow)
                    );
                    fileinfo.SetAccessControl(permCtrl);
                }
                #pragma warning restore CA1416 // Validate platform compatibility
                return true;
            }
            catch (Exception)
            { }

            return false;
        }

        /// <summary>
        /// Loads the settings from the settings file
        /// </summary>
        public static T Load(string sFileName = "")
        {
            // An empty or blank name keeps the path set by the static constructor.
            if (!string.IsNullOrWhiteSpace(sFileName))
            {
                fileName = sFileName;
            }

            T t = new();
            if (File.Exists(fileName))
            {
                var jsonOptions = new JsonSerializerOptions() { IncludeFields = true };

                #pragma warning disable CS8600 // Converting null literal or possible null value to non-nullable type.
                // A file that deserializes to null keeps the defaults from new T. Invalid JSON
                // throws out of Load, because nothing here catches it.
                if (JsonSerializer.Deserialize<T>(File.ReadAllText(fileName), jsonOptions) is T loadedAppSettings)
                {
                #pragma warning restore CS8600 // Converting null literal or possible null value to non-nullable type.
                    t = loadedAppSettings;
                }
            }
            else
            {
                (t as AppSettings<T>)?.Save();
            }

            return t;
        }

        public string FileName => fileName;

        /// <summary>
        /// On Windows, for an executable named App.exe, the path becomes App\App.settings.json
        /// under the common application data folder. Elsewhere, the file sits next to the
        /// executable.
        /// </summary>
        static AppSettings()
        {
            var sFolder = ".";
            if (!OperatingSystem.IsWindows())
            {
                sFolder = Path.GetDirectoryName(Environment.ProcessPath) ?? "";
            }
            else
            {
                sFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? "");
            }
            fileName = Path.Combine(sFolder, Path.GetFileNameWithoutExtension(Environment.ProcessPath) + ".settings.json");
        }
    }

    public class WelroFenSettings : AppSettings<WelroFenSettings>
    {
        public string StorageDirectory = OperatingSystem.IsWindows() ? @"C:\SyvoviaDcm" : Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? "", "SyvoviaDcm");
        public bool ReceiveData = true;
        public int ReceivePort = 104;
        public uint ReceiveTimeoutSeconds = 30;
        /// <summary>
        /// A group and element of 0 are also what SaveButton_Click stores when the tag boxes are
        /// left empty.
        /// </summary>
        public ushort SyvoviaIdGroup = 0;
        public ushort SyvoviaIdElement = 0;
        public bool SendData = false;
        public string SendAddress = string.Empty;
        public int SendPort = 104;
        public string SendCallingAet = "SYVOVIA_DCM";
        public string SendCalledAet = "SYVOVIA_DCM";

        public uint KeepFailedDays = 7;
    }

    public class Settings
    {
        private static object s_CfgLock = new object();
        private static WelroFenSettings? s_Cfg = null;

        public static WelroFenSettings Instance
        {
            get
            {
                // s_Cfg is assigned once under the lock and never cleared, so reading it after the
                // lock is released still returns that same object.
                lock(s_CfgLock)
                {
                    if (s_Cfg == null)
                    {
                        s_Cfg = WelroFenSettings.Load();
                    }
                }

                return s_Cfg;
            }
        }
    }
}
