using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;

namespace EvvaDor;

public partial class MainWindow : Window
{
    /// <summary>Id de la estación cuyos oyentes se están leyendo; vacío = ninguna.</summary>
    private string _oyentesDe = "";
    private DispatcherTimer? _oyentesTimer;

    /// <summary>Para leer los oyentes: se presenta como navegador, como exige Shoutcast.</summary>
    private static HttpClient CrearHttpFront() => StationRuntime.CrearHttpNavegador(TimeSpan.FromSeconds(5));

    /// <summary>Muestra la pantalla simple o la ventana completa según <c>UiMode</c>.</summary>
    private void AplicarModoUi()
    {
        // Cualquier valor que no sea "classic" es la pantalla simple, como en RestoreWindowPlacement.
        bool front = !string.Equals(_config.UiMode, "classic", StringComparison.OrdinalIgnoreCase);
        FrontOverlay.Visibility = front ? Visibility.Visible : Visibility.Collapsed;
        ActualizarFront();
    }

    /// <summary>Vuelve a pintar la pantalla simple con la estación activa.</summary>
    private void ActualizarFront()
    {
        var st = _config.Active;
        bool enVivo = IsStationRunning(st);
        bool rentatec = st.Provider is RentatecRtmpProtocol or RentatecSrtProtocol;

        TxtFrontStation.Text = st.Name;
        TxtFrontUser.Text = rentatec ? RentatecCreds.Slug(st) : "";
        TxtFrontStatus.Text = st.StatusLine;
        FrontDot.Fill = FrontStatusChip.BorderBrush = st.LiveBrush;
        BtnFrontStart.Content = enVivo ? "■ DETENER" : st.IsDecoder ? "▶ RECIBIR" : "▶ SALIR AL AIRE";
        FrontRentatecRow.Visibility = rentatec ? Visibility.Visible : Visibility.Collapsed;

        // Oyentes: se leen sólo con la pantalla simple a la vista y la estación al aire.
        string? url = UrlOyentes(st);
        if (!enVivo) TxtFrontListeners.Text = "Oyentes: —";
        else if (url is null) TxtFrontListeners.Text = "Oyentes: no disponible";
        string id = enVivo && url is not null && FrontOverlay.Visibility == Visibility.Visible ? st.Id : "";
        if (id == _oyentesDe) return;
        _oyentesDe = id;
        _oyentesTimer?.Stop();
        if (id.Length == 0) return;
        if (_oyentesTimer is null)
        {
            _oyentesTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _oyentesTimer.Tick += async (_, _) => await LeerOyentes();
        }
        TxtFrontListeners.Text = "Oyentes: …";
        _oyentesTimer.Start();
        _ = LeerOyentes();
    }

    /// <summary>La página donde el servidor de la estación publica sus oyentes; null si no tiene.</summary>
    private static string? UrlOyentes(Station st)
    {
        string srv = $"http://{st.ServerHost.Trim()}:{st.EffectivePort()}";
        return st.Provider switch
        {
            IcecastProtocol => srv + "/status-json.xsl",
            ShoutcastV2Protocol => srv + $"/stats?sid={st.Sid.Trim()}&json=1",
            ShoutcastV1Protocol => srv + "/7.html",
            _ => null
        };
    }

    private async Task LeerOyentes()
    {
        string id = _oyentesDe;
        var st = _config.Stations.FirstOrDefault(x => x.Id == id);
        string? url = st is null ? null : UrlOyentes(st);
        if (url is null) return;
        string texto;
        try { texto = "Oyentes: " + ContarOyentes(st!, await _metaHttp.GetStringAsync(url)); }
        catch { texto = "Oyentes: no disponible"; }
        // Si entretanto la estación se apagó o cambió la activa, el dato ya no va.
        if (id == _oyentesDe) TxtFrontListeners.Text = texto;
    }

    /// <summary>
    /// Icecast's status-json holds "source" as a single object when there is one mount and as an
    /// array when there are more; the station's mount is matched on each listenurl's path.
    /// </summary>
    private static int ContarOyentes(Station st, string body)
    {
        // Shoutcast v1 (7.html): oyentes,estado,pico,máximo,únicos,bitrate,canción
        if (st.Provider is ShoutcastV1Protocol)
            return int.Parse(Regex.Match(body, @"<body>\s*(\d+)", RegexOptions.IgnoreCase).Groups[1].Value);
        using var doc = JsonDocument.Parse(body);
        if (st.Provider is ShoutcastV2Protocol)
            return doc.RootElement.GetProperty("currentlisteners").GetInt32();
        string mount = StreamProtocol.NormalizeMount(st.Mount);
        var src = doc.RootElement.GetProperty("icestats").GetProperty("source");
        var fuentes = src.ValueKind == JsonValueKind.Array ? src.EnumerateArray().ToList() : new List<JsonElement> { src };
        return fuentes.First(f => new Uri(f.GetProperty("listenurl").GetString()!).AbsolutePath == mount)
                      .GetProperty("listeners").GetInt32();
    }

    /// <summary>La página para escuchar la estación activa en el servidor RENTATEC.</summary>
    private string UrlReproductor() =>
        $"https://{Station.DefaultHost}/{Uri.EscapeDataString(RentatecCreds.Slug(_config.Active))}";

    private void Menu_FrontMode_Click(object sender, RoutedEventArgs e)
    {
        _config.UiMode = "front";
        SaveUiToConfig();
        AplicarModoUi();
    }

    private void BtnFrontAdvanced_Click(object sender, RoutedEventArgs e)
    {
        _config.UiMode = "classic";
        SaveUiToConfig();
        AplicarModoUi();
    }

    private void BtnFrontStart_Click(object sender, RoutedEventArgs e) => BtnToggleStream_Click(sender, e);

    private void BtnFrontPlayer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(UrlReproductor()) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogToConsole($"No se pudo abrir el navegador: {ex.Message}");
        }
    }

    private void BtnFrontCopy_Click(object sender, RoutedEventArgs e)
    {
        // El portapapeles puede estar tomado por otro programa: falla sin cerrar la app.
        try
        {
            string url = UrlReproductor();
            Clipboard.SetText(url);
            LogToConsole("Dirección del reproductor copiada: " + url);
        }
        catch (Exception ex)
        {
            LogToConsole($"No se pudo copiar la dirección: {ex.Message}");
        }
    }
}
