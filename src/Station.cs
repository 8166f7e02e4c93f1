using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json.Serialization;

namespace EvvaDor
{
    /// <summary>
    /// Un perfil de transmisión. Una misma instalación puede tener varias (un
    /// botón en el panel principal cada una) para transmitir a varios servidores
    /// a la vez o para alternar entre radios sin reconfigurar nada.
    /// </summary>
    public class Station
    {
        /// <summary>
        /// Used as the ServerHost default, so an untouched profile points here.
        /// </summary>
        public const string DefaultHost = "stream.radiohost.example";

        /// <summary>
        /// Only 8 hex characters of a GUID, so there are 2^32 values. Uniqueness is likely but not
        /// enforced.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);
        public string Name { get; set; } = "Nueva Radio";
        public string StationMode { get; set; } = "encoder";
        /// <summary>
        /// Any StationMode other than "decoder", including null or a typo, is treated as an
        /// encoder.
        /// </summary>
        [JsonIgnore] public bool IsDecoder => string.Equals(StationMode, "decoder", System.StringComparison.OrdinalIgnoreCase);

        public string OutputDevice { get; set; } = "";
        public string AudioDevice { get; set; } = "";
        public string CaptureMode { get; set; } = "Loopback";
        public int Bitrate { get; set; } = 128;
        public int Frequency { get; set; } = 44100;
        public string Codec { get; set; } = "aac";
        /// <summary>Volumen de salida en dB (0 = sin cambio).</summary>
        public double GainDb { get; set; } = 0;
        /// <summary>Expresión del filtro de audio para -af: volumen + procesador.</summary>
        public string AudioFilter()
        {
            var filtros = new System.Collections.Generic.List<string>();
            // Gains under 0.05 dB would print as "0.0" or "-0.0", so they add no filter.
            if (System.Math.Abs(GainDb) >= 0.05)
                filtros.Add("volume=" + GainDb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "dB");
            switch ((AudioProcessing ?? "off").ToLowerInvariant())
            {
                case "normalize":   // dynaudnorm: parejo sin bombear
                    filtros.Add("dynaudnorm=f=150:g=15:p=0.9:m=10"); break;
                case "compress":    // radio/podcast: densa pero con límite real al 0 dB
                    filtros.Add("highpass=f=30,acompressor=threshold=-22dB:ratio=4:attack=5:release=120:makeup=4,alimiter=level_in=1:limit=0.95"); break;
            }
            // Empty when there is no gain and processing is "off". Callers have to leave out -af
            // in that case.
            return string.Join(",", filtros);
        }
        [JsonIgnore] public string AudioProcessingLabel => (AudioProcessing ?? "off").ToLowerInvariant() switch
        {
            "normalize" => "Nivelado",
            "compress" => "Radio",
            _ => "Directo"
        };
        /// <summary>"off" | "normalize" | "compress". No toca el volumen: lo emparejan y limpian.</summary>
        public string AudioProcessing { get; set; } = "off";
        /// <summary>RTMP | SRT | UDP | SHOUTCAST_V1 | SHOUTCAST | ICECAST</summary>
        public string ProtocolType { get; set; } = "RTMP";
        /// <summary>IP o dominio.</summary>
        public string ServerHost { get; set; } = DefaultHost;
        /// <summary>
        /// Values of 0 or below fall back to the protocol's DefaultPort through EffectivePort.
        /// </summary>
        public int ServerPort { get; set; } = 0; // 0 = puerto de omisión del protocolo
        public string Mount { get; set; } = ""; // Shoutcast/Icecast
        public string Sid { get; set; } = "1";  // Shoutcast v2
        public string StreamKey { get; set; } = "";
        public string RentatecKey { get; set; } = "";
        public int ShoutSourcePort { get; set; } = 0; // 0 = mismo puerto que el servidor
        /// <summary>SRT PBKEYLEN: 0 off · 16 AES-128 · 24 AES-192 · 32 AES-256 (con la clave de arriba).</summary>
        public int SrtPbKeyLen { get; set; } = 0;
        public string Username { get; set; } = "source";
        public string Password { get; set; } = "";
        /// <summary>URL completa escrita a mano (sin protocolo todavía).</summary>
        public string ServerUrl { get; set; } = "";
        public string MetadataFile { get; set; } = "";
        public string SrtMode { get; set; } = "caller";
        public int SrtLatency { get; set; } = 1000;
        public string SrtPassphrase { get; set; } = "";
        /// <summary>Identifica la cuenta del servidor (SRT Access Control).</summary>
        public string SrtStreamId { get; set; } = "";
        /// <summary>Opciones SRT extra tal cual, porque cada proveedor usa las suyas.</summary>
        public string SrtCustomParams { get; set; } = "";

        public bool FailoverEnabled { get; set; } = false;
        public string FailoverFolder { get; set; } = "";
        public int FailoverSeconds { get; set; } = 15;

        public bool RxEsperarCancion { get; set; } = false;
        /// <summary>Segundos de silencio sostenido antes de disparar el pase.</summary>
        public int RxSilencioSegundos { get; set; }
        public System.Collections.Generic.List<RxItem> RxPlaylist { get; set; } = new();

        /// <summary>La pista/archivo que está sonando ahora mismo en el modo decodificador.
        /// Vacío el resto del tiempo. No es configuración: no se guarda al disco.</summary>
        [JsonIgnore] public string RxSonando { get; set; } = "";

        public bool AutoStart { get; set; }

        /// <summary>
        /// Runtime state only. Every profile loads as not live, whatever it was when the app
        /// closed.
        /// </summary>
        [JsonIgnore] public bool IsLive { get; set; }
        /// <summary>
        /// El motor de transmisión manda todo su audio en silencio absoluto desde hace
        /// algunos segundos mientras seguimos transmitiendo — suele significar que la
        /// cadena de captura dejó de entregar audio sin reportar error. La UI lo muestra
        /// para que un corte así se vea de un vistazo en vez de parecer que todo está
        /// bien cuando la emisora está al aire sin sonido.
        /// </summary>
        [JsonIgnore] public bool IsSilent { get; set; }

        /// <summary>
        /// La conexión cayó y está reintentando sola. Sin esta marca la UI mostraría
        /// "EN VIVO" como si todo siguiera normal cuando en realidad el público está
        /// oyendo silencio.
        /// </summary>
        [JsonIgnore] public bool IsReconnecting { get; set; }

        [JsonIgnore]
        public string ProtocolLabel => (ProtocolType ?? "").ToUpperInvariant() switch
        {
            "RENTATEC_RTMP" => "RENTATEC RTMP",
            "RENTATEC_SRT" => "RENTATEC SRT",
            "SHOUTCAST_V1" => "Shoutcast v1",
            "SHOUTCAST" or "SHOUTCAST_V2" => "Shoutcast v2",
            "ICECAST" => "Icecast",
            "UDP" => "UDP",
            "SRT" => "SRT",
            _ => "RTMP"
        };

        [JsonIgnore]
        public string StatusLine
        {
            get
            {
                if (IsDecoder)
                {
                    if (IsLive)
                    {
                        // In the decoder, a playing playlist item takes priority over the
                        // reconnecting state.
                        if (RxSonando.Length > 0) return "● LISTA · " + RxSonando;
                        return IsReconnecting ? "● RECONECTANDO…" : "● RECIBIENDO · " + ProtocolLabel;
                    }
                    return ProtocolLabel + " RX · receptor";
                }
                if (IsLive)
                {
                    // Reconnecting takes priority over silence, because during a drop, silence
                    // carries no extra information.
                    if (IsReconnecting) return "● RECONECTANDO…";
                    return IsSilent ? "● SIN AUDIO · al aire" : "● EN VIVO · " + ProtocolLabel;
                }
                return $"{ProtocolLabel} · {Bitrate}k";
            }
        }

        [JsonIgnore] public string ToggleLabel => IsLive ? "■" : "▶";

        [JsonIgnore]
        public System.Windows.Media.Brush LiveBrush
        {
            get
            {
                // A new brush is built on every read, so bindings never share or freeze one
                // instance.
                if (!IsLive) return new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(161, 161, 170));
                if (IsReconnecting) return new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(249, 115, 22)); // naranja: corte temporal, no es un error definitivo
                return IsSilent
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11))  // amarillo: aire vivo, audio en cero
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(117, 180, 63));  // verde: todo bien
            }
        }

        [JsonIgnore] public StreamProtocol Provider => StreamProtocol.Get(ProtocolType);

        /// <summary>
        /// Example: ServerPort 0 with a protocol whose DefaultPort is 8000 gives 8000.
        /// </summary>
        public int EffectivePort() => ServerPort > 0 ? ServerPort : Provider.DefaultPort;

        /// <summary>
        /// A source port of 0 falls back to the server port, which may itself be the protocol
        /// default.
        /// </summary>
        public int EffectiveSourcePort() => ShoutSourcePort > 0 ? ShoutSourcePort : EffectivePort();

        public string GetMuxerArgs(string codec) => Provider.BuildMuxerArgs(this, (codec ?? "aac").ToLowerInvariant());

        public string GetConstructedUrl() => Provider.BuildUrl(this);
        /// <summary>Con la clave enmascarada, para mostrarla bajo el formulario.</summary>
        public string GetDisplayUrl() => Provider.BuildDisplayUrl(this);

        public string ValidateForBroadcast() => Provider.Validate(this);

        /// <summary>
        /// Protocols without a separate receive URL return null and use the broadcast URL.
        /// </summary>
        public string GetReceiveUrl() => Provider.BuildReceiveUrl(this) ?? Provider.BuildUrl(this);

        public string ValidateForReceive()
        {
            string tipo = (ProtocolType ?? "").ToUpperInvariant();
            if (tipo != "SRT" && tipo != "UDP" && tipo != "RENTATEC_SRT")
                return "El modo RECEPTOR solo soporta SRT, RENTATEC SRT o UDP. Cambia el protocolo.";
            if (tipo == "RENTATEC_SRT" && string.IsNullOrWhiteSpace(StreamKey))
                return "Escribe el USUARIO de la radio que quieres recibir (el mismo de tu panel).";
            if (tipo == "SRT" && string.Equals(SrtMode, "caller", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(ServerHost))
                return "Falta la IP/host del EMISOR (modo Caller). O usa Listener para esperar la conexión.";
            // Null means the profile is valid. A non-null value is the message to show to the
            // user.
            return null;
        }

        /// <summary>
        /// La IP LAN real de ESTA máquina (la que le dice el router — <c>192.168.x.x</c> o la
        /// que sea). Va en la URL de SRT que se le mande al otro equipo: si se manda
        /// <c>0.0.0.0</c> o <c>127.0.0.1</c> no la entiende ningún software de transmisión.
        /// <para>Descarta la IP automática (169.254.x.x) que toma la NIC mientras no tiene
        /// una dirección real por DHCP.</para></summary>
        public static string GetLocalIPv4()
        {
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up ||
                        nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                        continue;
                    foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            string ip = addr.Address.ToString();
                            // Returns the first non-APIPA IPv4 address in adapter order. When a
                            // VPN is up, that may be the VPN address.
                            if (!ip.StartsWith("169.254")) return ip; // APIPA: la NIC está pero sin red real todavía
                        }
                    }
                }
            }
            catch { }
            // An empty result means no usable adapter was found, or enumerating them threw.
            return "";
        }

        /// <summary>
        /// TODAS las IPs LAN que tiene esta máquina, marcando cuáles son de ZeroTier o de una VPN.
        /// La que iría en la URL puede no ser por la que entra el tráfico: con una VPN encendida
        /// la PC también tiene una IP de ella. Mostrarlas todas y rotularlas le saca la trampa a quien configura.
        /// </summary>
        public static string GetLocalIPv4Summary()
        {
            var partes = new System.Collections.Generic.List<string>();
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up ||
                        nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                        continue;

                    bool esZeroTier = (nic.Name + " " + nic.Description).IndexOf("ZeroTier", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    // ZeroTier is checked first so that an adapter whose name or description
                    // contains both words is labelled only as ZeroTier.
                    bool esVpn = !esZeroTier && (nic.Name + " " + nic.Description).IndexOf("VPN", System.StringComparison.OrdinalIgnoreCase) >= 0;

                    foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        string ip = addr.Address.ToString();
                        if (ip.StartsWith("169.254")) continue; // sin red real todavía

                        partes.Add(esZeroTier ? ip + " (ZeroTier)" : esVpn ? ip + " (VPN)" : ip);
                    }
                }
            }
            catch { }

            // Empty when there is no LAN address.
            return string.Join("  ·  ", partes);
        }
    }

    /// <summary>Un elemento de la playlist del decodificador.</summary>
    public class RxItem
    {
        /// <summary>url | carpeta | archivo</summary>
        public string Tipo { get; set; } = "url";
        public string Ruta { get; set; } = "";

        [JsonIgnore]
        public string Nombre => Tipo switch
        {
            "archivo" => System.IO.Path.GetFileNameWithoutExtension(Ruta),
            "carpeta" => "Carpeta " + System.IO.Path.GetFileName((Ruta ?? "").TrimEnd('\\', '/')),
            _ => Ruta
        };
        [JsonIgnore]
        public string Icono => Tipo switch { "archivo" => "🎵", "carpeta" => "📁", _ => "🌐" };
    }
}
