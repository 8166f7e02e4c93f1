/*
 * Runs the live-status part of the main window. SetLiveUiState switches the on-air badge, locks
 * the controls the engine read at start, and starts or stops the VU timer. Callbacks from the
 * engine thread (UpdateLiveStats, OnSongChanged) reach the labels only through the dispatcher.
 * Each timer tick reads and resets the peak fields, turns them into bar fractions that rise at
 * once and fall slowly, and moves a held peak marker. When ffmpeg.exe is missing, it is downloaded
 * next to the program and the codec list is rebuilt; long song titles scroll as a marquee.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvvaDor.Services;

namespace EvvaDor;

public partial class MainWindow : Window
{
    // Vúmetro: nivel mostrado (0..1, cae suave) y marca de pico que se sostiene un momento.
    private double _vuNivelL, _vuNivelR, _vuMarcaL, _vuMarcaR;
    /// <summary>
    /// The time until which each peak marker stays still before it starts to sink.
    /// </summary>
    private DateTime _vuMarcaHastaL, _vuMarcaHastaR;
    /// <summary>
    /// Stops a second download from starting while one is running; the finally block clears it.
    /// </summary>
    private bool _bajandoFfmpeg;

    /// <summary>
    /// Frozen brushes can't change and can be shared, so one instance serves every call.
    /// </summary>
    private static readonly Brush BrushApagado = Congelado(Color.FromRgb(161, 161, 170));
    private static readonly Brush BrushAlAire = Congelado(Color.FromRgb(220, 38, 38));

    private static Brush Congelado(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    // ══════════════════════════════════════════════════════════════════════
    //  PANTALLA EN VIVO
    // ══════════════════════════════════════════════════════════════════════
    private void SetLiveUiState(bool live)
    {
        var st = _active;
        // "Off the air" wins; otherwise the text depends on whether the station receives or sends.
        LiveText.Text = !live ? "FUERA DEL AIRE" : st.IsDecoder ? "RECIBIENDO" : "EN VIVO";
        LiveDot.Fill = live ? Brushes.White : BrushApagado;
        // Al aire la insignia va en rojo; fuera, vuelve a los colores del tema.
        if (live)
        {
            LiveBadge.Background = BrushAlAire;
            LiveText.Foreground = Brushes.White;
        }
        else
        {
            // A resource reference, not a fixed color, so the badge follows later theme changes;
            // clearing the foreground lets the style's color apply again.
            LiveBadge.SetResourceReference(Border.BackgroundProperty, "PanelBackground");
            LiveText.ClearValue(TextBlock.ForegroundProperty);
        }

        // Lo que el motor tomó al arrancar no se cambia en el aire.
        foreach (var c in new Control[] { RbCaptureMode, RbLoopbackMode, CboAudioDevice, BtnRefreshDevices,
                                          CboOutputDevice, BtnRefreshOutputs, CboCodec, CboBitrate, CboFrequency,
                                          CboProtocolType, BtnModeTx, BtnModeRx })
            c.IsEnabled = !live;

        if (live)
        {
            _vuTimer?.Start();
        }
        else
        {
            // Going off the air resets the meter and the counters, so the next run starts from
            // zero.
            StopVuMeter();
            LblDuration.Text = "00:00:00";
            LblLiveBitrate.Text = "—";
            LblLiveSpeed.Text = "—";
            TxtFrontTime.Text = "00:00:00";
        }
        UpdateProtocolIndicator();
        ActualizarFront();
    }

    /// <summary>El LED y los textos de conexión de la estación activa.</summary>
    private void UpdateProtocolIndicator()
    {
        var st = _active;
        // El botón sigue también a la función (emisor/receptor), que puede cambiar fuera del aire.
        bool corre = IsStationRunning(st);
        BtnBroadcast.Content = st.IsDecoder
            ? corre ? "■ Detener recepción" : "▶ Iniciar recepción"
            : corre ? "■ Detener transmisión" : "▶ Iniciar transmisión";
        // LiveBrush y StatusLine ya ordenan los estados: reconectando, sin audio, recibiendo, en vivo.
        LedSrt.Fill = st.LiveBrush;
        TxtLedSrt.Text = st.StatusLine;
        LblIngesta.Text = st.IsDecoder
            ? $"{st.ProtocolLabel} · recepción por el puerto {st.EffectivePort()}"
            : $"{st.ProtocolLabel} → {st.GetDisplayUrl()}";
        ActualizarFront();
    }

    /// <summary>Llega desde el hilo del motor con el progreso de FFmpeg.</summary>
    private void UpdateLiveStats(string time, string bitrate, string speed)
    {
        // "00:01:23.45" → "00:01:23"
        string tiempo = time.Length > 8 ? time[..8] : time;
        // The time is trimmed before dispatching, and the labels are touched only on the UI
        // thread.
        Dispatcher.BeginInvoke(() =>
        {
            LblDuration.Text = tiempo;
            LblLiveBitrate.Text = bitrate.Length > 0 ? bitrate : "—";
            LblLiveSpeed.Text = speed;
            TxtFrontTime.Text = tiempo;
        });
    }

    private void VuTimer_Tick(object? sender, EventArgs e)
    {
        // The peaks are read and then reset to -90, so each tick shows only the loudest level
        // since the previous tick. -90 dBFS maps to an empty bar.
        float l = _vuPeakLeft, r = _vuPeakRight;
        _vuPeakLeft = -90f;
        _vuPeakRight = -90f;
        // El nivel sube al instante y baja de a poco.
        _vuNivelL = Math.Max(NivelVu(l), _vuNivelL - 0.04);
        // The level falls 0.04 per tick, so a full bar takes 25 ticks to empty.
        _vuNivelR = Math.Max(NivelVu(r), _vuNivelR - 0.04);
        PintarVu(PbVuMeterLeft, PeakHoldL, _vuNivelL, ref _vuMarcaL, ref _vuMarcaHastaL);
        PintarVu(PbVuMeterRight, PeakHoldR, _vuNivelR, ref _vuMarcaR, ref _vuMarcaHastaR);
        // The front-panel bars use the same fraction, scaled to the width of their track.
        if (FrontVuL.Parent is FrameworkElement pistaL) FrontVuL.Width = _vuNivelL * pistaL.ActualWidth;
        if (FrontVuR.Parent is FrameworkElement pistaR) FrontVuR.Width = _vuNivelR * pistaR.ActualWidth;
    }

    /// <summary>dBFS a fracción de la barra: -60 dBFS o menos es vacía, 0 dBFS llena.</summary>
    private static double NivelVu(float dbfs) => Math.Clamp((dbfs + 60) / 60.0, 0, 1);

    private static void PintarVu(ProgressBar barra, Border marca, double nivel, ref double pico, ref DateTime hasta)
    {
        // Maps 0..1 onto the bar's own range; with Minimum 0 and Maximum 100, a level of 0.5 gives
        // 50.
        barra.Value = barra.Minimum + nivel * (barra.Maximum - barra.Minimum);
        var ahora = DateTime.UtcNow;
        // A new high moves the marker and holds it for 1.5 s. After that it sinks 0.02 per call,
        // but never below the current level.
        if (nivel >= pico) { pico = nivel; hasta = ahora.AddSeconds(1.5); }
        else if (ahora > hasta) pico = Math.Max(nivel, pico - 0.02);
        // The marker's width is subtracted, so at level 1 its right edge meets the end of the bar.
        marca.Margin = new Thickness(pico * Math.Max(0, barra.ActualWidth - marca.ActualWidth), 0, 0, 0);
    }

    private void StopVuMeter()
    {
        _vuTimer?.Stop();
        _vuPeakLeft = -90f;
        _vuPeakRight = -90f;
        _vuNivelL = _vuNivelR = _vuMarcaL = _vuMarcaR = 0;
        // The markers were zeroed above, so painting level 0 puts both markers back at the left.
        PintarVu(PbVuMeterLeft, PeakHoldL, 0, ref _vuMarcaL, ref _vuMarcaHastaL);
        PintarVu(PbVuMeterRight, PeakHoldR, 0, ref _vuMarcaR, ref _vuMarcaHastaR);
        FrontVuL.Width = 0;
        FrontVuR.Width = 0;
    }

    // ══════════════════════════════════════════════════════════════════════
    //  FFMPEG: SI FALTA, SE BAJA JUNTO AL PROGRAMA
    // ══════════════════════════════════════════════════════════════════════
    private async void CheckFFmpegStatusAndPrompt()
    {
        // FFmpegExists checks the program folder every time, so a finished download is seen on the
        // next call.
        if (_encoder.FFmpegExists || _bajandoFfmpeg) return;
        _bajandoFfmpeg = true;
        string carpeta = AppDomain.CurrentDomain.BaseDirectory;
        string destino = System.IO.Path.Combine(carpeta, "ffmpeg.exe");
        // The body goes to a .part file first, so a failed download never leaves a partial
        // ffmpeg.exe that FFmpegExists would accept.
        string parcial = destino + ".part";
        // El servidor de descargas del programa: el mismo de las actualizaciones.
        var url = new Uri(new Uri(UpdateService.FeedUrl), "/descargas/ffmpeg.exe");
        LogToConsole("FFmpeg no está instalado: descargando " + url + " …");
        DownloaderOverlay.Visibility = Visibility.Visible;
        PbDownload.Value = 0;
        LblDownloadProgress.Text = "Descargando FFmpeg…";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
            // ResponseHeadersRead lets the body be read as it arrives, so progress can be shown
            // during the transfer.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            long? total = resp.Content.Headers.ContentLength;
            // With no Content-Length the bar is indeterminate, and only the downloaded megabytes
            // are shown.
            PbDownload.IsIndeterminate = total is null;
            await using (var origen = await resp.Content.ReadAsStreamAsync())
            await using (var archivo = System.IO.File.Create(parcial))
            {
                var buf = new byte[81920];
                long bajado = 0;
                int n;
                while ((n = await origen.ReadAsync(buf)) > 0)
                {
                    await archivo.WriteAsync(buf.AsMemory(0, n));
                    bajado += n;
                    // For example, 1572864 bytes shows as 1.5 MB.
                    double mb = bajado / 1048576.0;
                    if (total is long t && t > 0)
                    {
                        PbDownload.Value = 100.0 * bajado / t;
                        LblDownloadProgress.Text = $"Descargando FFmpeg… {mb:0.0} de {t / 1048576.0:0.0} MB";
                    }
                    else
                    {
                        LblDownloadProgress.Text = $"Descargando FFmpeg… {mb:0.0} MB";
                    }
                }
            }
            // This runs after both streams are disposed, so the file is complete. An existing
            // ffmpeg.exe is overwritten.
            System.IO.File.Move(parcial, destino, true);
            LogToConsole("✓ FFmpeg descargado en " + destino);
            // HasLibfdkAac caches its answer only once ffmpeg has run. A check made while ffmpeg
            // was missing is asked again here, so the AAC+ items can become enabled.
            RefreshCodecOptions();
        }
        catch (Exception ex)
        {
            // Errors from the cleanup are ignored so that the real cause is reported below.
            try { System.IO.File.Delete(parcial); } catch { }
            LogToConsole("No se pudo descargar FFmpeg: " + ex.Message);
            RentatecDialog.Error(this, "Falta FFmpeg",
                $"No se pudo descargar FFmpeg ({ex.Message}).\n\nDescarga ffmpeg.exe y cópialo en la carpeta del programa:\n{carpeta}\n\n" +
                "o déjalo en una carpeta del PATH de Windows. Después vuelve a intentar salir al aire.");
        }
        finally
        {
            DownloaderOverlay.Visibility = Visibility.Collapsed;
            PbDownload.IsIndeterminate = false;
            _bajandoFfmpeg = false;
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    //  CANCIÓN ACTUAL
    // ══════════════════════════════════════════════════════════════════════
    /// <summary>Llega desde el hilo del motor con el título de la estación activa.</summary>
    private void OnSongChanged(string title)
    {
        Dispatcher.BeginInvoke(() =>
        {
            LblCurrentSong.Text = title;
            LblCurrentSongTab.Text = title;
            TxtFrontSong.Text = title;
            AjustarMarquesina();
        });
    }

    private void MarqueeCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => AjustarMarquesina();

    /// <summary>
    /// A title wider than the canvas scrolls from the right edge until it leaves on the left, over
    /// and over; one that fits stands still at the left.
    /// </summary>
    private void AjustarMarquesina()
    {
        // Measuring with unlimited space gives the title's natural width, even when the canvas
        // clips it.
        LblCurrentSong.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double anchoTexto = LblCurrentSong.DesiredSize.Width, ancho = MarqueeCanvas.ActualWidth;
        // The running animation is removed first; otherwise its value would override
        // Canvas.SetLeft.
        LblCurrentSong.BeginAnimation(Canvas.LeftProperty, null);
        if (ancho <= 0 || anchoTexto <= ancho)
        {
            Canvas.SetLeft(LblCurrentSong, 0);
            return;
        }
        // Unos 40 píxeles por segundo.
        var anim = new DoubleAnimation(ancho, -anchoTexto, TimeSpan.FromSeconds((ancho + anchoTexto) / 40))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        LblCurrentSong.BeginAnimation(Canvas.LeftProperty, anim);
    }
}
