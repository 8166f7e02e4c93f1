using System.Windows;
using System.Windows.Controls;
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
        /// The only column definition added to MainContentGrid, so any other column the layout
        /// relies on has to be added separately.
        /// </summary>
        internal ColumnDefinition SidebarColumn = new();
        /// <summary>
        /// Kept as a field, unlike the other menu items, which are locals that can't be reached
        /// once setup ends. It opens the metadata tab through Menu_TabMetadata_Click.
        /// </summary>
        internal MenuItem MenuItemMetadata = new();
        /// <summary>
        /// Kept as a field for the same reason as MenuItemMetadata. It opens the backup tab through
        /// Menu_TabRespaldo_Click.
        /// </summary>
        internal MenuItem MenuItemRespaldo = new();

        // Stations sidebar
        internal TextBlock LblStationCount = new();
        /// <summary>
        /// The menu's add item shares this button's handler, so both paths must behave the same.
        /// </summary>
        internal Button BtnAddStation = new();
        internal Button BtnRenameStation = new();
        internal Button BtnDuplicateStation = new();
        /// <summary>
        /// The menu's delete item shares this handler as well.
        /// </summary>
        internal Button BtnDeleteStation = new();
        internal ListBox StationsList = new();

        // Header
        internal Border LiveBadge = new();
        internal Ellipse LiveDot = new();
        internal TextBlock LiveText = new();
        internal Button BtnUpdateNow = new();
        internal Button BtnModeTx = new();
        internal Button BtnModeRx = new();

        // Tabs
        internal Button BtnTabDashboard = new();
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
        internal Ellipse LedSrt = new();
        internal TextBlock LblIngesta = new();
        internal TextBlock TxtLedSrt = new();
        /// <summary>
        /// Wired to BtnToggleStream_Click. One click either starts or stops the stream, depending
        /// on the current state.
        /// </summary>
        internal Button BtnBroadcast = new();
        internal ProgressBar PbVuMeterLeft = new();
        internal Border PeakHoldL = new();
        internal ProgressBar PbVuMeterRight = new();
        internal Border PeakHoldR = new();
        /// <summary>
        /// Resizing raises MarqueeCanvas_SizeChanged, so the scrolling song text can follow the
        /// canvas width.
        /// </summary>
        internal Canvas MarqueeCanvas = new();
        internal TextBlock LblCurrentSong = new();

        // Audio
        internal ScrollViewer PanelAudio = new();
        internal StackPanel PanelAudioCapture = new();
        /// <summary>
        /// Only Checked is wired, on both radio buttons. Switching modes raises AudioMode_Changed
        /// once, for the button that was just checked.
        /// </summary>
        internal RadioButton RbCaptureMode = new();
        internal RadioButton RbLoopbackMode = new();
        internal ComboBox CboAudioDevice = new();
        internal Button BtnRefreshDevices = new();
        /// <summary>
        /// The codec, bitrate and frequency lists share CboAudioParam_SelectionChanged, so any one
        /// of them changing goes through the same path.
        /// </summary>
        internal ComboBox CboCodec = new();
        internal ComboBox CboAudioProcessing = new();
        internal Slider SldGain = new();
        internal TextBlock LblGainVal = new();
        internal Button BtnGainReset = new();
        internal ComboBox CboBitrate = new();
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
        /// Saved on LostFocus rather than on each keystroke, so an edit takes effect only after
        /// focus leaves the box.
        /// </summary>
        internal TextBox TxtServerHost = new();
        internal StackPanel PanelPortField = new();
        /// <summary>
        /// Typed input passes through NumberValidationTextBox before the value is saved on
        /// LostFocus.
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
        /// PasswordBox changes are saved on every change through ServerField_Changed. The
        /// plain-text twin below has its own TextChanged handler, so both boxes carry the same key.
        /// </summary>
        internal PasswordBox TxtStreamKey = new();
        internal TextBox TxtStreamKeyPlain = new();
        internal StackPanel PanelRentatecKey = new();
        /// <summary>
        /// Saved on every change, not on LostFocus like the text boxes.
        /// </summary>
        internal PasswordBox TxtRentatecKey = new();
        internal Grid PanelIcecastAuth = new();
        internal TextBox TxtUsername = new();
        internal PasswordBox TxtPassword = new();
        internal StackPanel PanelShoutSourcePort = new();
        internal TextBox TxtShoutSourcePort = new();
        internal StackPanel PanelSrtAdvanced = new();
        /// <summary>
        /// The SRT mode and key length lists share CboSrtOption_Changed.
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
        internal TextBox TxtUrlPreview = new();
        internal TextBlock TxtLocalIp = new();
        internal Button BtnTestConnection = new();
        internal TextBlock LblTestResult = new();

        // Metadata
        internal ScrollViewer PanelMetadata = new();
        internal Border TxtMetaRxHint = new();
        internal StackPanel PanelMetadataContent = new();
        internal TextBox TxtMetadataFile = new();
        internal Button BtnBrowseMetadata = new();
        internal TextBlock LblCurrentSongTab = new();

        // Backup / failover
        internal ScrollViewer PanelRespaldo = new();
        /// <summary>
        /// Both Checked and Unchecked are wired, so clearing the box is saved as well as ticking
        /// it.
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
        /// <summary>
        /// Typed input is filtered by NumberValidationTextBox, and the value is saved through
        /// FailoverSetting_Changed on LostFocus.
        /// </summary>
        internal TextBox TxtFailoverSeconds = new();
        internal TextBox TxtRxSilencio = new();
        internal CheckBox ChkRxEsperar = new();

        // System
        internal ScrollViewer PanelSystem = new();
        /// <summary>
        /// Has its own handler for both states, separate from the other system options.
        /// </summary>
        internal CheckBox ChkAutoStart = new();
        internal CheckBox ChkStartMinimized = new();
        internal CheckBox ChkMinimizeToTray = new();
        internal CheckBox ChkStationAutoStream = new();
        /// <summary>
        /// A text box that shares ChkSystemSetting_Changed with the check boxes and is saved on
        /// LostFocus.
        /// </summary>
        internal TextBox TxtAlertWebhook = new();
        internal ComboBox CboBaseTheme = new();
        internal ComboBox CboTheme = new();
        internal Button BtnInlineInstall = new();

        // Console
        internal Grid PanelConsole = new();
        internal TextBox TxtConsole = new();

        // Record
        internal ScrollViewer PanelRecord = new();
        internal TextBox TxtRecordFolder = new();
        internal Button BtnBrowseRecordFolder = new();
        internal Button BtnOpenRecFolder = new();
        internal ComboBox CboRecordFormat = new();
        internal ComboBox CboRecordBitrate = new();
        /// <summary>
        /// Typed input is filtered by NumberValidationTextBox, and the value is saved through
        /// RecordSetting_Changed on LostFocus.
        /// </summary>
        internal TextBox TxtRecordTimer = new();
        internal Button BtnRecordToggle = new();
        internal TextBlock LblRecordStatus = new();
        internal TextBlock LblRecordFile = new();
        internal ListBox RecordingsList = new();
        internal TextBlock LblNoRecordings = new();

        // Donate
        internal Button BtnDonate = new();
        internal ScaleTransform HeartScale = new();

        // Downloader / install overlays
        internal Grid DownloaderOverlay = new();
        internal ProgressBar PbDownload = new();
        internal TextBlock LblDownloadProgress = new();
        internal Grid InstallOverlay = new();
        internal Button BtnInstallConfirm = new();
        internal Button BtnInstallSkip = new();

        // Front mode overlay
        internal Grid FrontOverlay = new();
        internal TextBlock TxtFrontStation = new();
        internal TextBlock TxtFrontUser = new();
        internal Border FrontStatusChip = new();
        internal Ellipse FrontDot = new();
        internal TextBlock TxtFrontStatus = new();
        internal TextBlock TxtFrontTime = new();
        internal Border FrontVuL = new();
        internal Border FrontVuR = new();
        internal Button BtnFrontStart = new();
        internal TextBlock TxtFrontSong = new();
        internal TextBlock TxtFrontListeners = new();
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
            StateChanged += Window_StateChanged;
            Closing += Window_Closing;

            MainContentGrid.ColumnDefinitions.Add(SidebarColumn);
            Content = MainContentGrid;

            // Main menu
            var mainMenu = new Menu();

            var menuSaveConfig = new MenuItem();
            menuSaveConfig.Click += BtnSaveConfig_Click;
            mainMenu.Items.Add(menuSaveConfig);

            var menuImportConfig = new MenuItem();
            menuImportConfig.Click += BtnImportConfig_Click;
            mainMenu.Items.Add(menuImportConfig);

            var menuExportConfig = new MenuItem();
            menuExportConfig.Click += BtnExportConfig_Click;
            mainMenu.Items.Add(menuExportConfig);

            var menuExit = new MenuItem();
            menuExit.Click += Menu_Exit_Click;
            mainMenu.Items.Add(menuExit);

            var menuAddStation = new MenuItem();
            menuAddStation.Click += BtnAddStation_Click;
            mainMenu.Items.Add(menuAddStation);

            var menuRenameStation = new MenuItem();
            menuRenameStation.Click += BtnRenameStation_Click;
            mainMenu.Items.Add(menuRenameStation);

            var menuDuplicateStation = new MenuItem();
            menuDuplicateStation.Click += BtnDuplicateStation_Click;
            mainMenu.Items.Add(menuDuplicateStation);

            var menuDeleteStation = new MenuItem();
            menuDeleteStation.Click += BtnDeleteStation_Click;
            mainMenu.Items.Add(menuDeleteStation);

            var menuStartActive = new MenuItem();
            menuStartActive.Click += Menu_StartActive_Click;
            mainMenu.Items.Add(menuStartActive);

            var menuStopActive = new MenuItem();
            menuStopActive.Click += Menu_StopActive_Click;
            mainMenu.Items.Add(menuStopActive);

            var menuStopAll = new MenuItem();
            menuStopAll.Click += Menu_StopAll_Click;
            mainMenu.Items.Add(menuStopAll);

            var menuTabAudio = new MenuItem();
            menuTabAudio.Click += Menu_TabAudio_Click;
            mainMenu.Items.Add(menuTabAudio);

            var menuTabServer = new MenuItem();
            menuTabServer.Click += Menu_TabServer_Click;
            mainMenu.Items.Add(menuTabServer);

            MenuItemMetadata.Click += Menu_TabMetadata_Click;
            mainMenu.Items.Add(MenuItemMetadata);

            MenuItemRespaldo.Click += Menu_TabRespaldo_Click;
            mainMenu.Items.Add(MenuItemRespaldo);

            var menuTabRecord = new MenuItem();
            menuTabRecord.Click += Menu_TabRecord_Click;
            mainMenu.Items.Add(menuTabRecord);

            var menuTabSystem = new MenuItem();
            menuTabSystem.Click += Menu_TabSystem_Click;
            mainMenu.Items.Add(menuTabSystem);

            var menuFrontMode = new MenuItem();
            menuFrontMode.Click += Menu_FrontMode_Click;
            mainMenu.Items.Add(menuFrontMode);

            var menuTabConsole = new MenuItem();
            menuTabConsole.Click += Menu_TabConsole_Click;
            mainMenu.Items.Add(menuTabConsole);

            var menuDownloads = new MenuItem();
            menuDownloads.Click += Menu_Downloads_Click;
            mainMenu.Items.Add(menuDownloads);

            var menuDonate = new MenuItem();
            menuDonate.Click += BtnDonate_Click;
            mainMenu.Items.Add(menuDonate);

            var menuElvevan = new MenuItem();
            menuElvevan.Click += Menu_Elvevan_Click;
            mainMenu.Items.Add(menuElvevan);

            var menuAbout = new MenuItem();
            menuAbout.Click += Menu_About_Click;
            mainMenu.Items.Add(menuAbout);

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
        }
    }
}
