/*
 * Drives the recording tab: the folder path, the list of saved files, the format, bitrate and
 * timer settings, and the start/stop button. LoadRecordings rebuilds the tab from the config, the
 * recorder's current takes and a recursive scan of the folder. It runs after a start, a folder
 * change or a refresh, and through the dispatcher whenever the recorder reports a stop. The
 * setting handlers write straight into _config and save it. FillRecordControls raises
 * _isApplyingConfig while it sets the controls, so those handlers don't write the values back.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace EvvaDor;

public partial class MainWindow : Window
{
    /// <summary>Vacía en la config = "grabacion" en la carpeta de datos.</summary>
    private string RecordFolderPath => string.IsNullOrWhiteSpace(_config.RecordFolder)
        ? Path.Combine(App.AppDataPath, "grabacion")
        : _config.RecordFolder;

    // Corre al mostrar la pestaña: llena los controles y la lista de grabaciones.
    private void LoadRecordings()
    {
        // Controls are filled first, so the button and status show the recorder's state even if
        // the folder scan fails.
        FillRecordControls();
        string folder = RecordFolderPath;
        var files = new List<FileInfo>();
        try
        {
            // A missing folder just yields an empty list; only .mp3 and .m4a match, ignoring case,
            // and an exception mid-scan keeps the files already found.
            if (Directory.Exists(folder))
                foreach (var f in new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories))
                    if (f.Extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase) || f.Extension.Equals(".m4a", StringComparison.OrdinalIgnoreCase))
                        files.Add(f);
        }
        catch (Exception ex)
        {
            LogToConsole("No se pudo leer la carpeta de grabaciones: " + ex.Message);
        }
        RecordingsList.Items.Clear();
        // Newest first, shown relative to the folder, so a file in the subfolder radio1 appears as
        // radio1\file.mp3.
        foreach (var f in files.OrderByDescending(f => f.LastWriteTime))
            RecordingsList.Items.Add(Path.GetRelativePath(folder, f.FullName));
        LblNoRecordings.Visibility = files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FillRecordControls()
    {
        // Restores the previous value afterwards instead of false, so a caller that already set
        // the flag keeps it.
        bool wasApplying = _isApplyingConfig;
        _isApplyingConfig = true;
        try
        {
            foreach (ComboBoxItem item in CboRecordFormat.Items)
                if (item.Tag?.ToString() == _config.RecordFormat) { CboRecordFormat.SelectedItem = item; break; }
            foreach (ComboBoxItem item in CboRecordBitrate.Items)
                if (item.Tag?.ToString() == _config.RecordBitrate.ToString()) { CboRecordBitrate.SelectedItem = item; break; }
            TxtRecordTimer.Text = _config.RecordTimerMinutes.ToString();
            TxtRecordFolder.Text = RecordFolderPath;
        }
        finally { _isApplyingConfig = wasApplying; }

        // The number of open files is also the recording state: a count of zero means nothing is
        // being recorded.
        var takes = _recorder.Archivos;
        BtnRecordToggle.Content = takes.Count > 0 ? "■ Detener grabación" : "● Grabar";
        LblRecordStatus.Text = takes.Count == 0 ? "Sin grabar"
            : $"● Grabando {takes.Count} radio(s)" + (_recorder.Termina is DateTime end ? $" · se detiene a las {end:HH:mm}" : "");
        LblRecordFile.Text = string.Join(Environment.NewLine, takes.Select(f => Path.GetRelativePath(RecordFolderPath, f)));
    }

    // El grabador avisa desde cualquier hilo (también el temporizador).
    private void OnRecordingStopped() => Dispatcher.BeginInvoke(() => LoadRecordings());

    private void BtnRecordToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_recorder.IsRecording)
        {
            _recorder.Stop();
            return;
        }
        // Only stations that have a runtime entry are offered, in config order, each paired with
        // its runtime.
        var running = _config.Stations.Where(s => _runtimes.ContainsKey(s.Id)).Select(s => (s, _runtimes[s.Id])).ToList();
        if (running.Count == 0)
        {
            RentatecDialog.Warn(this, "Nada que grabar", "No hay ninguna radio al aire ni recibiendo. Inicia una para grabarla.");
            return;
        }
        // Start returns how many stations it actually began recording; zero covers stations
        // without audio yet or an FFmpeg that did not start.
        int n = _recorder.Start(RecordFolderPath, _config.RecordFormat, _config.RecordBitrate, _config.RecordTimerMinutes, running);
        if (n == 0)
        {
            RentatecDialog.Warn(this, "Nada que grabar", "Las radios en marcha todavía no tienen audio o FFmpeg no pudo arrancar. Revisa la consola.");
            return;
        }
        LoadRecordings();
    }

    private void RecordSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (_isApplyingConfig) return;
        if (CboRecordFormat.SelectedItem is ComboBoxItem fmtItem)
            _config.RecordFormat = fmtItem.Tag?.ToString() ?? "mp3";
        if (CboRecordBitrate.SelectedItem is ComboBoxItem brItem && int.TryParse(brItem.Tag?.ToString(), out int kbps))
            _config.RecordBitrate = kbps;
        // Vacío o 0 = sin temporizador.
        _config.RecordTimerMinutes = int.TryParse(TxtRecordTimer.Text.Trim(), out int min) ? min : 0;
        ConfigManager.Save(_config);
    }

    private void BtnBrowseRecordFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Carpeta de grabaciones" };
        if (Directory.Exists(RecordFolderPath)) dialog.InitialDirectory = RecordFolderPath;
        if (dialog.ShowDialog(this) != true) return;
        _config.RecordFolder = dialog.FolderName;
        ConfigManager.Save(_config);
        LogToConsole("Grabación: carpeta → " + dialog.FolderName);
        LoadRecordings();
    }

    private void BtnOpenRecFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the folder first lets Explorer open it even before the first recording; the
            // quotes keep paths with spaces intact.
            Directory.CreateDirectory(RecordFolderPath);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{RecordFolderPath}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogToConsole("No se pudo abrir la carpeta de grabaciones: " + ex.Message);
        }
    }

    private void BtnRefreshRecordings_Click(object sender, RoutedEventArgs e) => LoadRecordings();
}
