using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvaDor
{
    /// <summary>
    /// Formato plano de la v2 (un solo perfil, sin idea de "radios"). Solo existe
    /// para poder migrar la configuración viva del usuario a la v3.
    /// </summary>
    internal class LegacyConfig
    {
        /// <summary>
        /// These defaults apply to fields missing from an old file. They then pass into the
        /// migrated profile.
        /// </summary>
        public string ServerUrl { get; set; } = "srt://stream.radiohost.example:10080";
        public string StreamKey { get; set; } = "";
        public string AudioDevice { get; set; } = "";
        public string CaptureMode { get; set; } = "Loopback";
        public int Bitrate { get; set; } = 128;
        public int Frequency { get; set; } = 44100;
        public string Codec { get; set; } = "aac";
        public string MetadataFile { get; set; } = "";
        public bool AutoStart { get; set; }
        public bool MinimizeToTray { get; set; } = true;
        public bool StartMinimized { get; set; }
        public string SelectedAccent { get; set; } = "Rojo";
        public string BaseTheme { get; set; } = "Sistema";
        /// <summary>
        /// SRT is the default here, unlike Station's RTMP, so an old file without ProtocolType
        /// migrates as SRT.
        /// </summary>
        public string ProtocolType { get; set; } = "SRT";
        public string SrtMode { get; set; } = "caller";
        public int SrtLatency { get; set; } = 1000;
        /// <summary>
        /// Copied as raw text, because the option format depends on the provider.
        /// </summary>
        public string SrtCustomParams { get; set; } = "";
    }
}
