/*
 * Builds and runs a tabbed performance lab panel with six pages: a live hardware monitor with an
 * optional click-through overlay window, timed game frame-capture benchmarks, a before/after
 * comparison of saved runs, latency cards and a network test. One DispatcherTimer samples
 * LiveTelemetryMonitor off the UI thread and feeds the live cards, the overlay and any recording
 * in progress, and it keeps running while any of those three needs it. Recordings and benchmarks
 * launch an external capture process that writes to a temporary CSV, parse it through
 * PerformanceLabEngine and save a LocalBenchmarkRun, then reload _runs, from which the compare
 * boxes, bottleneck cards and latency cards are redrawn. Pages are built once in the constructor,
 * before the timer exists, and SwitchSub swaps them into a single host grid and refreshes the page
 * being shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Management;
using Microsoft.Win32.SafeHandles;
using System.Web.Script.Serialization;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Security.Cryptography;

namespace KineticApp
{
    /// <summary>
    /// A Grid that builds its whole layout itself: the constructor adds four rows and fills them.
    /// Callers only construct it, call SetActive when it is shown or hidden, and Dispose it to stop
    /// background work and close the overlay window.
    /// </summary>
    public sealed class PerformanceLabView : Grid, IDisposable
    {
        /// <summary>
        /// Hardware description used to build sanitized hardware blocks for saved runs and Compete
        /// payloads; the constructor replaces null with an empty HardwareProfile, so these calls
        /// get a non-null value.
        /// </summary>
        private readonly HardwareProfile _hw;
        /// <summary>
        /// Called when a benchmark starts rather than cached, so the session in effect at that
        /// moment decides whether a Compete challenge is requested.
        /// </summary>
        private readonly Func<AuthSession> _getSession;
        /// <summary>
        /// Notification callback taking a message and a number; a null argument is swapped for a
        /// no-op, so every call site can invoke it without a check.
        /// </summary>
        private readonly Action<string, double> _toast;
        /// <summary>
        /// Optional; when null the Compete tab is not created, page slot 3 becomes an empty Grid,
        /// and benchmark submissions fall back to opt-in public privacy settings.
        /// </summary>
        private readonly CompeteView _competeView;
        /// <summary>
        /// Sampled from a thread-pool task on each timer tick and disposed in Dispose.
        /// </summary>
        private readonly LiveTelemetryMonitor _monitor = new LiveTelemetryMonitor();
        /// <summary>
        /// Single sampler for the live page, the overlay and recordings; it is assigned late in the
        /// constructor, after every page builder has run.
        /// </summary>
        private readonly DispatcherTimer _pollTimer;
        /// <summary>
        /// Most recent sample, starting as an empty snapshot so the overlay, export and bottleneck
        /// analysis have a non-null value before the first tick completes.
        /// </summary>
        private LiveHardwareSnapshot _lastSnap = new LiveHardwareSnapshot();
        /// <summary>
        /// Saved benchmark runs as returned by PerformanceLabEngine.LoadBenchmarks; reloaded after
        /// every save and on activation, and the compare combo boxes index straight into this list.
        /// </summary>
        private List<LocalBenchmarkRun> _runs = new List<LocalBenchmarkRun>();
        /// <summary>
        /// Rolling histories of at most 60 samples each, trimmed by PushSeries; the CPU and GPU
        /// histories are the ones plotted on the live sparklines.
        /// </summary>
        private readonly List<double> _cpuHist = new List<double>();
        private readonly List<double> _gpuHist = new List<double>();
        private readonly List<double> _ramHist = new List<double>();
        private readonly List<double> _diskHist = new List<double>();
        /// <summary>
        /// Network result shown on the latency page and attached to saved runs; seeded from the
        /// first stored network record and replaced after each network test.
        /// </summary>
        private NetworkBenchmarkRecord _lastNet;

        // Sub-tabs
        private readonly List<Border> _subTabs = new List<Border>();
        /// <summary>
        /// Parallel to _subTabs: entry i is the label inside tab border i, so SwitchSub can restyle
        /// both with one index.
        /// </summary>
        private readonly List<TextBlock> _subTabLabels = new List<TextBlock>();
        /// <summary>
        /// Holds one sub-page at a time; SwitchSub clears it and adds the chosen page.
        /// </summary>
        private readonly Grid _subHost = new Grid();
        /// <summary>
        /// Pages in fixed slots 0 to 5 that match the tab indices passed to MakeSubTab; the same
        /// instances are reused on every switch, so their controls keep their state between visits.
        /// </summary>
        private readonly UIElement[] _subPages;
        /// <summary>
        /// True while the host shows this view, as set by SetActive; the tick handler updates the
        /// live cards only while it is set.
        /// </summary>
        private bool _isActive;
        /// <summary>
        /// Index of the page in _subHost; used to reactivate the Compete view and to leave the
        /// Latency or Network page when the advanced tabs are hidden.
        /// </summary>
        private int _currentSubIdx;

        // === Unified Live Telemetry & Zero-Injection HUD Overlay ===
        private TextBlock _liveCpuText, _liveGpuText, _liveRamText, _liveDiskText, _liveNetText;
        /// <summary>
        /// Rebuilt on every live update with one pill per logical core, up to 24.
        /// </summary>
        private WrapPanel _coreBarsPanel;
        private Polyline _cpuGraph, _gpuGraph;
        private ComboBox _freqBox;
        /// <summary>
        /// Null whenever the overlay is off; while it is set, the timer and the FPS stream stay
        /// available to the overlay.
        /// </summary>
        private Window _hudWindow;
        private Border _hudPillBorder;
        private StackPanel _hudContentStack;
        private KineticSwitch _hudSwitch;
        /// <summary>
        /// Overlay preferences loaded once at construction and saved after every edit through
        /// OnHudConfigChanged.
        /// </summary>
        private HudOverlayConfig _hudCfg = HudOverlayConfig.Load();
        private Border _hudEditorPanel;
        /// <summary>
        /// Started only while the overlay is open and at least one frame metric (FPS, 1% low or
        /// frame time) is selected; see SyncLiveFpsStreamState.
        /// </summary>
        private readonly LivePresentMonFpsStream _liveFpsStream = new LivePresentMonFpsStream();

        // === Integrated Live Recording & Auto-Save to Compare ===
        private KineticActionBtn _liveRecBtn;
        private TextBlock _liveRecStatus;
        /// <summary>
        /// Set at record start and cleared at the start of the stop path; while set, each tick
        /// appends its sample and the timer keeps running.
        /// </summary>
        private bool _isLiveRecording;
        private DateTime _liveRecStartUtc;
        /// <summary>
        /// Capture process for the current recording, or null when no supported game was found or
        /// the process failed to start; the stop path takes ownership and clears this field before
        /// waiting on it.
        /// </summary>
        private Process _liveRecPmProc;
        /// <summary>
        /// Unique temp CSV for the recording's capture output, deleted after it is parsed.
        /// </summary>
        private string _liveRecCsvPath;
        private CompeteGameDef _liveRecGame;
        /// <summary>
        /// Every snapshot taken while recording; averaged into the saved run's telemetry when
        /// recording stops and cleared at the next start.
        /// </summary>
        private readonly List<LiveHardwareSnapshot> _liveRecSamples = new List<LiveHardwareSnapshot>();

        // === Automatic Game Benchmark ===
        private ComboBox _bmDurBox, _bmTagBox;
        private KineticSwitch _bmCompeteSwitch;
        /// <summary>
        /// Result of the last game detection; the benchmark reads process name, resolution, mode,
        /// preset and settings summary from it, so it is refreshed right before a run.
        /// </summary>
        private DetectedGameSettings _detectedGame = new DetectedGameSettings();
        private TextBlock _bmDetectedTitle, _bmDetectedSettings, _bmStatusText, _bmResultSummary;
        private Border _bmBarTrack, _bmBarFill;
        /// <summary>
        /// Re-entry guard for RunLocalBenchmarkAsync, reset in its outer finally.
        /// </summary>
        private bool _isRunningBench;

        // First-launch tutorial banner
        private Border _tutorialBanner;

        // === Advanced — Latency & Network Lab pills gated behind toggle ===
        private StackPanel _advancedPillsPanel;
        private TextBlock _advBtnLabel;
        /// <summary>
        /// Whether the Latency and Network tabs are visible; hiding them while one is open sends
        /// the view back to Live.
        /// </summary>
        private bool _showAdvanced;

        // === Latency & Network Lab ===
        private TextBlock _latCpuVal, _latGpuVal, _latPresVal, _latR2dVal, _latInputVal, _latNetVal;
        private Polyline _latFtGraph, _latGpuGraph, _latPingGraph;
        private ComboBox _netHostBox;
        private TextBlock _netResultText, _netAssessText;
        private StackPanel _netHistoryHost;
        /// <summary>
        /// Re-entry guard for RunNetworkLabTestAsync, reset in its finally.
        /// </summary>
        private bool _isRunningNet;

        // === Before/After Compare ===
        private ComboBox _cmpBeforeBox, _cmpAfterBox;
        private TextBlock _cmpDeltaText, _cmpSettingsText;
        private StackPanel _bnHost;

        // Win32 API for click-through and no-activation
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        /// <summary>
        /// Used together with GetWindowLong on the overlay's extended style, so the existing flags
        /// are kept and only the three below are added.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        /// <summary>
        /// Index that selects the extended window style in the Win32 Get/SetWindowLong calls.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Extended style that lets mouse input pass through the overlay to the windows underneath.
        /// </summary>
        private const int WS_EX_TRANSPARENT = 0x00000020;
        /// <summary>
        /// Extended style that keeps the overlay out of the taskbar and the Alt+Tab list.
        /// </summary>
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        /// <summary>
        /// Extended style that stops the overlay from taking activation, so the game keeps focus
        /// when the overlay appears.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;

        /// <summary>
        /// Builds the view in a fixed order: header and tabs, tutorial banner, page host, persisted
        /// history, all six pages, then the poll timer, then a switch to Live. The order matters
        /// because page builders and combo handlers use fields assigned earlier, and the timer
        /// field is assigned only after every page exists.
        /// </summary>
        public PerformanceLabView(HardwareProfile hw, Func<AuthSession> getSession, Action<string, double> toast, CompeteView competeView = null)
        {
            _hw = hw ?? new HardwareProfile();
            _getSession = getSession;
            _toast = toast ?? new Action<string, double>((m, s) => { });
            _competeView = competeView;

            // Rows: header, tutorial banner, a fixed 10-unit gap, and the page host, which takes
            // the remaining height.
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Row 0 — Header & Sub-tabs
            var head = new WakandaPanel(12, false) { InnerPadding = new Thickness(14, 9, 14, 9) };
            head.SetHeroMode();
            var headGrid = new Grid();
            headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(new TextBlock { Text = "LAB", FontFamily = Theme.DisplayFont, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, VerticalAlignment = VerticalAlignment.Center });
            headGrid.Children.Add(titleStack);

            var tabStack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Tab indices are passed explicitly because they must match the slots in _subPages,
            // not the tabs' positions in the list.
            tabStack.Children.Add(MakeSubTab(0, "Live"));
            tabStack.Children.Add(MakeSubTab(1, "Benchmark"));
            tabStack.Children.Add(MakeSubTab(2, "Compare"));
            // Without a Compete view there is no tab 3, so the later tabs sit at list positions 3
            // and 4 while their Tag still carries indices 4 and 5.
            if (_competeView != null) tabStack.Children.Add(MakeSubTab(3, "Compete"));
            // Advanced pills (Latency, Network) — hidden by default behind toggle button
            _advancedPillsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(4, 0, 0, 0)
            };
            // One-unit-wide divider drawn before the advanced tabs and hidden together with them.
            _advancedPillsPanel.Children.Add(new Border { Width = 1, Height = 16, Background = Theme.BorderDim, Margin = new Thickness(4, 0, 6, 0) });
            _advancedPillsPanel.Children.Add(MakeSubTab(4, "Latency"));
            _advancedPillsPanel.Children.Add(MakeSubTab(5, "Network"));
            tabStack.Children.Add(_advancedPillsPanel);
            Grid.SetColumn(tabStack, 1);
            headGrid.Children.Add(tabStack);

            var ctrlStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Advanced toggle button
            _advBtnLabel = new TextBlock { Text = "Advanced ▾", FontFamily = Theme.BodyFont, FontSize = 11.2, FontWeight = FontWeights.Medium, Foreground = Theme.TextMuted };
            var advBtn = new Border
            {
                Background = Theme.SurfaceRecess,
                BorderBrush = Theme.BorderDim,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(9, 4, 9, 4),
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = Cursors.Hand,
                ToolTip = "Show or hide Latency & Network tools",
                Child = _advBtnLabel,
            };
            advBtn.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                // Flips the visibility of the advanced tabs and restyles the button; when hiding
                // them while Latency (4) or Network (5) is open, the handler switches to Live so
                // no hidden tab stays selected.
                _showAdvanced = !_showAdvanced;
                _advancedPillsPanel.Visibility = _showAdvanced ? Visibility.Visible : Visibility.Collapsed;
                _advBtnLabel.Text = _showAdvanced ? "Advanced ▴" : "Advanced ▾";
                _advBtnLabel.Foreground = _showAdvanced ? Theme.KineticCyan : Theme.TextMuted;
                advBtn.BorderBrush = _showAdvanced ? Theme.KineticCyan : Theme.BorderDim;
                // Reset to Live if Latency or Network was active
                if (!_showAdvanced && (_currentSubIdx == 4 || _currentSubIdx == 5))
                    SwitchSub(0);
            };
            ctrlStack.Children.Add(advBtn);

            // First-Launch Tutorial Button (?)
            var helpBtn = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 6, 0), Cursor = Cursors.Hand, ToolTip = "Show quick Lab guide",
                Child = new TextBlock { Text = "?", FontFamily = Theme.MonoFont, FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextMuted, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            helpBtn.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                // Shows or hides the tutorial banner whether or not the seen flag file exists.
                if (_tutorialBanner != null) _tutorialBanner.Visibility = _tutorialBanner.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            };
            ctrlStack.Children.Add(helpBtn);

            // Polling frequency box
            _freqBox = new ComboBox { Width = 78, Height = 26, FontSize = 11 };
            // Poll intervals map from index: 0 gives 500 ms, 2 gives 2000 ms, anything else 1000
            // ms.
            _freqBox.Items.Add("500 ms"); _freqBox.Items.Add("1000 ms"); _freqBox.Items.Add("2000 ms");
            // The default is selected before the SelectionChanged handler is attached; attached
            // earlier, the handler would run at this point and dereference _pollTimer, which stays
            // null until near the end of the constructor.
            _freqBox.SelectedIndex = 1;
            _freqBox.SelectionChanged += (s, e) =>
            {
                int ms = _freqBox.SelectedIndex == 0 ? 500 : (_freqBox.SelectedIndex == 2 ? 2000 : 1000);
                // Changing Interval applies to the timer while it runs, so no restart is needed.
                _pollTimer.Interval = TimeSpan.FromMilliseconds(ms);
            };
            ctrlStack.Children.Add(_freqBox);
            Grid.SetColumn(ctrlStack, 2);
            headGrid.Children.Add(ctrlStack);

            head.PanelContent = headGrid;
            Grid.SetRow(head, 0);
            Children.Add(head);

            // Row 1 — First-Launch Quick Tutorial Banner
            _tutorialBanner = BuildFirstLaunchTutorialBanner();
            // The banner starts collapsed when the seen flag file already exists.
            Grid.SetRow(_tutorialBanner, 1);
            Children.Add(_tutorialBanner);

            // Row 3 — Sub-host
            Grid.SetRow(_subHost, 3);
            Children.Add(_subHost);

            // Load persisted history
            _runs = PerformanceLabEngine.LoadBenchmarks();
            // Only the first stored record is kept as the starting network result; empty history
            // leaves _lastNet null, which the latency code checks for.
            var netHist = PerformanceLabEngine.LoadNetworkHistory();
            if (netHist.Count > 0) _lastNet = netHist[0];

            // Builders run here in slot order and each assigns the fields its page uses; _runs is
            // already loaded above, and _pollTimer is still null at this point.
            _subPages = new UIElement[] {
                BuildLiveMonitorSub(),
                BuildFpsBenchmarkSub(),
                BuildBeforeAfterSub(),
                _competeView ?? new Grid(),
                BuildLatencyLabSub(),
                BuildNetworkLabSub()
            };

            // Starts at 1000 ms to match the frequency box's default selection.
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
            // Each tick is an async handler on the UI thread: the sample is taken on the thread
            // pool, and after the await the code resumes on the UI thread, where it can update
            // controls.
            _pollTimer.Tick += async (s, e) =>
            {
                // Skips sampling when nothing uses it: the page is hidden, no overlay is open and
                // no recording runs.
                if (!_isActive && _hudWindow == null && !_isLiveRecording) return;
                var snap = await Task.Run(() => _monitor.Sample());
                // Stored even when the page is hidden, so the overlay, recording save, benchmark
                // and export use the freshest values.
                _lastSnap = snap;

                // Integrated Live Session Telemetry Capture
                if (_isLiveRecording)
                {
                    // Samples are collected only here, so a recording holds one entry per tick; a
                    // 60-second recording at 1000 ms holds about 60 samples.
                    _liveRecSamples.Add(snap);
                    UpdateLiveRecStatusElapsed();
                }

                // The overlay and the live page are updated independently; either, both or neither
                // may be showing.
                if (_isActive) UpdateLiveMonitorUi(snap);
                if (_hudWindow != null) UpdateHudOverlayUi(snap);
            };

            // Selecting Live styles the tabs and puts the first page into the host; it needs
            // _subPages, built above.
            SwitchSub(0);
        }

        /// <summary>
        /// The presence of this file, not its contents, marks the guide as seen.
        /// </summary>
        private static string TutorialFlagPath => System.IO.Path.Combine(BackupStore.DataDir, "lab_tutorial_seen.flag");

        private Border BuildFirstLaunchTutorialBanner()
        {
            bool alreadySeen = false;
            // If the existence check throws, alreadySeen stays false and the banner is shown.
            try { alreadySeen = File.Exists(TutorialFlagPath); } catch { }

            var stack = new StackPanel();
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            stack.Children.Add(new TextBlock { Text = "WELCOME TO KINETIC LAB — QUICK GUIDE", FontFamily = Theme.MonoFont, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = Theme.KineticCyan, Margin = new Thickness(0, 0, 0, 4) });
            
            var txt = new TextBlock
            {
                Text = "1. Launch your game — KINETIC auto-detects it and reads your real graphics settings (like GameUserSettings.ini).\n" +
                       "2. Open Benchmark & click Start Benchmark — run once before optimising and once after to prove your real FPS gains in Compare.\n" +
                       "3. Toggle 'Submit to Compete' to rank on leaderboards, or turn on the Mini HUD Overlay in Live to watch FPS in real time.",
                FontSize = 11.8, Foreground = Theme.TextSilver, TextWrapping = TextWrapping.Wrap, LineHeight = 18
            };
            stack.Children.Add(txt);
            headerGrid.Children.Add(stack);

            var gotItBtn = new KineticActionBtn("Got it", ActionStyle.Primary, 12) { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
            gotItBtn.Clicked += () => {
                // Creates the data folder if needed and writes a UTC timestamp into the flag file;
                // a write failure is ignored, so the banner shows again next launch, though it
                // still collapses now.
                try { Directory.CreateDirectory(BackupStore.DataDir); File.WriteAllText(TutorialFlagPath, DateTime.UtcNow.ToString("o")); } catch { }
                if (_tutorialBanner != null) _tutorialBanner.Visibility = Visibility.Collapsed;
            };
            Grid.SetColumn(gotItBtn, 1);
            headerGrid.Children.Add(gotItBtn);

            // Returned rather than assigned here; the constructor stores it in _tutorialBanner,
            // which the Got it handler reads only when clicked, after construction.
            return new WakandaPanel(10, false) { InnerPadding = new Thickness(16, 11, 16, 11), Margin = new Thickness(0, 10, 0, 0), Visibility = alreadySeen ? Visibility.Collapsed : Visibility.Visible, PanelContent = headerGrid };
        }

        /// <summary>
        /// Called by the host when the view is shown or hidden. Showing reloads runs from disk,
        /// starts the timer and refreshes the benchmark detection, latency cards and compare boxes;
        /// hiding stops the timer only if neither the overlay nor a recording still needs it.
        /// </summary>
        public void SetActive(bool active)
        {
            _isActive = active;
            if (active)
            {
                _runs = PerformanceLabEngine.LoadBenchmarks();
                if (!_pollTimer.IsEnabled) _pollTimer.Start();
                RefreshDetectedGameSettings();
                RefreshLatencyLabUi();
                RefreshCompareBoxes();
                // The Compete view gets its own activation call only when it is the page already
                // on screen.
                if (_currentSubIdx == 3 && _competeView != null) _competeView.OnActivated();
            }
            else
            {
                // The overlay and a recording each keep the timer alive after the page is hidden;
                // their own off paths stop it later.
                if (_hudWindow == null && !_isLiveRecording) _pollTimer.Stop();
            }
        }

        /// <summary>
        /// Read-only access to the latest telemetry and network results for other parts of the app.
        /// </summary>
        public LiveHardwareSnapshot LatestSnapshot => _lastSnap;
        public NetworkBenchmarkRecord LatestNetwork => _lastNet;

        /// <summary>
        /// Creates a tab pill, registers it in both tab lists and wires its click to SwitchSub with
        /// the given page index.
        /// </summary>
        private Border MakeSubTab(int idx, string text)
        {
            var lbl = new TextBlock { Text = text, FontFamily = Theme.BodyFont, FontSize = 11.8, FontWeight = FontWeights.Medium, Foreground = Theme.TextMuted };
            // The page index goes into Tag, so SwitchSub can match tabs to pages even when the
            // Compete tab is missing.
            var b = new Border { Tag = idx, Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 4.5, 10, 4.5), Margin = new Thickness(2, 0, 2, 0), Cursor = Cursors.Hand, Child = lbl };
            // Handled stops the click from bubbling up to parent elements.
            b.MouseLeftButtonDown += (s, e) => { e.Handled = true; SwitchSub(idx); };
            // Tabs and labels are appended in creation order, which keeps the two lists aligned by
            // position.
            _subTabs.Add(b); _subTabLabels.Add(lbl);
            return b;
        }

        /// <summary>
        /// Ignores indices outside the page array, then restyles every tab, swaps the page into the
        /// host and runs the refresh for that page.
        /// </summary>
        private void SwitchSub(int idx)
        {
            if (idx < 0 || idx >= _subPages.Length) return;
            _currentSubIdx = idx;
            for (int i = 0; i < _subTabs.Count; i++)
            {
                // Falls back to the list position if Tag is not an int; every tab made by
                // MakeSubTab stores its index there.
                int tabIdx = _subTabs[i].Tag is int ti ? ti : i;
                bool sel = tabIdx == idx;
                bool isCompete = tabIdx == 3;
                // A selected Compete tab gets a violet tint and border, any other selected tab a
                // cyan one; unselected tabs are transparent.
                _subTabs[i].Background = sel ? (isCompete ? new SolidColorBrush(Color.FromArgb(38, 168, 85, 247)) : new SolidColorBrush(Color.FromArgb(30, 56, 189, 248))) : Brushes.Transparent;
                _subTabs[i].BorderBrush = sel ? (isCompete ? Theme.VibViolet : Theme.KineticCyan) : Brushes.Transparent;
                _subTabLabels[i].Foreground = sel ? Theme.TextPure : Theme.TextMuted;
                _subTabLabels[i].FontWeight = sel ? FontWeights.SemiBold : FontWeights.Medium;
            }
            // The host holds one child; clearing first detaches the previous page so the new one
            // can be added.
            _subHost.Children.Clear(); _subHost.Children.Add(_subPages[idx]);
            // Each page refreshes only its own data when opened: Benchmark re-detects the game,
            // Compare rebuilds its boxes, Compete is notified, Latency redraws its cards and
            // Network reloads its history.
            if (idx == 1) RefreshDetectedGameSettings();
            if (idx == 2) RefreshCompareBoxes();
            if (idx == 3 && _competeView != null) _competeView.OnActivated();
            if (idx == 4) RefreshLatencyLabUi();
            if (idx == 5) RefreshNetworkHistoryUi();
        }

        // ================================================================
        // SUB-TAB 0: UNIFIED LIVE MONITOR & PRO HUD OVERLAY
        // ================================================================
        private UIElement BuildLiveMonitorSub()
        {
            // Live page, top to bottom: recording toolbar with the overlay switch, collapsed
            // overlay editor, four metric cards, two sparklines and the per-core panel, all inside
            // a scroll viewer.
            var col = new StackPanel();

            // Toolbar: Recording Controls & Visual HUD Toggle
            var toolBar = new WakandaPanel(10, false) { InnerPadding = new Thickness(14, 9, 14, 9), Margin = new Thickness(0, 0, 0, 12) };
            var toolGrid = new Grid();
            toolGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            toolGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toolGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Record button & status
            _liveRecBtn = new KineticActionBtn("● Record", ActionStyle.Primary, 12) { Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            // One handler both starts and stops a recording; _isLiveRecording decides which.
            _liveRecBtn.Clicked += ToggleLiveRecordingAsync;
            toolGrid.Children.Add(_liveRecBtn);

            _liveRecStatus = new TextBlock {
                Text = "Live telemetry runs automatically — click Record to capture a session (built-in FPS capture if a game is running).",
                FontFamily = Theme.BodyFont, FontSize = 11.6, Foreground = Theme.TextSilver,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(_liveRecStatus, 1);
            toolGrid.Children.Add(_liveRecStatus);

            var hudToggleStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            var editHudBtn = new KineticActionBtn("Edit HUD", ActionStyle.Ghost, 11.2) { MinHeight = 28, Margin = new Thickness(0,0,10,0), VerticalAlignment = VerticalAlignment.Center };
            // Shows or hides the overlay editor without touching the overlay window itself.
            editHudBtn.Clicked += () => {
                if (_hudEditorPanel != null) _hudEditorPanel.Visibility = _hudEditorPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            };
            hudToggleStack.Children.Add(editHudBtn);

            var hudLabelStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            hudLabelStack.Children.Add(new TextBlock { Text = "Mini HUD Overlay", FontFamily = Theme.DisplayFont, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextPure, HorizontalAlignment = HorizontalAlignment.Right });
            hudLabelStack.Children.Add(new TextBlock { Text = "Live FPS • Click-through • Zero injection", FontSize = 10, Foreground = Theme.TextMuted, HorizontalAlignment = HorizontalAlignment.Right });
            hudToggleStack.Children.Add(hudLabelStack);

            _hudSwitch = new KineticSwitch(false);
            // The switch's on/off value is passed straight into ToggleHudOverlay.
            _hudSwitch.Toggled += ToggleHudOverlay;
            hudToggleStack.Children.Add(_hudSwitch);

            Grid.SetColumn(hudToggleStack, 2);
            toolGrid.Children.Add(hudToggleStack);

            toolBar.PanelContent = toolGrid;
            col.Children.Add(toolBar);

            // Custom HUD Editor Panel (collapsed by default)
            _hudEditorPanel = BuildHudEditorPanel();
            // Built collapsed; its chips and combos write to _hudCfg and take effect at once.
            col.Children.Add(_hudEditorPanel);

            // Cards
            var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // Produces seven columns — card, 10-unit gap, card, gap, card, gap, card — so the
            // cards go in columns 0, 2, 4 and 6.
            for (int i = 0; i < 4; i++) { if (i > 0) row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) }); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); }
            // Each call returns only the body text block, which UpdateLiveMonitorUi rewrites every
            // tick.
            _liveCpuText = MakeMetricCard(row, 0, "CPU TELEMETRY", Color.FromRgb(56, 189, 248));
            _liveGpuText = MakeMetricCard(row, 2, "GPU TELEMETRY", Color.FromRgb(168, 85, 247));
            _liveRamText = MakeMetricCard(row, 4, "MEMORY", Color.FromRgb(52, 211, 153));
            _liveDiskText = MakeMetricCard(row, 6, "STORAGE & NET", Color.FromRgb(251, 191, 36));
            col.Children.Add(row);

            // Sparklines
            var graphs = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            graphs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            graphs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            graphs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _cpuGraph = MakeSparklineCard(graphs, 0, "LIVE CPU UTILISATION (%)", Theme.KineticCyan, 105);
            _gpuGraph = MakeSparklineCard(graphs, 2, "LIVE GPU UTILISATION (%)", Theme.VibViolet, 105);
            col.Children.Add(graphs);

            // Per-core cores
            var core = new WakandaPanel(12, false) { InnerPadding = new Thickness(16, 12, 16, 12) };
            var cs = new StackPanel();
            cs.Children.Add(new TextBlock { Text = "PER-CORE LOGICAL PROCESSOR UTILISATION", FontFamily = Theme.MonoFont, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextMuted, Margin = new Thickness(0, 0, 0, 8) });
            _coreBarsPanel = new WrapPanel();
            cs.Children.Add(_coreBarsPanel);
            _liveNetText = new TextBlock { Text = "Sampling live hardware sensors...", FontFamily = Theme.MonoFont, FontSize = 11, Foreground = Theme.TextMuted, Margin = new Thickness(0, 8, 0, 0) };
            cs.Children.Add(_liveNetText);
            core.PanelContent = cs;
            col.Children.Add(core);

            // Wrapped so the page scrolls when it is taller than the host.
            return new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// Creates a titled card in the given grid column and returns its body text, which starts
        /// as a sampling placeholder.
        /// </summary>
        private static TextBlock MakeMetricCard(Grid host, int col, string title, Color accent)
        {
            var card = new WakandaPanel(10, false) { InnerPadding = new Thickness(14, 12, 14, 12) };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = title, FontFamily = Theme.MonoFont, FontSize = 10.0, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(accent), Margin = new Thickness(0, 0, 0, 6) });
            var body = new TextBlock { Text = "Sampling...", FontFamily = Theme.MonoFont, FontSize = 11.5, Foreground = Theme.TextPure, TextWrapping = TextWrapping.Wrap };
            sp.Children.Add(body);
            card.PanelContent = sp;
            Grid.SetColumn(card, col); host.Children.Add(card);
            return body;
        }

        /// <summary>
        /// Creates a titled card holding a clipped canvas with one polyline and returns the
        /// polyline; PlotPolyline finds the canvas again through the polyline's Parent to size its
        /// points.
        /// </summary>
        private static Polyline MakeSparklineCard(Grid host, int col, string title, Brush stroke, double height)
        {
            var card = new WakandaPanel(10, false) { InnerPadding = new Thickness(14, 10, 14, 12) };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = title, FontFamily = Theme.MonoFont, FontSize = 10.0, FontWeight = FontWeights.Bold, Foreground = Theme.TextMuted, Margin = new Thickness(0, 0, 0, 6) });
            // ClipToBounds keeps points outside the canvas from drawing beyond the card.
            var canvas = new Canvas { Height = height, Background = Theme.SurfaceRecess, ClipToBounds = true };
            var pl = new Polyline { Stroke = stroke, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round };
            canvas.Children.Add(pl);
            sp.Children.Add(new Border { CornerRadius = new CornerRadius(6), BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1), ClipToBounds = true, Child = canvas });
            card.PanelContent = sp;
            Grid.SetColumn(card, col); host.Children.Add(card);
            return pl;
        }

        /// <summary>
        /// Writes one snapshot into the four cards and the footer line, appends CPU, GPU, RAM and
        /// disk values to the rolling histories, replots the two sparklines and rebuilds the core
        /// pills.
        /// </summary>
        private void UpdateLiveMonitorUi(LiveHardwareSnapshot s)
        {
            // Returns early if the Live page has not been built yet.
            if (_liveCpuText == null) return;
            // Missing sensors show N/A instead of zero: the clock when it is not above 0, the
            // temperature when it is null.
            _liveCpuText.Text = $"Util:  {s.CpuTotalPct:0.0}%\nClock: {(s.CpuClockMhz > 0 ? s.CpuClockMhz + " MHz" : "N/A")}\nTemp:  {(s.CpuTempC == null ? "Sensor N/A" : s.CpuTempC.Value.ToString("0.0") + " °C")}\nState: {(s.CpuThrottling ? "THROTTLING" : "Normal")}";
            // Each GPU value is nullable and printed as N/A when absent; VRAM needs both used and
            // total to show, for example 3100/8192 MB.
            _liveGpuText.Text = $"Util:  {(s.GpuUtilPct == null ? "N/A" : s.GpuUtilPct.Value.ToString("0.0") + "%")}  |  Power: {(s.GpuPowerWatts == null ? "N/A" : s.GpuPowerWatts.Value.ToString("0.0") + " W")}\nClock: {(s.GpuClockMhz == null ? "N/A" : s.GpuClockMhz.Value + " MHz")}  |  Mem: {(s.GpuMemClockMhz == null ? "N/A" : s.GpuMemClockMhz.Value + " MHz")}\nTemp:  {(s.GpuTempC == null ? "N/A" : s.GpuTempC.Value.ToString("0.0") + " °C")}  |  Throttle: {(s.GpuThrottling ? "YES" : "No")}\nVRAM:  {(s.VramUsedMb.HasValue && s.VramTotalMb.HasValue ? s.VramUsedMb.Value + "/" + s.VramTotalMb.Value + " MB" : "N/A")}";
            _liveRamText.Text = $"Used:  {s.RamUsedGb:0.0} / {s.RamTotalGb:0.0} GB\nAvail: {s.RamAvailGb:0.0} GB ({s.RamUtilPct:0.0}%)\nCommit:{s.RamCommittedGb:0.0} GB\nProcs: {s.ProcessCount} active";
            _liveDiskText.Text = $"Disk:  {s.DiskActivePct:0.0}% active\nRead:  {s.DiskReadMbSec:0.0} MB/s\nWrite: {s.DiskWriteMbSec:0.0} MB/s\nResp:  {s.DiskAvgRespMs:0.0} ms";
            _liveNetText.Text = $"Network Adapter Live Throughput: Down {s.NetRecvKbps:0.0} kbps  •  Up {s.NetSentKbps:0.0} kbps  •  {s.PerCorePct.Length} logical cores monitored";

            // Histories keep the last 60 values; at the default 1000 ms interval that is about one
            // minute of data.
            PushSeries(_cpuHist, s.CpuTotalPct, 60);
            // A missing GPU reading is recorded as 0, so the series keeps one entry per tick.
            PushSeries(_gpuHist, s.GpuUtilPct ?? 0, 60);
            PushSeries(_ramHist, s.RamUtilPct, 60);
            PushSeries(_diskHist, s.DiskActivePct, 60);
            // Both plots use 100 as the minimum scale, so the percentage lines keep a fixed 0–100
            // range unless a value goes past about 87.
            PlotPolyline(_cpuGraph, _cpuHist, 100);
            PlotPolyline(_gpuGraph, _gpuHist, 100);

            // The pills are recreated from scratch on each update instead of being reused.
            _coreBarsPanel.Children.Clear();
            // At most 24 cores are shown; a 32-thread CPU displays C00 to C23.
            int cores = Math.Min(s.PerCorePct.Length, 24);
            for (int i = 0; i < cores; i++)
            {
                double pct = s.PerCorePct[i];
                // Cores above 85% get an amber border and text; exactly 85 stays normal.
                var pill = new Border { Width = 76, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(6, 4, 6, 4), CornerRadius = new CornerRadius(5), Background = Theme.SurfaceRecess, BorderBrush = pct > 85 ? Theme.KineticAmber : Theme.BorderDim, BorderThickness = new Thickness(1), Child = new TextBlock { Text = $"C{i:00} {pct:0}%", FontFamily = Theme.MonoFont, FontSize = 10.5, Foreground = pct > 85 ? Theme.KineticAmber : Theme.TextSilver } };
                _coreBarsPanel.Children.Add(pill);
            }
        }

        /// <summary>
        /// Appends and drops the oldest entry once the list passes max; with max 60, the 61st value
        /// removes index 0, leaving 60.
        /// </summary>
        private static void PushSeries(List<double> list, double val, int max) { list.Add(val); if (list.Count > max) list.RemoveAt(0); }

        /// <summary>
        /// Editor for the overlay: toggle chips for ten metrics, then combo boxes for corner,
        /// layout and opacity. Every change saves the config and updates an open overlay at once.
        /// </summary>
        private Border BuildHudEditorPanel()
        {
            var stack = new StackPanel();
            var headRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            headRow.Children.Add(new TextBlock { Text = "CUSTOMIZE HUD OVERLAY", FontFamily = Theme.MonoFont, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = Theme.KineticCyan, VerticalAlignment = VerticalAlignment.Center });
            headRow.Children.Add(new TextBlock { Text = "   Click metrics to show/hide — updates live & saves automatically", FontSize = 11, Foreground = Theme.TextMuted, VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(headRow);

            // Chips preference options
            var chipsWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            // Each chip gets a getter and setter for one config flag, so MakeHudChip can read and
            // flip it without knowing which flag it is.
            chipsWrap.Children.Add(MakeHudChip("FPS", () => _hudCfg.ShowFps, v => _hudCfg.ShowFps = v));
            chipsWrap.Children.Add(MakeHudChip("1% Low", () => _hudCfg.ShowLow1Fps, v => _hudCfg.ShowLow1Fps = v));
            chipsWrap.Children.Add(MakeHudChip("Frame Time", () => _hudCfg.ShowFrameTime, v => _hudCfg.ShowFrameTime = v));
            chipsWrap.Children.Add(MakeHudChip("CPU %", () => _hudCfg.ShowCpuPct, v => _hudCfg.ShowCpuPct = v));
            chipsWrap.Children.Add(MakeHudChip("CPU Temp", () => _hudCfg.ShowCpuTemp, v => _hudCfg.ShowCpuTemp = v));
            chipsWrap.Children.Add(MakeHudChip("GPU %", () => _hudCfg.ShowGpuPct, v => _hudCfg.ShowGpuPct = v));
            chipsWrap.Children.Add(MakeHudChip("GPU Temp", () => _hudCfg.ShowGpuTemp, v => _hudCfg.ShowGpuTemp = v));
            chipsWrap.Children.Add(MakeHudChip("VRAM", () => _hudCfg.ShowVram, v => _hudCfg.ShowVram = v));
            chipsWrap.Children.Add(MakeHudChip("RAM", () => _hudCfg.ShowRam, v => _hudCfg.ShowRam = v));
            chipsWrap.Children.Add(MakeHudChip("Network", () => _hudCfg.ShowNet, v => _hudCfg.ShowNet = v));
            stack.Children.Add(chipsWrap);

            // Selectors row
            var selectorsRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            selectorsRow.Children.Add(new TextBlock { Text = "Corner:", FontSize = 11.5, Foreground = Theme.TextSilver, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            var posBox = MakeCombo(new[] { "Top-Left", "Top-Right", "Bottom-Left", "Bottom-Right" }, 118);
            // The saved value is selected before the handler is attached, so restoring it does not
            // trigger a save.
            posBox.Height = 27; posBox.SelectedItem = _hudCfg.Position;
            // The chosen text is stored as-is; PositionHudWindow matches on these exact strings
            // and treats any other value as top-left.
            posBox.SelectionChanged += (s, e) => { if (posBox.SelectedItem != null) { _hudCfg.Position = posBox.SelectedItem.ToString(); OnHudConfigChanged(); } };
            selectorsRow.Children.Add(posBox);

            selectorsRow.Children.Add(new TextBlock { Text = "Layout:", FontSize = 11.5, Foreground = Theme.TextSilver, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });
            var layBox = MakeCombo(new[] { "Compact Bar", "Vertical Stack" }, 122);
            layBox.Height = 27; layBox.SelectedItem = _hudCfg.Layout;
            layBox.SelectionChanged += (s, e) => { if (layBox.SelectedItem != null) { _hudCfg.Layout = layBox.SelectedItem.ToString(); OnHudConfigChanged(); } };
            selectorsRow.Children.Add(layBox);

            selectorsRow.Children.Add(new TextBlock { Text = "Opacity:", FontSize = 11.5, Foreground = Theme.TextSilver, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });
            var opBox = MakeCombo(new[] { "95%", "85%", "70%", "55%" }, 74);
            // The stored percent is turned back into its item text, e.g. 85 becomes "85%", to
            // select the matching entry.
            opBox.Height = 27; opBox.SelectedItem = _hudCfg.OpacityPct + "%";
            // Strips the trailing percent sign and saves only if the rest parses as an integer,
            // e.g. "70%" becomes 70.
            opBox.SelectionChanged += (s, e) => { if (opBox.SelectedItem != null) { if (int.TryParse(opBox.SelectedItem.ToString().TrimEnd('%'), out int v)) { _hudCfg.OpacityPct = v; OnHudConfigChanged(); } } };
            selectorsRow.Children.Add(opBox);

            stack.Children.Add(selectorsRow);

            // Starts collapsed; the Edit HUD button toggles it.
            var panelBorder = new WakandaPanel(10, false) { InnerPadding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 12), Visibility = Visibility.Collapsed };
            panelBorder.PanelContent = stack;
            return panelBorder;
        }

        /// <summary>
        /// Builds a clickable chip for one boolean setting. The paint closure reads the current
        /// value and sets text, colours and border, so it runs once at creation and again after
        /// each click.
        /// </summary>
        private Border MakeHudChip(string label, Func<bool> getter, Action<bool> setter)
        {
            var txt = new TextBlock { FontFamily = Theme.MonoFont, FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            var chip = new Border { CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), Padding = new Thickness(9, 4, 9, 4), Margin = new Thickness(0, 0, 6, 6), Cursor = Cursors.Hand, Child = txt };
            Action paint = () => {
                bool on = getter();
                // A check mark marks an enabled metric and a plus sign a disabled one, e.g. "✓
                // FPS" or "+ FPS".
                txt.Text = (on ? "✓ " : "+ ") + label;
                txt.Foreground = on ? Theme.TextPure : Theme.TextMuted;
                chip.Background = on ? new SolidColorBrush(Color.FromArgb(46, 168, 85, 247)) : Theme.SurfaceRecess;
                chip.BorderBrush = on ? Theme.VibViolet : Theme.BorderDim;
            };
            paint();
            // Flips the setting through setter(!getter()), repaints, then saves and applies the
            // change.
            chip.MouseLeftButtonDown += (s, e) => { e.Handled = true; setter(!getter()); paint(); OnHudConfigChanged(); };
            return chip;
        }

        /// <summary>
        /// Shared follow-up for every editor change: save, start or stop the FPS stream to match
        /// the new selection, and redraw and reposition an open overlay, whose size can change with
        /// the metric set or layout.
        /// </summary>
        private void OnHudConfigChanged()
        {
            _hudCfg.Save();
            SyncLiveFpsStreamState();
            if (_hudWindow != null) { UpdateHudOverlayUi(_lastSnap); PositionHudWindow(); }
        }

        private void SyncLiveFpsStreamState()
        {
            // The stream is needed only when the overlay window exists and at least one
            // frame-based metric is chosen; turning off all three stops it even while the overlay
            // is open.
            bool needsFps = _hudWindow != null && (_hudCfg.ShowFps || _hudCfg.ShowLow1Fps || _hudCfg.ShowFrameTime);
            if (needsFps) _liveFpsStream.EnsureStarted();
            else _liveFpsStream.Stop();
        }

        /// <summary>
        /// Opens or closes the overlay window. Opening builds the pill and window, sets the
        /// click-through styles once the native handle exists, starts the FPS stream and timer as
        /// needed and draws the first frame; closing releases the window and stops the stream and,
        /// if nothing else needs it, the timer.
        /// </summary>
        private void ToggleHudOverlay(bool enable)
        {
            if (enable)
            {
                // A second enable while the window exists does nothing.
                if (_hudWindow != null) return;

                _hudContentStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                _hudPillBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb((byte)(_hudCfg.OpacityPct * 255 / 100), 11, 13, 21)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(145, 168, 85, 247)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 6, 12, 6),
                    Child = _hudContentStack
                };

                // Borderless, transparent, topmost, not in the taskbar and not activated on show;
                // it sizes to its content and ignores hit testing inside WPF.
                _hudWindow = new Window
                {
                    Title = "KINETIC HUD", WindowStyle = WindowStyle.None, AllowsTransparency = true,
                    Background = Brushes.Transparent, Topmost = true, ShowInTaskbar = false, ShowActivated = false,
                    ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight,
                    Left = 18, Top = 18, IsHitTestVisible = false, Content = _hudPillBorder
                };

                // SourceInitialized runs once the native window handle exists, the earliest point
                // at which the extended style can be changed; errors are ignored and leave the
                // overlay as a plain topmost window.
                _hudWindow.SourceInitialized += (s, e) => {
                    try {
                        IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(_hudWindow).Handle;
                        int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                        // ORs the three flags onto the current style, so the styles WPF already
                        // set are kept.
                        SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
                    } catch { }
                };

                // Because the window sizes to its content, any change in width or height
                // re-anchors it to the chosen corner.
                _hudWindow.SizeChanged += (s, e) => PositionHudWindow();
                _hudWindow.Show();
                SyncLiveFpsStreamState();
                // The timer may be stopped if the page is hidden, so it is started here to keep
                // the overlay updating.
                if (!_pollTimer.IsEnabled) _pollTimer.Start();
                // Draws from the last snapshot at once instead of waiting for the next tick, then
                // positions the window.
                UpdateHudOverlayUi(_lastSnap);
                PositionHudWindow();
                _toast("Mini HUD Overlay enabled — click 'Edit HUD' anytime to pick metrics or corner", 3.5);
            }
            else
            {
                // The references are cleared so the timer tick, config changes and
                // UpdateHudOverlayUi treat the overlay as off.
                if (_hudWindow != null) { try { _hudWindow.Close(); } catch { } _hudWindow = null; _hudPillBorder = null; _hudContentStack = null; }
                // The FPS stream is stopped directly; with the window gone, SyncLiveFpsStreamState
                // would reach the same result.
                _liveFpsStream.Stop();
                // Stops the timer only when the page is hidden and no recording is running.
                if (!_isActive && !_isLiveRecording) _pollTimer.Stop();
            }
        }

        /// <summary>
        /// Places the overlay 16 units inside a corner of the primary work area, assuming 280 × 32
        /// until the window has been measured. Right and bottom positions are clamped, so a window
        /// wider or taller than the work area still starts 16 units from the left or top.
        /// </summary>
        private void PositionHudWindow()
        {
            if (_hudWindow == null) return;
            var wa = SystemParameters.WorkArea;
            double pw = _hudWindow.ActualWidth > 10 ? _hudWindow.ActualWidth : 280;
            double ph = _hudWindow.ActualHeight > 10 ? _hudWindow.ActualHeight : 32;
            switch (_hudCfg.Position)
            {
                // Example: a work area from 0 to 1920 and a 280-wide overlay give Left = max(16,
                // 1920 − 280 − 16) = 1624.
                case "Top-Right": _hudWindow.Left = Math.Max(wa.Left + 16, wa.Right - pw - 16); _hudWindow.Top = wa.Top + 16; break;
                case "Bottom-Left": _hudWindow.Left = wa.Left + 16; _hudWindow.Top = Math.Max(wa.Top + 16, wa.Bottom - ph - 16); break;
                case "Bottom-Right": _hudWindow.Left = Math.Max(wa.Left + 16, wa.Right - pw - 16); _hudWindow.Top = Math.Max(wa.Top + 16, wa.Bottom - ph - 16); break;
                // Top-Left and any unrecognised position value both land at the top-left corner.
                default: _hudWindow.Left = wa.Left + 16; _hudWindow.Top = wa.Top + 16; break;
            }
        }

        /// <summary>
        /// Rebuilds the overlay's contents from a snapshot and the latest FPS reading: applies
        /// layout and clamped opacity, adds one label/value cell per selected metric in a fixed
        /// order, and appends a recording timer while recording.
        /// </summary>
        private void UpdateHudOverlayUi(LiveHardwareSnapshot s)
        {
            // Returns early when the overlay is closed or no snapshot is given.
            if (_hudContentStack == null || _hudPillBorder == null || s == null) return;
            bool vertical = string.Equals(_hudCfg.Layout, "Vertical Stack", StringComparison.OrdinalIgnoreCase);
            _hudContentStack.Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal;
            // Opacity is clamped to an alpha of 90–250: 95% gives 242, 55% gives 140, and a stored
            // 30% would give 76, raised to 90.
            byte alpha = (byte)Math.Max(90, Math.Min(250, _hudCfg.OpacityPct * 255 / 100));
            _hudPillBorder.Background = new SolidColorBrush(Color.FromArgb(alpha, 11, 13, 21));
            // Cells are recreated on every call rather than updated in place.
            _hudContentStack.Children.Clear();

            var metrics = new List<Tuple<string, string, Brush>>();
            // Frame metrics show a dash when the stream reports no game, so the overlay does not
            // print stale or zero FPS.
            var fps = _liveFpsStream.GetLatest();
            if (_hudCfg.ShowFps) metrics.Add(Tuple.Create("FPS", fps.HasGame ? fps.Fps.ToString("0") : "—", (Brush)Theme.KineticMint));
            if (_hudCfg.ShowLow1Fps) metrics.Add(Tuple.Create("1%L", fps.HasGame ? fps.Low1Fps.ToString("0") : "—", (Brush)Theme.KineticCyan));
            if (_hudCfg.ShowFrameTime) metrics.Add(Tuple.Create("FT", fps.HasGame ? fps.AvgFrameTimeMs.ToString("0.0") + "ms" : "—", (Brush)Theme.TextPure));
            if (_hudCfg.ShowCpuPct) metrics.Add(Tuple.Create("CPU", s.CpuTotalPct.ToString("0") + "%", (Brush)Theme.KineticCyan));
            if (_hudCfg.ShowCpuTemp) metrics.Add(Tuple.Create("CPU°", s.CpuTempC.HasValue ? s.CpuTempC.Value.ToString("0") + "°C" : "N/A", (Brush)Theme.KineticAmber));
            if (_hudCfg.ShowGpuPct) metrics.Add(Tuple.Create("GPU", s.GpuUtilPct.HasValue ? s.GpuUtilPct.Value.ToString("0") + "%" : "N/A", (Brush)Theme.VibBright));
            if (_hudCfg.ShowGpuTemp) metrics.Add(Tuple.Create("GPU°", s.GpuTempC.HasValue ? s.GpuTempC.Value.ToString("0") + "°C" : "N/A", (Brush)Theme.VibBright));
            // VRAM arrives in MB and is shown in GB, e.g. 6144 MB becomes 6.0GB.
            if (_hudCfg.ShowVram) metrics.Add(Tuple.Create("VRAM", s.VramUsedMb.HasValue ? (s.VramUsedMb.Value / 1024.0).ToString("0.0") + "GB" : "N/A", (Brush)Theme.PlasmaMagenta));
            if (_hudCfg.ShowRam) metrics.Add(Tuple.Create("RAM", s.RamUsedGb.ToString("0.0") + "GB", (Brush)Theme.KineticMint));
            if (_hudCfg.ShowNet) metrics.Add(Tuple.Create("NET", s.NetRecvKbps.ToString("0") + "↓", (Brush)Theme.KineticAmber));

            // With no metric selected, a single hint cell is shown so the pill is not empty.
            if (metrics.Count == 0) metrics.Add(Tuple.Create("KINETIC", "Select metrics in Edit HUD", (Brush)Theme.TextMuted));

            for (int i = 0; i < metrics.Count; i++)
            {
                var cellStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = vertical ? new Thickness(0, 1.5, 0, 1.5) : new Thickness(0, 0, 0, 0) };
                // In the horizontal layout a bullet separator goes before every cell except the
                // first; the vertical layout uses margins instead.
                if (!vertical && i > 0) cellStack.Children.Add(new TextBlock { Text = "  •  ", FontFamily = Theme.MonoFont, FontSize = 11, Foreground = Theme.TextMuted, VerticalAlignment = VerticalAlignment.Center });
                // A 44-unit minimum label width in the vertical layout lines the values up in a
                // column.
                cellStack.Children.Add(new TextBlock { Text = metrics[i].Item1 + " ", FontFamily = Theme.MonoFont, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextMuted, MinWidth = vertical ? 44 : 0, VerticalAlignment = VerticalAlignment.Center });
                cellStack.Children.Add(new TextBlock { Text = metrics[i].Item2, FontFamily = Theme.MonoFont, FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = metrics[i].Item3, VerticalAlignment = VerticalAlignment.Center });
                _hudContentStack.Children.Add(cellStack);
            }

            // While recording, a red timer is appended; minutes come from total minutes, so 125
            // seconds shows REC 02:05.
            if (_isLiveRecording)
            {
                var elapsed = DateTime.UtcNow - _liveRecStartUtc;
                _hudContentStack.Children.Add(new TextBlock { Text = $"{(vertical ? "" : "   ")}● REC {(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}", FontFamily = Theme.MonoFont, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Theme.KineticCrimson, Margin = vertical ? new Thickness(0, 3, 0, 0) : new Thickness(0), VerticalAlignment = VerticalAlignment.Center });
            }
        }

        // Live Recording & Automatic Session Save Engine
        private void UpdateLiveRecStatusElapsed()
        {
            // Does nothing unless a recording is running and the status text exists.
            if (!_isLiveRecording || _liveRecStatus == null) return;
            var elapsed = DateTime.UtcNow - _liveRecStartUtc;
            // The label names the detected game when capture was set up for one, otherwise plain
            // system telemetry.
            string gameLabel = _liveRecGame != null ? _liveRecGame.Name + " (Built-in ETW FPS + Telemetry)" : "Live System Telemetry";
            // Minutes are TotalMinutes truncated and seconds the seconds component, so 3725
            // seconds reads 62:05.
            _liveRecStatus.Text = $"● REC {(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00} — Recording {gameLabel}...";
            _liveRecStatus.Foreground = Theme.KineticCrimson;
        }

        /// <summary>
        /// Starts or stops a live recording. Start resets state, looks for a running supported
        /// game, launches a frame capture for it if possible and keeps the timer running so each
        /// tick adds a sample. Stop shuts the capture down off the UI thread, parses its CSV,
        /// averages the samples, saves a benchmark run and refreshes the views that read saved
        /// runs.
        /// </summary>
        private async void ToggleLiveRecordingAsync()
        {
            if (!_isLiveRecording)
            {
                // START RECORDING
                _isLiveRecording = true;
                // The start time drives the elapsed displays and the saved duration.
                _liveRecStartUtc = DateTime.UtcNow;
                // Samples and capture state from any previous recording are discarded.
                _liveRecSamples.Clear();
                _liveRecGame = null;
                _liveRecPmProc = null;
                _liveRecCsvPath = null;

                // Auto-detect active supported game for built-in PresentMon FPS capture
                string capturingProc = null;
                // Takes the first game in the engine's list, skipping ones marked coming soon, for
                // which DetectRunningGameProcess returns a process name; later matches are
                // ignored.
                foreach (var g in CompeteBenchmarkEngine.Games)
                {
                    if (g.IsComingSoon) continue;
                    string pName = CompeteBenchmarkEngine.DetectRunningGameProcess(g);
                    if (!string.IsNullOrEmpty(pName)) { _liveRecGame = g; capturingProc = pName; break; }
                }

                // Frame capture starts only when a game was found and the capture executable is
                // available; otherwise the recording holds telemetry only.
                if (_liveRecGame != null && !string.IsNullOrEmpty(capturingProc))
                {
                    string pmExe = CompeteBenchmarkEngine.FindPresentMonExe();
                    if (!string.IsNullOrEmpty(pmExe))
                    {
                        try
                        {
                            // A GUID-based name keeps each recording's CSV distinct in the temp
                            // folder.
                            _liveRecCsvPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kinetic_rec_" + Guid.NewGuid().ToString("N") + ".csv");
                            // The named session lets the stop path end this capture by name, and
                            // --stop_existing_session asks the tool to replace any session already
                            // using that name. Capture is limited to the detected process and
                            // written to the temp CSV.
                            var pmStart = new ProcessStartInfo
                            {
                                FileName = pmExe,
                                Arguments = $"--session_name KINETIC_LIVE_REC --stop_existing_session --process_name \"{capturingProc}\" --no_console_stats --output_file \"{_liveRecCsvPath}\"",
                                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                            };
                            // If starting throws, the process stays null and the recording
                            // continues as telemetry only.
                            _liveRecPmProc = Process.Start(pmStart);
                        }
                        catch { _liveRecPmProc = null; }
                    }
                }

                // Recording needs ticks even while the page is hidden, because samples are taken
                // in the tick handler.
                if (!_pollTimer.IsEnabled) _pollTimer.Start();
                _liveRecBtn.ButtonText = "■ Stop Recording";
                UpdateLiveRecStatusElapsed();
                _toast(_liveRecGame != null ? $"Recording {_liveRecGame.Name} FPS & live telemetry — click Stop when finished" : "Recording live hardware telemetry — click Stop to save snapshot", 3.5);
            }
            else
            {
                // STOP RECORDING & AUTOMATICALLY SAVE TO COMPARE HISTORY
                _isLiveRecording = false;
                // Record stays disabled until this run is saved, so a new start during the
                // PresentMon shutdown wait cannot clear or replace what is being saved.
                _liveRecBtn.IsEnabled = false;
                // Reset straight away; the saving message below replaces the REC status while the
                // capture shuts down.
                _liveRecBtn.ButtonText = "● Record";
                _liveRecStatus.Foreground = Theme.TextSilver;
                _liveRecStatus.Text = "Saving recorded session...";

                // Whole seconds with a minimum of 1, so a very short recording is still saved as 1
                // s.
                int durSec = Math.Max(1, (int)(DateTime.UtcNow - _liveRecStartUtc).TotalSeconds);
                // Stays the freshly constructed metrics object unless a capture CSV is parsed
                // below.
                ExtendedFrameLatencyMetrics captureStats = new ExtendedFrameLatencyMetrics();

                // Graceful PresentMon shutdown & CSV parsing
                if (_liveRecPmProc != null)
                {
                    string pmExe = CompeteBenchmarkEngine.FindPresentMonExe();
                    string csvPath = _liveRecCsvPath;
                    // The process moves to a local and the field is cleared, so Dispose does not
                    // act on the same object while the background task waits on it.
                    var procRef = _liveRecPmProc;
                    _liveRecPmProc = null;

                    // Shutdown runs on the thread pool because it waits up to several seconds on
                    // external processes.
                    await Task.Run(() => {
                        try {
                            if (!string.IsNullOrEmpty(pmExe)) {
                                // Asks the capture tool to end the named session and waits up to 3
                                // s for that command.
                                using (var stopProc = Process.Start(new ProcessStartInfo { FileName = pmExe, Arguments = "--session_name KINETIC_LIVE_REC --terminate_existing_session", UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden })) { if (stopProc != null) stopProc.WaitForExit(3000); }
                            }
                            // Then gives the capture process up to 2.5 s to exit and kills it if
                            // it is still running; errors are ignored and the process object is
                            // disposed in the finally.
                            if (!procRef.HasExited) procRef.WaitForExit(2500);
                            if (!procRef.HasExited) procRef.Kill();
                        } catch { } finally { try { procRef.Dispose(); } catch { } }
                    });

                    // The CSV is parsed only if it exists; a parse error keeps the empty metrics,
                    // and the file is deleted either way.
                    if (!string.IsNullOrEmpty(csvPath) && File.Exists(csvPath))
                    {
                        try { captureStats = PerformanceLabEngine.ParseExtendedPresentMonCsv(csvPath); } catch { }
                        try { File.Delete(csvPath); } catch { }
                    }
                }

                // Compute arithmetic mean averages from captured live telemetry session
                var avgSnap = _lastSnap;
                // With no samples (stopped before the first tick) the last snapshot is used as it
                // is; otherwise a new snapshot holds per-field averages.
                if (_liveRecSamples.Count > 0)
                {
                    avgSnap = new LiveHardwareSnapshot();
                    avgSnap.CpuTotalPct = _liveRecSamples.Average(x => x.CpuTotalPct);
                    // The clock is averaged then truncated to whole MHz, e.g. samples 3600 and
                    // 3701 give 3650.
                    avgSnap.CpuClockMhz = (int)_liveRecSamples.Average(x => x.CpuClockMhz);
                    // Nullable readings are averaged only over samples that have a value and stay
                    // null if none do; temperatures 60 and 70 plus one missing give 65.
                    avgSnap.CpuTempC = _liveRecSamples.Any(x => x.CpuTempC.HasValue) ? _liveRecSamples.Where(x => x.CpuTempC.HasValue).Average(x => x.CpuTempC.Value) : (double?)null;
                    avgSnap.GpuUtilPct = _liveRecSamples.Any(x => x.GpuUtilPct.HasValue) ? _liveRecSamples.Where(x => x.GpuUtilPct.HasValue).Average(x => x.GpuUtilPct.Value) : (double?)null;
                    avgSnap.GpuTempC = _liveRecSamples.Any(x => x.GpuTempC.HasValue) ? _liveRecSamples.Where(x => x.GpuTempC.HasValue).Average(x => x.GpuTempC.Value) : (double?)null;
                    // Total RAM, process count and per-core values are copied from the last
                    // snapshot rather than averaged; fields not set here keep their defaults.
                    avgSnap.RamTotalGb = _lastSnap.RamTotalGb;
                    avgSnap.RamUsedGb = _liveRecSamples.Average(x => x.RamUsedGb);
                    avgSnap.RamAvailGb = _liveRecSamples.Average(x => x.RamAvailGb);
                    avgSnap.RamUtilPct = _liveRecSamples.Average(x => x.RamUtilPct);
                    avgSnap.DiskActivePct = _liveRecSamples.Average(x => x.DiskActivePct);
                    avgSnap.ProcessCount = _lastSnap.ProcessCount;
                    avgSnap.PerCorePct = _lastSnap.PerCorePct;
                }

                // Graphics settings are read only when a game was detected; otherwise the run gets
                // placeholder resolution, mode and preset values.
                var detected = _liveRecGame != null ? GameSettingsReader.ReadSettingsForGame(_liveRecGame) : null;

                // The tag includes the duration, e.g. "Live Recording (45s)". The capture type
                // shows whether game frames were captured, and bottleneck analysis receives frame
                // metrics only when at least one frame was parsed.
                var recordedBenchmark = new LocalBenchmarkRun
                {
                    Tag = $"Live Recording ({durSec}s)",
                    GameSlug = _liveRecGame != null ? _liveRecGame.Slug : "system",
                    GameName = _liveRecGame != null ? _liveRecGame.Name : "System Telemetry",
                    CaptureType = (_liveRecGame != null && captureStats.FrameCount > 0) ? "Live Recording" : "Live Hardware Telemetry Session",
                    Resolution = detected?.Resolution ?? "Desktop",
                    RenderingMode = detected?.RenderingMode ?? "Host Telemetry",
                    GraphicsPreset = detected?.GraphicsPreset ?? "Live",
                    WindowMode = detected?.WindowMode ?? "",
                    SettingsSource = detected?.ConfigSource ?? "",
                    DetectedSettingsSummary = detected?.SummaryLine ?? "",
                    RequestedDurationSec = durSec,
                    Metrics = captureStats,
                    AvgTelemetry = avgSnap,
                    NetworkSnapshot = _lastNet,
                    Hardware = CompeteBenchmarkEngine.BuildSanitizedHardware(_hw, new CompetePrivacySettings()),
                    Bottlenecks = PerformanceLabEngine.AnalyzeBottlenecks(captureStats.FrameCount > 0 ? captureStats : null, avgSnap, _lastNet)
                };

                // Saving and then reloading keeps _runs equal to what the engine returns, so the
                // compare boxes index the same list.
                PerformanceLabEngine.SaveBenchmark(recordedBenchmark);
                _runs = PerformanceLabEngine.LoadBenchmarks();
                RefreshLatencyLabUi();
                RefreshCompareBoxes();

                // The status message depends on whether frames were captured: a frame summary with
                // average FPS, 1% low and frame count, or a telemetry summary with average CPU and
                // RAM.
                if (captureStats.FrameCount > 0)
                {
                    _liveRecStatus.Text = $"Saved {durSec}s {recordedBenchmark.GameName} capture: {captureStats.AvgAppFps:0.0} Avg FPS • {captureStats.Low1Fps:0.0} 1% Low ({captureStats.FrameCount} frames) — viewable in Compare.";
                    _toast($"Saved {recordedBenchmark.GameName} recording ({captureStats.AvgAppFps:0.0} FPS)", 3.8);
                }
                else
                {
                    _liveRecStatus.Text = $"Saved {durSec}s telemetry session (Avg CPU {avgSnap.CpuTotalPct:0.0}%, RAM {avgSnap.RamUsedGb:0.0} GB) — viewable in Compare.";
                    _toast($"Saved {durSec}s telemetry recording to Compare", 3.5);
                }

                // The recording no longer holds the timer; it stops unless the page is shown or
                // the overlay is open.
                if (!_isActive && _hudWindow == null) _pollTimer.Stop();
                // Redraws the overlay so its REC marker disappears at once.
                if (_hudWindow != null) UpdateHudOverlayUi(_lastSnap);
                _liveRecBtn.IsEnabled = true;
            }
        }

        // ================================================================
        // SUB-TAB 1: AUTOMATIC GAME BENCHMARK ENGINE
        // ================================================================
        private UIElement BuildFpsBenchmarkSub()
        {
            // Benchmark page: detected-game banner with a re-detect button, duration, label and
            // Compete options, a start button, status text, a progress bar and a result summary.
            var panel = new WakandaPanel(12, false) { InnerPadding = new Thickness(20, 18, 20, 18) };
            var stack = new StackPanel();

            stack.Children.Add(new TextBlock { Text = "Game Benchmark", FontFamily = Theme.DisplayFont, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure });
            stack.Children.Add(new TextBlock { Text = "Automatically detects your running game and reads its real graphics config (e.g. GameUserSettings.ini). Results save straight into Compare and can be submitted to Compete in one run.", FontSize = 12, Foreground = Theme.TextMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 14) });

            // Auto-Detected Game Banner
            var detBanner = new Grid();
            detBanner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            detBanner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textCol = new StackPanel();
            _bmDetectedTitle = new TextBlock { Text = "Scanning for running game...", FontFamily = Theme.DisplayFont, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Theme.KineticCyan };
            _bmDetectedSettings = new TextBlock { Text = "Launch Fortnite, Valorant, CS2, Apex Legends, Call of Duty, or GTA V.", FontFamily = Theme.MonoFont, FontSize = 11.4, Foreground = Theme.TextSilver, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            textCol.Children.Add(_bmDetectedTitle); textCol.Children.Add(_bmDetectedSettings);
            detBanner.Children.Add(textCol);

            var refreshBtn = new KineticActionBtn("Re-Detect Game", ActionStyle.Ghost, 11.5) { MinHeight = 30, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            // Re-detects and reports the result as a notification, naming the game and config
            // source when one is running.
            refreshBtn.Clicked += () => { RefreshDetectedGameSettings(); _toast(_detectedGame.IsGameRunning ? $"Detected {_detectedGame.Game.Name} ({_detectedGame.ConfigSource})" : "No supported game running yet", 2.8); };
            Grid.SetColumn(refreshBtn, 1);
            detBanner.Children.Add(refreshBtn);

            stack.Children.Add(new Border { Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(14, 11, 14, 11), Margin = new Thickness(0, 0, 0, 14), Child = detBanner });

            // Configuration Tags
            var actionCfg = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 14) };
            actionCfg.Children.Add(new TextBlock { Text = "Duration:", FontSize = 12, Foreground = Theme.TextSilver, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            // The duration items map to 30, 60 and 120 seconds in RunLocalBenchmarkAsync; the
            // middle one is the default.
            _bmDurBox = MakeCombo(new[] { "30s (Quick)", "60s (Standard)", "120s" }, 118);
            _bmDurBox.SelectedIndex = 1;
            actionCfg.Children.Add(_bmDurBox);

            actionCfg.Children.Add(new TextBlock { Text = "Label:", FontSize = 12, Foreground = Theme.TextSilver, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 6, 0) });
            // The selected label becomes the saved run's Tag; MakeCombo preselects the first item,
            // so a label is selected from the start.
            _bmTagBox = MakeCombo(new[] { "Before Optimise", "After Optimise", "Standard Run" }, 148);
            actionCfg.Children.Add(_bmTagBox);

            // Social Compete Integration Toggle
            actionCfg.Children.Add(new TextBlock { Text = "Submit to Compete:", FontSize = 12, Foreground = Theme.TextPure, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 8, 0) });
            // Starts switched on, so runs try a Compete submission by default when a signed-in
            // session is available.
            _bmCompeteSwitch = new KineticSwitch(true);
            actionCfg.Children.Add(_bmCompeteSwitch);

            stack.Children.Add(actionCfg);

            var actionBtns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            var startBtn = new KineticActionBtn("Start Benchmark", ActionStyle.Primary, 13);
            startBtn.Clicked += RunLocalBenchmarkAsync;
            actionBtns.Children.Add(startBtn);
            stack.Children.Add(actionBtns);

            _bmStatusText = new TextBlock { Text = "Launch your game, then click Start Benchmark — KINETIC reads your graphics settings automatically.", FontSize = 12, Foreground = Theme.TextSilver, Margin = new Thickness(0, 0, 0, 8) };
            stack.Children.Add(_bmStatusText);

            _bmBarTrack = new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1), ClipToBounds = true, Margin = new Thickness(0, 0, 0, 14) };
            // Progress fill, whose width follows elapsed time while a capture runs and becomes the
            // full width when it finishes.
            _bmBarFill = new Border { Height = 6, Width = 0, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Background = Theme.KineticCyan };
            _bmBarTrack.Child = _bmBarFill;
            stack.Children.Add(_bmBarTrack);

            _bmResultSummary = new TextBlock { Text = "", FontFamily = Theme.MonoFont, FontSize = 12, Foreground = Theme.KineticMint, TextWrapping = TextWrapping.Wrap };
            stack.Children.Add(_bmResultSummary);

            panel.PanelContent = stack;
            // Runs detection while building, which needs _bmDetectedTitle and _bmDetectedSettings,
            // assigned just above.
            RefreshDetectedGameSettings();
            return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// Asks GameSettingsReader for the running game and its settings, stores the result in
        /// _detectedGame and updates the banner; it returns early until the Benchmark page has been
        /// built.
        /// </summary>
        private void RefreshDetectedGameSettings()
        {
            if (_bmDetectedTitle == null || _bmDetectedSettings == null) return;
            _detectedGame = GameSettingsReader.DetectRunningGameAndSettings();
            if (_detectedGame.IsGameRunning && _detectedGame.Game != null)
            {
                // The title says where the settings came from when they were read from a config
                // file, and otherwise only that the game is running.
                _bmDetectedTitle.Text = $"● {_detectedGame.Game.Name} Detected  ({(_detectedGame.ReadFromConfig ? "Read from " + _detectedGame.ConfigSource : "Running")})";
                _bmDetectedTitle.Foreground = Theme.KineticMint;
                _bmDetectedSettings.Text = _detectedGame.SummaryLine;
            }
            else
            {
                _bmDetectedTitle.Text = "○ No Game Running Yet";
                _bmDetectedTitle.Foreground = Theme.TextSilver;
                _bmDetectedSettings.Text = "Launch Fortnite, Valorant, CS2, Apex Legends, Call of Duty, or GTA V — KINETIC will auto-detect it and read your graphics settings.";
            }
        }

        /// <summary>
        /// Runs one timed frame capture of the detected game. It checks for a running game and the
        /// capture executable, may get a Compete challenge, runs the capture while showing
        /// progress, and parses the CSV two ways. It saves a local run if at least 60 frames were
        /// captured, then submits to Compete when a challenge, frame stats and session are all
        /// present.
        /// </summary>
        private async void RunLocalBenchmarkAsync()
        {
            // Ignores clicks while a run is in progress.
            if (_isRunningBench) return;

            // The outer finally resets _isRunningBench on every exit path, including the early
            // returns before it is set.
            try
            {
                // Detection is refreshed right before starting, so the process name and settings
                // match what is running now.
                RefreshDetectedGameSettings();
                if (!_detectedGame.IsGameRunning || _detectedGame.Game == null || string.IsNullOrEmpty(_detectedGame.ProcessName))
                {
                    _toast("Launch your game first — KINETIC will auto-detect it and read its settings.", 4.0);
                    return;
                }

                string pm = CompeteBenchmarkEngine.FindPresentMonExe();
                // Stops with a notification when the capture executable cannot be found.
                if (string.IsNullOrEmpty(pm)) { _toast("Built-in frame capture engine could not initialize (check disk permissions).", 4.0); return; }

                var game = _detectedGame.Game;
                // Settings are copied to locals before any await, so the run uses one consistent
                // set even if detection is refreshed during the capture.
                string proc = _detectedGame.ProcessName, res = _detectedGame.Resolution, mode = _detectedGame.RenderingMode, preset = _detectedGame.GraphicsPreset;
                // Index 0 gives 30 s, index 2 gives 120 s, anything else 60 s.
                int dur = _bmDurBox.SelectedIndex == 0 ? 30 : (_bmDurBox.SelectedIndex == 2 ? 120 : 60);
                bool wantCompete = _bmCompeteSwitch != null && _bmCompeteSwitch.IsChecked;
                // The session is read once here and used for both the challenge request and the
                // submission.
                var session = _getSession();

                _isRunningBench = true; _bmResultSummary.Text = "";
                // A GUID-based temp file name, distinct for each run.
                string csvPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kinetic_lab_" + Guid.NewGuid().ToString("N") + ".csv");

                try
                {
                    BenchmarkChallenge chal = null;
                    // A challenge is requested only when Compete is wanted and the session is
                    // authenticated with a non-empty access token; a failed request is reported
                    // and the run continues as local only.
                    if (wantCompete && session != null && session.IsAuthenticated && !string.IsNullOrEmpty(session.AccessToken))
                    {
                        _bmStatusText.Text = "Preparing Compete leaderboard session...";
                        var chalRes = await CompeteApiClient.RequestChallengeAsync(session, game.Slug, res, preset, mode, game.MaxVerificationLevel);
                        if (chalRes.Success) chal = chalRes.Data;
                        else _toast("Compete note: " + chalRes.Error + " (saving benchmark locally)", 4.0);
                    }

                    _bmStatusText.Text = $"Capturing {game.Name} ({dur}s) — keep the game in the foreground...";
                    // The capture runs on the thread pool; progress updates are posted back to the
                    // UI thread with Dispatcher.BeginInvoke, because the controls can only be
                    // changed there.
                    await Task.Run(async () => {
                        // --timed with --terminate_after_timed makes the capture process exit by
                        // itself after dur seconds; it records only the detected process and
                        // writes to the temp CSV.
                        var pmStart = new ProcessStartInfo { FileName = pm, Arguments = $"--session_name KINETIC_BENCH --stop_existing_session --process_name \"{proc}\" --timed {dur} --terminate_after_timed --no_console_stats --output_file \"{csvPath}\"", UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                        using (var pmProc = Process.Start(pmStart)) {
                            var sw = Stopwatch.StartNew();
                            // Polls every 350 ms until the process exits. The bar fraction is
                            // capped at 0.94 so it stays short of full until results are saved; 30
                            // s into a 60 s run gives 0.5 × 640 = 320 on an unmeasured track, with
                            // a 4-unit minimum.
                            while (!pmProc.HasExited) { double frac = Math.Min(0.94, sw.Elapsed.TotalSeconds / dur); Dispatcher.BeginInvoke(new Action(() => { _bmStatusText.Text = $"Benchmarking {game.Name} ({Math.Max(0, dur - (int)sw.Elapsed.TotalSeconds)}s left)  •  {res} {mode}"; _bmBarFill.Width = Math.Max(4, (_bmBarTrack.ActualWidth > 10 ? _bmBarTrack.ActualWidth : 640) * frac); })); await Task.Delay(350); }
                        }
                    });

                    // The extended metrics feed the local run and the summary; the frame array
                    // below feeds the Compete statistics.
                    var extStats = PerformanceLabEngine.ParseExtendedPresentMonCsv(csvPath);
                    FrameTimeMetrics stats = null;
                    // Compete stats are computed only for 60 or more frames, using the challenge
                    // nonce or an empty string without a challenge; any error leaves stats null,
                    // which skips submission.
                    try { var frames = CompeteBenchmarkEngine.ParsePresentMonCsv(csvPath); if (frames != null && frames.Length >= 60) stats = CompeteBenchmarkEngine.ComputeFrameTimeStats(frames, chal != null ? chal.ChallengeNonce : ""); } catch { }
                    // The temp CSV is deleted once both parsers have read it.
                    try { if (File.Exists(csvPath)) File.Delete(csvPath); } catch { }

                    // Under 60 frames nothing is saved, and the notification asks the user to keep
                    // the game in the foreground.
                    if (extStats.FrameCount < 60) { _toast($"Too few frames captured ({extStats.FrameCount}). Keep {game.Name} active in the foreground.", 4.2); return; }

                    // The telemetry stored as AvgTelemetry here is the last snapshot at
                    // completion, not an average over the run.
                    var localBenchmarkRun = new LocalBenchmarkRun {
                        Tag = _bmTagBox.SelectedItem.ToString(),
                        GameSlug = game.Slug,
                        GameName = game.Name,
                        CaptureType = game.HasStandardScene ? "Controlled Benchmark Scene (or Gameplay)" : "User Gameplay Capture",
                        Resolution = res,
                        RenderingMode = mode,
                        GraphicsPreset = preset,
                        WindowMode = _detectedGame.WindowMode,
                        SettingsSource = _detectedGame.ConfigSource,
                        DetectedSettingsSummary = _detectedGame.SummaryLine,
                        RequestedDurationSec = dur,
                        Metrics = extStats,
                        AvgTelemetry = _lastSnap,
                        NetworkSnapshot = _lastNet,
                        Hardware = CompeteBenchmarkEngine.BuildSanitizedHardware(_hw, new CompetePrivacySettings()),
                        Bottlenecks = PerformanceLabEngine.AnalyzeBottlenecks(extStats, _lastSnap, _lastNet)
                    };

                    // Saved and reloaded before any Compete submission, so the local result is
                    // kept even if submission fails.
                    PerformanceLabEngine.SaveBenchmark(localBenchmarkRun);
                    _runs = PerformanceLabEngine.LoadBenchmarks();
                    RefreshCompareBoxes();
                    RefreshLatencyLabUi();

                    // Submit to Compete leaderboard when a challenge was issued and frame stats are available
                    string compStatus = "";
                    // Submission needs a challenge, computed frame stats and a session; without
                    // any one of them only the local save happens.
                    if (chal != null && stats != null && session != null)
                    {
                        _bmStatusText.Text = "Submitting benchmark to Compete leaderboard...";
                        // Privacy settings come from the Compete view when present; otherwise the
                        // payload uses opt-in public settings.
                        var privSettings = _competeView != null ? _competeView.CurrentPrivacy : new CompetePrivacySettings { OptIn = true, IsPublic = true };
                        // Telemetry values are rounded to one decimal and RAM is converted to MB,
                        // e.g. 7.5 GB gives 7680; a CPU clock of 0 is sent as null.
                        var payload = new CapturedBenchmarkPayload {
                            SessionId = chal.SessionId,
                            ChallengeNonce = chal.ChallengeNonce,
                            GameSlug = game.Slug,
                            Resolution = res,
                            GraphicsPreset = preset,
                            RenderingMode = mode,
                            CaptureMethod = "presentmon_etw",
                            FrameStats = stats,
                            Hardware = CompeteBenchmarkEngine.BuildSanitizedHardware(_hw, privSettings),
                            Telemetry = new SystemTelemetrySummary {
                                CpuUtilPct = Math.Round(_lastSnap.CpuTotalPct, 1), GpuUtilPct = _lastSnap.GpuUtilPct.HasValue ? Math.Round(_lastSnap.GpuUtilPct.Value, 1) : (double?)null,
                                CpuTempC = _lastSnap.CpuTempC.HasValue ? Math.Round(_lastSnap.CpuTempC.Value, 1) : (double?)null, GpuTempC = _lastSnap.GpuTempC.HasValue ? Math.Round(_lastSnap.GpuTempC.Value, 1) : (double?)null,
                                CpuClockMhz = _lastSnap.CpuClockMhz > 0 ? _lastSnap.CpuClockMhz : (int?)null, GpuClockMhz = _lastSnap.GpuClockMhz,
                                RamUsedMb = (int)Math.Round(_lastSnap.RamUsedGb * 1024), VramUsedMb = _lastSnap.VramUsedMb, BgProcessCount = _lastSnap.ProcessCount
                            }
                        };

                        var subRes = await CompeteApiClient.SubmitBenchmarkAsync(session, payload);
                        // On success the server status is upper-cased and appended to the result
                        // summary; on failure the error text is appended instead.
                        if (subRes.Success) compStatus = $"\nCompete Leaderboard: SUBMITTED ({subRes.Data.Status.ToUpperInvariant()})";
                        else compStatus = "\nCompete Leaderboard: " + subRes.Error;
                    }

                    // Fills the bar fully to mark completion, using 640 if the track has not been
                    // measured.
                    _bmBarFill.Width = _bmBarTrack.ActualWidth > 10 ? _bmBarTrack.ActualWidth : 640;
                    _bmStatusText.Text = $"Benchmark saved to Compare ({localBenchmarkRun.Tag})!";
                    // The summary shows the detected settings, average FPS, lows, consistency,
                    // frame-time percentiles and stutter count, followed by any Compete status
                    // line.
                    _bmResultSummary.Text = $"{game.Name}  •  {_detectedGame.SummaryLine}\nAvg FPS: {extStats.AvgAppFps:0.0}  |  1% Low: {extStats.Low1Fps:0.0}  |  0.1% Low: {extStats.Low01Fps:0.0}  |  Consistency: {extStats.ConsistencyScore:0.0}/100\nAvg Frame Time: {extStats.AvgFrameTimeMs:0.00} ms  |  P95: {extStats.P95FrameTimeMs:0.00} ms  |  P99: {extStats.P99FrameTimeMs:0.00} ms  |  Stutters: {extStats.StutterCount}{compStatus}";
                    _toast($"Benchmark saved ({extStats.AvgAppFps:0.0} FPS)", 3.8);
                }
                catch (Exception ex) { _bmStatusText.Text = "Error: " + ex.Message; }
            }
            finally { _isRunningBench = false; }
        }

        // ================================================================
        // SUB-TAB 4: LATENCY LAB
        // ================================================================
        private UIElement BuildLatencyLabSub()
        {
            // Latency page: six result cards in two rows of three and three sparklines for frame
            // time, GPU render time and ping.
            var stack = new StackPanel();

            // Pipeline latency row
            var triGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // Three star columns with 10-unit gaps (columns 0, 2 and 4) and two card rows with a
            // gap row between them (rows 0 and 2).
            for (int i = 0; i < 3; i++) { if (i > 0) triGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) }); triGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); }
            triGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            triGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            triGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Each card keeps its No capture yet placeholder until RefreshLatencyLabUi fills it.
            _latCpuVal = MakeLatCard(triGrid, 0, 0, "CPU PROCESSING LATENCY", Color.FromRgb(56, 189, 248));
            _latGpuVal = MakeLatCard(triGrid, 0, 2, "GPU RENDERING LATENCY", Color.FromRgb(168, 85, 247));
            _latPresVal = MakeLatCard(triGrid, 0, 4, "FRAME PRESENTATION API", Color.FromRgb(232, 121, 249));
            _latR2dVal = MakeLatCard(triGrid, 2, 0, "RENDER-TO-DISPLAY", Color.FromRgb(52, 211, 153));
            _latInputVal = MakeLatCard(triGrid, 2, 2, "INPUT-TO-PHOTON (HARDWARE)", Color.FromRgb(251, 191, 36));
            _latNetVal = MakeLatCard(triGrid, 2, 4, "NETWORK PING / JITTER / LOSS", Color.FromRgb(56, 189, 248));
            stack.Children.Add(triGrid);

            var graphGrid = new Grid();
            graphGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            graphGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            graphGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            graphGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            graphGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _latFtGraph = MakeSparklineCard(graphGrid, 0, "FRAME TIME (ms)", Theme.KineticCyan, 120);
            _latGpuGraph = MakeSparklineCard(graphGrid, 2, "GPU RENDER LATENCY (ms)", Theme.VibViolet, 120);
            _latPingGraph = MakeSparklineCard(graphGrid, 4, "NETWORK PING SERIES (ms)", Theme.KineticMint, 120);
            stack.Children.Add(graphGrid);

            return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// Builds a titled card at the given row and column and returns its body text block.
        /// </summary>
        private static TextBlock MakeLatCard(Grid host, int r, int c, string title, Color accent)
        {
            var card = new WakandaPanel(10, false) { InnerPadding = new Thickness(14, 10, 14, 10) };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = title, FontFamily = Theme.MonoFont, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(accent), Margin = new Thickness(0, 0, 0, 4) });
            var body = new TextBlock { Text = "No capture yet", FontFamily = Theme.MonoFont, FontSize = 12, Foreground = Theme.TextPure, TextWrapping = TextWrapping.Wrap };
            sp.Children.Add(body);
            card.PanelContent = sp;
            Grid.SetRow(card, r); Grid.SetColumn(card, c); host.Children.Add(card);
            return body;
        }

        /// <summary>
        /// Fills the latency cards from the first saved run and the network card from _lastNet.
        /// Values the capture does not hold read "Not exposed by ETW trace"; with no run or no
        /// metrics only the input card changes and the other cards keep their earlier text.
        /// </summary>
        private void RefreshLatencyLabUi()
        {
            // Returns early until the Latency page has been built.
            if (_latCpuVal == null) return;
            var latest = _runs.FirstOrDefault();
            if (latest != null && latest.Metrics != null)
            {
                var m = latest.Metrics;
                _latCpuVal.Text = m.CpuProcessingMs.HasValue ? m.CpuProcessingMs.Value.ToString("0.00") + " ms" : "Not exposed by ETW trace";
                _latGpuVal.Text = m.GpuRenderMs.HasValue ? m.GpuRenderMs.Value.ToString("0.00") + " ms" : "Not exposed by ETW trace";
                _latPresVal.Text = m.PresentApiMs.HasValue ? m.PresentApiMs.Value.ToString("0.00") + " ms" : "Not exposed by ETW trace";
                _latR2dVal.Text = m.RenderToDisplayMs.HasValue ? m.RenderToDisplayMs.Value.ToString("0.00") + " ms" : "Not exposed by ETW trace";
                _latInputVal.Text = m.InputLatencyLabel;
                // The frame-time and GPU series plot with a 25 ms minimum scale, so a 30 ms peak
                // puts the top at 34.5 ms.
                PlotPolyline(_latFtGraph, m.FrameTimeSeriesMs, 25);
                PlotPolyline(_latGpuGraph, m.GpuRenderSeriesMs, 25);
            }
            else
            {
                _latInputVal.Text = "Unavailable (Requires NVIDIA Reflex Analyzer / LDAT — never fabricated)";
            }
            if (_lastNet != null)
            {
                _latNetVal.Text = $"Avg {_lastNet.PingAvgMs:0.0} ms | Jitter {_lastNet.JitterMs:0.0} ms | Loss {_lastNet.PacketLossPct:0.0}%";
                // Negative ping entries are dropped before plotting, and the scale is at least 50
                // ms.
                PlotPolyline(_latPingGraph, _lastNet.PingSeriesMs.Where(x => x >= 0).ToList(), 50);
            }
        }

        /// <summary>
        /// Maps a series onto the polyline's canvas: x is spread evenly across the width and y is
        /// scaled to a top value of at least maxY or 115% of the series peak, with a 2-unit margin.
        /// Fewer than two points leaves the line unchanged.
        /// </summary>
        private static void PlotPolyline(Polyline pl, List<double> data, double maxY)
        {
            if (pl == null || data == null || data.Count < 2) return;
            var canvas = pl.Parent as Canvas;
            // Falls back to 460 × 100 while the canvas is unmeasured, e.g. before the page is
            // first shown.
            double W = (canvas != null && canvas.ActualWidth > 20) ? canvas.ActualWidth : 460;
            double H = (canvas != null && canvas.ActualHeight > 20) ? canvas.ActualHeight : 100;
            double maxV = Math.Max(maxY, data.Max() * 1.15);
            // Guards against a zero scale, which can occur only when maxY is at most 0.01 and the
            // data peak is near zero.
            if (maxV <= 0.01) maxV = 10;
            var pts = new PointCollection(data.Count);
            for (int i = 0; i < data.Count; i++)
            {
                // Example: 60 points on a 460-wide canvas are about 7.8 units apart, with the last
                // at x = 460.
                double x = i * W / (data.Count - 1);
                // Example with H = 100 and maxV = 100: a value of 50 maps to 50/100 × 94 = 47, so
                // y = 53; 0 is raised to 2 (y = 98) and anything past H − 2 is capped (y = 2).
                double y = H - Math.Max(2, Math.Min(H - 2, (data[i] / maxV) * (H - 6)));
                pts.Add(new Point(x, y));
            }
            // A new point collection replaces the old one.
            pl.Points = pts;
        }

        // ================================================================
        // SUB-TAB 5: NETWORK LAB
        // ================================================================
        private UIElement BuildNetworkLabSub()
        {
            // Network page: an editable host box with a run button, result and assessment text,
            // and up to ten saved runs.
            var stack = new StackPanel();
            var panel = new WakandaPanel(12, false) { InnerPadding = new Thickness(18, 16, 18, 16), Margin = new Thickness(0, 0, 0, 12) };
            var col = new StackPanel();
            col.Children.Add(new TextBlock { Text = "KINETIC Network Lab", FontFamily = Theme.DisplayFont, FontSize = 16.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure });
            col.Children.Add(new TextBlock { Text = "Measures endpoint ICMP ping, jitter, packet loss, DNS resolution time, and download speed. Endpoint ping is explicitly distinguished from in-game server latency.", FontSize = 12, Foreground = Theme.TextMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 12) });

            var hostRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            // Editable, so any host can be typed in addition to the preset entries.
            _netHostBox = new ComboBox { Width = 280, Height = 30, IsEditable = true, Margin = new Thickness(0, 0, 10, 0), FontSize = 12 };
            _netHostBox.Items.Add("1.1.1.1"); _netHostBox.Items.Add("8.8.8.8"); _netHostBox.Items.Add("9.9.9.9");
            _netHostBox.SelectedIndex = 0;
            var netBtn = new KineticActionBtn("Run Full Network Test", ActionStyle.Primary, 12.5);
            netBtn.Clicked += RunNetworkLabTestAsync;
            hostRow.Children.Add(_netHostBox); hostRow.Children.Add(netBtn);
            col.Children.Add(hostRow);

            _netResultText = new TextBlock { Text = "Ready to run ICMP + DNS + HTTPS throughput test.", FontFamily = Theme.MonoFont, FontSize = 12, Foreground = Theme.KineticCyan, TextWrapping = TextWrapping.Wrap };
            _netAssessText = new TextBlock { Text = "", FontSize = 12, Foreground = Theme.TextSilver, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            col.Children.Add(_netResultText);
            col.Children.Add(_netAssessText);
            panel.PanelContent = col;
            stack.Children.Add(panel);

            var histPanel = new WakandaPanel(12, false) { InnerPadding = new Thickness(18, 14, 18, 14) };
            var hs = new StackPanel();
            hs.Children.Add(new TextBlock { Text = "Saved Network Benchmark History", FontFamily = Theme.DisplayFont, FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, Margin = new Thickness(0, 0, 0, 8) });
            _netHistoryHost = new StackPanel();
            hs.Children.Add(_netHistoryHost);
            histPanel.PanelContent = hs;
            stack.Children.Add(histPanel);

            // Fills the history while building, so saved runs appear on the first visit.
            RefreshNetworkHistoryUi();
            return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// Runs the engine's network test against the chosen host and shows its progress messages
        /// as they arrive. It then displays the result, stores it as _lastNet and refreshes the
        /// history and latency cards.
        /// </summary>
        private async void RunNetworkLabTestAsync()
        {
            if (_isRunningNet) return;
            _isRunningNet = true;
            // Uses the typed text, trimmed; a null Text falls back to the first preset host.
            string host = (_netHostBox.Text ?? "1.1.1.1").Trim();
            try {
                // The label marks the target as an endpoint, not a game server. 16 and true are
                // passed to the engine unchanged, and progress messages are posted to the UI
                // thread through the dispatcher.
                var rec = await PerformanceLabEngine.RunNetworkTestAsync(host, "Test Endpoint (" + host + " — Not In-Game Server)", 16, true, (m) => Dispatcher.BeginInvoke(new Action(() => _netResultText.Text = m)));
                // The new result feeds the latency page and any run saved later.
                _lastNet = rec;
                _netResultText.Text = $"Endpoint: {rec.TargetHost}  |  Ping Min/Avg/Max: {rec.PingMinMs:0.0}/{rec.PingAvgMs:0.0}/{rec.PingMaxMs:0.0} ms  |  Jitter: {rec.JitterMs:0.00} ms  |  Loss: {rec.PacketLossPct:0.0}%  |  DNS: {rec.DnsResolveMs:0.0} ms  |  Down: {(rec.DownloadMbps.HasValue ? rec.DownloadMbps.Value.ToString("0.0") + " Mbps" : "N/A")}";
                _netAssessText.Text = rec.Assessment;
                RefreshNetworkHistoryUi(); RefreshLatencyLabUi();
                _toast($"Network test complete ({rec.PingAvgMs:0.0} ms avg)", 3.0);
            } finally { _isRunningNet = false; }
        }

        private void RefreshNetworkHistoryUi()
        {
            if (_netHistoryHost == null) return;
            _netHistoryHost.Children.Clear();
            // Reloads history from disk on every refresh and shows at most the first ten records.
            var hist = PerformanceLabEngine.LoadNetworkHistory();
            if (hist.Count == 0) { _netHistoryHost.Children.Add(new TextBlock { Text = "No saved network runs yet.", FontSize = 12, Foreground = Theme.TextMuted }); return; }
            // Timestamps are cut to at most 16 characters; shorter strings are shown whole.
            foreach (var r in hist.Take(10)) _netHistoryHost.Children.Add(new TextBlock { Text = $"{r.TimestampUtc.Substring(0, Math.Min(16, r.TimestampUtc.Length))}  •  {r.TargetHost}  •  Avg {r.PingAvgMs:0.0} ms | Jitter {r.JitterMs:0.00} ms | Loss {r.PacketLossPct:0.0}% | DNS {r.DnsResolveMs:0.0} ms | Down {(r.DownloadMbps.HasValue ? r.DownloadMbps.Value.ToString("0.0") + " Mbps" : "N/A")}", FontFamily = Theme.MonoFont, FontSize = 11.2, Foreground = Theme.TextSilver, Margin = new Thickness(0, 3, 0, 3) });
        }

        // ================================================================
        // SUB-TAB 2: BEFORE / AFTER COMPARE
        // ================================================================
        private UIElement BuildBeforeAfterSub()
        {
            // Compare page: two run pickers with CSV and PDF export, a metric delta table, a
            // settings comparison and bottleneck cards.
            var stack = new StackPanel();

            var topPanel = new WakandaPanel(12, false) { InnerPadding = new Thickness(20, 16, 20, 16), Margin = new Thickness(0, 0, 0, 12) };
            var topCol = new StackPanel();
            var headRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            headRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var headL = new StackPanel();
            headL.Children.Add(new TextBlock { Text = "Compare Runs & Game Settings", FontFamily = Theme.DisplayFont, FontSize = 16.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure });
            headL.Children.Add(new TextBlock { Text = "Compare any two saved benchmarks side-by-side — includes real FPS deltas and the exact graphics settings read from your game config.", FontSize = 12, Foreground = Theme.TextMuted, Margin = new Thickness(0, 3, 0, 0) });
            headRow.Children.Add(headL);

            var exportStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var csvBtn = new KineticActionBtn("Export CSV", ActionStyle.Ghost, 11.5) { MinHeight = 30, Margin = new Thickness(0, 0, 8, 0) };
            // CSV and PDF export share one routine that differs only by its flag.
            csvBtn.Clicked += () => ExportSelectedReport(false);
            var pdfBtn = new KineticActionBtn("Export PDF", ActionStyle.Primary, 11.5) { MinHeight = 30 };
            pdfBtn.Clicked += () => ExportSelectedReport(true);
            exportStack.Children.Add(csvBtn); exportStack.Children.Add(pdfBtn);
            Grid.SetColumn(exportStack, 1);
            headRow.Children.Add(exportStack);
            topCol.Children.Add(headRow);

            var pickRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            _cmpBeforeBox = new ComboBox { Width = 310, Height = 30, Margin = new Thickness(0, 0, 12, 0) };
            _cmpAfterBox = new ComboBox { Width = 310, Height = 30 };
            // A selection change in either box re-renders the comparison.
            _cmpBeforeBox.SelectionChanged += (s, e) => RenderBeforeAfterDelta();
            _cmpAfterBox.SelectionChanged += (s, e) => RenderBeforeAfterDelta();
            pickRow.Children.Add(_cmpBeforeBox); pickRow.Children.Add(_cmpAfterBox);
            topCol.Children.Add(pickRow);

            _cmpDeltaText = new TextBlock { FontFamily = Theme.MonoFont, FontSize = 12, Foreground = Theme.TextPure, TextWrapping = TextWrapping.Wrap };
            var deltaBorder = new Border { Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10), Child = _cmpDeltaText };
            topCol.Children.Add(deltaBorder);

            _cmpSettingsText = new TextBlock { FontFamily = Theme.MonoFont, FontSize = 11.4, Foreground = Theme.TextSilver, TextWrapping = TextWrapping.Wrap };
            topCol.Children.Add(new Border { Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 10), Child = _cmpSettingsText });

            topPanel.PanelContent = topCol;
            stack.Children.Add(topPanel);

            var botPanel = new WakandaPanel(12, false) { InnerPadding = new Thickness(18, 14, 18, 14) };
            var botCol = new StackPanel();
            botCol.Children.Add(new TextBlock { Text = "Bottleneck Analysis", FontFamily = Theme.DisplayFont, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, Margin = new Thickness(0, 0, 0, 8) });
            _bnHost = new StackPanel();
            botCol.Children.Add(_bnHost);
            botPanel.PanelContent = botCol;
            stack.Children.Add(botPanel);

            return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        private void RefreshCompareBoxes()
        {
            // Returns early until the Compare page is built. Both boxes get the same items in
            // _runs order, so a selected index is also an index into _runs.
            if (_cmpBeforeBox == null || _cmpAfterBox == null) return;
            // Clearing the items of a box that had a selection raises SelectionChanged with no
            // selection, which renders the placeholder text before the boxes refill.
            _cmpBeforeBox.Items.Clear(); _cmpAfterBox.Items.Clear();
            // Each entry shows tag, game, resolution, mode and average FPS.
            foreach (var r in _runs) { string it = $"[{r.Tag}] {r.GameName} {r.Resolution} {r.RenderingMode} — {r.Metrics.AvgAppFps:0.0} FPS"; _cmpBeforeBox.Items.Add(it); _cmpAfterBox.Items.Add(it); }
            // With two or more runs, index 1 (A) is compared against index 0 (B), index 0 being
            // the run the latency and bottleneck views treat as latest; a single run is compared
            // against itself.
            if (_runs.Count >= 2) { _cmpBeforeBox.SelectedIndex = 1; _cmpAfterBox.SelectedIndex = 0; }
            else if (_runs.Count == 1) { _cmpBeforeBox.SelectedIndex = 0; _cmpAfterBox.SelectedIndex = 0; }
            // Called explicitly so the table is current even when no selection changed, then the
            // bottleneck cards are rebuilt.
            RenderBeforeAfterDelta(); RefreshBottlenecksUi();
        }

        private void RenderBeforeAfterDelta()
        {
            // Returns early until the Compare page is built; with no runs or either box unselected
            // it shows placeholder text.
            if (_cmpDeltaText == null || _cmpSettingsText == null) return;
            if (_runs.Count == 0 || _cmpBeforeBox.SelectedIndex < 0 || _cmpAfterBox.SelectedIndex < 0) {
                _cmpDeltaText.Text = "Run a benchmark in Lab → Benchmark to start comparing FPS, 1% lows, and in-game graphics settings.";
                _cmpSettingsText.Text = "DETECTED GAME SETTINGS: No saved benchmarks yet.";
                return;
            }
            var bef = _runs[_cmpBeforeBox.SelectedIndex]; var aft = _runs[_cmpAfterBox.SelectedIndex];
            // The deltas come from PerformanceLabEngine.CompareRuns; the table shows each run's
            // value beside them.
            var cmp = PerformanceLabEngine.CompareRuns(bef, aft);

            // Each value is right-aligned to 10 characters; the delta format has positive,
            // negative and zero parts, so 5.25 prints +5.3, −2 prints -2.0 and 0 prints 0.0. A
            // missing CPU delta prints as 0.0.
            _cmpDeltaText.Text = $"METRIC                  |  RUN A ({bef.Tag})   |  RUN B ({aft.Tag})   |  REAL DELTA\n----------------------------------------------------------------------------------\n" +
                                 $"Average App FPS         |  {bef.Metrics.AvgAppFps,10:0.0} FPS    |  {aft.Metrics.AvgAppFps,10:0.0} FPS   |  {cmp.DeltaAvgFps:+0.0;-0.0;0.0} FPS\n" +
                                 $"1% Low FPS              |  {bef.Metrics.Low1Fps,10:0.0} FPS    |  {aft.Metrics.Low1Fps,10:0.0} FPS   |  {cmp.DeltaLow1Fps:+0.0;-0.0;0.0} FPS\n" +
                                 $"0.1% Low FPS            |  {bef.Metrics.Low01Fps,10:0.0} FPS    |  {aft.Metrics.Low01Fps,10:0.0} FPS   |  {cmp.DeltaLow01Fps:+0.0;-0.0;0.0} FPS\n" +
                                 $"Avg Frame Time          |  {bef.Metrics.AvgFrameTimeMs,10:0.00} ms   |  {aft.Metrics.AvgFrameTimeMs,10:0.00} ms  |  {cmp.DeltaAvgFrameTimeMs:+0.00;-0.00;0.00} ms\n" +
                                 $"P99 Frame Time          |  {bef.Metrics.P99FrameTimeMs,10:0.00} ms   |  {aft.Metrics.P99FrameTimeMs,10:0.00} ms  |  {cmp.DeltaP99FrameTimeMs:+0.00;-0.00;0.00} ms\n" +
                                 $"Frame Consistency       |  {bef.Metrics.ConsistencyScore,10:0.0} /100  |  {aft.Metrics.ConsistencyScore,10:0.0} /100 |  {cmp.DeltaConsistency:+0.0;-0.0;0.0}\n" +
                                 $"CPU Utilisation         |  {bef.AvgTelemetry.CpuTotalPct,10:0.0} %     |  {aft.AvgTelemetry.CpuTotalPct,10:0.0} %    |  {(cmp.DeltaCpuUtilPct ?? 0):+0.0;-0.0;0.0} %";

            // Prefers the detected settings summary and otherwise builds one from resolution, mode
            // and preset.
            string bSet = !string.IsNullOrEmpty(bef.DetectedSettingsSummary) ? bef.DetectedSettingsSummary : $"{bef.Resolution} • {bef.RenderingMode} • {bef.GraphicsPreset}";
            string aSet = !string.IsNullOrEmpty(aft.DetectedSettingsSummary) ? aft.DetectedSettingsSummary : $"{aft.Resolution} • {aft.RenderingMode} • {aft.GraphicsPreset}";
            // Settings are matched ignoring case; a match colours the text mint and labels it a
            // fair comparison, and a difference colours it amber.
            bool same = string.Equals(bSet, aSet, StringComparison.OrdinalIgnoreCase);
            _cmpSettingsText.Foreground = same ? Theme.KineticMint : Theme.KineticAmber;
            _cmpSettingsText.Text = $"IN-GAME GRAPHICS SETTINGS ({(same ? "MATCHING CONFIG — FAIR COMPARISON" : "SETTINGS CHANGED BETWEEN RUNS")})\nRun A ({bef.Tag}): {bSet}\nRun B ({aft.Tag}): {aSet}";
        }

        /// <summary>
        /// Rebuilds the bottleneck cards from the first saved run's metrics (or none), the last
        /// snapshot and the last network result, with one bordered card per finding.
        /// </summary>
        private void RefreshBottlenecksUi()
        {
            if (_bnHost == null) return;
            _bnHost.Children.Clear();
            var latest = _runs.FirstOrDefault();
            var findings = PerformanceLabEngine.AnalyzeBottlenecks(latest?.Metrics, _lastSnap, _lastNet);
            foreach (var f in findings) {
                var card = new StackPanel();
                // High-confidence findings are amber and the rest cyan; the confidence text is
                // upper-cased in the heading.
                card.Children.Add(new TextBlock { Text = $"[{f.Confidence.ToUpperInvariant()} CONFIDENCE]  {f.Category} — {f.Summary}", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = (f.Confidence == "High") ? Theme.KineticAmber : Theme.KineticCyan });
                card.Children.Add(new TextBlock { Text = "Evidence: " + f.Evidence, FontFamily = Theme.MonoFont, FontSize = 11, Foreground = Theme.TextSilver, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 2) });
                card.Children.Add(new TextBlock { Text = "Action: " + f.Recommendation, FontSize = 11.5, Foreground = Theme.TextMuted, TextWrapping = TextWrapping.Wrap });
                _bnHost.Children.Add(new Border { Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 8), Child = card });
            }
        }

        /// <summary>
        /// Writes a report to the Desktop. Run B is the selected after run or the first saved run;
        /// run A is used only when a different index is selected; with no saved runs a
        /// telemetry-only run is built from the current snapshot.
        /// </summary>
        private void ExportSelectedReport(bool asPdf)
        {
            var aft = (_cmpAfterBox != null && _cmpAfterBox.SelectedIndex >= 0 && _cmpAfterBox.SelectedIndex < _runs.Count) ? _runs[_cmpAfterBox.SelectedIndex] : _runs.FirstOrDefault();
            var bef = (_cmpBeforeBox != null && _cmpBeforeBox.SelectedIndex >= 0 && _cmpBeforeBox.SelectedIndex < _runs.Count && _cmpBeforeBox.SelectedIndex != _cmpAfterBox.SelectedIndex) ? _runs[_cmpBeforeBox.SelectedIndex] : null;
            // The synthesized run has telemetry, network, hardware and bottlenecks but no frame
            // metrics.
            if (aft == null) aft = new LocalBenchmarkRun { Tag = "Live Telemetry Snapshot", GameName = "System Diagnostics", CaptureType = "Host Telemetry Snapshot", AvgTelemetry = _lastSnap, NetworkSnapshot = _lastNet, Hardware = CompeteBenchmarkEngine.BuildSanitizedHardware(_hw, new CompetePrivacySettings()), Bottlenecks = PerformanceLabEngine.AnalyzeBottlenecks(null, _lastSnap, _lastNet) };

            string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The file name gets a local timestamp to the second and the extension of the chosen
            // format.
            string outP = System.IO.Path.Combine(desk, "KINETIC_Report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + (asPdf ? ".pdf" : ".csv"));
            // The PDF receives both runs, with A possibly null; the CSV receives only run B.
            if (asPdf) PerformanceLabEngine.ExportBenchmarkPdf(aft, bef, outP);
            else PerformanceLabEngine.ExportBenchmarkCsv(aft, outP);
            // Only the file name, not the full path, is shown in the notification.
            _toast("Exported report to Desktop: " + System.IO.Path.GetFileName(outP), 4.0);
        }

        /// <summary>
        /// Creates a fixed-size combo with the given items and selects the first, so callers start
        /// with a valid index.
        /// </summary>
        private static ComboBox MakeCombo(IEnumerable<string> items, double w)
        {
            var cb = new ComboBox { Width = w, Height = 30, Margin = new Thickness(0, 0, 8, 0), FontSize = 12 };
            foreach (var item in items) cb.Items.Add(item);
            if (cb.Items.Count > 0) cb.SelectedIndex = 0;
            return cb;
        }

        /// <summary>
        /// Stops the timer and the FPS stream, kills and disposes a capture process still held for
        /// recording, closes the overlay window and disposes the monitor.
        /// </summary>
        public void Dispose()
        {
            _pollTimer.Stop();
            _liveFpsStream.Stop();
            // Errors while killing or disposing are ignored, and the field is cleared either way.
            if (_liveRecPmProc != null) { try { if (!_liveRecPmProc.HasExited) _liveRecPmProc.Kill(); _liveRecPmProc.Dispose(); } catch { } _liveRecPmProc = null; }
            if (_hudWindow != null) { try { _hudWindow.Close(); } catch { } _hudWindow = null; }
            // The monitor is disposed last, after the timer that samples it has been stopped.
            _monitor.Dispose();
        }
    }
}
