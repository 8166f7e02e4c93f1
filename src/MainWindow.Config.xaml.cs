/*
 * Moves settings between the configuration objects and the window's controls in both directions,
 * and handles saving, importing and exporting the configuration. ApplyConfigToUi fills controls
 * from _active, the active station, and from _config, the global options. While it runs it holds
 * _isApplyingConfig true, so any SaveUiToConfig call made in that time returns at once instead of
 * reading half-filled controls back. SaveUiToConfig does the reverse and writes everything through
 * ConfigManager.Save. RefreshProtocolOptions and RefreshCodecOptions rebuild their combos and
 * restore the flag's previous value, so they can run inside ApplyConfigToUi or on their own.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EvvaDor
{
    public partial class MainWindow : Window
    {
        // Aplicar la configuración a la interfaz
        private void ApplyConfigToUi()
        {
            // Raised before any control is touched, so a SaveUiToConfig call during the fill
            // returns true without copying partly filled controls over _active; the finally block
            // lowers it even if a step throws.
            _isApplyingConfig = true;
            try
            {
                // Seleccionar el protocolo en el ComboBox
                RefreshProtocolOptions();
                // The protocol is matched against Provider.Id. If nothing matches, for example
                // when Provider.Id is RTMP on a decoder station whose list lacks RTMP, the first
                // entry is selected and ProtocolType is overwritten with its tag.
                if (CboProtocolType != null)
                {
                    ComboBoxItem targetProto = null;
                    foreach (ComboBoxItem item in CboProtocolType.Items)
                    {
                        if (item.Tag?.ToString() == _active.Provider.Id)
                            { targetProto = item; break; }
                    }
                    if (targetProto == null && CboProtocolType.Items.Count > 0)
                    { targetProto = (ComboBoxItem)CboProtocolType.Items[0];
                      _active.ProtocolType = targetProto.Tag?.ToString() ?? "SRT"; }
                    CboProtocolType.SelectedItem = targetProto;
                }

                // The key goes into both the masked box and the plain text box so either view
                // shows the same value.
                TxtStreamKey.Password    = _active.StreamKey;
                if (TxtStreamKeyPlain != null) TxtStreamKeyPlain.Text = _active.StreamKey;
                if (TxtRentatecKey != null) TxtRentatecKey.Password = _active.RentatecKey;
                TxtMetadataFile.Text = _active.MetadataFile;

                if (TxtServerHost != null) TxtServerHost.Text = _active.ServerHost;
                // A stored port of zero or less is shown as EffectivePort(). Saving parses
                // whatever is shown, so after a save a displayed default becomes an explicit
                // ServerPort.
                if (TxtServerPort != null) TxtServerPort.Text = (_active.ServerPort > 0 ? _active.ServerPort : _active.EffectivePort()).ToString();
                if (TxtMount != null) TxtMount.Text = _active.Mount;
                if (TxtSid != null) TxtSid.Text = _active.Sid;
                // A source port of 0 is shown as an empty box, and SaveUiToConfig parses an empty
                // box back to 0, so the round trip is stable.
                if (TxtShoutSourcePort != null) TxtShoutSourcePort.Text = _active.ShoutSourcePort > 0 ? _active.ShoutSourcePort.ToString() : "";
                if (TxtUsername != null) TxtUsername.Text = _active.Username;
                if (TxtPassword != null) TxtPassword.Password = _active.Password;

                RefreshOutputDevices();

                if (ChkFailover != null) ChkFailover.IsChecked = _active.FailoverEnabled;
                if (TxtFailoverSeconds != null) TxtFailoverSeconds.Text = _active.FailoverSeconds.ToString();

                // Detector de radio muerta
                if (TxtRxSilencio != null) TxtRxSilencio.Text = _active.RxSilencioSegundos.ToString();
                if (ChkRxEsperar != null) ChkRxEsperar.IsChecked = _active.RxEsperarCancion;
                RefreshRxPlaylist(-1);

                // Ganancia de salida
                if (SldGain != null) SldGain.Value = Math.Max(-12, Math.Min(12, _active.GainDb));
                // The slider is clamped to -12..+12 but the label shows the unclamped GainDb. The
                // format gives a sign for nonzero values: 3 shows "+3.0 dB", -1.5 shows "-1.5 dB"
                // and 0 shows "0.0 dB".
                if (LblGainVal != null) LblGainVal.Text = $"{_active.GainDb:+0.0;-0.0;0.0} dB";

                // Alertas
                if (TxtAlertWebhook != null) TxtAlertWebhook.Text = _config.AlertWebhookUrl ?? "";

                // Otros
                ChkAutoStart.IsChecked = SystemManager.IsAutoStartEnabled();
                // The autostart box above reflects system state, while these two come from the
                // saved global options.
                ChkStartMinimized.IsChecked = _config.StartMinimized;
                ChkMinimizeToTray.IsChecked = _config.MinimizeToTray;
                if (ChkStationAutoStream != null)
                    ChkStationAutoStream.IsChecked = _active.AutoStart;

                // Modo captura
                if (_active.CaptureMode == "Capture")
                    RbCaptureMode.IsChecked = true;
                else
                    RbLoopbackMode.IsChecked = true;

                // Bitrate
                foreach (ComboBoxItem item in CboBitrate.Items)
                {
                    // Bitrate and frequency are matched by comparing tag strings with the
                    // integer's text; if no item matches, the combo keeps whatever it had selected
                    // before.
                    if (item.Tag?.ToString() == _active.Bitrate.ToString())
                    { CboBitrate.SelectedItem = item; break; }
                }

                // Frecuencia
                foreach (ComboBoxItem item in CboFrequency.Items)
                {
                    if (item.Tag?.ToString() == _active.Frequency.ToString())
                    { CboFrequency.SelectedItem = item; break; }
                }

                // Codec
                RefreshCodecOptions();

                // Procesamiento de audio
                if (CboAudioProcessing != null)
                {
                    // Processing is selected through IsSelected; a value with no matching tag
                    // leaves the earlier selection in place.
                    foreach (ComboBoxItem item in CboAudioProcessing.Items)
                    {
                        if (item.Tag?.ToString() == _active.AudioProcessing)
                        { item.IsSelected = true; break; }
                    }
                }

                // Temas de la interfaz
                foreach (ComboBoxItem item in CboBaseTheme.Items)
                {
                    // Themes are matched on the visible Content, not Tag, and SaveUiToConfig
                    // stores Content too, so the saved value is the displayed name.
                    if (item.Content.ToString() == _config.BaseTheme)
                    { item.IsSelected = true; break; }
                }
                // The theme is applied from the config value whether or not any combo item matched
                // it.
                ApplyBaseTheme(_config.BaseTheme);

                foreach (ComboBoxItem item in CboTheme.Items)
                {
                    if (item.Content.ToString() == _config.SelectedAccent)
                    { item.IsSelected = true; break; }
                }
                ApplyAccentColor(_config.SelectedAccent);

                // Modos SRT
                if (CboSrtMode != null)
                {
                    foreach (ComboBoxItem item in CboSrtMode.Items)
                    {
                        if (item.Tag.ToString() == _active.SrtMode)
                        {
                            item.IsSelected = true;
                            break;
                        }
                    }
                }

                // Latencia SRT
                if (TxtSrtLatency != null)
                {
                    TxtSrtLatency.Text = _active.SrtLatency.ToString();
                }

                // Parámetros SRT personalizados
                if (TxtSrtCustomParams != null)
                {
                    TxtSrtCustomParams.Text = _active.SrtCustomParams ?? "";
                }

                // SRT encriptación (passphrase + longitud de clave)
                if (TxtSrtPassphrase != null)
                    TxtSrtPassphrase.Password = _active.SrtPassphrase ?? "";
                if (TxtSrtStreamId != null)
                    TxtSrtStreamId.Text = _active.SrtStreamId ?? "";
                if (CboSrtKeyLen != null)
                {
                    // Key length is compared as the text of the stored integer against each item's
                    // tag.
                    foreach (ComboBoxItem item in CboSrtKeyLen.Items)
                    {
                        if (item.Tag.ToString() == _active.SrtPbKeyLen.ToString())
                        { item.IsSelected = true; break; }
                    }
                }

                // These refreshes run last, after every field is filled, and still inside the flag
                // so they see complete values.
                UpdateServerFieldsVisibility();
                UpdateUrlPreview();
                UpdateModeUi();
            }
            finally
            {
                _isApplyingConfig = false;
            }
        }

        // Llenar el combo de tipos de protocolo
        private void RefreshProtocolOptions()
        {
            if (CboProtocolType == null) { return; }
            // Saves and restores the caller's flag value instead of setting false. When called
            // from ApplyConfigToUi the flag stays true afterwards; when called alone it returns to
            // false.
            bool wasApplying = _isApplyingConfig;
            _isApplyingConfig = true;
            try
            {
                // Opciones de protocolo según la función (receptor o emisor)
                var allowed = _active.IsDecoder
                    ? new[]
                    {
                        ("RENTATEC SRT (solo usuario)", "RENTATEC_SRT"),
                        ("SRT (recibir punto a punto)", "SRT"),
                        ("UDP (recibir en red local)", "UDP")
                    }
                    : new[]
                    {
                        ("RTMP", "RTMP"),
                        ("SRT", "SRT"),
                        ("Icecast", "ICECAST"),
                        ("Shoutcast v1", "SHOUTCAST_V1"),
                        ("Shoutcast v2", "SHOUTCAST_V2"),
                        ("UDP (local P2P)", "UDP"),
                        ("RENTATEC RTMP (solo token)", "RENTATEC_RTMP"),
                        ("RENTATEC SRT (solo token)", "RENTATEC_SRT")
                    };

                // Clearing drops the current selection, so callers must select an item afterwards,
                // as ApplyConfigToUi does. Decoder stations get three receive protocols; other
                // stations get eight send protocols.
                CboProtocolType.Items.Clear();
                foreach (var p in allowed)
                    CboProtocolType.Items.Add(new ComboBoxItem { Content = p.Item1, Tag = p.Item2 });
            }
            finally { _isApplyingConfig = wasApplying; }
        }

        // Llenar el combo de codecs (codecs del proveedor + familia AAC+ seleccionable)
        private void RefreshCodecOptions()
        {
            if (CboCodec == null) { return; }
            bool wasApplying = _isApplyingConfig;
            _isApplyingConfig = true;
            try
            {
                // A null codec is treated as "aac" for choosing the selection.
                string current = _active.Codec ?? "aac";
                CboCodec.Items.Clear();

                // Codecs del proveedor, con su etiqueta cuando existe
                foreach (string c in _active.Provider.Codecs)
                {
                    // Uses the friendly label when CodecLabels has one; otherwise it shows the id
                    // in upper case, for example "opus" becomes "OPUS".
                    string label = CodecLabels.TryGetValue(c, out var l) ? l : c.ToUpperInvariant();
                    CboCodec.Items.Add(new ComboBoxItem { Content = label, Tag = c });
                }

                // AAC+ (HE / HEv2): solo con libfdk-aac y si el proveedor acepta AAC
                bool heOk = (_encoder != null && _encoder.HasLibfdkAac()) || FdkAacEncoder.IsAvailable();
                bool aacOk = Array.IndexOf(_active.Provider.Codecs, "aac") >= 0;
                bool heItemEnabled = heOk && aacOk;
                CboCodec.Items.Add(new ComboBoxItem {
                    Content = heItemEnabled ? "AAC+ HE  (48-96k · calidad Fraunhofer)" : "AAC+ HE  (falta libfdk-aac-2.dll)",
                    Tag = "aac_he",
                    IsEnabled = heItemEnabled
                });
                CboCodec.Items.Add(new ComboBoxItem {
                    Content = heItemEnabled ? "AAC+ HEv2  (16-40k · ultra bajo)" : "AAC+ HEv2  (falta libfdk-aac-2.dll)",
                    Tag = "aac_he_v2",
                    IsEnabled = heItemEnabled
                });

                // Seleccionar el guardado (o el primero habilitado)
                ComboBoxItem sel = null;
                // The first pass only considers enabled items, so a saved "aac_he" is passed over
                // when libfdk-aac is missing.
                foreach (ComboBoxItem item in CboCodec.Items)
                {
                    if (!item.IsEnabled) { continue; }
                    if (item.Tag?.ToString() == current) { sel = item; break; }
                }
                // Falls back to the first enabled item and writes its tag back to _active.Codec so
                // the config agrees with what is shown. If no item is enabled, nothing is selected
                // and Codec is left as it was.
                if (sel == null)
                {
                    foreach (ComboBoxItem item in CboCodec.Items)
                    {
                        if (item.IsEnabled) { sel = item; break; }
                    }
                    if (sel != null) { _active.Codec = sel.Tag.ToString(); }
                }
                CboCodec.SelectedItem = sel;
            }
            finally { _isApplyingConfig = wasApplying; }
        }

        // Guardar UI a config
        private bool SaveUiToConfig()
        {
            // While the UI is being filled, this reports success without reading controls or
            // writing the file.
            if (_isApplyingConfig) return true;

            // Protocol is read first. A combo with no selection leaves ProtocolType unchanged
            // rather than defaulting it.
            if (CboProtocolType != null && CboProtocolType.SelectedItem is ComboBoxItem protoItem)
                _active.ProtocolType = protoItem.Tag?.ToString() ?? "SRT";

            // RENTATEC Activación / Usuario (token)
            _active.StreamKey = TxtStreamKey.Password;
            if (TxtRentatecKey != null) _active.RentatecKey = TxtRentatecKey.Password;
            _active.MetadataFile = TxtMetadataFile.Text;

            // The device is stored as the selected item's text; no selection stores an empty
            // string.
            _active.AudioDevice = CboAudioDevice.SelectedItem?.ToString() ?? "";
            _active.CaptureMode = RbLoopbackMode.IsChecked == true ? "Loopback" : "Capture";
            if (CboOutputDevice != null)
            {
                string outSel = CboOutputDevice.SelectedItem?.ToString() ?? "";
                // Output entries that are empty or start with "[" are not stored, so the previous
                // OutputDevice survives.
                if (!string.IsNullOrEmpty(outSel) && !outSel.StartsWith("["))
                    _active.OutputDevice = outSel;
            }

            if (ChkFailover != null)
                _active.FailoverEnabled = ChkFailover.IsChecked == true;

            // Failover time has a floor of 3 seconds, so "1" is saved as 3. Text that does not
            // parse leaves the old value, and the silence detector below follows the same rule
            // with a floor of 0.
            if (TxtFailoverSeconds != null && int.TryParse(TxtFailoverSeconds.Text.Trim(), out int failoverSecs))
                _active.FailoverSeconds = Math.Max(3, failoverSecs);

            // Detector de radio muerta
            if (TxtRxSilencio != null && int.TryParse(TxtRxSilencio.Text.Trim(), out int silenSecs))
                _active.RxSilencioSegundos = Math.Max(0, silenSecs);
            if (ChkRxEsperar != null)
                _active.RxEsperarCancion = ChkRxEsperar.IsChecked == true;

            // Ganancia (redondeada a 0.5 dB en el slider)
            if (SldGain != null)
                _active.GainDb = Math.Round(SldGain.Value * 2) / 2.0;

            // Alertas
            if (TxtAlertWebhook != null)
                _config.AlertWebhookUrl = TxtAlertWebhook.Text.Trim();

            if (TxtServerHost != null) _active.ServerHost = TxtServerHost.Text.Trim();
            // Empty or non-numeric port text saves 0, which ApplyConfigToUi later shows as
            // EffectivePort().
            if (TxtServerPort != null) _active.ServerPort = int.TryParse(TxtServerPort.Text.Trim(), out int sp) ? sp : 0;
            if (TxtMount != null) _active.Mount = TxtMount.Text.Trim();
            if (TxtSid != null) _active.Sid = TxtSid.Text.Trim();
            if (TxtShoutSourcePort != null) _active.ShoutSourcePort = int.TryParse(TxtShoutSourcePort.Text.Trim(), out int ssp) ? ssp : 0;
            if (TxtUsername != null) _active.Username = TxtUsername.Text.Trim();
            if (TxtPassword != null) _active.Password = TxtPassword.Password;

            if (TxtSrtPassphrase != null) _active.SrtPassphrase = TxtSrtPassphrase.Password;
            if (TxtSrtStreamId != null) _active.SrtStreamId = TxtSrtStreamId.Text.Trim();
            // The key length is stored only when the selected item's tag parses as an integer.
            if (CboSrtKeyLen != null && CboSrtKeyLen.SelectedItem is ComboBoxItem klItem
                && int.TryParse(klItem.Tag.ToString(), out int kl))
                _active.SrtPbKeyLen = kl;

            // Runs after the host, port, mount, credential and SRT encryption fields above are
            // assigned, so it sees their new values. Codec and the SRT mode, latency and custom
            // parameters are assigned further down.
            _active.ServerUrl = _active.GetConstructedUrl();

            if (ChkStationAutoStream != null)
                _active.AutoStart = ChkStationAutoStream.IsChecked == true;

            // CaptureMode ya manejado arriba para preservar consistencia
            _config.StartMinimized = ChkStartMinimized.IsChecked == true;
            _config.MinimizeToTray = ChkMinimizeToTray.IsChecked == true;

            // int.Parse throws on a non-numeric tag; the exception leaves this method unhandled
            // and BtnSaveConfig_Click reports it.
            if (CboBitrate.SelectedItem is ComboBoxItem brItem)
                _active.Bitrate = int.Parse(brItem.Tag.ToString()!);
            if (CboFrequency.SelectedItem is ComboBoxItem fqItem)
                _active.Frequency = int.Parse(fqItem.Tag.ToString()!);
            if (CboCodec != null && CboCodec.SelectedItem is ComboBoxItem cdItem)
                _active.Codec = cdItem.Tag?.ToString() ?? "aac";

            if (CboAudioProcessing != null && CboAudioProcessing.SelectedItem is ComboBoxItem processingItem)
                _active.AudioProcessing = processingItem.Tag?.ToString() ?? "off";

            if (CboBaseTheme.SelectedItem is ComboBoxItem baseThemeItem)
                _config.BaseTheme = baseThemeItem.Content.ToString() ?? "Sistema";

            if (CboTheme.SelectedItem is ComboBoxItem themeItem)
                _config.SelectedAccent = themeItem.Content.ToString() ?? "Rojo";

            if (CboSrtMode != null && CboSrtMode.SelectedItem is ComboBoxItem srtModeItem)
            {
                _active.SrtMode = srtModeItem.Tag.ToString();
            }

            // Latency is parsed without trimming or clamping; text that does not parse keeps the
            // previous value.
            if (TxtSrtLatency != null && int.TryParse(TxtSrtLatency.Text, out int latency))
            {
                _active.SrtLatency = latency;
            }

            if (TxtSrtCustomParams != null)
            {
                _active.SrtCustomParams = TxtSrtCustomParams.Text.Trim();
            }

            // Writes the whole config, so global options and the active station are saved
            // together; false when config.json could not be written.
            return ConfigManager.Save(_config);
        }

        // Registro de logs
        private void LogToConsole(string message)
        {
            // The file write happens on the calling thread, while the UI update is queued through
            // the dispatcher, so this can be called from any thread. The timestamp is taken when
            // the queued delegate runs.
            FileLog.Write(message);
            Dispatcher.BeginInvoke(() =>
            {
                var timestamp = DateTime.Now.ToString("HH:mm:ss");
                var line = $"[{timestamp}] {message}{Environment.NewLine}";
                // Once the console passes 100000 characters, everything before position 50000 is
                // dropped, leaving about 50000 characters plus the new line.
                if (TxtConsole.Text.Length > 100000)
                    TxtConsole.Text = TxtConsole.Text.Substring(50000);
                TxtConsole.AppendText(line);
                TxtConsole.ScrollToEnd();
            });
        }

        // Confirmar cambios realizados
        private void BtnSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A false return is turned into an exception so the same catch block logs it and
                // shows the error dialog.
                if (!SaveUiToConfig()) throw new System.IO.IOException("no se pudo escribir config.json (detalle en log.txt).");
                LogToConsole("Sistema: Ajustes guardados correctamente en config.json.");
                RentatecDialog.Info(this, "Ajustes guardados", "Los ajustes se han guardado con éxito.");
            }
            catch (Exception ex)
            {
                LogToConsole($"Error al guardar ajustes: {ex.Message}");
                RentatecDialog.Error(this, "Error", $"Error al guardar ajustes: {ex.Message}");
            }
        }

        // Importar configuración
        private void BtnImportConfig_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Archivos de configuración (*.json)|*.json|Todos los archivos (*.*)|*.*",
                Title = "Importar Configuración"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var json = System.IO.File.ReadAllText(dialog.FileName);
                    // If the parse yields null, nothing is changed and no message is shown.
                    var imported = ConfigManager.ParseJson(json);
                    if (imported != null)
                    {
                        // The whole configuration is replaced. The UI is then filled from it and
                        // the station list refreshed, and it is saved last, so config.json ends up
                        // matching what the controls show.
                        _config = imported;
                        ApplyConfigToUi();
                        RefreshStationsList();
                        // By this point ApplyConfigToUi has lowered the flag, so this save really
                        // reads the controls and writes the file.
                        if (!SaveUiToConfig()) throw new System.IO.IOException("no se pudo escribir config.json (detalle en log.txt).");
                        LogToConsole($"Sistema: Configuración importada desde {dialog.FileName}");
                        RentatecDialog.Info(this, "Configuración importada", "Configuración importada y aplicada con éxito.");
                    }
                }
                catch (Exception ex)
                {
                    LogToConsole($"Error al importar configuración: {ex.Message}");
                    RentatecDialog.Error(this, "Error al importar", $"Error al importar configuración: {ex.Message}");
                }
            }
        }

        // Exportar configuración
        private void BtnExportConfig_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Archivos de configuración (*.json)|*.json",
                Title = "Exportar Configuración",
                FileName = "rentatec_config.json"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // The return value is ignored here; export still serializes the in-memory
                    // _config even if writing config.json failed.
                    SaveUiToConfig();
                    var json = JsonSerializer.Serialize(_config, AppConfig.Opciones);
                    System.IO.File.WriteAllText(dialog.FileName, json);
                    LogToConsole($"Sistema: Configuración exportada a {dialog.FileName}");
                    RentatecDialog.Info(this, "Configuración exportada", "Configuración exportada con éxito.");
                }
                catch (Exception ex)
                {
                    LogToConsole($"Error al exportar configuración: {ex.Message}");
                    RentatecDialog.Error(this, "Error al exportar", $"Error al exportar configuración: {ex.Message}");
                }
            }
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Marks input handled, which blocks it, whenever the typed text contains any
            // non-digit. For example "7" passes, while "-" or "." is rejected.
            e.Handled = Regex.IsMatch(e.Text, "[^0-9]+");
        }
    }
}
