/*
 * Builds and drives the main borderless window. The constructor loads configuration, a cached or
 * quick hardware profile and the helper engines, then assembles the shell: top bar, page host,
 * toast, modal overlays and login overlay. Once the window has loaded, full hardware detection and
 * a live optimisation audit run on a worker thread. Their results are marshalled back through the
 * Dispatcher to replace the home page and refresh the audit and driver views. The many fields keep
 * references to controls created in code so later handlers can update them in place. The backdrop
 * is purely decorative animation on a canvas that ignores hit testing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace KineticApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Native DWM call used only by ApplyDwmDark, which always passes a 4-byte int as the value
        /// and ignores the returned HRESULT.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int attribute, ref int value, int size);

        private const bool SafePreviewMode = true;

        /// <summary>
        /// Indices into _pages; index 0 is the home page, and _pages is sized 7 so that every index
        /// from 0 to 6 fits.
        /// </summary>
        private const int OptimisePageIndex = 1;
        private const int AppsPageIndex     = 2;
        private const int LabPageIndex      = 3;
        private const int ToolsPageIndex    = 4;
        private const int SettingsPageIndex = 5;
        private const int ProfilePageIndex  = 6;

        private readonly AppConfig               _cfg;
        private          HardwareProfile         _hw;               // detected async on load
        private readonly BackupStore             _backups;
        /// <summary>
        /// The engine is constructed from _hw, so it is rebuilt in the Loaded callback whenever _hw
        /// is replaced by the full detection result.
        /// </summary>
        private          AppsAndDriversEngine    _apps;             // rebuilt once hw loads
        private readonly AutoOptimiseEngine      _autoOpt;
        private readonly CompatibilityEngine     _compat;
        private readonly CleanerEngine           _cleaner;

        private Grid            _pageHost;
        private UIElement[]     _pages;
        private readonly List<Grid>       _navItems  = new List<Grid>();
        private readonly List<TextBlock>  _navLabels = new List<TextBlock>();
        private readonly List<Viewbox>    _navIcons  = new List<Viewbox>();
        private readonly List<Border>     _navLasers = new List<Border>();
        /// <summary>
        /// Read by the Loaded callback to decide whether the rebuilt home page must also be swapped
        /// into _pageHost; 0 means the home page is showing.
        /// </summary>
        private int             _currentPage;

        // ===================================================
        //  AUTH / LOGIN OVERLAY
        // ===================================================
        private AuthSession   _session;
        /// <summary>
        /// Kept so BuildShell can hide the top bar and disable its input while the login overlay is
        /// up.
        /// </summary>
        private Border        _topBarRef;
        private Grid          _loginOverlay;
        private TextBlock     _loginStatusText;
        private KineticInput  _loginEmailInput;
        private AuthSession   _pendingOAuthSession;
        private Border        _accountPill;
        private TextBlock     _accountPillText;
        private Ellipse       _accountPillAvatar;
        private Image         _accountPillIcon;
        private Ellipse       _profileHeroAvatar;
        private Image         _profileProviderBadgeIcon;
        private TextBlock     _profileNameText;
        private TextBlock     _profileEmailText;
        private TextBlock     _profilePlanTagText;
        private TextBlock     _profileProviderTagText;
        private TextBlock     _profileAuthMethodText;
        private TextBlock     _profileHwidText;
        private TextBlock     _profileAvatarSourceText;
        private bool          _isSigningIn;

        private PerformanceLabView _perfLabView;
        private AutopilotHubView   _autopilotView;
        private CompeteView        _competeView;
        /// <summary>
        /// Stays null until the Tools page assigns it; ResumeSystemRepairAfterReboot checks for
        /// null before calling it with 0.
        /// </summary>
        private Action<int>        _selectToolsSubTab;

        // ---------- UPDATES ----------
        private UpdateState      _updateState = UpdateState.Load(null);
        private ReleaseManifest  _pendingUpdateManifest;
        private string           _verifiedUpdateZipPath = "";
        private bool             _isUpdateBusy;
        // Set while DownloadAndPrepareUpdateAsync downloads, so no second download starts.
        private bool             _isUpdateDownloading;
        /// <summary>
        /// Placed in row 1 only, unlike the modals that span both rows, so the top bar stays
        /// uncovered while the banner shows.
        /// </summary>
        private Border           _updBanner;
        private TextBlock        _updBannerText;
        private KineticActionBtn _updBannerActionBtn;
        private Grid             _updMandatoryModal;
        private TextBlock        _updCurVerTxt;
        private TextBlock        _updLatestVerTxt;
        private TextBlock        _updStatusTxt;
        private TextBlock        _updLastDateTxt;
        private TextBlock        _updNotesTxt;
        private Border           _updProgTrack;
        private Border           _updProgFill;
        private KineticActionBtn _updInstallBtn;
        private Ellipse          _settingsUpdateDot;

        // ---------- OPTIMISATION AUDIT ----------
        private OptimisationAudit _optAudit = new OptimisationAudit();
        private Border           _homeOptDeltaBanner;
        private TextBlock        _homeOptDeltaTitle;
        private TextBlock        _homeOptDeltaDesc;
        private KineticActionBtn _homeOptDeltaBtn;
        private KineticActionBtn _homeHeroOptBtn;
        private Border           _optDeltaCard;
        private TextBlock        _optDeltaTitle;
        private TextBlock        _optDeltaListText;
        private KineticActionBtn _optApplyNewBtn;
        private KineticActionBtn _optFullRerunBtn;

        // ---------- HOME PING ----------
        private TextBlock       _homePingBadgeText;
        private Border          _homePingBadgeBorder;
        private TextBlock       _homePingDetailText;
        private Border          _homePingBarFill;
        private Border          _homePingBarTrack;
        private DispatcherTimer _homePingTimer;
        private bool            _pingInFlight;

        // ---------- OPTIMISATION ENGINE OVERLAY & STATE ----------
        private bool                    _isOptimising;
        private CancellationTokenSource _optCts;
        private RotateTransform         _optOuterRot;
        private RotateTransform         _optInnerRot;
        private ScaleTransform          _optCoreScale;
        private Ellipse                 _optPulseWave1;
        private ScaleTransform          _optPulseScale1;
        private Ellipse                 _optPulseWave2;
        private ScaleTransform          _optPulseScale2;
        private Ellipse                 _optAura;
        private System.Windows.Shapes.Path _optProgressArc;
        private Border                  _optCoreButton;
        private TextBlock               _optButtonMainText;
        private TextBlock               _optButtonSubText;
        private TextBlock               _optStatusText;
        private Border                  _optBarTrack;
        private Border                  _optBarFill;
        private TextBlock               _optPctText;
        private Window                  _optFsWindow;
        private DispatcherTimer         _optFsTopTimer;
        private Grid                    _optFsOverlay;
        private ScaleTransform          _optFsScale;
        private Ellipse                 _optFsAura;
        private Ellipse[]               _optFsWaves;
        private ScaleTransform[]        _optFsWaveScales;
        private RotateTransform         _optFsRot1;
        private RotateTransform         _optFsRot2;
        private RotateTransform         _optFsRot3;
        private System.Windows.Shapes.Path _optFsProgressArc;
        private Border                  _optFsCoreCircle;
        private TextBlock               _optFsPctHero;
        private TextBlock               _optFsSubLabel;
        private TextBlock               _optFsStatusText;
        private Border                  _optFsBarTrack;
        private Border                  _optFsBarFill;

        // ---------- APPS & DRIVERS ----------
        private Grid             _appsGridHost;
        private TextBlock        _appsStatusText;
        private TextBlock        _appsPctText;
        private Border           _appsBarTrack;
        private Border           _appsBarFill;
        private KineticActionBtn _appsInstallSelBtn;
        private bool             _isInstallingApps;
        private GpuDriverPlan    _gpuPlan;
        private Grid             _gpuModalOverlay;
        /// <summary>
        /// Keys are compared with ordinal, case-insensitive rules, so keys that differ only in
        /// letter case share one cached image.
        /// </summary>
        private readonly Dictionary<string, BitmapImage> _appIconCache =
            new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);

        // ---------- TOOLS ----------
        private Grid        _compatListHost;
        private TextBlock   _compatSummaryText;
        private TextBlock   _sysRepairStatusText;
        private TextBlock   _sysRepairPctText;
        private Border      _sysRepairBarTrack;
        private Border      _sysRepairBarFill;
        private bool        _isRunningSysRepair;
        private TextBlock   _cleanBigBytes;
        private TextBlock   _cleanSubText;
        private PowerCellBar _cleanBar;
        private StackPanel  _cleanListHost;
        private long        _totalCleanBytes;
        private TextBlock   _backupCountText;
        private TextBlock   _backupDateText;
        private TextBlock   _rpStatusText;

        // ---------- TOAST ----------
        private Border          _toastBanner;
        private TextBlock       _toastText;
        private DispatcherTimer _toastTimer;
        private int             _transitionSeq;

        /// <summary>
        /// Every engine, the hardware profile and the audit are assigned before BuildShell, because
        /// BuildShell immediately builds pages and refreshes the audit UI, and those steps need
        /// these fields set rather than null.
        /// </summary>
        public MainWindow()
        {
            _cfg     = AppConfig.Load();
            _hw      = HardwareDetector.LoadCachedOrQuick();
            _backups = BackupStore.Instance;
            _apps    = new AppsAndDriversEngine(_hw);
            _autoOpt = new AutoOptimiseEngine();
            _compat  = new CompatibilityEngine();
            _cleaner = new CleanerEngine();
            // The quick, non-live audit lets the first pages render at once; the Loaded handler
            // later replaces it with Evaluate(null, true).
            _optAudit = OptimisationLedger.Evaluate(null, false);

            InitializeWindowChrome();
            // A style stored under the ScrollBar type key becomes the implicit style for every
            // ScrollBar in this window's tree, with no per-control setting.
            Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = Theme.CreateSleekScrollBarStyle();
            Theme.RegisterDarkDropdownTheme(Resources);
            BuildShell();

            // The DWM attributes need a native window handle, which exists only from
            // SourceInitialized onwards; in the constructor the interop handle would still be
            // zero.
            SourceInitialized += (s, e) => ApplyDwmDark();

            // Startup work that needs a live, visible window is deferred to Loaded, so the shell
            // is already on screen before detection begins.
            Loaded += (s, e) =>
            {
                StartOptimiseOrbIdleSpin(false);
                StartHomeLivePingLoop();

                // full hardware detection + live audit off the UI thread
                Task.Run(() =>
                {
                    // Both slow calls run on the thread pool and touch no UI fields; their results
                    // are captured and applied only inside the BeginInvoke callback, on the UI
                    // thread.
                    var freshHw   = HardwareDetector.Detect();
                    var liveAudit = OptimisationLedger.Evaluate(null, true);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _hw = freshHw;
                        _optAudit = liveAudit;
                        _apps = new AppsAndDriversEngine(_hw);

                        // The home page is rebuilt from the fresh profile. If another page is
                        // open, only the cached _pages[0] entry changes and the host is left
                        // alone; if home is showing, the host's child is replaced directly.
                        var home = BuildHomePage();
                        // This is read before _pages[0] is overwritten, so it reflects the page
                        // the user is on at the moment the results arrive.
                        bool onHome = _currentPage == 0;
                        _pages[0] = home;
                        if (onHome)
                        {
                            _pageHost.Children.Clear();
                            _pageHost.Children.Add(home);
                        }
                        RefreshOptimisationAuditUi();
                        // The Apps page, if already open, still shows the quick profile's plan.
                        RefreshHardwareAndDriversWorkspace();
                    }));
                });

                // Runs concurrently with detection, so _hw.IsAdmin here is read from whichever
                // profile is current at that instant, usually the quick one.
                Task.Run(() => AppsAndDriversEngine.EnsureChocolateyReady(true, _hw.IsAdmin));

                // Queued on the Dispatcher, so the update check starts after the Loaded handler
                // returns; the call is not awaited.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RunUpdateCheckAsync(false);
                }));

                // After a reboot that interrupted the system file repair, Program.Main passes
                // --resume-sfc-repair; the repair runs again once and its flag is removed.
                if (ResumeSfcRepair) ResumeSystemRepairAfterReboot();
            };
        }

        /// <summary>Set by Program.Main when the RunOnce entry started the program after a reboot.</summary>
        internal bool ResumeSfcRepair;

        /// <summary>
        /// Returns immediately when the flag file is absent, so a leftover command-line switch
        /// cannot restart a repair whose flag is already gone. Otherwise it shows the Tools page
        /// and Fix tab before starting the repair, so the repair row is on screen.
        /// </summary>
        private void ResumeSystemRepairAfterReboot()
        {
            // The repair's own run removes the flag and re-enables the feature list (signal 998).
            if (!File.Exists(PerformanceEngine.SfcResumeFlag)) return;
            // The repair row lives on the Tools page's Fix tab.
            SwitchPage(ToolsPageIndex, true);
            // When the Tools page has not yet assigned the delegate, the tab is not switched, but
            // the repair still starts.
            if (_selectToolsSubTab != null) _selectToolsSubTab(0);
            RunSystemIntegrityRepairAsync();
        }

        /// <summary>
        /// Every HRESULT is ignored, so an attribute that the running Windows build does not
        /// support simply has no effect. The catch keeps any interop exception, such as a missing
        /// DLL or entry point, from stopping window creation.
        /// </summary>
        private void ApplyDwmDark()
        {
            try
            {
                var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                int darkMode = 1;   // DWMWA_USE_IMMERSIVE_DARK_MODE = on
                DwmSetWindowAttribute(handle, 20, ref darkMode, 4);
                int cornerPreference = 2; // DWMWA_WINDOW_CORNER_PREFERENCE = ROUND
                DwmSetWindowAttribute(handle, 33, ref cornerPreference, 4);
                int borderColor = 0x002E2E26; // BGR: dark border band
                DwmSetWindowAttribute(handle, 34, ref borderColor, 4);
            }
            catch
            {
                // ignore
            }
        }

        private void InitializeWindowChrome()
        {
            Title = "KINETIC";
            Width = 1220;
            Height = 770;
            MinWidth = 1060;
            MinHeight = 680;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Removing the system frame takes away the native title bar and borders; the
            // WindowChrome set below restores resizing through a 6-pixel edge.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            Background = Theme.VoidBlack;
            FontFamily = Theme.BodyFont;

            // Razor-sharp text rendering for the desktop app.
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            // Ideal formatting with ClearType rendering, set on the window, is inherited by all
            // text in its tree unless a child overrides it.
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            RenderOptions.SetClearTypeHint(this, ClearTypeHint.Enabled);

            // ----- App icon -----
            try
            {
                // A null result from LoadAppIcon falls back to kinetic.ico in the application's
                // base directory. If neither is found, or either path throws, the default icon is
                // kept.
                var logoIcon = LoadAppIcon("kinetic_logo");
                if (logoIcon != null)
                {
                    Icon = logoIcon;
                }
                else
                {
                    var icoPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kinetic.ico");
                    if (File.Exists(icoPath))
                        Icon = new BitmapImage(new Uri(icoPath));
                }
            }
            catch { /* keep default icon */ }

            // ----- WINDOW CHROME: borderless, rounded, resizable -----
            var chrome = new System.Windows.Shell.WindowChrome
            {
                CaptionHeight = 0,
                GlassFrameThickness = new Thickness(0),
                ResizeBorderThickness = new Thickness(6),
                CornerRadius = new CornerRadius(10),
            };
            // With CaptionHeight 0, WindowChrome treats no part of the client area as a caption. A
            // 0 glass thickness draws no system glass inside the frame.
            System.Windows.Shell.WindowChrome.SetWindowChrome(this, chrome);
        }
        /// <summary>
        /// Children are added in z-order, later ones drawing on top: aurora, top bar, page host,
        /// toast, GPU overlay, update banner, mandatory-update modal and, last, the login overlay.
        /// Row 0 is the fixed 54-pixel top bar; row 1 takes the rest.
        /// </summary>
        private void BuildShell()
        {
            var root = new Border
            {
                Background = Theme.VoidBlack,
                BorderBrush = Theme.BorderDim,
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
            };

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Aurora backdrop
            var aurora = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
            // Arguments are size, centre colour, start offset, end offset and base period in
            // seconds. The four different periods keep the orbs drifting out of step with each
            // other.
            AddDriftingAuroraOrb(aurora, 680, Color.FromArgb(108, 99, 102, 241), -160, -160, 220, 90, 13.5);
            AddDriftingAuroraOrb(aurora, 600, Color.FromArgb(88, 56, 189, 248), 640, 280, 340, 70, 17.0);
            AddDriftingAuroraOrb(aurora, 560, Color.FromArgb(82, 168, 85, 247), 360, -180, 80, 210, 20.5);
            AddDriftingAuroraOrb(aurora, 460, Color.FromArgb(52, 16, 185, 129), -40, 360, 280, 180, 24.0);
            AddAmbientLightMotes(aurora);
            // Spanning both rows puts the backdrop behind the top bar as well as the pages, and
            // its clipping stops large orbs from drawing past the window edge.
            Grid.SetRowSpan(aurora, 2);
            grid.Children.Add(aurora);

            _topBarRef = BuildTopBar();
            Grid.SetRow(_topBarRef, 0);
            grid.Children.Add(_topBarRef);

            _pageHost = new Grid { Margin = new Thickness(28, 18, 28, 20) };
            Grid.SetRow(_pageHost, 1);
            grid.Children.Add(_pageHost);

            // toast banner
            _toastBanner = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(245, 22, 22, 27)),
                BorderBrush = Theme.BorderLit,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18, 9, 18, 9),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 22),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
            };
            _toastText = new TextBlock
            {
                FontFamily = Theme.BodyFont,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Theme.TextPure,
            };
            _toastBanner.Child = _toastText;
            // Spanning both rows and aligning bottom-centre keeps the toast above the page
            // content. With hit testing off, clicks pass through it to the controls underneath.
            Grid.SetRowSpan(_toastBanner, 2);
            grid.Children.Add(_toastBanner);

            // GPU install modal overlay
            _gpuModalOverlay = new Grid
            {
                Background = new SolidColorBrush(Color.FromArgb(204, 5, 4, 10)),
                Visibility = Visibility.Collapsed,
            };
            Grid.SetRowSpan(_gpuModalOverlay, 2);
            grid.Children.Add(_gpuModalOverlay);

            // Update notification banner
            _updBanner = BuildUpdateNotificationBanner();
            Grid.SetRow(_updBanner, 1);
            grid.Children.Add(_updBanner);

            // Mandatory-update modal
            _updMandatoryModal = new Grid
            {
                Background = new SolidColorBrush(Color.FromArgb(230, 5, 4, 10)),
                Visibility = Visibility.Collapsed,
            };
            Grid.SetRowSpan(_updMandatoryModal, 2);
            grid.Children.Add(_updMandatoryModal);

            // Each view is disposed in its own try block, so an exception from one does not skip
            // disposing the other.
            Closed += (s, e) =>
            {
                try { if (_perfLabView != null) _perfLabView.Dispose(); } catch { }
                try { if (_autopilotView != null) _autopilotView.Dispose(); } catch { }
            };

            // Only the home and optimise pages are built up front; the remaining slots of the
            // 7-entry array are left null here.
            _pages = new UIElement[7];
            _pages[0] = BuildHomePage();
            _pages[1] = BuildOptimisePage();
            // Called only after both the home and optimise pages exist, so the audit controls it
            // updates are already created.
            RefreshOptimisationAuditUi();
            // Puts the home page into the host with no transition, so it is in place before the
            // login decision below.
            SwitchPage(0, animate: false);

            // Login overlay
            _loginOverlay = BuildLoginOverlay();
            Grid.SetRowSpan(_loginOverlay, 2);
            grid.Children.Add(_loginOverlay);

            // check for a saved session
            _session = AuthManager.LoadSavedSession();
            // With an authenticated saved session the overlay is skipped. Otherwise the top bar
            // and page host are made invisible and stop taking input, so only the overlay can be
            // seen and clicked.
            if (_session != null && _session.IsAuthenticated)
            {
                _loginOverlay.Visibility = Visibility.Collapsed;
                UpdateAccountPillVisual();
                // Queued so the constructor can finish first. The argument is true when the saved
                // session has no avatar URL, and the null-conditional guards against _session
                // being cleared before the callback runs.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // refresh avatar in background, don't block UI
                    RefreshAvatar(string.IsNullOrEmpty(_session?.AvatarUrl));
                }));
            }
            else
            {
                _topBarRef.Opacity = 0;
                _topBarRef.IsHitTestVisible = false;
                _pageHost.Opacity = 0;
                _pageHost.IsHitTestVisible = false;
                _loginOverlay.Visibility = Visibility.Visible;
            }

            root.Child = grid;
            Content = root;
        }

        /// <summary>
        /// The scale is centred at half the size, so breathing grows around the orb's middle.
        /// Because scale comes before translation in the group, the drift offsets are not
        /// themselves scaled. With size 680 the centre is (340, 340).
        /// </summary>
        private static void AddDriftingAuroraOrb(Canvas host, double size, Color centerColor,
            double x1, double y1, double x2, double y2, double seconds)
        {
            var scale = new ScaleTransform(1, 1, size * 0.5, size * 0.5);
            var move = new TranslateTransform(x1, y1);
            var group = new TransformGroup();
            group.Children.Add(scale);
            group.Children.Add(move);

            // The radial gradient fades from the given colour to the same RGB at alpha 0, so each
            // orb has soft edges with no visible rim.
            var orb = new Ellipse
            {
                Width = size,
                Height = size,
                IsHitTestVisible = false,
                RenderTransform = group,
                Fill = new RadialGradientBrush(centerColor,
                    Color.FromArgb(0, centerColor.R, centerColor.G, centerColor.B)),
            };
            host.Children.Add(orb);

            var ease = new SineEase { EasingMode = EasingMode.EaseInOut };

            // Every period is derived from seconds. For 13.5 s: X drift 13.5, Y drift 16.47,
            // horizontal breathe 11.475, vertical breathe 12.825, glow 8.37. All auto-reverse
            // forever, so the combined motion rarely lines up into an obvious loop.
            var driftX = new DoubleAnimation(x1, x2, TimeSpan.FromSeconds(seconds))
            {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease,
            };
            var driftY = new DoubleAnimation(y1, y2, TimeSpan.FromSeconds(seconds * 1.22))
            {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease,
            };
            var breatheX = new DoubleAnimation(0.88, 1.18, TimeSpan.FromSeconds(seconds * 0.85))
            {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease,
            };
            // The vertical range runs opposite to the horizontal one (1.14 to 0.86 against 0.88 to
            // 1.18), so the orb starts tall and narrow and squashes as it widens.
            var breatheY = new DoubleAnimation(1.14, 0.86, TimeSpan.FromSeconds(seconds * 0.95))
            {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease,
            };
            var glow = new DoubleAnimation(0.62, 1.0, TimeSpan.FromSeconds(seconds * 0.62))
            {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease,
            };

            move.BeginAnimation(TranslateTransform.XProperty, driftX);
            move.BeginAnimation(TranslateTransform.YProperty, driftY);
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, breatheX);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, breatheY);
            orb.BeginAnimation(UIElement.OpacityProperty, glow);
        }

        /// <summary>
        /// Places 18 small dots that rise up the canvas, sway sideways and fade in and out, each on
        /// its own randomised period and start delay.
        /// </summary>
        private static void AddAmbientLightMotes(Canvas host)
        {
            // fixed seed so the mote field looks the same every launch
            var rng = new Random(4209);
            var palette = new[]
            {
                Color.FromArgb(145, 165, 180, 252),
                Color.FromArgb(135, 125, 211, 252),
                Color.FromArgb(125, 216, 180, 254),
                Color.FromArgb(115, 255, 255, 255),
            };

            for (int i = 0; i < 18; i++)
            {
                // Dot diameter ranges from 1.6 up to 3.8. Random.Next excludes its upper bound, so
                // startX falls between 40 and 1179, and endX lies within 45 either side of it.
                double dot     = rng.NextDouble() * 2.2 + 1.6;
                double startX  = rng.Next(40, 1180);
                double endX    = startX + (rng.NextDouble() * 90 - 45);
                // startY (480 to 819) always lies below endY (-40 to 259), so every mote travels
                // upward.
                double startY  = rng.Next(480, 820);
                double endY    = rng.Next(-40, 260);
                // Each rise takes 9 to 19 seconds and begins after 0 to 8 seconds; with Opacity 0
                // the mote stays hidden during its delay.
                double rise    = rng.NextDouble() * 10 + 9;
                double delay   = rng.NextDouble() * 8;

                var move = new TranslateTransform(startX, startY);
                var mote = new Ellipse
                {
                    Width = dot,
                    Height = dot,
                    IsHitTestVisible = false,
                    Fill = new SolidColorBrush(palette[i % palette.Length]),
                    RenderTransform = move,
                    Opacity = 0,
                };
                host.Children.Add(mote);

                // With no AutoReverse, the rise jumps back to startY at the end of each cycle; the
                // fade reaching 0 at both ends hides that jump.
                var riseAnim = new DoubleAnimation(startY, endY, TimeSpan.FromSeconds(rise))
                {
                    BeginTime = TimeSpan.FromSeconds(delay),
                    RepeatBehavior = RepeatBehavior.Forever,
                };
                // Half the rise duration with AutoReverse gives exactly one sway out and back per
                // rise, so the sway stays in step with the vertical cycle.
                var swayAnim = new DoubleAnimation(startX, endX, TimeSpan.FromSeconds(rise * 0.5))
                {
                    BeginTime = TimeSpan.FromSeconds(delay),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                };
                var fadeAnim = new DoubleAnimationUsingKeyFrames
                {
                    BeginTime = TimeSpan.FromSeconds(delay),
                    RepeatBehavior = RepeatBehavior.Forever,
                };
                // Opacity goes 0 to 0.75 at 28%, eases to 0.65 at 72%, then returns to 0. For a
                // 12-second rise the peaks fall at 3.36 s and 8.64 s.
                fadeAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                fadeAnim.KeyFrames.Add(new EasingDoubleKeyFrame(0.75, KeyTime.FromPercent(0.28),
                    new SineEase { EasingMode = EasingMode.EaseOut }));
                fadeAnim.KeyFrames.Add(new EasingDoubleKeyFrame(0.65, KeyTime.FromPercent(0.72),
                    new SineEase { EasingMode = EasingMode.EaseInOut }));
                fadeAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
                // The fade's duration equals the rise time and both share the same BeginTime, so
                // each fade cycle lines up exactly with one trip up the canvas.
                fadeAnim.Duration = new Duration(TimeSpan.FromSeconds(rise));

                move.BeginAnimation(TranslateTransform.YProperty, riseAnim);
                move.BeginAnimation(TranslateTransform.XProperty, swayAnim);
                mote.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
            }
        }
    }
}
