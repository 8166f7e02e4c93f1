using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvaDor
{
    /// <summary>
    /// Configuración multi-estación: una lista de perfiles de transmisión, cada
    /// uno con su propio botón de inicio/detenimiento en el panel principal.
    /// </summary>
    public class AppConfig
    {
        public static readonly JsonSerializerOptions Opciones = new()
        {
            WriteIndented = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        public List<Station> Stations { get; set; } = new();
        public string ActiveStationId { get; set; } = "";

        public bool MinimizeToTray { get; set; } = true;
        public bool StartMinimized { get; set; } = false;
        public string SelectedAccent { get; set; } = "Rojo";
        public string BaseTheme { get; set; } = "Sistema";
        /// <summary>
        /// 0 means no saved size.
        /// </summary>
        public double WindowWidth { get; set; } = 0;
        public double WindowHeight { get; set; } = 0;
        /// <summary>
        /// NaN means no saved position, which is different from a real position of 0.
        /// </summary>
        public double WindowLeft { get; set; } = double.NaN;
        public double WindowTop { get; set; } = double.NaN;
        public bool WindowMaximized { get; set; } = false;
        /// <summary>"front" (interfaz nueva del servidor) o "classic" (Studio 1.x embebido).</summary>
        public string UiMode { get; set; } = "front";
        /// <summary>Última vez que se buscó una versión nueva (una vez por día, sin saturar).</summary>
        public DateTime LastUpdateCheckUtc { get; set; } = DateTime.MinValue;
        /// <summary>URL que recibe un POST (JSON) cada vez que se confirma un corte de
        /// audio o el motor se cae. Vacío = sin alertas. Compatible con Discord, Slack
        /// o cualquier endpoint que entienda un POST con cuerpo JSON.</summary>
        public string AlertWebhookUrl { get; set; } = "";
        /// <summary>Carpeta donde grabar cada radio aparte (una subcarpeta por radio).
        /// Vacío = %AppData%\RENTATEC Studio\grabacion.</summary>
        public string RecordFolder { get; set; } = "";
        /// <summary>Formato del archivo en disco / espejos: "mp3" o "aac" (AAC va en m4a).</summary>
        public string RecordFormat { get; set; } = "mp3";
        /// <summary>kbps del archivo de audio.</summary>
        public int RecordBitrate { get; set; } = 192;
        public int RecordTimerMinutes { get; set; } = 0;

        [JsonIgnore]
        public Station Active
        {
            get
            {
                // The getter never returns null. When the list is empty it adds a default profile,
                // so reading it changes the config.
                if (Stations.Count == 0) Stations.Add(new Station { Name = "Radio Principal" });
                var s = Stations.FirstOrDefault(s => s.Id == ActiveStationId);
                // An empty or stale ActiveStationId is repaired to the first profile, so the next
                // save stores a valid id.
                if (s == null) { s = Stations[0]; ActiveStationId = s.Id; }
                return s;
            }
        }
    }
}
