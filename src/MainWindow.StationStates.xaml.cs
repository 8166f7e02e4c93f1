using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;

namespace EvvaDor;

public partial class MainWindow : Window
{
    private static readonly HttpClient _metaHttp = CrearHttpFront();
    // Cliente compartido (timeout de 6 s)
    private static readonly HttpClient _alertHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };

    // Prefijo visual por estado: ▶ = sonando ahora; ⚠ = caída
    /// <summary>
    /// Order matters: a source that is both playing and dropped shows ▶, and ⚠ is checked only
    /// when a playlist is present. The three-space fallback keeps names aligned with the prefixed
    /// rows.
    /// </summary>
    private static string PrefijoEstado(int fuente, ref EstadoReceptor estado)
    { if (fuente == estado.suena) return "▶ "; if (estado.lista != null && estado.lista.EstaCaida(fuente)) return "⚠ "; return "   "; }

    // Etiquetas visibles de codec
    private static readonly Dictionary<string, string> CodecLabels = new()
    {
        { "aac",  "AAC-LC" },
        { "mp3",  "MP3"    },
        { "opus", "Opus"   },
    };

    private sealed class RefrescoEstacion
    {
        public MainWindow ventana;
        public string id;

        internal void Ejecutar()
        {
            // Re-evaluar indicadores de caída si la estación es decodificador
            foreach (var station in ventana._config.Stations)
            {
                // Only the first station whose Id matches is considered; the break after it stops
                // the scan even when that station is not a decoder.
                if (station.Id != id) continue;
                if (station.IsDecoder)
                    ventana.RefreshStationStates();
                break;
            }

            // Si es la estación activa, refrescar indicador de protocolo en panel de playback
            if (id != ventana._config.ActiveStationId) return;

            // Reached only for the active station, so non-active refreshes never touch the
            // playback panel.
            ventana.UpdateProtocolIndicator();

            // Re-renderizar RX Playlist solo si el panel RX está visible
            // The pattern also fails on a null panel, so a missing panel is skipped instead of
            // throwing.
            if (ventana.PanelRespaldo is { Visibility: Visibility.Visible })
                ventana.RefreshRxPlaylist();
        }
    }

    private struct EstadoReceptor
    {
        public int suena;
        public ReceptorPlaylist? lista;
    }
}
