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

    /// <summary>
    /// Order matters: a station that is both playing and dropped shows ▶, and ⚠ is checked only
    /// when a playlist is present. The three-space fallback keeps names aligned with the prefixed
    /// rows.
    /// </summary>
    private static string PrefijoEstado(int i, ref EstadoReceptor a)
    { if (i == a.suena) return "▶ "; if (a.lista != null && a.lista.EstaCaida(i)) return "⚠ "; return "   "; }

    // Prefijo visual por estado: ▶ = sonando ahora; ⚠ = caída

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
            var panel = ventana.PanelRespaldo;
            // The pattern also fails on a null panel, so a missing panel is skipped instead of
            // throwing.
            if (panel is { Visibility: Visibility.Visible })
                ventana.RefreshRxPlaylist();
        }
    }

    /// <summary>
    /// Auto layout lets the runtime reorder fields, so this struct must never be passed to native
    /// code or rely on a fixed memory layout.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct EstadoReceptor
    {
        public int suena;
        public ReceptorPlaylist? lista;
    }
}
