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

    private void CrearIconoBandeja() => throw new NotImplementedException("issue 3");
    private void MostrarInstalacionSiHaceFalta() => throw new NotImplementedException("issue 3");
    private void ApplyBaseTheme(string name) => throw new NotImplementedException("issue 3");
    private void ApplyAccentColor(string name) => throw new NotImplementedException("issue 3");
    private void CboBaseTheme_SelectionChanged(object sender, SelectionChangedEventArgs e) => throw new NotImplementedException("issue 3");
    private void CboTheme_SelectionChanged(object sender, SelectionChangedEventArgs e) => throw new NotImplementedException("issue 3");
    private void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e) => throw new NotImplementedException("issue 3");
    private void BtnUpdateNow_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("issue 3");
}
