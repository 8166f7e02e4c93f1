using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using EvvaDor.Services;

namespace EvvaDor;

public partial class MainWindow : Window
{
    // ══════════════════════════════════════════════════════════════════════
    //  ESTADO DE LA VENTANA
    // ══════════════════════════════════════════════════════════════════════
    private AppConfig _config;
    /// <summary>Always read through _config, so it follows an imported config too.</summary>
    private Station _active => _config.Active;
    /// <summary>El motor de cada estación que corre, por id de estación.</summary>
    private readonly Dictionary<string, StationRuntime> _runtimes = new();
    private readonly FFmpegEncoder _encoder = new();
    private readonly StationRecorder _recorder;
    private bool _isApplyingConfig;
    private bool _isSwitchingStation;
    private string _editingBeforeToggle = "";
    private bool _isExplicitClose;
    private System.Windows.Forms.NotifyIcon? _notifyIcon;
    private UpdateService? _updates;
    private DispatcherTimer? _vuTimer;
    /// <summary>Picos (dBFS) desde la última lectura del vúmetro; los escribe el hilo del motor.</summary>
    private volatile float _vuPeakLeft = -90f, _vuPeakRight = -90f;

    /// <summary>Los acentos que ofrece la lista de temas; "Rojo" es el de omisión.</summary>
    internal static readonly Dictionary<string, Color> AccentColors = new()
    {
        { "Rojo", Color.FromRgb(220, 38, 38) },
        { "Azul", Color.FromRgb(36, 156, 211) },
        { "Verde", Color.FromRgb(22, 163, 74) },
        { "Naranja", Color.FromRgb(234, 88, 12) },
        { "Morado", Color.FromRgb(147, 51, 234) },
    };

    public MainWindow()
    {
        InitializeComponent();
        _config = ConfigManager.Load();
        _recorder = new StationRecorder(LogToConsole, OnRecordingStopped);

        _vuTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        _vuTimer.Tick += VuTimer_Tick;

        ApplyConfigToUi();
        RefreshStationsList();
        RestoreWindowPlacement();
        AplicarModoUi();
        ShowTab(BtnTabDashboard);

        CrearIconoBandeja();
        StartShowSignalListener();
        SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;

        _updates = new UpdateService();
        _updates.Ready += () => Dispatcher.BeginInvoke(() => BtnUpdateNow.Visibility = Visibility.Visible);
        _updates.Start();

        Loaded += (_, _) =>
        {
            MostrarInstalacionSiHaceFalta();
            CheckFFmpegStatusAndPrompt();
            AutoStartFlaggedStations();
            if (_config.StartMinimized)
            {
                Hide();
                _notifyIcon?.ShowBalloonTip(2000, "EvvaDor", "La aplicación se inició minimizada en la bandeja.", System.Windows.Forms.ToolTipIcon.Info);
            }
        };
    }

    /// <summary>El ícono de la bandeja: doble clic muestra la ventana; su menú la muestra, prende o apaga la estación activa y sale.</summary>
    private void CrearIconoBandeja()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Mostrar", null, (_, _) => RestoreWindow());
        menu.Items.Add("Iniciar estación activa", null, (_, _) => StartStreaming());
        menu.Items.Add("Detener estación activa", null, (_, _) => StopStreaming());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Salir", null, (_, _) => ExitApplication());

        _notifyIcon = new System.Windows.Forms.NotifyIcon
        {
            // El ícono del propio .exe; sin arte propio, Windows da el genérico de programa.
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            Text = "EvvaDor",
            ContextMenuStrip = menu,
            Visible = true
        };
        _notifyIcon.DoubleClick += (_, _) => RestoreWindow();
    }

    /// <summary>
    /// Offers the install overlay only to a loose copy: not to one Velopack installed (it updates
    /// in place), not to a --appdata test instance, and not when already in the install folder.
    /// </summary>
    private void MostrarInstalacionSiHaceFalta()
    {
        bool falta = !App.IsTestInstance && _updates?.Activo != true && !SystemManager.RunsFromInstallDir();
        InstallOverlay.Visibility = falta ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyBaseTheme(string name) => ThemeService.Apply(name);

    /// <summary>
    /// The accent goes straight into the application resources, which win over the merged theme
    /// dictionaries, so a theme swap never replaces it. Unknown names fall back to "Rojo".
    /// </summary>
    private void ApplyAccentColor(string name)
    {
        var color = AccentColors.TryGetValue(name ?? "", out var c) ? c : AccentColors["Rojo"];
        Application.Current.Resources["SelectionBrush"] = new SolidColorBrush(color);
    }

    private void CboBaseTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingConfig || !IsInitialized) return;
        SaveUiToConfig();
        ApplyBaseTheme(_config.BaseTheme);
    }

    private void CboTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingConfig || !IsInitialized) return;
        SaveUiToConfig();
        ApplyAccentColor(_config.SelectedAccent);
    }

    // Cambió el modo o los colores de Windows: el tema "Sistema" lo recarga ThemeService;
    // acá solo se repone el acento elegido. Llega de otro hilo, por eso va por el Dispatcher.
    private void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category == UserPreferenceCategory.General || e.Category == UserPreferenceCategory.Color)
            Dispatcher.BeginInvoke(() => ApplyAccentColor(_config.SelectedAccent));
    }

    private void BtnUpdateNow_Click(object sender, RoutedEventArgs e)
    {
        // Velopack cierra el proceso en el acto: antes se guarda y se detiene todo, como al cerrar.
        SaveWindowPlacement();
        StopVuMeter();
        try { _recorder?.Stop(); } catch { }
        StopAllStations();
        _notifyIcon?.Dispose();
        _updates?.ApplyNowAndRestart();
    }
}
