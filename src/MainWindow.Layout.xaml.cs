/*
 * Builds the main window's whole interface in code rather than markup. The fields create every
 * control that other code needs by name. InitializeComponent then sets up the window, implicit
 * styles and a two-row, two-column grid, and adds the menu. It also wires events to handlers
 * defined elsewhere in the class, fills the list controls with tagged items, and assembles the
 * pages and overlays through local helpers. Children added to MainContentGrid later draw over
 * earlier ones, so the simple-mode screen and the two veiled cards are added last and cover the
 * sidebar and content when shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EvvaDor
{
    public partial class MainWindow : Window
    {
        // ============================================================
        // LAYOUT: NAMED ELEMENTS
        // ============================================================
        internal Grid MainContentGrid = new();
        /// <summary>
        /// Column 0 of MainContentGrid, the stations sidebar; the content takes column 1 and the
        /// overlays span both.
        /// </summary>
        internal ColumnDefinition SidebarColumn = new();
        /// <summary>
        /// Unlike the other menu entries, which stay locals of InitializeComponent, this one and
        /// MenuItemRespaldo are fields, so code outside that method can still reach them after
        /// construction.
        /// </summary>
        internal MenuItem MenuItemMetadata = new();
        internal MenuItem MenuItemRespaldo = new();

        // Stations sidebar
        internal TextBlock LblStationCount = new();
        /// <summary>
        /// These four buttons use the same click handlers as the matching Estaciones menu entries,
        /// so both paths run the same code.
        /// </summary>
        internal Button BtnAddStation = new();
        internal Button BtnRenameStation = new();
        internal Button BtnDuplicateStation = new();
        internal Button BtnDeleteStation = new();
        /// <summary>
        /// Each row is built by StationRowTemplate, so an item's DataContext is a Station. The row
        /// binds to its ToggleLabel, LiveBrush, Name and StatusLine. The row's button handles
        /// PreviewMouseLeftButtonDown as well as Click.
        /// </summary>
        internal ListBox StationsList = new();

        // Header
        internal Border LiveBadge = new();
        /// <summary>
        /// Starts gray, with LiveText reading "FUERA DEL AIRE", until other code updates the badge.
        /// </summary>
        internal Ellipse LiveDot = new();
        internal TextBlock LiveText = new();
        /// <summary>
        /// Starts collapsed; InitializeComponent only gives it a label and a handler.
        /// </summary>
        internal Button BtnUpdateNow = new();
        /// <summary>
        /// Shares the tab style, so it is highlighted only while its Tag equals the string
        /// "Active".
        /// </summary>
        internal Button BtnModeTx = new();
        internal Button BtnModeRx = new();

        // Tabs
        internal Button BtnTabDashboard = new();
        /// <summary>
        /// All eight tab buttons, including BtnTabDashboard, go to the single BtnTab_Click handler,
        /// which has to tell them apart by sender.
        /// </summary>
        internal Button BtnTabAudio = new();
        internal Button BtnTabServer = new();
        internal Button BtnTabRespaldo = new();
        internal Button BtnTabMetadata = new();
        internal Button BtnTabSystem = new();
        internal Button BtnTabRecord = new();
        internal Button BtnTabConsole = new();

        // Dashboard
        internal Grid PanelDashboard = new();
        internal TextBlock LblDuration = new();
        internal TextBlock LblLiveBitrate = new();
        internal TextBlock LblLiveSpeed = new();
        /// <summary>
        /// A 12×12 ellipse that starts gray, next to TxtLedSrt, which starts as "Sin conexión".
        /// </summary>
        internal Ellipse LedSrt = new();
        internal TextBlock LblIngesta = new();
        internal TextBlock TxtLedSrt = new();
        internal Button BtnBroadcast = new();
        /// <summary>
        /// Meter places this bar and PeakHoldL in the same Grid cell. The peak mark is 2 wide and
        /// left-aligned, and other code moves it along the bar.
        /// </summary>
        internal ProgressBar PbVuMeterLeft = new();
        internal Border PeakHoldL = new();
        internal ProgressBar PbVuMeterRight = new();
        internal Border PeakHoldR = new();
        /// <summary>
        /// Fixed at 26 high and clipped to its bounds, so LblCurrentSong, its only child, is cut
        /// off where it runs past either edge. Size changes go to MarqueeCanvas_SizeChanged.
        /// </summary>
        internal Canvas MarqueeCanvas = new();
        internal TextBlock LblCurrentSong = new();

        // Audio
        internal ScrollViewer PanelAudio = new();
        internal StackPanel PanelAudioCapture = new();
        internal RadioButton RbCaptureMode = new();
        internal RadioButton RbLoopbackMode = new();
        internal ComboBox CboAudioDevice = new();
        internal Button BtnRefreshDevices = new();
        /// <summary>
        /// No items are added here, unlike bitrate and frequency. All three share
        /// CboAudioParam_SelectionChanged.
        /// </summary>
        internal ComboBox CboCodec = new();
        internal ComboBox CboAudioProcessing = new();
        /// <summary>
        /// Ranges from -12 to 12, and BtnGainReset is labelled "0 dB".
        /// </summary>
        internal Slider SldGain = new();
        internal TextBlock LblGainVal = new();
        internal Button BtnGainReset = new();
        /// <summary>
        /// Each item carries its rate as an int Tag; for example, "128 kbps" has Tag 128.
        /// </summary>
        internal ComboBox CboBitrate = new();
        /// <summary>
        /// Tags are sample rates in Hz: 44100 and 48000.
        /// </summary>
        internal ComboBox CboFrequency = new();
        internal StackPanel PanelAudioOutput = new();
        internal ComboBox CboOutputDevice = new();
        internal Button BtnRefreshOutputs = new();

        // Server
        internal ScrollViewer PanelServer = new();
        internal TextBlock LblServerTitle = new();
        internal TextBlock LblServerSubtitle = new();
        internal ComboBox CboProtocolType = new();
        internal StackPanel PanelHostField = new();
        internal Label LblServerHost = new();
        /// <summary>
        /// Text fields report through LostFocus, so ServerField_Changed runs once per edit.
        /// PasswordBox fields use PasswordChanged and fire on every keystroke.
        /// </summary>
        internal TextBox TxtServerHost = new();
        internal StackPanel PanelPortField = new();
        /// <summary>
        /// NumberValidationTextBox screens typed input here, as it does for the other numeric
        /// boxes.
        /// </summary>
        internal TextBox TxtServerPort = new();
        internal TextBlock TxtRentatecHint = new();
        internal StackPanel PanelFirewall = new();
        internal Button BtnOpenFirewall = new();
        internal TextBlock LblFirewallStatus = new();
        internal StackPanel PanelMount = new();
        internal TextBox TxtMount = new();
        internal TextBlock TxtMountHint = new();
        internal StackPanel PanelSid = new();
        internal TextBox TxtSid = new();
        internal StackPanel PanelStreamKey = new();
        internal Label LblStreamKey = new();
        /// <summary>
        /// Shares PanelStreamKey with TxtStreamKeyPlain, which starts collapsed and has its own
        /// TextChanged handler.
        /// </summary>
        internal PasswordBox TxtStreamKey = new();
        internal TextBox TxtStreamKeyPlain = new();
        internal StackPanel PanelRentatecKey = new();
        internal PasswordBox TxtRentatecKey = new();
        /// <summary>
        /// Two equal columns: the user field in column 0, and the password in column 1 with a
        /// 6-unit left gap.
        /// </summary>
        internal Grid PanelIcecastAuth = new();
        internal TextBox TxtUsername = new();
        internal PasswordBox TxtPassword = new();
        internal StackPanel PanelShoutSourcePort = new();
        internal TextBox TxtShoutSourcePort = new();
        internal StackPanel PanelSrtAdvanced = new();
        /// <summary>
        /// Tags are "caller" and "listener". CboSrtKeyLen's Tags are strings, not ints: "0" for no
        /// encryption, "32" for AES-256.
        /// </summary>
        internal ComboBox CboSrtMode = new();
        internal TextBox TxtSrtLatency = new();
        internal Label LblSrtPassphrase = new();
        internal PasswordBox TxtSrtPassphrase = new();
        internal ComboBox CboSrtKeyLen = new();
        internal Label LblSrtStreamId = new();
        internal TextBox TxtSrtStreamId = new();
        internal TextBox TxtSrtCustomParams = new();
        internal Label LblUrlPreview = new();
        /// <summary>
        /// Read-only; the user cannot type into it.
        /// </summary>
        internal TextBox TxtUrlPreview = new();
        internal TextBlock TxtLocalIp = new();
        internal Button BtnTestConnection = new();
        internal TextBlock LblTestResult = new();

        // Metadata
        internal ScrollViewer PanelMetadata = new();
        /// <summary>
        /// A bordered hint that starts collapsed, separate from PanelMetadataContent.
        /// </summary>
        internal Border TxtMetaRxHint = new();
        internal StackPanel PanelMetadataContent = new();
        internal TextBox TxtMetadataFile = new();
        internal Button BtnBrowseMetadata = new();
        internal TextBlock LblCurrentSongTab = new();

        // Backup / failover
        internal ScrollViewer PanelRespaldo = new();
        /// <summary>
        /// Both Checked and Unchecked go to FailoverSetting_Changed, the same handler the two
        /// seconds boxes use on LostFocus.
        /// </summary>
        internal CheckBox ChkFailover = new();
        internal ListBox LstRxPlaylist = new();
        internal Button BtnRxAddUrl = new();
        internal Button BtnRxAddFiles = new();
        internal Button BtnRxAddFolder = new();
        internal Button BtnRxUp = new();
        internal Button BtnRxDown = new();
        internal Button BtnRxRemove = new();
        internal TextBlock LblRxPlaylist = new();
        internal TextBox TxtFailoverSeconds = new();
        internal TextBox TxtRxSilencio = new();
        internal CheckBox ChkRxEsperar = new();

        // System
        internal ScrollViewer PanelSystem = new();
        /// <summary>
        /// Despite the handler's name, it runs on Checked and Unchecked, not on Click.
        /// </summary>
        internal CheckBox ChkAutoStart = new();
        internal CheckBox ChkStartMinimized = new();
        internal CheckBox ChkMinimizeToTray = new();
        internal CheckBox ChkStationAutoStream = new();
        internal TextBox TxtAlertWebhook = new();
        /// <summary>
        /// All three items have a null Tag, so code reading this box has to go by Content or
        /// position.
        /// </summary>
        internal ComboBox CboBaseTheme = new();
        /// <summary>
        /// One item per AccentColors key, with Content only and no Tag.
        /// </summary>
        internal ComboBox CboTheme = new();
        internal Button BtnInlineInstall = new();

        // Console
        internal Grid PanelConsole = new();
        internal TextBox TxtConsole = new();

        // Record
        internal ScrollViewer PanelRecord = new();
        /// <summary>
        /// Read-only, so it changes only through BtnBrowseRecordFolder's handler.
        /// </summary>
        internal TextBox TxtRecordFolder = new();
        internal Button BtnBrowseRecordFolder = new();
        internal Button BtnOpenRecFolder = new();
        /// <summary>
        /// Tags are "mp3" and "aac". CboRecordBitrate's Tags are ints from 128 to 320.
        /// </summary>
        internal ComboBox CboRecordFormat = new();
        internal ComboBox CboRecordBitrate = new();
        internal TextBox TxtRecordTimer = new();
        internal Button BtnRecordToggle = new();
        internal TextBlock LblRecordStatus = new();
        internal TextBlock LblRecordFile = new();
        /// <summary>
        /// Fixed at 220 high. Its "Actualizar lista" button is a local of InitializeComponent, not
        /// a field.
        /// </summary>
        internal ListBox RecordingsList = new();
        internal TextBlock LblNoRecordings = new();

        // Donate
        internal Button BtnDonate = new();
        /// <summary>
        /// The render transform of the donate button's text, centered at (0.5, 0.5), so any scaling
        /// grows the heart from its middle.
        /// </summary>
        internal ScaleTransform HeartScale = new();

        // Downloader / install overlays
        internal Grid DownloaderOverlay = new();
        /// <summary>
        /// Overlay gives this grid a black veil with alpha 160, spans it over both rows and
        /// columns, and collapses it.
        /// </summary>
        internal ProgressBar PbDownload = new();
        internal TextBlock LblDownloadProgress = new();
        internal Grid InstallOverlay = new();
        internal Button BtnInstallConfirm = new();
        internal Button BtnInstallSkip = new();

        // Front mode overlay
        internal Grid FrontOverlay = new();
        /// <summary>
        /// FrontOverlay also spans the whole grid and starts collapsed; its background follows
        /// WindowBackground, so it hides what lies beneath.
        /// </summary>
        internal TextBlock TxtFrontStation = new();
        internal TextBlock TxtFrontUser = new();
        internal Border FrontStatusChip = new();
        internal Ellipse FrontDot = new();
        internal TextBlock TxtFrontStatus = new();
        internal TextBlock TxtFrontTime = new();
        /// <summary>
        /// Starts at width 0 inside an 8-high track, so it shows as empty until other code sets its
        /// width.
        /// </summary>
        internal Border FrontVuL = new();
        internal Border FrontVuR = new();
        internal Button BtnFrontStart = new();
        internal TextBlock TxtFrontSong = new();
        internal TextBlock TxtFrontListeners = new();
        /// <summary>
        /// Starts collapsed, with the player button in column 0 and the copy button in column 1.
        /// </summary>
        internal Grid FrontRentatecRow = new();
        internal Button BtnFrontPlayer = new();
        internal Button BtnFrontCopy = new();
        internal Button BtnFrontAdvanced = new();

        // ============================================================
        // LAYOUT: STRUCTURE AND EVENT WIRING
        // ============================================================
        public void InitializeComponent()
        {
            // Window
            Title = "EvvaDor";
            Width = 1000;
            Height = 680;
            MinWidth = 720;
            MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Los colores son recursos dinámicos de Themes/Colors.*.xaml: siguen al cambio de tema.
            SetResourceReference(BackgroundProperty, "WindowBackground");
            SetResourceReference(ForegroundProperty, "PrimaryText");
            StateChanged += Window_StateChanged;
            Closing += Window_Closing;

            // Estilos implícitos: el texto de estos controles sigue al tema (el estilo de Windows lo
            // fija en negro); los botones llevan algo de relleno.
            Resources.Add(typeof(Button), Styled(typeof(Button), (PaddingProperty, new Thickness(10, 3, 10, 3))));
            Resources.Add(typeof(CheckBox), Styled(typeof(CheckBox), (ForegroundProperty, new DynamicResourceExtension("PrimaryText"))));
            Resources.Add(typeof(RadioButton), Styled(typeof(RadioButton), (ForegroundProperty, new DynamicResourceExtension("PrimaryText"))));
            Resources.Add(typeof(Label), Styled(typeof(Label), (ForegroundProperty, new DynamicResourceExtension("PrimaryText")),
                (PaddingProperty, new Thickness(0, 10, 0, 3))));
            Resources.Add(typeof(ListBox), Styled(typeof(ListBox), (ForegroundProperty, new DynamicResourceExtension("PrimaryText")),
                (BackgroundProperty, new DynamicResourceExtension("PanelBackground"))));

            // Fila 0: el menú; fila 1: la barra lateral (columna 0) y el contenido (columna 1).
            SidebarColumn.Width = new GridLength(230);
            MainContentGrid.ColumnDefinitions.Add(SidebarColumn);
            MainContentGrid.ColumnDefinitions.Add(new ColumnDefinition());
            MainContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            MainContentGrid.RowDefinitions.Add(new RowDefinition());
            Content = MainContentGrid;

            // Main menu
            var mainMenu = new Menu();
            var menuFile = new MenuItem { Header = "_Archivo" };
            var menuStations = new MenuItem { Header = "_Estaciones" };
            var menuBroadcast = new MenuItem { Header = "_Transmisión" };
            var menuView = new MenuItem { Header = "_Ver" };
            var menuHelp = new MenuItem { Header = "Ay_uda" };
            mainMenu.Items.Add(menuFile);
            mainMenu.Items.Add(menuStations);
            mainMenu.Items.Add(menuBroadcast);
            mainMenu.Items.Add(menuView);
            mainMenu.Items.Add(menuHelp);

            var menuSaveConfig = new MenuItem { Header = "_Guardar ajustes" };
            menuSaveConfig.Click += BtnSaveConfig_Click;
            menuFile.Items.Add(menuSaveConfig);

            var menuImportConfig = new MenuItem { Header = "_Importar configuración…" };
            menuImportConfig.Click += BtnImportConfig_Click;
            menuFile.Items.Add(menuImportConfig);

            var menuExportConfig = new MenuItem { Header = "_Exportar configuración…" };
            menuExportConfig.Click += BtnExportConfig_Click;
            menuFile.Items.Add(menuExportConfig);

            menuFile.Items.Add(new Separator());
            var menuExit = new MenuItem { Header = "_Salir" };
            menuExit.Click += Menu_Exit_Click;
            menuFile.Items.Add(menuExit);

            var menuAddStation = new MenuItem { Header = "_Agregar estación…" };
            menuAddStation.Click += BtnAddStation_Click;
            menuStations.Items.Add(menuAddStation);

            var menuRenameStation = new MenuItem { Header = "_Renombrar…" };
            menuRenameStation.Click += BtnRenameStation_Click;
            menuStations.Items.Add(menuRenameStation);

            var menuDuplicateStation = new MenuItem { Header = "_Duplicar" };
            menuDuplicateStation.Click += BtnDuplicateStation_Click;
            menuStations.Items.Add(menuDuplicateStation);

            var menuDeleteStation = new MenuItem { Header = "_Eliminar" };
            menuDeleteStation.Click += BtnDeleteStation_Click;
            menuStations.Items.Add(menuDeleteStation);

            var menuStartActive = new MenuItem { Header = "_Iniciar la estación activa" };
            menuStartActive.Click += Menu_StartActive_Click;
            menuBroadcast.Items.Add(menuStartActive);

            var menuStopActive = new MenuItem { Header = "_Detener la estación activa" };
            menuStopActive.Click += Menu_StopActive_Click;
            menuBroadcast.Items.Add(menuStopActive);

            var menuStopAll = new MenuItem { Header = "Detener _todas" };
            menuStopAll.Click += Menu_StopAll_Click;
            menuBroadcast.Items.Add(menuStopAll);

            var menuTabAudio = new MenuItem { Header = "_Audio" };
            menuTabAudio.Click += Menu_TabAudio_Click;
            menuView.Items.Add(menuTabAudio);

            var menuTabServer = new MenuItem { Header = "_Servidor" };
            menuTabServer.Click += Menu_TabServer_Click;
            menuView.Items.Add(menuTabServer);

            MenuItemMetadata.Header = "_Metadatos";
            MenuItemMetadata.Click += Menu_TabMetadata_Click;
            menuView.Items.Add(MenuItemMetadata);

            MenuItemRespaldo.Header = "_Respaldo";
            MenuItemRespaldo.Click += Menu_TabRespaldo_Click;
            menuView.Items.Add(MenuItemRespaldo);

            var menuTabRecord = new MenuItem { Header = "_Grabación" };
            menuTabRecord.Click += Menu_TabRecord_Click;
            menuView.Items.Add(menuTabRecord);

            var menuTabSystem = new MenuItem { Header = "Siste_ma" };
            menuTabSystem.Click += Menu_TabSystem_Click;
            menuView.Items.Add(menuTabSystem);

            var menuTabConsole = new MenuItem { Header = "_Consola" };
            menuTabConsole.Click += Menu_TabConsole_Click;
            menuView.Items.Add(menuTabConsole);

            menuView.Items.Add(new Separator());
            var menuFrontMode = new MenuItem { Header = "Modo sim_ple" };
            menuFrontMode.Click += Menu_FrontMode_Click;
            menuView.Items.Add(menuFrontMode);

            var menuDownloads = new MenuItem { Header = "_Descargas" };
            menuDownloads.Click += Menu_Downloads_Click;
            menuHelp.Items.Add(menuDownloads);

            var menuDonate = new MenuItem { Header = "D_onar" };
            menuDonate.Click += BtnDonate_Click;
            menuHelp.Items.Add(menuDonate);

            var menuElvevan = new MenuItem { Header = "_Sitio del desarrollador" };
            menuElvevan.Click += Menu_Elvevan_Click;
            menuHelp.Items.Add(menuElvevan);

            menuHelp.Items.Add(new Separator());
            var menuAbout = new MenuItem { Header = "_Acerca de EvvaDor" };
            menuAbout.Click += Menu_About_Click;
            menuHelp.Items.Add(menuAbout);

            Grid.SetColumnSpan(mainMenu, 2);
            MainContentGrid.Children.Add(mainMenu);

            // Stations sidebar
            BtnAddStation.Click += BtnAddStation_Click;
            BtnRenameStation.Click += BtnRenameStation_Click;
            BtnDuplicateStation.Click += BtnDuplicateStation_Click;
            BtnDeleteStation.Click += BtnDeleteStation_Click;
            StationsList.SelectionChanged += StationsList_SelectionChanged;

            // Header
            BtnUpdateNow.Click += BtnUpdateNow_Click;
            BtnModeTx.Click += BtnModeTx_Click;
            BtnModeRx.Click += BtnModeRx_Click;

            // Tabs
            BtnTabDashboard.Click += BtnTab_Click;
            BtnTabAudio.Click += BtnTab_Click;
            BtnTabServer.Click += BtnTab_Click;
            BtnTabRespaldo.Click += BtnTab_Click;
            BtnTabMetadata.Click += BtnTab_Click;
            BtnTabSystem.Click += BtnTab_Click;
            BtnTabRecord.Click += BtnTab_Click;
            BtnTabConsole.Click += BtnTab_Click;

            // Dashboard
            BtnBroadcast.Click += BtnToggleStream_Click;
            MarqueeCanvas.SizeChanged += MarqueeCanvas_SizeChanged;

            // Audio
            RbCaptureMode.Checked += AudioMode_Changed;
            RbLoopbackMode.Checked += AudioMode_Changed;
            CboAudioDevice.SelectionChanged += CboAudioDevice_SelectionChanged;
            BtnRefreshDevices.Click += BtnRefreshDevices_Click;
            CboCodec.SelectionChanged += CboAudioParam_SelectionChanged;
            CboAudioProcessing.SelectionChanged += CboAudioProcessing_Changed;
            SldGain.ValueChanged += SldGain_Changed;
            BtnGainReset.Click += BtnGainReset_Click;
            CboBitrate.SelectionChanged += CboAudioParam_SelectionChanged;
            CboFrequency.SelectionChanged += CboAudioParam_SelectionChanged;
            CboOutputDevice.SelectionChanged += CboOutputDevice_SelectionChanged;
            BtnRefreshOutputs.Click += BtnRefreshOutputs_Click;

            // Server
            CboProtocolType.SelectionChanged += CboProtocolType_SelectionChanged;
            TxtServerHost.LostFocus += ServerField_Changed;
            TxtServerPort.PreviewTextInput += NumberValidationTextBox;
            TxtServerPort.LostFocus += ServerField_Changed;
            BtnOpenFirewall.Click += BtnOpenFirewall_Click;
            TxtMount.LostFocus += ServerField_Changed;
            TxtSid.LostFocus += ServerField_Changed;
            TxtStreamKey.PasswordChanged += ServerField_Changed;
            TxtStreamKeyPlain.TextChanged += TxtStreamKeyPlain_TextChanged;
            TxtRentatecKey.PasswordChanged += ServerField_Changed;
            TxtUsername.LostFocus += ServerField_Changed;
            TxtPassword.PasswordChanged += ServerField_Changed;
            TxtShoutSourcePort.PreviewTextInput += NumberValidationTextBox;
            TxtShoutSourcePort.LostFocus += ServerField_Changed;
            CboSrtMode.SelectionChanged += CboSrtOption_Changed;
            TxtSrtLatency.PreviewTextInput += NumberValidationTextBox;
            TxtSrtLatency.LostFocus += ServerField_Changed;
            TxtSrtPassphrase.PasswordChanged += ServerField_Changed;
            CboSrtKeyLen.SelectionChanged += CboSrtOption_Changed;
            TxtSrtStreamId.LostFocus += ServerField_Changed;
            TxtSrtCustomParams.LostFocus += ServerField_Changed;
            BtnTestConnection.Click += BtnTestConnection_Click;

            // Metadata
            BtnBrowseMetadata.Click += BtnBrowseMetadata_Click;

            // Backup / failover
            ChkFailover.Checked += FailoverSetting_Changed;
            ChkFailover.Unchecked += FailoverSetting_Changed;
            LstRxPlaylist.SelectionChanged += LstRxPlaylist_SelectionChanged;
            BtnRxAddUrl.Click += BtnRxAddUrl_Click;
            BtnRxAddFiles.Click += BtnRxAddFiles_Click;
            BtnRxAddFolder.Click += BtnRxAddFolder_Click;
            BtnRxUp.Click += BtnRxUp_Click;
            BtnRxDown.Click += BtnRxDown_Click;
            BtnRxRemove.Click += BtnRxRemove_Click;
            TxtFailoverSeconds.PreviewTextInput += NumberValidationTextBox;
            TxtFailoverSeconds.LostFocus += FailoverSetting_Changed;
            TxtRxSilencio.PreviewTextInput += NumberValidationTextBox;
            TxtRxSilencio.LostFocus += FailoverSetting_Changed;
            ChkRxEsperar.Checked += FailoverSetting_Changed;
            ChkRxEsperar.Unchecked += FailoverSetting_Changed;

            // System
            ChkAutoStart.Checked += ChkAutoStart_Click;
            ChkAutoStart.Unchecked += ChkAutoStart_Click;
            ChkStartMinimized.Checked += ChkSystemSetting_Changed;
            ChkStartMinimized.Unchecked += ChkSystemSetting_Changed;
            ChkMinimizeToTray.Checked += ChkSystemSetting_Changed;
            ChkMinimizeToTray.Unchecked += ChkSystemSetting_Changed;
            ChkStationAutoStream.Checked += ChkSystemSetting_Changed;
            ChkStationAutoStream.Unchecked += ChkSystemSetting_Changed;
            TxtAlertWebhook.LostFocus += ChkSystemSetting_Changed;
            CboBaseTheme.SelectionChanged += CboBaseTheme_SelectionChanged;
            CboTheme.SelectionChanged += CboTheme_SelectionChanged;
            BtnInlineInstall.Click += BtnInlineInstall_Click;

            // Record
            BtnBrowseRecordFolder.Click += BtnBrowseRecordFolder_Click;
            BtnOpenRecFolder.Click += BtnOpenRecFolder_Click;
            CboRecordFormat.SelectionChanged += RecordSetting_Changed;
            CboRecordBitrate.SelectionChanged += RecordSetting_Changed;
            TxtRecordTimer.PreviewTextInput += NumberValidationTextBox;
            TxtRecordTimer.LostFocus += RecordSetting_Changed;
            BtnRecordToggle.Click += BtnRecordToggle_Click;

            var btnRefreshRecordings = new Button();
            btnRefreshRecordings.Click += BtnRefreshRecordings_Click;

            // Donate
            BtnDonate.Click += BtnDonate_Click;

            var btnGetStreaming = new Button();
            btnGetStreaming.Click += BtnGetStreaming_Click;

            // Install overlay
            BtnInstallConfirm.Click += BtnInstallConfirm_Click;
            BtnInstallSkip.Click += BtnInstallSkip_Click;

            // Front mode overlay
            BtnFrontStart.Click += BtnFrontStart_Click;
            BtnFrontPlayer.Click += BtnFrontPlayer_Click;
            BtnFrontCopy.Click += BtnFrontCopy_Click;
            BtnFrontAdvanced.Click += BtnFrontAdvanced_Click;

            // ── Listas: el código compara su Tag (o su Content) con la configuración ──
            foreach (int kbps in new[] { 32, 48, 64, 96, 128, 160, 192, 256, 320 })
                CboBitrate.Items.Add(new ComboBoxItem { Content = kbps + " kbps", Tag = kbps });
            Items(CboFrequency, ("44.1 kHz", 44100), ("48 kHz", 48000));
            Items(CboAudioProcessing, ("Directo", "off"), ("Nivelado", "normalize"), ("Radio", "compress"));
            Items(CboBaseTheme, ("Sistema", null), ("Claro", null), ("Oscuro", null));
            foreach (string accent in AccentColors.Keys)
                CboTheme.Items.Add(new ComboBoxItem { Content = accent });
            Items(CboSrtMode, ("Caller (se conecta al otro equipo)", "caller"), ("Listener (espera la conexión)", "listener"));
            Items(CboSrtKeyLen, ("Sin cifrado", "0"), ("AES-128", "16"), ("AES-192", "24"), ("AES-256", "32"));
            Items(CboRecordFormat, ("MP3", "mp3"), ("AAC (m4a)", "aac"));
            foreach (int kbps in new[] { 128, 192, 256, 320 })
                CboRecordBitrate.Items.Add(new ComboBoxItem { Content = kbps + " kbps", Tag = kbps });

            // ── Barra lateral: las estaciones ──
            Hint(LblStationCount, "");
            StationsList.BorderThickness = new Thickness(0);
            StationsList.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            ScrollViewer.SetHorizontalScrollBarVisibility(StationsList, ScrollBarVisibility.Disabled);
            StationsList.ItemTemplate = StationRowTemplate();
            var sidebarTop = Fill(new StackPanel { Margin = new Thickness(10) },
                new TextBlock { Text = "Estaciones", FontSize = 15, FontWeight = FontWeights.Bold },
                LblStationCount,
                Row(Text(BtnAddStation, "+ Nueva"), Text(BtnRenameStation, "Renombrar"),
                    Text(BtnDuplicateStation, "Duplicar"), Text(BtnDeleteStation, "Eliminar")));
            DockPanel.SetDock(sidebarTop, Dock.Top);
            var sidebar = Box(new Border(), Fill(new DockPanel(), sidebarTop, StationsList), new Thickness(0, 0, 1, 0));
            Grid.SetRow(sidebar, 1);
            MainContentGrid.Children.Add(sidebar);

            // ── Cabecera: estado al aire, función de la estación, actualización, donación ──
            LiveDot.Width = LiveDot.Height = 10;
            LiveDot.Fill = Brushes.Gray;
            LiveDot.Margin = new Thickness(0, 0, 6, 0);
            LiveDot.VerticalAlignment = VerticalAlignment.Center;
            LiveText.Text = "FUERA DEL AIRE";
            LiveText.FontWeight = FontWeights.Bold;
            LiveBadge.CornerRadius = new CornerRadius(10);
            LiveBadge.Padding = new Thickness(10, 2, 10, 2);
            Box(LiveBadge, Fill(new StackPanel { Orientation = Orientation.Horizontal }, LiveDot, LiveText), new Thickness(1));
            BtnUpdateNow.Visibility = Visibility.Collapsed;
            BtnDonate.Content = new TextBlock { Text = "♥ Donar", RenderTransform = HeartScale, RenderTransformOrigin = new Point(0.5, 0.5) };
            var headerRight = Row(Text(BtnUpdateNow, "Actualizar ahora"), Text(btnGetStreaming, "Obtener streaming"), BtnDonate);
            DockPanel.SetDock(headerRight, Dock.Right);
            var header = Box(new Border { Padding = new Thickness(10, 2, 10, 6) },
                Fill(new DockPanel(), headerRight, Row(LiveBadge, Text(BtnModeTx, "Emisor"), Text(BtnModeRx, "Receptor"))),
                new Thickness(0, 0, 0, 1));
            DockPanel.SetDock(header, Dock.Top);

            // ── Pestañas: ShowTab pone Tag "Active" en la elegida y el estilo la resalta ──
            var tabStyle = Styled(typeof(Button), (PaddingProperty, new Thickness(12, 5, 12, 5)), (MarginProperty, new Thickness(0, 0, 4, 0)));
            var activeTab = new Trigger { Property = TagProperty, Value = "Active" };
            activeTab.Setters.Add(new Setter(BackgroundProperty, new DynamicResourceExtension("SelectionBrush")));
            activeTab.Setters.Add(new Setter(ForegroundProperty, Brushes.White));
            activeTab.Setters.Add(new Setter(FontWeightProperty, FontWeights.Bold));
            tabStyle.Triggers.Add(activeTab);
            BtnModeTx.Style = BtnModeRx.Style = tabStyle;
            var tabs = new WrapPanel { Margin = new Thickness(16, 10, 16, 0) };
            DockPanel.SetDock(tabs, Dock.Top);
            foreach (var (tab, text) in new[] { (BtnTabDashboard, "Panel"), (BtnTabAudio, "Audio"), (BtnTabServer, "Servidor"),
                (BtnTabRespaldo, "Respaldo"), (BtnTabMetadata, "Metadatos"), (BtnTabSystem, "Sistema"),
                (BtnTabRecord, "Grabación"), (BtnTabConsole, "Consola") })
            {
                tab.Content = text;
                tab.Style = tabStyle;
                tabs.Children.Add(tab);
            }

            // ── Panel: transmisión, estadísticas, conexión, vúmetro y canción ──
            BtnBroadcast.Content = "▶ Iniciar transmisión";
            BtnBroadcast.FontSize = 16;
            BtnBroadcast.Padding = new Thickness(24, 8, 24, 8);
            BtnBroadcast.HorizontalAlignment = HorizontalAlignment.Left;
            LblDuration.Text = "00:00:00";
            LblLiveBitrate.Text = LblLiveSpeed.Text = "—";
            LedSrt.Width = LedSrt.Height = 12;
            LedSrt.Fill = Brushes.Gray;
            TxtLedSrt.Text = "Sin conexión";
            MarqueeCanvas.Height = 26;
            MarqueeCanvas.ClipToBounds = true;
            LblCurrentSong.FontSize = 16;
            MarqueeCanvas.Children.Add(LblCurrentSong);
            PanelDashboard.Children.Add(Fill(new StackPanel { Margin = new Thickness(16) },
                BtnBroadcast,
                Row(Stat("Tiempo al aire", LblDuration), Stat("Bitrate", LblLiveBitrate), Stat("Velocidad", LblLiveSpeed)),
                Caption("Conexión"), Row(LedSrt, TxtLedSrt), Hint(LblIngesta, ""),
                Caption("Nivel de audio"), Meter("L", PbVuMeterLeft, PeakHoldL), Meter("R", PbVuMeterRight, PeakHoldR),
                Caption("Suena ahora"), MarqueeCanvas));

            // ── Audio: PanelAudioCapture es lo del emisor; PanelAudioOutput, lo del receptor ──
            SldGain.Minimum = -12;
            SldGain.Maximum = 12;
            SldGain.Width = 220;
            Form(PanelAudio,
                Fill(PanelAudioCapture,
                    // "Capture" toma un dispositivo de salida (lo que suena); el otro modo, una entrada.
                    Caption("Fuente de audio"),
                    Row(Text(RbCaptureMode, "Lo que suena en este PC"), Text(RbLoopbackMode, "Entrada (micrófono o línea)")),
                    Caption("Dispositivo"), Beside(CboAudioDevice, Text(BtnRefreshDevices, "Actualizar")),
                    Caption("Códec"), CboCodec,
                    Caption("Bitrate"), CboBitrate,
                    Caption("Frecuencia de muestreo"), CboFrequency,
                    Caption("Procesamiento"), CboAudioProcessing,
                    Caption("Ganancia"), Row(SldGain, LblGainVal, Text(BtnGainReset, "0 dB"))),
                Fill(PanelAudioOutput,
                    Caption("Salida de audio (dónde suena lo recibido)"),
                    Beside(CboOutputDevice, Text(BtnRefreshOutputs, "Actualizar"))));

            // ── Servidor: cada subpanel se muestra según el protocolo y la función ──
            LblServerTitle.Text = "Servidor";
            LblServerTitle.FontSize = 16;
            LblServerTitle.FontWeight = FontWeights.Bold;
            LblServerTitle.Margin = new Thickness(0, 6, 0, 0);
            LblServerHost.Content = "Servidor (dominio o IP)";
            LblStreamKey.Content = "Clave de transmisión";
            LblSrtPassphrase.Content = "Contraseña SRT (passphrase)";
            LblSrtStreamId.Content = "Stream ID";
            LblUrlPreview.Content = "Dirección resultante";
            TxtUrlPreview.IsReadOnly = true;
            TxtStreamKeyPlain.Visibility = Visibility.Collapsed;
            PanelIcecastAuth.ColumnDefinitions.Add(new ColumnDefinition());
            PanelIcecastAuth.ColumnDefinitions.Add(new ColumnDefinition());
            var icecastPass = Fill(new StackPanel { Margin = new Thickness(6, 0, 0, 0) }, Caption("Contraseña"), TxtPassword);
            Grid.SetColumn(icecastPass, 1);
            Form(PanelServer,
                LblServerTitle, Hint(LblServerSubtitle, "Adónde envía (o de dónde recibe) la señal esta estación."),
                Caption("Protocolo"), CboProtocolType,
                Fill(PanelHostField, LblServerHost, TxtServerHost),
                Fill(PanelPortField, Caption("Puerto"), TxtServerPort),
                Hint(TxtRentatecHint, "RENTATEC ya sabe el servidor y el puerto: basta con el token o el usuario de tu panel."),
                Fill(PanelFirewall, Row(Text(BtnOpenFirewall, "Abrir el puerto en el firewall"), LblFirewallStatus)),
                Fill(PanelMount, Caption("Punto de montaje"), TxtMount, Hint(TxtMountHint, "Por ejemplo /stream")),
                Fill(PanelSid, Caption("SID (Shoutcast v2)"), TxtSid),
                Fill(PanelStreamKey, LblStreamKey, TxtStreamKey, TxtStreamKeyPlain),
                Fill(PanelRentatecKey, Caption("Clave RENTATEC (si no va en el token)"), TxtRentatecKey),
                Fill(PanelIcecastAuth, Fill(new StackPanel(), Caption("Usuario"), TxtUsername), icecastPass),
                Fill(PanelShoutSourcePort, Caption("Puerto de origen (vacío = el del servidor)"), TxtShoutSourcePort),
                Fill(PanelSrtAdvanced,
                    Caption("Modo SRT"), CboSrtMode,
                    Caption("Latencia (ms)"), TxtSrtLatency,
                    LblSrtPassphrase, TxtSrtPassphrase,
                    Caption("Cifrado"), CboSrtKeyLen,
                    LblSrtStreamId, TxtSrtStreamId,
                    Caption("Parámetros SRT extra (clave=valor&…)"), TxtSrtCustomParams),
                LblUrlPreview, TxtUrlPreview, Hint(TxtLocalIp, ""),
                Row(Text(BtnTestConnection, "Probar conexión"), LblTestResult));

            // ── Metadatos ──
            TxtMetaRxHint.Padding = new Thickness(10);
            TxtMetaRxHint.Visibility = Visibility.Collapsed;
            Box(TxtMetaRxHint, Hint(new TextBlock(), "En modo receptor el título llega con la señal del emisor: aquí no hay nada que configurar."), new Thickness(1));
            Form(PanelMetadata,
                TxtMetaRxHint,
                Fill(PanelMetadataContent,
                    Caption("Archivo con el título actual (lo escribe tu programa de emisión)"),
                    Beside(TxtMetadataFile, Text(BtnBrowseMetadata, "Examinar…")),
                    Caption("Suena ahora"), LblCurrentSongTab));

            // ── Respaldo (lista del receptor) ──
            LblRxPlaylist.Text = "Lista de respaldo";
            LblRxPlaylist.Margin = new Thickness(0, 10, 0, 3);
            LstRxPlaylist.Height = 200;
            Form(PanelRespaldo,
                Text(ChkFailover, "Pasar a la lista de respaldo cuando cae la señal"),
                Caption("Segundos sin señal antes de pasar a la fuente siguiente"), TxtFailoverSeconds,
                Caption("Segundos en silencio que cuentan como caída (0 = no vigilar)"), TxtRxSilencio,
                Text(ChkRxEsperar, "Al volver la señal, esperar a que termine la canción"),
                LblRxPlaylist, LstRxPlaylist,
                Row(Text(BtnRxAddUrl, "+ URL"), Text(BtnRxAddFiles, "+ Archivos"), Text(BtnRxAddFolder, "+ Carpeta"),
                    Text(BtnRxUp, "▲"), Text(BtnRxDown, "▼"), Text(BtnRxRemove, "Quitar")));

            // ── Sistema ──
            Form(PanelSystem,
                Text(ChkAutoStart, "Iniciar con Windows"),
                Text(ChkStartMinimized, "Iniciar minimizado en la bandeja"),
                Text(ChkMinimizeToTray, "Al minimizar o cerrar, seguir en la bandeja"),
                Text(ChkStationAutoStream, "Iniciar esta estación al abrir el programa"),
                Caption("Webhook de alertas (URL; vacío = sin alertas)"), TxtAlertWebhook,
                Caption("Tema"), CboBaseTheme,
                Caption("Color de acento"), CboTheme,
                Caption("Instalación"), Row(Text(BtnInlineInstall, "Instalar en este equipo…")));

            // ── Grabación ──
            TxtRecordFolder.IsReadOnly = true;
            LblRecordStatus.Text = "Sin grabar";
            LblNoRecordings.Text = "Todavía no hay grabaciones.";
            RecordingsList.Height = 220;
            Form(PanelRecord,
                Caption("Carpeta de grabación"),
                Beside(TxtRecordFolder, Text(BtnBrowseRecordFolder, "Examinar…"), Text(BtnOpenRecFolder, "Abrir")),
                Caption("Formato"), CboRecordFormat,
                Caption("Bitrate"), CboRecordBitrate,
                Caption("Detener a los … minutos (0 = sin límite)"), TxtRecordTimer,
                Row(Text(BtnRecordToggle, "● Grabar"), LblRecordStatus), Hint(LblRecordFile, ""),
                Caption("Grabaciones"), LblNoRecordings, RecordingsList,
                Row(Text(btnRefreshRecordings, "Actualizar lista")));

            // ── Consola ──
            TxtConsole.IsReadOnly = true;
            TxtConsole.TextWrapping = TextWrapping.Wrap;
            TxtConsole.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            TxtConsole.FontFamily = new FontFamily("Consolas");
            TxtConsole.Margin = new Thickness(16);
            TxtConsole.SetResourceReference(BackgroundProperty, "InputBackground");
            TxtConsole.SetResourceReference(ForegroundProperty, "PrimaryText");
            PanelConsole.Children.Add(TxtConsole);

            // Las pestañas ocupan la misma celda; ShowTab deja visible una sola.
            var panels = Fill(new Grid(), PanelDashboard, PanelAudio, PanelServer, PanelRespaldo,
                PanelMetadata, PanelSystem, PanelRecord, PanelConsole);
            var content = Fill(new DockPanel(), header, tabs, panels);
            Grid.SetRow(content, 1);
            Grid.SetColumn(content, 1);
            MainContentGrid.Children.Add(content);

            // ── Pantalla simple (encima de todo salvo las otras capas) ──
            foreach (var big in new[] { TxtFrontStation, TxtFrontTime })
            {
                big.FontSize = 28;
                big.FontWeight = FontWeights.Bold;
            }
            FrontDot.Width = FrontDot.Height = 10;
            FrontDot.Fill = Brushes.Gray;
            FrontDot.Margin = new Thickness(0, 0, 6, 0);
            FrontDot.VerticalAlignment = VerticalAlignment.Center;
            FrontStatusChip.CornerRadius = new CornerRadius(12);
            FrontStatusChip.Padding = new Thickness(12, 3, 12, 3);
            Box(FrontStatusChip, Fill(new StackPanel { Orientation = Orientation.Horizontal }, FrontDot, TxtFrontStatus), new Thickness(1));
            TxtFrontTime.Text = "00:00:00";
            TxtFrontSong.TextWrapping = TextWrapping.Wrap;
            TxtFrontSong.TextAlignment = TextAlignment.Center;
            BtnFrontStart.Content = "▶ Iniciar";
            BtnFrontStart.FontSize = 18;
            BtnFrontStart.Padding = new Thickness(30, 8, 30, 8);
            FrontRentatecRow.ColumnDefinitions.Add(new ColumnDefinition());
            FrontRentatecRow.ColumnDefinitions.Add(new ColumnDefinition());
            FrontRentatecRow.Visibility = Visibility.Collapsed;
            BtnFrontCopy.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(BtnFrontCopy, 1);
            Fill(FrontRentatecRow, Text(BtnFrontPlayer, "Abrir el reproductor"), Text(BtnFrontCopy, "Copiar el enlace"));
            var front = Fill(new StackPanel { Width = 380, VerticalAlignment = VerticalAlignment.Center },
                TxtFrontStation, Hint(TxtFrontUser, ""), FrontStatusChip, TxtFrontTime,
                VuTrack(FrontVuL), VuTrack(FrontVuR), BtnFrontStart, TxtFrontSong, Hint(TxtFrontListeners, ""),
                FrontRentatecRow, Text(BtnFrontAdvanced, "Modo avanzado"));
            foreach (FrameworkElement fe in front.Children)
            {
                if (fe.Margin == default) fe.Margin = new Thickness(0, 6, 0, 6);
                if (fe is TextBlock or Button || fe == FrontStatusChip) fe.HorizontalAlignment = HorizontalAlignment.Center;
            }
            FrontOverlay.SetResourceReference(Panel.BackgroundProperty, "WindowBackground");
            FrontOverlay.Visibility = Visibility.Collapsed;
            Grid.SetRowSpan(FrontOverlay, 2);
            Grid.SetColumnSpan(FrontOverlay, 2);
            FrontOverlay.Children.Add(front);
            MainContentGrid.Children.Add(FrontOverlay);

            // ── Descarga de FFmpeg e instalación: tarjetas sobre un velo ──
            PbDownload.Width = 320;
            PbDownload.Height = 14;
            PbDownload.Margin = new Thickness(0, 10, 0, 6);
            LblDownloadProgress.Text = "Preparando la descarga…";
            MainContentGrid.Children.Add(Overlay(DownloaderOverlay,
                new TextBlock { Text = "Descargando FFmpeg", FontSize = 15, FontWeight = FontWeights.Bold },
                PbDownload, LblDownloadProgress));
            MainContentGrid.Children.Add(Overlay(InstallOverlay,
                new TextBlock { Text = "Instalar EvvaDor", FontSize = 15, FontWeight = FontWeights.Bold },
                new TextBlock { Text = "El programa se está ejecutando fuera de su carpeta de instalación. ¿Instalarlo en este equipo? Se volverá a abrir desde allí.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 6) },
                Row(Text(BtnInstallConfirm, "Instalar"), Text(BtnInstallSkip, "Ahora no"))));

            // ── Ayudantes de la disposición ──

            // Fila de una estación: punto de estado, nombre, StatusLine y el botón de encender/apagar
            // (su DataContext es la Station de la fila).
            DataTemplate StationRowTemplate()
            {
                var toggle = new FrameworkElementFactory(typeof(Button));
                toggle.SetValue(DockPanel.DockProperty, Dock.Right);
                toggle.SetValue(FrameworkElement.WidthProperty, 30.0);
                toggle.SetValue(Control.PaddingProperty, new Thickness(0));
                toggle.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                toggle.SetBinding(ContentControl.ContentProperty, new Binding(nameof(Station.ToggleLabel)));
                toggle.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(BtnStationToggle_PreviewDown));
                toggle.AddHandler(Button.ClickEvent, new RoutedEventHandler(BtnStationToggle_Click));

                var dot = new FrameworkElementFactory(typeof(Ellipse));
                dot.SetValue(FrameworkElement.WidthProperty, 10.0);
                dot.SetValue(FrameworkElement.HeightProperty, 10.0);
                dot.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
                dot.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                dot.SetBinding(Shape.FillProperty, new Binding(nameof(Station.LiveBrush)));

                var name = new FrameworkElementFactory(typeof(TextBlock));
                name.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
                name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                name.SetBinding(TextBlock.TextProperty, new Binding(nameof(Station.Name)));
                var status = new FrameworkElementFactory(typeof(TextBlock));
                status.SetValue(TextBlock.FontSizeProperty, 11.0);
                status.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                status.SetBinding(TextBlock.TextProperty, new Binding(nameof(Station.StatusLine)));
                var texts = new FrameworkElementFactory(typeof(StackPanel));
                texts.AppendChild(name);
                texts.AppendChild(status);

                var row = new FrameworkElementFactory(typeof(DockPanel));
                row.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 4, 2, 4));
                row.AppendChild(toggle);
                row.AppendChild(dot);
                row.AppendChild(texts);
                return new DataTemplate(typeof(Station)) { VisualTree = row };
            }

            static Style Styled(Type type, params (DependencyProperty property, object value)[] setters)
            {
                var style = new Style(type);
                foreach (var (property, value) in setters) style.Setters.Add(new Setter(property, value));
                return style;
            }

            static T Fill<T>(T panel, params UIElement[] children) where T : Panel
            {
                foreach (var child in children) panel.Children.Add(child);
                return panel;
            }

            static T Text<T>(T control, object content) where T : ContentControl
            {
                control.Content = content;
                if (control is CheckBox or RadioButton) control.Margin = new Thickness(0, 8, 12, 0);
                return control;
            }

            // Etiqueta de un campo, encima de su control.
            static TextBlock Caption(string text) => new() { Text = text, Margin = new Thickness(0, 10, 0, 3) };

            // Texto de ayuda o de estado, en el color secundario del tema.
            static TextBlock Hint(TextBlock block, string text)
            {
                block.Text = text;
                block.TextWrapping = TextWrapping.Wrap;
                if (block.Margin == default) block.Margin = new Thickness(0, 4, 0, 0);
                block.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryText");
                return block;
            }

            // Controles en fila (pasan a la línea siguiente si no caben).
            static WrapPanel Row(params UIElement[] items)
            {
                foreach (var fe in items.OfType<FrameworkElement>())
                {
                    if (fe.Margin == default) fe.Margin = new Thickness(0, 4, 6, 0);
                    fe.VerticalAlignment = VerticalAlignment.Center;
                }
                return Fill(new WrapPanel(), items);
            }

            // Un control a todo el ancho con botones a su derecha.
            static DockPanel Beside(UIElement main, params FrameworkElement[] right)
            {
                var dock = new DockPanel();
                foreach (var r in right)
                {
                    r.Margin = new Thickness(6, 0, 0, 0);
                    DockPanel.SetDock(r, Dock.Right);
                    dock.Children.Add(r);
                }
                dock.Children.Add(main);
                return dock;
            }

            // Recuadro con los colores de panel del tema.
            static Border Box(Border box, UIElement child, Thickness border)
            {
                box.Child = child;
                box.BorderThickness = border;
                box.SetResourceReference(Border.BackgroundProperty, "PanelBackground");
                box.SetResourceReference(Border.BorderBrushProperty, "PanelBorder");
                return box;
            }

            // Una pestaña desplazable con sus campos uno debajo de otro.
            static ScrollViewer Form(ScrollViewer page, params UIElement[] fields)
            {
                page.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                page.Content = Fill(new StackPanel { Margin = new Thickness(16, 6, 16, 16), MaxWidth = 600 }, fields);
                return page;
            }

            static void Items(ComboBox box, params (string text, object? tag)[] items)
            {
                foreach (var (text, tag) in items) box.Items.Add(new ComboBoxItem { Content = text, Tag = tag });
            }

            static StackPanel Stat(string caption, TextBlock value)
            {
                value.FontSize = 20;
                return Fill(new StackPanel { MinWidth = 140 }, Caption(caption), value);
            }

            // Un canal del vúmetro: la barra y, encima, la marca del pico (a la izquierda; el
            // código la corre).
            static DockPanel Meter(string channel, ProgressBar bar, Border peak)
            {
                bar.Height = 14;
                peak.Width = 2;
                peak.HorizontalAlignment = HorizontalAlignment.Left;
                peak.SetResourceReference(Border.BackgroundProperty, "PrimaryText");
                return Fill(new DockPanel { Margin = new Thickness(0, 2, 0, 2) },
                    new TextBlock { Text = channel, Width = 16 }, Fill(new Grid(), bar, peak));
            }

            // Pista del vúmetro simple: la barra, alineada a la izquierda, toma Width = fracción ×
            // el ancho de esta pista.
            static Border VuTrack(Border bar)
            {
                bar.HorizontalAlignment = HorizontalAlignment.Left;
                bar.Width = 0;
                bar.SetResourceReference(Border.BackgroundProperty, "SelectionBrush");
                var track = new Border { Height = 8, Margin = new Thickness(0, 3, 0, 3), Child = bar };
                track.SetResourceReference(Border.BackgroundProperty, "PanelBorder");
                return track;
            }

            static Grid Overlay(Grid overlay, params UIElement[] card)
            {
                overlay.Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0));
                overlay.Visibility = Visibility.Collapsed;
                Grid.SetRowSpan(overlay, 2);
                Grid.SetColumnSpan(overlay, 2);
                overlay.Children.Add(Box(new Border
                {
                    Padding = new Thickness(20), CornerRadius = new CornerRadius(8), MaxWidth = 420,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }, Fill(new StackPanel(), card), new Thickness(1)));
                return overlay;
            }
        }
    }
}
