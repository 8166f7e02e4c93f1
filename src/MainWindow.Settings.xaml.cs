using System.Diagnostics;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using NAudio.CoreAudioApi;

namespace EvvaDor;

public partial class MainWindow : Window
{
    /// <summary>
    /// The first entry of the output list. SaveUiToConfig never stores an entry that starts with
    /// "[", so an unplugged saved device survives a reload; only picking this entry by hand clears it.
    /// </summary>
    private const string SalidaPredeterminada = "[Predeterminado de Windows]";

    private static Visibility Ver(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    // ══════════════════════════════════════════════════════════════════════
    //  AUDIO
    // ══════════════════════════════════════════════════════════════════════
    private void AudioMode_Changed(object sender, RoutedEventArgs e)
    {
        if (_isApplyingConfig || !IsInitialized) return;
        // El modo cambia el tipo de dispositivo: la lista se vuelve a llenar antes de guardar.
        RefreshAudioDevices();
        SaveUiToConfig();
    }

    private void BtnRefreshDevices_Click(object sender, RoutedEventArgs e)
    {
        RefreshAudioDevices();
        SaveUiToConfig();
    }

    private void CboAudioDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingConfig || !IsInitialized) return;
        SaveUiToConfig();
    }

    /// <summary>
    /// Fills CboAudioDevice with the devices of the kind the checked mode takes ("Capture" an
    /// output device, any other mode an input device, as AutoStartFlaggedStations says) and selects
    /// the station's device, or the first one when it is missing.
    /// </summary>
    private void RefreshAudioDevices()
    {
        if (CboAudioDevice == null) return;
        bool wasApplying = _isApplyingConfig;
        _isApplyingConfig = true;
        try
        {
            bool input = RbLoopbackMode.IsChecked == true; // "Loopback" → entrada; "Capture" → salida
            CboAudioDevice.Items.Clear();
            foreach (string nombre in NombresDispositivos(input ? DataFlow.Capture : DataFlow.Render))
                CboAudioDevice.Items.Add(nombre);
            CboAudioDevice.SelectedItem = CboAudioDevice.Items.Contains(_active.AudioDevice)
                ? _active.AudioDevice
                : CboAudioDevice.Items.Count > 0 ? CboAudioDevice.Items[0] : null;
        }
        finally { _isApplyingConfig = wasApplying; }
    }

    // Nombres de los dispositivos activos de ese tipo; sin COM (o sin audio) la lista queda vacía.
    private List<string> NombresDispositivos(DataFlow flujo)
    {
        var nombres = new List<string>();
        try
        {
            using var enumerador = new MMDeviceEnumerator();
            foreach (var d in enumerador.EnumerateAudioEndPoints(flujo, DeviceState.Active))
                nombres.Add(d.FriendlyName);
        }
        catch (Exception ex)
        {
            LogToConsole("Audio: no se pudieron listar los dispositivos: " + ex.Message);
        }
        return nombres;
    }

    private MMDevice? ResolveDevice(string name, bool input)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        try
        {
            using var enumerador = new MMDeviceEnumerator();
            foreach (var d in enumerador.EnumerateAudioEndPoints(input ? DataFlow.Capture : DataFlow.Render, DeviceState.Active))
                if (d.FriendlyName == name) return d;
        }
        catch (Exception ex)
        {
            LogToConsole("Audio: no se pudo buscar el dispositivo \"" + name + "\": " + ex.Message);
        }
        return null;
    }

    private void RefreshOutputDevices()
    {
        if (CboOutputDevice == null) return;
        bool wasApplying = _isApplyingConfig;
        _isApplyingConfig = true;
        try
        {
            CboOutputDevice.Items.Clear();
            CboOutputDevice.Items.Add(SalidaPredeterminada);
            foreach (string nombre in NombresDispositivos(DataFlow.Render))
                CboOutputDevice.Items.Add(nombre);
            CboOutputDevice.SelectedItem = CboOutputDevice.Items.Contains(_active.OutputDevice)
                ? _active.OutputDevice
                : SalidaPredeterminada;
        }
        finally { _isApplyingConfig = wasApplying; }
    }

    private void BtnRefreshOutputs_Click(object sender, RoutedEventArgs e) => RefreshOutputDevices();

    private void CboOutputDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingConfig || !IsInitialized) return;
        // Elegida a mano, la salida de Windows vacía el dispositivo guardado (ReceptorPlaylist
        // usa entonces la predeterminada).
        if (CboOutputDevice.SelectedItem as string == SalidaPredeterminada)
            _active.OutputDevice = "";
        SaveUiToConfig();
    }

    private void CboAudioParam_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingConfig || !IsInitialized) return;
        SaveUiToConfig();
        // La fila de la estación muestra el bitrate.
        RefreshStationStates();
    }

    private void CboAudioProcessing_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingConfig || !IsInitialized) return;
        SaveUiToConfig();
    }

    private void SldGain_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isApplyingConfig || !IsInitialized) return;
        // Mismo redondeo a 0.5 dB que SaveUiToConfig y el formato de ApplyConfigToUi.
        double db = Math.Round(SldGain.Value * 2) / 2.0;
        LblGainVal.Text = $"{db:+0.0;-0.0;0.0} dB";
        SaveUiToConfig();
    }

    private void BtnGainReset_Click(object sender, RoutedEventArgs e)
    {
        // SldGain_Changed muestra y guarda el cambio.
        SldGain.Value = 0;
    }

    // ══════════════════════════════════════════════════════════════════════
    //  SERVIDOR
    // ══════════════════════════════════════════════════════════════════════
    private void CboProtocolType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingConfig || !IsInitialized) return;
        if (CboProtocolType.SelectedItem is not ComboBoxItem item) return;
        _active.ProtocolType = item.Tag?.ToString() ?? "SRT";
        // El puerto pasa al de omisión del nuevo protocolo; los codecs, a los que acepta.
        TxtServerPort.Text = _active.Provider.DefaultPort.ToString();
        RefreshCodecOptions();
        SaveUiToConfig();
        UpdateServerFieldsVisibility();
        UpdateUrlPreview();
        RefreshStationStates();
        UpdateProtocolIndicator();
    }

    private void ServerField_Changed(object sender, RoutedEventArgs e)
    {
        if (_isApplyingConfig || !IsInitialized) return;
        // La clave visible lleva siempre lo mismo que la enmascarada.
        if (sender == TxtStreamKey && TxtStreamKeyPlain.Text != TxtStreamKey.Password)
            TxtStreamKeyPlain.Text = TxtStreamKey.Password;
        SaveUiToConfig();
        UpdateUrlPreview();
    }

    private void TxtStreamKeyPlain_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isApplyingConfig || !IsInitialized) return;
        // PasswordChanged lleva el cambio a ServerField_Changed, que guarda.
        if (TxtStreamKey.Password != TxtStreamKeyPlain.Text)
            TxtStreamKey.Password = TxtStreamKeyPlain.Text;
    }

    private void CboSrtOption_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingConfig || !IsInitialized) return;
        SaveUiToConfig();
        // Caller o listener cambia qué campos hacen falta y a quién se conecta quién.
        UpdateServerFieldsVisibility();
        UpdateUrlPreview();
    }

    /// <summary>
    /// True when the other end connects to this PC: SRT in listener mode (emitter or receiver), or
    /// a UDP receiver, which binds the port on every address.
    /// </summary>
    private bool EsperaConexion()
    {
        string tipo = _active.Provider.Id;
        return (tipo == "SRT" && string.Equals(_active.SrtMode, "listener", StringComparison.OrdinalIgnoreCase))
            || (tipo == "UDP" && _active.IsDecoder);
    }

    private void UpdateServerFieldsVisibility()
    {
        var p = _active.Provider;
        bool rx = _active.IsDecoder;
        bool rentatec = p.Id is "RENTATEC_RTMP" or "RENTATEC_SRT";
        bool espera = EsperaConexion();

        // Quien espera la conexión escucha en todas sus IPs: solo pide el puerto.
        PanelHostField.Visibility = Ver(p.ShowHostPort && !(rx && espera));
        LblServerHost.Content = rx ? "IP o host del emisor" : "Servidor o IP de destino";
        PanelPortField.Visibility = Ver(p.ShowHostPort);

        // Para recibir alcanza el usuario de la radio, que no es secreto: va en la caja visible.
        PanelStreamKey.Visibility = Ver(p.ShowStreamKey);
        LblStreamKey.Content = rx ? "Usuario de la radio" : rentatec ? "Token de RENTATEC" : "Clave de transmisión (stream key)";
        TxtStreamKey.Visibility = Ver(!rx);
        TxtStreamKeyPlain.Visibility = Ver(rx);
        PanelRentatecKey.Visibility = Ver(rentatec && !rx);
        TxtRentatecHint.Visibility = Ver(rentatec);

        PanelMount.Visibility = Ver(p.ShowMount);
        TxtMountHint.Visibility = Ver(p.ShowMount);
        PanelSid.Visibility = Ver(p.ShowSid);
        PanelIcecastAuth.Visibility = Ver(p.ShowIcecastAuth);
        // El puerto de fuente es del puente Shoutcast.
        PanelShoutSourcePort.Visibility = Ver(p.UsesTcpBridge);
        PanelSrtAdvanced.Visibility = Ver(p.ShowSrtAdvanced);
        PanelFirewall.Visibility = Ver(espera);
    }

    private void UpdateUrlPreview()
    {
        bool rx = _active.IsDecoder;
        // La URL de recepción no pasa por el enmascarado de la de envío: se tapa la clave SRT.
        TxtUrlPreview.Text = rx ? StreamProtocol.Enmascarar(_active.GetReceiveUrl(), _active.SrtPassphrase) : _active.GetDisplayUrl();
        LblUrlPreview.Content = rx ? "URL de recepción" : "URL de destino";

        if (EsperaConexion())
        {
            string ips = Station.GetLocalIPv4Summary();
            TxtLocalIp.Text = "El otro equipo se conecta a esta PC: " + (ips.Length > 0 ? ips : "sin red local") +
                              " · puerto " + _active.EffectivePort();
            TxtLocalIp.Visibility = Visibility.Visible;
        }
        else
        {
            TxtLocalIp.Visibility = Visibility.Collapsed;
        }
    }

    private async void BtnTestConnection_Click(object sender, RoutedEventArgs e)
    {
        SaveUiToConfig();
        var st = _active;
        string? error = st.IsDecoder ? st.ValidateForReceive() : st.ValidateForBroadcast();
        if (error is not null)
        {
            LblTestResult.Text = "✗ " + error;
            return;
        }

        // SRT (también el de RENTATEC) y UDP van sobre UDP: no hay conexión que abrir para probar.
        if (st.Provider.Id is "SRT" or "UDP" or "RENTATEC_SRT")
        {
            LblTestResult.Text = "✓ Datos completos. SRT y UDP van sobre UDP y no se pueden probar sin transmitir: " +
                                 (st.IsDecoder ? "activa el receptor" : "pon la estación al aire") + " y mira el indicador.";
            return;
        }

        string host;
        int port;
        if (st.Provider.ShowHostPort)
        {
            host = st.ServerHost.Trim();
            port = st.EffectivePort();
        }
        else if (Uri.TryCreate(st.GetConstructedUrl(), UriKind.Absolute, out var uri))
        {
            // RENTATEC no pide host ni puerto: se usan los de su URL.
            host = uri.Host;
            port = uri.Port;
        }
        else
        {
            LblTestResult.Text = "✗ No se pudo leer el servidor de la URL.";
            return;
        }

        BtnTestConnection.IsEnabled = false;
        LblTestResult.Text = $"Probando {host}:{port}…";
        try
        {
            using var tcp = new TcpClient();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await tcp.ConnectAsync(host, port, cts.Token);
            LblTestResult.Text = $"✓ El servidor responde en {host}:{port}.";
        }
        catch (OperationCanceledException)
        {
            LblTestResult.Text = $"✗ {host}:{port} no respondió en 5 s.";
        }
        catch (Exception ex)
        {
            LblTestResult.Text = $"✗ No se pudo conectar a {host}:{port}: {ex.Message}";
        }
        finally
        {
            BtnTestConnection.IsEnabled = true;
        }
    }

    private async void BtnOpenFirewall_Click(object sender, RoutedEventArgs e)
    {
        // SRT y UDP reciben por UDP.
        int port = _active.EffectivePort();
        var psi = new ProcessStartInfo("netsh",
            $"advfirewall firewall add rule name=\"EvvaDor UDP {port}\" dir=in action=allow protocol=UDP localport={port}")
        {
            Verb = "runas",
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        BtnOpenFirewall.IsEnabled = false;
        LblFirewallStatus.Text = "Esperando el permiso de administrador…";
        try
        {
            using var proc = Process.Start(psi);
            if (proc is null)
            {
                LblFirewallStatus.Text = "✗ No se pudo ejecutar netsh.";
                return;
            }
            await proc.WaitForExitAsync();
            LblFirewallStatus.Text = proc.ExitCode == 0
                ? $"✓ Puerto UDP {port} abierto en el firewall de Windows."
                : $"✗ netsh no pudo crear la regla (código {proc.ExitCode}).";
            LogToConsole("Firewall: " + LblFirewallStatus.Text);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED: se rechazó el aviso de Windows.
            LblFirewallStatus.Text = "✗ Permiso de administrador rechazado: el puerto sigue cerrado.";
        }
        catch (Exception ex)
        {
            LblFirewallStatus.Text = "✗ No se pudo abrir el puerto: " + ex.Message;
        }
        finally
        {
            BtnOpenFirewall.IsEnabled = true;
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    //  FUNCIÓN: EMISOR / RECEPTOR
    // ══════════════════════════════════════════════════════════════════════
    private void UpdateModeUi()
    {
        bool rx = _active.IsDecoder;
        BtnModeTx.Tag = rx ? "" : "Active";
        BtnModeRx.Tag = rx ? "Active" : "";

        LblServerTitle.Text = rx ? "Origen de la señal" : "Servidor de destino";
        LblServerSubtitle.Text = rx ? "De dónde llega el audio que suena en esta PC." : "Adónde se envía el audio de esta estación.";

        // El emisor captura; el receptor suena por una salida.
        PanelAudioCapture.Visibility = Ver(!rx);
        PanelAudioOutput.Visibility = Ver(rx);
        // Los metadatos los manda el emisor; el receptor ve solo el aviso.
        PanelMetadataContent.Visibility = Ver(!rx);
        TxtMetaRxHint.Visibility = Ver(rx);
        // La playlist de respaldo es del receptor.
        BtnTabRespaldo.Visibility = Ver(rx);
        MenuItemRespaldo.Visibility = Ver(rx);
        if (!rx && PanelRespaldo.Visibility == Visibility.Visible) ShowTab(BtnTabDashboard);

        // ApplyConfigToUi no llena la lista de captura: se llena acá, al final de cada aplicación.
        RefreshAudioDevices();
        // La pantalla en vivo muestra la estación que se acaba de aplicar (nueva, duplicada, importada…).
        SetLiveUiState(IsStationRunning(_active));
    }

    private void BtnModeTx_Click(object sender, RoutedEventArgs e) => CambiarFuncion("encoder");
    private void BtnModeRx_Click(object sender, RoutedEventArgs e) => CambiarFuncion("decoder");

    private void CambiarFuncion(string modo)
    {
        if (_isApplyingConfig || !IsInitialized) return;
        if (string.Equals(_active.StationMode, modo, StringComparison.OrdinalIgnoreCase)) return;
        SaveUiToConfig();
        _active.StationMode = modo;
        // Si el protocolo no se ofrece en la nueva función, ApplyConfigToUi toma el primero:
        // el puerto vuelve entonces al de omisión de ese protocolo.
        RefreshProtocolOptions();
        if (!CboProtocolType.Items.OfType<ComboBoxItem>().Any(i => i.Tag?.ToString() == _active.Provider.Id))
            _active.ServerPort = 0;
        ApplyConfigToUi();
        SaveUiToConfig();
        RefreshStationStates();
        UpdateProtocolIndicator();
        LogToConsole($"Sistema: \"{_active.Name}\" ahora es {(_active.IsDecoder ? "receptor" : "emisor")}.");
    }

    // ══════════════════════════════════════════════════════════════════════
    //  METADATOS
    // ══════════════════════════════════════════════════════════════════════
    private void BtnBrowseMetadata_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Archivos de texto (*.txt)|*.txt|Todos los archivos (*.*)|*.*",
            Title = "Archivo con la canción actual"
        };
        if (dialog.ShowDialog(this) != true) return;
        TxtMetadataFile.Text = dialog.FileName;
        SaveUiToConfig();
        LogToConsole("Sistema: Archivo de metadatos → " + dialog.FileName);
    }

    // ══════════════════════════════════════════════════════════════════════
    //  RESPALDO (playlist del receptor)
    // ══════════════════════════════════════════════════════════════════════
    private void FailoverSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (_isApplyingConfig || !IsInitialized) return;
        SaveUiToConfig();
        // SaveUiToConfig ajusta los mínimos: las cajas muestran lo que quedó guardado.
        TxtFailoverSeconds.Text = _active.FailoverSeconds.ToString();
        TxtRxSilencio.Text = _active.RxSilencioSegundos.ToString();
    }

    private void LstRxPlaylist_SelectionChanged(object sender, SelectionChangedEventArgs e) => ActualizarBotonesRx();

    private void ActualizarBotonesRx()
    {
        int i = LstRxPlaylist.SelectedIndex, n = LstRxPlaylist.Items.Count;
        BtnRxUp.IsEnabled = i > 0;
        BtnRxDown.IsEnabled = i >= 0 && i < n - 1;
        BtnRxRemove.IsEnabled = i >= 0;
    }

    /// <summary>
    /// Edits a copy of the station's playlist and then swaps it in, because a running receiver
    /// reads Station.RxPlaylist from its own thread. The change returns the row to select.
    /// </summary>
    private void CambiarPlaylist(Func<List<RxItem>, int> cambio)
    {
        var lista = new List<RxItem>(_active.RxPlaylist ?? new());
        int seleccion = cambio(lista);
        _active.RxPlaylist = lista;
        ConfigManager.Save(_config);
        RefreshRxPlaylist(seleccion);
    }

    private void BtnRxAddUrl_Click(object sender, RoutedEventArgs e)
    {
        string url = InputDialog.Ask(this, "Agregar URL", "Dirección de la radio, el audio o el video (http, https, srt…):", "")?.Trim() ?? "";
        if (url.Length == 0) return;
        CambiarPlaylist(l => { l.Add(new RxItem { Tipo = "url", Ruta = url }); return l.Count - 1; });
    }

    private void BtnRxAddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Agregar archivos de audio",
            Multiselect = true,
            Filter = "Audio|" + string.Join(";", ReceptorPlaylist.ExtensionesAudio.Select(x => "*" + x)) +
                     "|Todos los archivos (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        CambiarPlaylist(l =>
        {
            foreach (string f in dialog.FileNames) l.Add(new RxItem { Tipo = "archivo", Ruta = f });
            return l.Count - 1;
        });
    }

    private void BtnRxAddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Agregar una carpeta de audio" };
        if (dialog.ShowDialog(this) != true) return;
        CambiarPlaylist(l => { l.Add(new RxItem { Tipo = "carpeta", Ruta = dialog.FolderName }); return l.Count - 1; });
    }

    private void BtnRxUp_Click(object sender, RoutedEventArgs e)
    {
        int i = LstRxPlaylist.SelectedIndex;
        if (i <= 0 || i >= (_active.RxPlaylist?.Count ?? 0)) return;
        CambiarPlaylist(l => { (l[i - 1], l[i]) = (l[i], l[i - 1]); return i - 1; });
    }

    private void BtnRxDown_Click(object sender, RoutedEventArgs e)
    {
        int i = LstRxPlaylist.SelectedIndex;
        if (i < 0 || i >= (_active.RxPlaylist?.Count ?? 0) - 1) return;
        CambiarPlaylist(l => { (l[i + 1], l[i]) = (l[i], l[i + 1]); return i + 1; });
    }

    private void BtnRxRemove_Click(object sender, RoutedEventArgs e)
    {
        int i = LstRxPlaylist.SelectedIndex;
        if (i < 0 || i >= (_active.RxPlaylist?.Count ?? 0)) return;
        CambiarPlaylist(l => { l.RemoveAt(i); return Math.Min(i, l.Count - 1); });
    }

    /// <summary>
    /// Lists the active station's backup items. The running receiver's source 0 is the station's
    /// own link, so item k is source k + 1. With select -1 the current row stays selected.
    /// </summary>
    private void RefreshRxPlaylist(int select = -1)
    {
        if (LstRxPlaylist == null) return;
        var items = _active.RxPlaylist ?? new();
        ReceptorPlaylist? playlist = _runtimes.TryGetValue(_active.Id, out var runtime) ? runtime.Playlist : null;
        var estado = new EstadoReceptor { suena = playlist?.Actual ?? -1, lista = playlist };

        int fila = select >= 0 ? select : LstRxPlaylist.SelectedIndex;
        LstRxPlaylist.Items.Clear();
        for (int k = 0; k < items.Count; k++)
            LstRxPlaylist.Items.Add(PrefijoEstado(k + 1, ref estado) + items[k].Icono + " " + items[k].Nombre);
        LstRxPlaylist.SelectedIndex = fila < items.Count ? fila : -1;
        ActualizarBotonesRx();

        if (LblRxPlaylist == null) return;
        string resumen = items.Count == 0 ? "Sin respaldo: solo el enlace de la estación" : $"{items.Count} fuente(s) de respaldo";
        string ahora = playlist is null ? "receptor detenido"
            : estado.suena == 0 ? "suena el enlace"
            : estado.suena > 0 && estado.suena <= items.Count ? "suena " + items[estado.suena - 1].Nombre
            : "buscando señal";
        if (playlist is not null && estado.suena != 0 && playlist.EstaCaida(0)) ahora += " · ⚠ enlace caído";
        LblRxPlaylist.Text = resumen + " · " + ahora;
    }
}
