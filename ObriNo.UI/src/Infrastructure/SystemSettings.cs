/*
 * Persists three UI settings as JSON in an app-data file, loading it lazily on first access and
 * keeping the result in memory. Each property getter reads from the cached object, and each setter
 * changes that object and rewrites the whole file. A missing, unreadable or null-deserialising
 * file yields the defaults.
 */
using System;
using System.IO;
using ObriNo.Core.Infrastructure;
using Newtonsoft.Json;

namespace ObriNo.UI.Infrastructure
{
    public class SystemSettings : ISystemSettings
    {
        private Settings _settings;

        public class Settings
        {
            public ServiceShutdownBehaviour ServiceShutdownBehaviour { get; set; }

            public ServerConnectionMode ServerConnectionMode { get; set; }

            public bool FullTimingControlWhenRemote { get; set; }

            /// <summary>
            /// Builds a new object on each access, so callers can change it freely;
            /// FullTimingControlWhenRemote stays false.
            /// </summary>
            public static Settings Default => new Settings
            {
                ServiceShutdownBehaviour = ServiceShutdownBehaviour.ShutDown,
                ServerConnectionMode = ServerConnectionMode.Local
            };
        }

        public ServiceShutdownBehaviour ServiceShutdownBehaviour
        {
            get => GetSetting(s => s.ServiceShutdownBehaviour);
            set => SetSetting(s => s.ServiceShutdownBehaviour = value);
        }

        public ServerConnectionMode ServerConnectionMode
        {
            get => GetSetting(s => s.ServerConnectionMode);
            set => SetSetting(s => s.ServerConnectionMode = value);
        }

        public bool FullTimingControlWhenRemote
        {
            get => GetSetting(s => s.FullTimingControlWhenRemote);
            set => SetSetting(s => s.FullTimingControlWhenRemote = value);
        }

        private void SetSetting(Action<Settings> setter)
        {
            var settings = EnsureLoaded();
            setter(settings);
            // Every change rewrites the file at once; a failed write is swallowed, while the
            // in-memory value keeps the change.
            Save(settings);
        }

        private void Save(Settings settings)
        {
            try
            {
                var settingsSerialised = JsonConvert.SerializeObject(settings);

                var settingFilePath = PrivenexFolders.GetAppDataPath("UISettings.dat");

                if (File.Exists(settingFilePath))
                {
                    File.Delete(settingFilePath);
                }
                File.WriteAllText(settingFilePath, settingsSerialised);
            }
            catch (Exception)
            {
            }
        }

        private T GetSetting<T>(Func<Settings, T> getter)
        {
            var settings = EnsureLoaded();
            return getter(settings);
        }

        private Settings EnsureLoaded()
        {
            // Loads only once; after that the file is never read again, even if it changes on
            // disk.
            if (_settings == null)
            {
                var settingFilePath = PrivenexFolders.GetAppDataPath("UISettings.dat");

                if (File.Exists(settingFilePath))
                {
                    try
                    {
                        // A file holding JSON null deserialises to null and also falls back to
                        // defaults; properties missing from the JSON keep their type defaults, not
                        // those of Settings.Default.
                        _settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(settingFilePath)) ?? Settings.Default;
                    }
                    catch (Exception)
                    {
                        // Any read or parse error gives the defaults, which reach the file only on
                        // the next set.
                        _settings = Settings.Default;
                    }
                }
                else
                {
                    _settings = Settings.Default;
                }
            }

            return _settings;
        }
    }
}
