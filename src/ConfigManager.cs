using System;
using System.IO;
using System.Text.Json;

namespace EvvaDor
{
    /// <summary>
    /// Operaciones de configuración JSON: carga, parseo, migración y guardado.
    /// </summary>
    public static class ConfigManager
    {
        private static string ConfigFilePath => Path.Combine(App.AppDataPath, "config.json");

        // ---------------- Carga ----------------

        /// <summary>Carga la configuración desde disco; si el principal está corrupto, intenta el .bak.</summary>
        public static AppConfig Load()
        {
            var config = TryLoadFile(ConfigFilePath);
            if (config != null) return config;

            var backup = TryLoadFile(ConfigFilePath + ".bak");
            if (backup != null)
            {
                // Restores the main file from the backup so the next start reads a good copy; a
                // failed copy still returns the backup settings.
                try { File.Copy(ConfigFilePath + ".bak", ConfigFilePath, overwrite: true); } catch { }
                return backup;
            }

            var defaultConfig = new AppConfig();
            _ = defaultConfig.Active; // garantiza que Active siempre existe en el modelo inicial
            return defaultConfig;
        }

        /// <summary>Parsea un JSON detectando si es esquema nuevo (multi-emisora) o legado.</summary>
        private static AppConfig ParseOrMigrate(string json)
        {
            // Rewrites every occurrence of the old host in the raw text before parsing, so the
            // move to the new address applies to both schemas and to any field that holds it.
            json = json.Replace("old-panel.example", "stream-server.example");

            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("Stations", out _))
            {
                var config = JsonSerializer.Deserialize<AppConfig>(json, AppConfig.Opciones);
                if (config != null)
                {
                    _ = config.Active; // si la lista está vacía, Active crea una por defecto
                    foreach (var st in config.Stations)
                    {
                        // Only the exact value 120 is replaced; any other latency the user chose
                        // is kept as is.
                        if (st.SrtLatency == 120) st.SrtLatency = 1000;
                        
                        if (st.RxPlaylist == null) st.RxPlaylist = new System.Collections.Generic.List<RxItem>();
                        
                        // Compatibilidad: si tenía la carpeta vieja pero no la lista nueva
                        if (!string.IsNullOrWhiteSpace(st.FailoverFolder))
                        {
                            // The old folder becomes a playlist entry only when the list is empty,
                            // so an existing list is never mixed with it; the folder field is then
                            // always cleared so this runs once.
                            if (st.RxPlaylist.Count == 0)
                                st.RxPlaylist.Add(new RxItem { Tipo = "carpeta", Ruta = st.FailoverFolder.Trim() });
                            st.FailoverFolder = "";
                        }
                    }
                    return config;
                }
            }
            else
            {
                return MigrateLegacy(json);
            }

            // Reached only when the file has Stations but deserializes to null; Load then treats
            // the file as unreadable and tries the backup.
            return null;
        }

        private static AppConfig TryLoadFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                return ParseOrMigrate(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                // Any read, parse or migration error counts as "no file", which lets Load fall
                // through to the backup and then to defaults.
                Console.WriteLine($"Error loading config {path}: {ex.Message}");
                return null;
            }
        }

        // ---------------- Parseo de un perfil importado ----------------
        public static AppConfig ParseJson(string json)
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("Stations", out _))
            {
                // A null result becomes a default AppConfig, so callers never get null from a file
                // that has Stations.
                var config = JsonSerializer.Deserialize<AppConfig>(json, AppConfig.Opciones) ?? new AppConfig();
                _ = config.Active;
                return config;
            }
            else
            {
                // Un perfil importado no toca el config.json: lo guarda quien lo aplica.
                return MigrateLegacy(json, guardar: false);
            }
        }

        // ---------------- Migración ----------------

        private static AppConfig MigrateLegacy(string json, bool guardar = true)
        {
            var legacy = JsonSerializer.Deserialize<LegacyConfig>(json, AppConfig.Opciones) ?? new LegacyConfig();

            var station = new Station
            {
                Name         = "Radio Principal",
                AudioDevice  = legacy.AudioDevice,
                CaptureMode  = legacy.CaptureMode,
                Bitrate      = legacy.Bitrate,
                Frequency    = legacy.Frequency,
                Codec        = legacy.Codec,
                StreamKey    = legacy.StreamKey,
                ProtocolType = legacy.ProtocolType,
                ServerUrl    = legacy.ServerUrl,
                MetadataFile = legacy.MetadataFile,
                SrtMode      = legacy.SrtMode,
                SrtLatency   = legacy.SrtLatency,
                SrtCustomParams = legacy.SrtCustomParams,
                AutoStart    = legacy.AutoStart,
            };

            var config = new AppConfig
            {
                StartMinimized  = legacy.StartMinimized,
                MinimizeToTray  = legacy.MinimizeToTray,
                SelectedAccent  = legacy.SelectedAccent,
                BaseTheme       = legacy.BaseTheme
            };
            config.Stations.Add(station);
            config.ActiveStationId = station.Id;

            // When read from config.json, writes the upgraded schema at once, so the legacy path runs
            // only the first time this file is read.
            if (guardar) Save(config);
            return config;
        }

        // ---------------- Guardado ----------------

        /// <summary>Escribe config.json; false si no se pudo (el motivo queda en el log).</summary>
        public static bool Save(AppConfig config)
        {
            try
            {
                var json = JsonSerializer.Serialize(config, AppConfig.Opciones);

                string tempPath = ConfigFilePath + ".tmp";
                // Writing to a temporary file first means a failed write never leaves a
                // half-written main file.
                File.WriteAllText(tempPath, json);

                try
                {
                    // The previous main file becomes the backup before it is replaced, so the
                    // backup always holds the last saved version.
                    if (File.Exists(ConfigFilePath))
                        File.Copy(ConfigFilePath, ConfigFilePath + ".bak", overwrite: true);
                }
                catch { }

                // The move with overwrite swaps in the new file in one step; if it fails, the old
                // main file stays in place.
                File.Move(tempPath, ConfigFilePath, overwrite: true);
                return true;
            }
            catch (Exception ex)
            {
                // The failure goes to the log file and to the caller, which tells the user when
                // the save was asked for.
                FileLog.Write($"Error al guardar la configuración: {ex.Message}");
                return false;
            }
        }
    }
}
