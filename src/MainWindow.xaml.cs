/*
 * Main window logic for a multi-station audio streaming app. It handles tray behaviour, saving and
 * restoring window placement, tabs, menu links and station management. Each station is started as
 * a StationRuntime that runs FFmpeg, either encoding a local audio device or receiving a remote
 * stream, and is kept in _runtimes under its Id. That dictionary is the single test for whether a
 * station is running. Runtime callbacks feed statistics, song titles, peaks, connection and
 * silence changes back into the UI, the console log, tray balloons and an optional webhook. Edits
 * to the active station live in the UI until SaveUiToConfig copies them into _config, so that call
 * must come before any station switch, start or duplicate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;

namespace EvvaDor;

public partial class MainWindow : Window
{
    // ══════════════════════════════════════════════════════════════════════
    //  MANEJO DE VENTANA / ICONO EN BANDEJA DEL SISTEMA
    // ══════════════════════════════════════════════════════════════════════
    private void RestoreWindow()
    {
        // Shows the window again, for example after a tray hide or a signal from another process.
        // The saved maximized flag decides the state, so a window maximized before hiding comes
        // back maximized.
        Show();
        WindowState = _config.WindowMaximized ? WindowState.Maximized : WindowState.Normal;

        if (WindowState == WindowState.Normal)
        {
            // The virtual screen spans all monitors, so a window on a secondary monitor at
            // negative coordinates still counts as visible.
            var vLeft = SystemParameters.VirtualScreenLeft;
            var vTop = SystemParameters.VirtualScreenTop;
            var vWidth = SystemParameters.VirtualScreenWidth;
            var vHeight = SystemParameters.VirtualScreenHeight;

            // Solo recentra si la ventana quedaria fuera de TODOS los monitores
            // (considera configuraciones multimonitor / coordenadas negativas)
            if (Left + Width < vLeft + 60 || Top + 30 < vTop ||
                Left > vLeft + vWidth - 60 || Top > vTop + vHeight - 60 ||
                double.IsNaN(Left) || double.IsNaN(Top))
            {
                // Recentring uses the primary work area. For example, with a 1920-wide work area
                // at left 0 and an 800-wide window, Left becomes (1920 - 800) / 2 = 560. The test
                // above triggers this when, for example, vLeft is 0, vWidth is 1920 and Left is
                // 1900, because 1900 > 1860.
                Left = (SystemParameters.WorkArea.Width - Width) / 2 + SystemParameters.WorkArea.Left;
                Top = (SystemParameters.WorkArea.Height - Height) / 2 + SystemParameters.WorkArea.Top;
            }
        }

        Activate();
        // Setting Topmost on and then off pushes the window above others without leaving it pinned
        // on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void StartShowSignalListener()
    {
        // Without a shared signal object there is nothing to wait on, so no listener thread is
        // created.
        var signal = App.ShowSignal;
        if (signal is null) return;

        // A dedicated thread blocks on the signal. Each time the signal is set, RestoreWindow is
        // posted to the UI thread, because window members cannot be touched from this thread. Any
        // exception from the wait ends the loop and the thread.
        var t = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    signal.WaitOne();
                    Dispatcher.BeginInvoke(new Action(RestoreWindow));
                }
                catch
                {
                    break;
                }
            }
        })
        { IsBackground = true };
        t.Start();
    }

    private void ExitApplication()
    {
        // The flag makes Window_Closing skip the hide-to-tray path. Close() runs Window_Closing
        // synchronously, so by the next line the user has already answered any confirmation.
        _isExplicitClose = true;
        Close();
        // "Seguir al aire" cancels the close and clears the flag: everything stays as it was.
        if (!_isExplicitClose) return;
        // These cleanup calls repeat work already done in Window_Closing and OnClosed. StopStation
        // tolerates a station whose runtime is already gone and only clears its indicators.
        StopVuMeter();
        StopStreaming();
        _notifyIcon?.Dispose();
        Application.Current.Shutdown();
    }

    private void BtnInstallConfirm_Click(object sender, RoutedEventArgs e)
    {
        // On success the app restarts from the installed location: it launches that copy, then
        // exits this one through the normal close path. On failure the overlay stays open, so the
        // user can retry or skip.
        if (SystemManager.InstallApplication(out var msg))
        {
            RentatecDialog.Info(this, "Instalación exitosa", "¡Instalación completada con éxito!\n\nEl programa se reiniciará automáticamente desde la ubicación oficial.");
            SystemManager.RelaunchFromInstalled();
            ExitApplication();
        }
        else
        {
            RentatecDialog.Error(this, "Error de instalación", "Error durante la instalación:\n" + msg);
        }
    }

    private void BtnInstallSkip_Click(object sender, RoutedEventArgs e)
    {
        InstallOverlay.Visibility = Visibility.Collapsed;
    }

    private void BtnInlineInstall_Click(object sender, RoutedEventArgs e)
    {
        InstallOverlay.Visibility = Visibility.Visible;
    }

    private void ChkAutoStart_Click(object sender, RoutedEventArgs e)
    {
        // Checkbox handlers are ignored until the window has finished initializing, so setting
        // values while loading does not write the registry or config.
        if (!IsInitialized) return;
        // Applies the autostart setting to the system first, then persists the UI state, so both
        // match the checkbox.
        SystemManager.SetAutoStart(ChkAutoStart.IsChecked == true);
        SaveUiToConfig();
    }

    private void ChkSystemSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized) return;
        SaveUiToConfig();
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        // Si minimiza a bandeja, ocultar
        if (WindowState == WindowState.Minimized && ChkMinimizeToTray.IsChecked == true)
        {
            Hide();
            _notifyIcon?.ShowBalloonTip(2000, "EvvaDor", "La aplicación sigue ejecutándose en segundo plano.", System.Windows.Forms.ToolTipIcon.Info);
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    //  RECORDAR VENTANA / ADVERTENCIA AL CERRAR AL AIRE
    // ══════════════════════════════════════════════════════════════════════
    private void SaveWindowPlacement()
    {
        try
        {
            // RestoreBounds holds the normal-state rectangle while the window is maximized or
            // minimized. Using it stores the size the window returns to, not the full-screen
            // bounds.
            _config.WindowMaximized = WindowState == WindowState.Maximized;
            var bounds = WindowState == WindowState.Normal
                ? new Rect(Left, Top, Width, Height)
                : RestoreBounds;
            // Bounds of 200 by 150 or smaller are not stored and the previous values are kept, so
            // a collapsed window is never remembered.
            if (bounds.Width > 200 && bounds.Height > 150)
            {
                _config.WindowLeft = bounds.Left;
                _config.WindowTop = bounds.Top;
                _config.WindowWidth = bounds.Width;
                _config.WindowHeight = bounds.Height;
            }
            // Persisting happens inside the try, and any failure is swallowed, so a config write
            // error cannot block closing.
            ConfigManager.Save(_config);
        }
        catch { }
    }

    private void RestoreWindowPlacement()
    {
        try
        {
            // Saved geometry is applied only in "classic" mode (case-insensitive). Any other mode
            // keeps the window's default compact layout.
            if (!string.Equals(_config.UiMode, "classic", StringComparison.OrdinalIgnoreCase))
                return; // modo básico: ventana compacta simple

            // The size is applied only when it is at least 200 by 150. This is the same floor
            // SaveWindowPlacement uses, though that method requires strictly larger values.
            if (_config.WindowWidth >= 200 && _config.WindowHeight >= 150)
            {
                Width = _config.WindowWidth;
                Height = _config.WindowHeight;
            }
            if (!double.IsNaN(_config.WindowLeft) && !double.IsNaN(_config.WindowTop))
            {
                // The position is accepted if the top-left corner lies in the virtual screen with
                // margins. For example, with vl = 0 and vw = 1920, Left must be from -50 up to but
                // not including 1820, which leaves a grab area on screen.
                var vw = SystemParameters.VirtualScreenWidth;
                var vh = SystemParameters.VirtualScreenHeight;
                var vl = SystemParameters.VirtualScreenLeft;
                var vt = SystemParameters.VirtualScreenTop;
                // Solo usar la posicion si cae dentro de la pantalla virtual actual
                if (_config.WindowLeft >= vl - 50 && _config.WindowTop >= vt - 10 &&
                    _config.WindowLeft < vl + vw - 100 && _config.WindowTop < vt + vh - 50)
                {
                    // Manual startup location is needed, or WPF would override the restored Left
                    // and Top when it first shows the window.
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = _config.WindowLeft;
                    Top = _config.WindowTop;
                }
            }
            // Maximizing is applied last, so the restored normal bounds stay as the size to return
            // to.
            if (_config.WindowMaximized)
                WindowState = WindowState.Maximized;
        }
        catch { }
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cerrar a bandeja (opcional)
        if (!_isExplicitClose && ChkMinimizeToTray.IsChecked == true)
        {
            e.Cancel = true;
            Hide();
            _notifyIcon?.ShowBalloonTip(2000, "EvvaDor", "La aplicación se minimizó a la bandeja del sistema.", System.Windows.Forms.ToolTipIcon.Info);
            return;
        }

        // Advertir si hay estaciones o grabaciones en curso
        int liveCount = _runtimes.Count;
        // The warning covers running runtimes of either kind and an active recording.
        bool recording = _recorder is not null && _recorder.IsRecording;
        if (liveCount > 0 || recording)
        {
            // Running decoder stations count as receivers, and every other runtime counts as on
            // air. For example, 3 runtimes with 1 decoder among them give "2 radio(s) al aire y 1
            // receptor(es) activo(s)".
            int receptores = 0;
            foreach (var st in _config.Stations)
                if (st.IsDecoder && _runtimes.ContainsKey(st.Id)) receptores++;
            int emAire = liveCount - receptores;
            string resumen = emAire > 0 && receptores > 0
                ? $"{emAire} radio(s) al aire y {receptores} receptor(es) activo(s)"
                : receptores > 0 ? $"{receptores} receptor(es) recibiendo audio" : $"{emAire} radio(s) al aire";
            // With no runtimes but a recording in progress, only the recording is mentioned.
            string msg = liveCount > 0
                ? "Hay " + resumen + (recording ? " y una grabación en curso" : "") + ".\n¿Cerrar de todas formas?"
                : "Hay una grabación en curso.\n¿Cerrar de todas formas?";
            if (!RentatecDialog.Confirm(this, "Confirmar cierre", msg, "Cerrar todo", "Seguir al aire"))
            {
                e.Cancel = true;
                // The next close asks again whether to go to the tray.
                _isExplicitClose = false;
                return;
            }
        }

        // Cleanup order: save geometry, stop the VU meter, stop the recorder (errors ignored),
        // stop every runtime, then drop the tray icon so it does not linger after exit.
        SaveWindowPlacement();
        StopVuMeter();
        try { _recorder?.Stop(); } catch { }
        StopAllStations();
        _notifyIcon?.Dispose();
    }

    protected override void OnClosed(EventArgs e)
    {
        // SystemEvents is static and would keep this window referenced through its handler, so the
        // handler is removed once the window has closed.
        SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged;
        StopVuMeter();
        StopAllStations();
        _notifyIcon?.Dispose();
        // The update helper's exit step runs after the stations are stopped and before base
        // cleanup.
        _updates?.ApplyOnExit();
        base.OnClosed(e);
    }

    // ══════════════════════════════════════════════════════════════════════
    //  MANEJO DE PANELES / PESTAÑAS
    // ══════════════════════════════════════════════════════════════════════
    private void BtnTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
        {
            ShowTab(btn);
        }
    }

    // Cambia estilo visual y visibilidad de contenidos
    private void ShowTab(Button clickedButton)
    {
        // All tab buttons get an empty Tag, and only the clicked one gets "Active". The Tag value
        // is what marks the current tab.
        BtnTabDashboard.Tag = BtnTabAudio.Tag = BtnTabServer.Tag = BtnTabRespaldo.Tag =
            BtnTabMetadata.Tag = BtnTabSystem.Tag = BtnTabRecord.Tag = BtnTabConsole.Tag = "";
        clickedButton.Tag = "Active";

        // Every panel is collapsed first, so exactly one is visible afterwards. A button that
        // matches none of the checks below leaves all panels collapsed.
        PanelDashboard.Visibility = Visibility.Collapsed;
        PanelAudio.Visibility = Visibility.Collapsed;
        PanelServer.Visibility = Visibility.Collapsed;
        PanelRespaldo.Visibility = Visibility.Collapsed;
        PanelMetadata.Visibility = Visibility.Collapsed;
        PanelSystem.Visibility = Visibility.Collapsed;
        PanelRecord.Visibility = Visibility.Collapsed;
        PanelConsole.Visibility = Visibility.Collapsed;

        if (clickedButton == BtnTabDashboard) { PanelDashboard.Visibility = Visibility.Visible; return; }
        if (clickedButton == BtnTabAudio) { PanelAudio.Visibility = Visibility.Visible; return; }
        if (clickedButton == BtnTabServer) { PanelServer.Visibility = Visibility.Visible; return; }
        // Opening the backup tab reloads the receiver playlist with -1. Opening the recording tab
        // reloads the recordings list, so both are current when shown.
        if (clickedButton == BtnTabRespaldo) { PanelRespaldo.Visibility = Visibility.Visible; RefreshRxPlaylist(-1); return; }
        if (clickedButton == BtnTabMetadata) { PanelMetadata.Visibility = Visibility.Visible; return; }
        if (clickedButton == BtnTabSystem) { PanelSystem.Visibility = Visibility.Visible; return; }
        if (clickedButton == BtnTabRecord) { PanelRecord.Visibility = Visibility.Visible; LoadRecordings(); return; }
        if (clickedButton == BtnTabConsole) { PanelConsole.Visibility = Visibility.Visible; return; }
    }

    // ══════════════════════════════════════════════════════════════════════
    //  ACCIONES DEL MENÚ
    // ══════════════════════════════════════════════════════════════════════
    private void Menu_StartActive_Click(object sender, RoutedEventArgs e)
    {
        // Without the FFmpeg binary nothing can start, so the user is prompted instead.
        if (!_encoder.FFmpegExists) { CheckFFmpegStatusAndPrompt(); return; }
        StartStation(_config.Active);
    }

    private void Menu_StopActive_Click(object sender, RoutedEventArgs e)
    {
        StopStation(_config.Active);
    }

    private void Menu_StopAll_Click(object sender, RoutedEventArgs e)
    {
        // StopAllStations only stops and forgets the runtimes. This handler then refreshes the
        // list indicators and the live UI state itself.
        StopAllStations();
        RefreshStationsList();
        SetLiveUiState(false);
        LogToConsole("■ Todas las transmisiones detenidas.");
    }

    private void Menu_Exit_Click(object sender, RoutedEventArgs e)
    {
        // Sets the same explicit-close flag as ExitApplication but relies entirely on
        // Window_Closing and OnClosed for cleanup.
        _isExplicitClose = true;
        Close();
    }

    private void Menu_TabAudio_Click(object sender, RoutedEventArgs e) => ShowTab(BtnTabAudio);
    private void Menu_TabServer_Click(object sender, RoutedEventArgs e) => ShowTab(BtnTabServer);
    private void Menu_TabMetadata_Click(object sender, RoutedEventArgs e) => ShowTab(BtnTabMetadata);
    private void Menu_TabRespaldo_Click(object sender, RoutedEventArgs e) => ShowTab(BtnTabRespaldo);
    private void Menu_TabRecord_Click(object sender, RoutedEventArgs e) => ShowTab(BtnTabRecord);
    private void Menu_TabSystem_Click(object sender, RoutedEventArgs e) => ShowTab(BtnTabSystem);
    private void Menu_TabConsole_Click(object sender, RoutedEventArgs e) => ShowTab(BtnTabConsole);

    private void Menu_About_Click(object sender, RoutedEventArgs e)
    {
        // Uses the assembly version, or "1.0" when the assembly has no version.
        string currentVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0";
        RentatecDialog.Info(this, "Acerca de EvvaDor",
                       $"EvvaDor\nTransmisor y receptor de audio multi-estación (RTMP / SRT)\n\nVersión {currentVer}\n\nDesarrollado por Estudio Ejemplo\nhttps://devstudio.example\n\n© 2026 RENTATEC Audio Link");
    }

    private void BtnDonate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser under .NET
            // Core. A failure is only logged.
            Process.Start(new ProcessStartInfo("https://paypal.me/examplestudio") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogToConsole($"No se pudo abrir el navegador: {ex.Message}");
        }
    }

    private void Menu_Downloads_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://streaming.example/desktop/") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogToConsole($"No se pudo abrir el navegador: {ex.Message}");
        }
    }

    private void Menu_Elvevan_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://devstudio.example") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogToConsole($"No se pudo abrir el navegador: {ex.Message}");
        }
    }

    private void BtnGetStreaming_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://streaming.example") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogToConsole($"No se pudo abrir el navegador: {ex.Message}");
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    //  CONTROL DE ESTACIONES (múltiples radios a la vez)
    // ══════════════════════════════════════════════════════════════════════
    private void RefreshStationsList()
    {
        if (StationsList is null) return;
        // The flag stops StationsList_SelectionChanged from treating the programmatic reselection
        // as a user switch. The finally block clears it even if binding throws.
        _isSwitchingStation = true;
        try
        {
            // The list object never changes, so the source is cleared and reassigned to make the
            // ListBox rebuild its rows, for example after an add or delete.
            StationsList.ItemsSource = null;
            StationsList.ItemsSource = _config.Stations;
            StationsList.SelectedItem = _config.Active;
            if (LblStationCount is not null)
            {
                int n = _config.Stations.Count;
                // Chooses singular or plural: 1 gives "1 radio", 3 gives "3 radios".
                LblStationCount.Text = n == 1 ? "1 radio" : $"{n} radios";
            }
        }
        finally
        {
            _isSwitchingStation = false;
        }
    }

    // Refresca los indicadores de estado (●) y el contador sin tocar la selección.
    private void RefreshStationStates()
    {
        if (StationsList is null) return;
        // Items.Refresh re-reads the existing rows, so the status dots update while the current
        // selection stays.
        StationsList.Items.Refresh();
        if (LblStationCount is not null)
        {
            int n = _config.Stations.Count;
            LblStationCount.Text = n == 1 ? "1 radio" : $"{n} radios";
        }
    }

    private void StationsList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Skips programmatic selections, missing items and reselecting the station that is already
        // active.
        if (_isSwitchingStation) return;
        if (StationsList.SelectedItem is not Station st) return;
        if (st.Id == _config.ActiveStationId) return;
        // The current UI is saved into the outgoing station before the Id changes. Otherwise its
        // unsaved edits would be lost or written into the new station.
        SaveUiToConfig();
        _config.ActiveStationId = st.Id;
        ApplyConfigToUi();
        ConfigManager.Save(_config);
        // The live controls follow whether the newly active station has a runtime.
        SetLiveUiState(IsStationRunning(st));
        LogToConsole("Sistema: Estación activa → " + st.Name);
    }

    private void BtnAddStation_Click(object sender, RoutedEventArgs e)
    {
        // Unsaved edits go into the current station before the UI is reloaded for the new one.
        SaveUiToConfig();
        // The suggested name counts from the new total: with 2 stations it is "Nueva Radio 3".
        string suggestion = "Nueva Radio " + (_config.Stations.Count + 1);
        string? name = InputDialog.Ask(this, "Nueva estación", "Nombre de la nueva estación:", suggestion);
        // Null means the dialog was cancelled. An empty or blank answer falls back to the
        // suggested name.
        if (name is null) return;
        var st = new Station { Name = string.IsNullOrWhiteSpace(name) ? suggestion : name };
        _config.Stations.Add(st);
        _config.ActiveStationId = st.Id;
        ConfigManager.Save(_config);
        ApplyConfigToUi();
        RefreshStationsList();
        LogToConsole("Sistema: Estación creada → " + st.Name);
    }

    private void BtnDuplicateStation_Click(object sender, RoutedEventArgs e)
    {
        SaveUiToConfig();
        var src = _config.Active;
        // A JSON round-trip with the app's serializer options produces an independent deep copy of
        // the station settings.
        var copy = System.Text.Json.JsonSerializer.Deserialize<Station>(
            System.Text.Json.JsonSerializer.Serialize(src, AppConfig.Opciones), AppConfig.Opciones);
        if (copy is null) return;
        // The copy gets a fresh 8-character Id, the first 8 hex digits of a GUID in "N" format, so
        // it does not collide with the source in _runtimes. AutoStart is cleared, so the duplicate
        // does not go on air at launch.
        copy.Id = Guid.NewGuid().ToString("N")[..8];
        copy.Name = src.Name + " (copia)";
        copy.AutoStart = false;
        _config.Stations.Add(copy);
        _config.ActiveStationId = copy.Id;
        ConfigManager.Save(_config);
        ApplyConfigToUi();
        RefreshStationsList();
        LogToConsole("⧉ Estación duplicada: " + src.Name + " → " + copy.Name);
    }

    private void BtnRenameStation_Click(object sender, RoutedEventArgs e)
    {
        var st = _config.Active;
        string? name = InputDialog.Ask(this, "Renombrar estación", "Nuevo nombre para la estación:", st.Name);
        // A cancelled dialog or a blank name leaves the station unchanged. Otherwise the name is
        // trimmed.
        if (string.IsNullOrWhiteSpace(name)) return;
        st.Name = name.Trim();
        ConfigManager.Save(_config);
        RefreshStationsList();
        LogToConsole("Sistema: Estación renombrada → " + st.Name);
    }

    private void BtnDeleteStation_Click(object sender, RoutedEventArgs e)
    {
        // At least one station must always remain, because the first remaining station becomes
        // active after a delete.
        if (_config.Stations.Count <= 1)
        {
            RentatecDialog.Warn(this, "No se puede eliminar", "Debe existir al menos una estación.");
            return;
        }
        var st = _config.Active;
        // This guard uses the IsLive flag rather than the presence of a runtime.
        if (st.IsLive)
        {
            RentatecDialog.Warn(this, "Estación en vivo", "Detén la transmisión de esta estación antes de eliminarla.");
            return;
        }
        if (!RentatecDialog.Confirm(this, "Eliminar estación", "¿Eliminar la estación \"" + st.Name + "\"?\nEsta acción no se puede deshacer.", "Eliminar", "Cancelar"))
        {
            return;
        }
        _config.Stations.Remove(st);
        // After removal, the first remaining station becomes the active one.
        _config.ActiveStationId = _config.Stations[0].Id;
        ConfigManager.Save(_config);
        ApplyConfigToUi();
        RefreshStationsList();
        LogToConsole("Sistema: Estación eliminada → " + st.Name);
    }

    // ── Encender / apagar cada estación ──────────────────────────────────
    private void BtnToggleStream_Click(object sender, RoutedEventArgs e)
    {
        if (!_encoder.FFmpegExists)
        {
            CheckFFmpegStatusAndPrompt();
            return;
        }
        ToggleStation(_config.Active);
    }

    // Al pulsar el toggle de otra radio, la fila se selecciona igualmente (es una
    // ListBox corriendo en el mismo click). Recordamos cuál era la estación
    // ACTIVA y la restauramos tras el toggle, evitando parpadeos confusos.
    private void BtnStationToggle_PreviewDown(object sender, MouseButtonEventArgs e)
    {
        // A tunneling mouse-down fires before the ListBox row selection can change the active
        // station, so this records which station was being edited.
        _editingBeforeToggle = _config.ActiveStationId;
        // no marcamos e.Handled: queremos que el botón reciba su click.
    }

    private void BtnStationToggle_Click(object sender, RoutedEventArgs e)
    {
        // The toggle button's DataContext is the station of its row.
        if (sender is FrameworkElement fe && fe.DataContext is Station st)
        {
            ToggleStation(st);
            // Si la fila empezó con foco en OTRA radio, restaurarlo tras el toggle.
            if (!string.IsNullOrEmpty(_editingBeforeToggle) && _editingBeforeToggle != st.Id
                && _editingBeforeToggle != _config.ActiveStationId)
            {
                // The active station is restored only if the selection moved to the toggled row.
                // That means the earlier Id is set, differs from the toggled station, and is no
                // longer the active Id.
                ReselectStation(_editingBeforeToggle);
            }
        }
    }

    // Vuelve a marcar como activa la estación que tenía foco antes del toggle.
    private void ReselectStation(string id)
    {
        // An unknown Id, for example a station deleted in the meantime, does nothing.
        var st = _config.Stations.FirstOrDefault(x => x.Id == id);
        if (st is null || StationsList is null) return;
        // The Id is set before selecting, and the selection handler is suppressed. The station is
        // selected and loaded without another SaveUiToConfig.
        _config.ActiveStationId = id;
        _isSwitchingStation = true;
        try { StationsList.SelectedItem = st; }
        finally { _isSwitchingStation = false; }
        ApplyConfigToUi();
        SetLiveUiState(IsStationRunning(st));
        UpdateProtocolIndicator();
    }

    /// <summary>
    /// A station counts as running when it has a runtime, whatever its IsLive flag says.
    /// </summary>
    private bool IsStationRunning(Station st) => _runtimes.ContainsKey(st.Id);

    private void ToggleStation(Station st)
    {
        if (IsStationRunning(st))
            StopStation(st);
        else
            StartStation(st);
    }

    // Auto-inicio: pone al aire / activa receptor cada radio marcada "iniciar
    // con el programa".
    private void AutoStartFlaggedStations()
    {
        // Startup launching skips every station silently when FFmpeg is missing, so no prompt
        // appears at launch.
        if (!_encoder.FFmpegExists) return;

        // The loop runs over a snapshot of the list, so it is unaffected if the stations change
        // during starts.
        foreach (var st in new List<Station>(_config.Stations))
        {
            if (!st.AutoStart) continue;

            if (st.IsDecoder)
            {
                // Receivers and broadcasters are checked here, before StartStation runs. An
                // incomplete station is then only logged, and StartStation's error dialogs do not
                // pop up at launch.
                if (st.ValidateForReceive() is not null)
                {
                    LogToConsole($"Auto-inicio omitido para \"{st.Name}\": configuración de recepción incompleta.");
                    continue;
                }
                LogToConsole($"Auto-inicio: activando receptor \"{st.Name}\"…");
                StartStation(st);
                continue;
            }

            // Any capture mode other than "Capture" resolves an input device. The same rule is
            // used in StartStation.
            bool input = st.CaptureMode != "Capture";
            if (st.ValidateForBroadcast() is null && ResolveDevice(st.AudioDevice, input) is not null)
            {
                LogToConsole($"Auto-inicio: poniendo al aire \"{st.Name}\"…");
                StartStation(st);
            }
            else
            {
                LogToConsole($"Auto-inicio omitido para \"{st.Name}\": configuración incompleta o sin dispositivo.");
            }
        }
    }

    // ── Arrancar / detener UNA estación (encoder propio) ─────────────────
    private void StartStation(Station st)
    {
        // Starting a station that already has a runtime does nothing, so a double start cannot
        // create a second encoder.
        if (IsStationRunning(st)) return;

        // La estación activa parte de lo que hay en la UI (incluido cualquier
        // cambio sin guardar); las demás, de su configuración guardada.
        if (st.Id == _config.ActiveStationId)
            SaveUiToConfig();

        // ── Modo RECEPTOR: FFmpeg recibe el emisor y suena por los altavoces
        if (st.IsDecoder)
        {
            // Receivers need no local audio device, so they branch off before device resolution.
            StartReceiverStation(st);
            return;
        }

        string? error = st.ValidateForBroadcast();
        if (error is not null)
        {
            RentatecDialog.Error(this, "Falta configuración", $"\"{st.Name}\": {error}");
            return;
        }

        // The order of checks is settings, then device, then FFmpeg. The first failure shows a
        // dialog and stops without creating anything.
        bool input = st.CaptureMode != "Capture";
        MMDevice? device = ResolveDevice(st.AudioDevice, input);
        if (device is null)
        {
            RentatecDialog.Error(this, "Falta dispositivo", $"La estación \"{st.Name}\" no tiene un dispositivo de audio válido seleccionado.");
            return;
        }
        if (!_encoder.FFmpegExists) { CheckFFmpegStatusAndPrompt(); return; }

        // Every callback receives the station Id, so one set of handlers serves all runtimes.
        var runtime = new StationRuntime(st,
            log: LogToConsole,
            onStats: OnStationStats,
            onState: OnStationState,
            onSong: OnStationSong,
            onSilence: OnStationSilence,
            onConnection: OnStationConnection,
            onPeaks: OnStationPeaks);
        try
        {
            runtime.Start(device, input);
        }
        catch (Exception ex)
        {
            LogToConsole("Error al iniciar " + st.Name + ": " + ex.Message);
            RentatecDialog.Error(this, "Error", $"No se pudo iniciar la transmisión de \"{st.Name}\":\n{ex.Message}");
            return;
        }

        // The runtime is registered only after Start succeeds. A failed start leaves the station
        // not running, so the next toggle tries to start it again.
        _runtimes[st.Id] = runtime;
        LogToConsole($"▶ Transmisión iniciada: {st.Name} ({st.ProtocolType} · {st.Bitrate}k)");
        RefreshStationStates();
        // Only the active station drives the shared live controls.
        if (st.Id == _config.ActiveStationId) SetLiveUiState(true);
    }

    // Arranca la recepción de una estación en modo Receptor.
    private void StartReceiverStation(Station st)
    {
        string? error = st.ValidateForReceive();
        if (error is not null)
        {
            RentatecDialog.Error(this, "Falta configuración", $"\"{st.Name}\": {error}");
            return;
        }
        if (!_encoder.FFmpegExists) { CheckFFmpegStatusAndPrompt(); return; }

        var runtime = new StationRuntime(st,
            log: LogToConsole,
            onStats: OnStationStats,
            onState: OnStationState,
            onSong: OnStationSong,
            onSilence: OnStationSilence,
            onConnection: OnStationConnection,
            onPeaks: OnStationPeaks);
        try
        {
            runtime.StartReceiver();
        }
        catch (Exception ex)
        {
            LogToConsole($"Error al iniciar receptor {st.Name}: {ex.Message}");
            RentatecDialog.Error(this, "Error", $"No se pudo iniciar la recepción de \"{st.Name}\":\n{ex.Message}");
            return;
        }

        _runtimes[st.Id] = runtime;
        // The log text describes the SRT role: listener mode waits for the sender, and any other
        // mode calls the configured host.
        string meta = string.Equals(st.SrtMode, "listener", StringComparison.OrdinalIgnoreCase)
            ? "Listener · esperando al emisor"
            : $"Caller → {st.ServerHost}";
        LogToConsole($"📥 Recepción iniciada: {st.Name} ({st.ProtocolType} {meta} · puerto {st.EffectivePort()})");
        RefreshStationStates();
        if (st.Id == _config.ActiveStationId)
        {
            SetLiveUiState(true);
            // Refresco ligero del vúmetro del ojo mientras recibe.
            StopVuMeter();
            _vuTimer?.Start();
        }
    }

    private void StopStation(Station st)
    {
        if (_runtimes.TryGetValue(st.Id, out var runtime))
        {
            // Errors from stopping are ignored, so the entry is always removed and the station can
            // be started again.
            try { runtime.Stop(); } catch { }
            _runtimes.Remove(st.Id);
            LogToConsole(st.IsDecoder ? $"■ Recepción detenida: {st.Name}" : $"■ Transmisión detenida: {st.Name}");
        }
        // Limpiar indicadores
        st.IsLive = false;
        st.IsReconnecting = false;
        st.IsSilent = false;
        RefreshStationStates();
        if (st.Id == _config.ActiveStationId) SetLiveUiState(false);
    }

    private void StopAllStations()
    {
        // A snapshot is used so the dictionary is not enumerated while runtimes stop. The
        // dictionary is cleared afterwards in one step.
        foreach (var runtime in _runtimes.Values.ToList())
        {
            try { runtime.Stop(); } catch { }
        }
        _runtimes.Clear();
    }

    // Encender/apagar la estación ACTIVA (compatibilidad con items del menú y bandeja)
    private void StartStreaming() => StartStation(_config.Active);
    private void StopStreaming() => StopStation(_config.Active);

    // Callbacks por estación. Las actualizaciones de la UI sólo se aplican
    // cuando la estación es la activa.
    private void OnStationStats(string id, string time, string bitrate, string speed)
    {
        // Statistics from stations other than the active one are dropped.
        if (id == _config.ActiveStationId)
            UpdateLiveStats(time, bitrate, speed);
    }

    private void OnStationState(string id, bool running)
    {
        // La parada queda en consola; un receptor además refresca su fila e indicadores.
        if (!running) LogToConsole("FFmpeg: la codificación se detuvo (reintentando si aplica).");
        // Only receiver stations get a row refresh, posted to the UI thread.
        if (_config.Stations.Exists(x => x.Id == id && x.IsDecoder)) Dispatcher.BeginInvoke(new RefrescoEstacion { ventana = this, id = id }.Ejecutar);
    }

    private void OnStationSong(string id, string title)
    {
        // La estación activa actualiza la UI; la canción de cualquier estación
        // se registra en consola.
        if (id == _config.ActiveStationId)
            OnSongChanged(title);
        Dispatcher.BeginInvoke(() =>
        {
            Station? st = null;
            foreach (var x in _config.Stations) if (x.Id == id) { st = x; break; }
            if (st is null) return;
            // Un receptor cambió lo que suena (o una fuente cayó): fila y pantallas al día.
            if (st.IsDecoder) new RefrescoEstacion { ventana = this, id = id }.Ejecutar();
            // No mostrar ruido por los textos de estado internos del motor: cada
            // evento crítico se reporta por su propio callback (caída/recup./silencio).
            string texto = (title ?? "").Trim(),
                   mayusculas = texto.ToUpperInvariant();
            // Engine status texts are filtered out. For example, " Reconectando… " upper-cases to
            // text containing "RECONECT" and is dropped, while a plain song title is logged. Empty
            // titles and titles starting with the listed symbols are also skipped.
            if (texto.Length == 0
                || mayusculas.Contains("EN VIVO") || mayusculas.Contains("RECUPERADO")
                || mayusculas.Contains("SIN SEÑAL") || mayusculas.Contains("SIN AUDIO")
                || mayusculas.Contains("SIN INFO") || mayusculas.Contains("RECONECT")
                || texto.StartsWith("📥") || texto.StartsWith("⚠") || texto.StartsWith("·"))
                return;
            LogToConsole($"♪ \"{st.Name}\" suena: {title}");
        });
    }

    // Vúmetro del ojo: registra el pico (dBFS) del canal elegido para la estación activa.
    private void OnStationPeaks(string id, float l, float r)
    {
        // Only the active station feeds the meter. Each channel keeps the highest value seen since
        // the fields were last reset elsewhere.
        if (id != _config.ActiveStationId) return;
        if (l > _vuPeakLeft) _vuPeakLeft = l;
        if (r > _vuPeakRight) _vuPeakRight = r;
    }

    // Cambio de conexión con el servidor destino (se reconecta solo / volvió).
    private void OnStationConnection(string id, bool connected)
    {
        Dispatcher.BeginInvoke(() =>
        {
            Station? st = null;
            foreach (var x in _config.Stations) if (x.Id == id) { st = x; break; }
            if (st is null) return;
            // The previous flag is read before it is overwritten, so alerts fire only on a
            // transition. Repeated "disconnected" reports while already reconnecting stay silent.
            bool wasDown = st.IsReconnecting;
            st.IsReconnecting = !connected;
            RefreshStationStates();
            if (id == _config.ActiveStationId) UpdateProtocolIndicator();
            // avisar sólo en la TRANSICIÓN (no al subir la radio, que ya manda
            // su propio mensaje de arranque)
            if (!connected && !wasDown)
            {
                LogToConsole($"⚠ \"{st.Name}\" perdió conexión — reconectando…");
                _notifyIcon?.ShowBalloonTip(3500, "RENTATEC — Reconectando",
                    $"\"{st.Name}\" perdió conexión. Reintentando automáticamente.",
                    System.Windows.Forms.ToolTipIcon.Warning);
                SendStationAlert(st, down: true);
            }
            else if (connected && wasDown)
            {
                LogToConsole($"✓ \"{st.Name}\" reconectada — al aire de nuevo.");
                _notifyIcon?.ShowBalloonTip(2500, "RENTATEC — Reconectada",
                    $"\"{st.Name}\" volvió al aire.",
                    System.Windows.Forms.ToolTipIcon.Info);
                SendStationAlert(st, down: false);
            }
        });
    }

    // Webhook de alertas (opcional). POST JSON a la URL configurada; fallos ignorados.
    private void SendStationAlert(Station st, bool down)
    {
        string url = (_config.AlertWebhookUrl ?? "").Trim();
        // Sending requires a URL starting with "http", which also covers "https". An empty setting
        // disables alerts.
        if (url.Length == 0 || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
        // The payload carries the station name, its role, the event kind and the local time in
        // sortable ISO 8601 form without an offset.
        string payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            source = "EvvaDor",
            station = st.Name,
            role = st.IsDecoder ? "receptor" : "emisor",
            @event = down ? "disconnected" : "reconnected",
            time = DateTime.Now.ToString("s")
        });
        // The POST runs in the background without being awaited, on the shared client. Any network
        // or HTTP failure is swallowed, so alerts cannot delay or break the UI.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                await _alertHttp.PostAsync(url,
                    new System.Net.Http.StringContent(payload, System.Text.Encoding.UTF8, "application/json"));
            }
            catch { /* el webhook nunca rompe la app */ }
        });
    }

    // Cambio de estado de silencio en la fuente (al aire sin señal / señal vuelve).
    private void OnStationSilence(string id, bool silent)
    {
        // All work is posted to the UI thread, because list refresh, logging and tray balloons
        // touch UI objects.
        Dispatcher.BeginInvoke(() =>
        {
            RefreshStationStates();
            // The Id is used as the display name if the station is no longer in the config.
            string name = id;
            foreach (var x in _config.Stations) if (x.Id == id) { name = x.Name; break; }
            if (silent)
            {
                LogToConsole($"⚠ SIN AUDIO en \"{name}\" — el flujo SIGUE al aire (silencio inyectado). Revisa la fuente.");
                _notifyIcon?.ShowBalloonTip(4000, "RENTATEC — Sin audio",
                    $"\"{name}\" está al aire pero sin audio. El stream NO se cortó.",
                    System.Windows.Forms.ToolTipIcon.Warning);
            }
            else
            {
                LogToConsole($"✓ Audio restablecido en \"{name}\".");
            }
            // Only the active station's protocol indicator is refreshed. Other stations show their
            // state through the list refresh above.
            if (id == _config.ActiveStationId) UpdateProtocolIndicator();
        });
    }
}
