/*
 * Builds the Home, Optimise, Apps & Drivers and Account pages of the main window in code as WPF
 * element trees. Controls that later updates must reach are kept in fields of the partial class.
 * Every optimise control on these pages goes through StartOptimiseJob, which moves to the Optimise
 * page and its first sub-tab and then runs either the preview or the live pipeline.
 * HasPendingOptimisations decides whether a click applies only the changes the audit found. The
 * Optimise page fills its Autopilot, Technician and Community tabs the first time each is shown.
 * The Apps page reads the GPU driver plan to label its driver button and info line, and
 * UpgradeOrInstallPackage falls back from a winget upgrade to a fresh install.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace KineticApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created the first time the Community Profiles tab is shown and reused after that, so it
        /// stays null until then.
        /// </summary>
        private CommunityProfilesView _communityView;
        /// <summary>
        /// Assigned through the out parameter of BuildSubTabHub when the Optimise page is built,
        /// and null before that. Calling it with 0 brings the orb tab forward.
        /// </summary>
        private Action<int>           _selectOptimiseSubTab;
        /// <summary>
        /// This field and _gpuDriverBtn stay null until BuildAppsPage runs, which is why
        /// RefreshHardwareAndDriversWorkspace checks both before writing to them.
        /// </summary>
        private TextBlock             _gpuDriverInfoText;
        private KineticActionBtn      _gpuDriverBtn;
        /// <summary>
        /// Empty means no driver was installed this session, and the info line then falls back to
        /// the version detection found in _hw.
        /// </summary>
        private string                _lastGpuDriverVersion = "";

        // ===================================================
        //  STARTING THE OPTIMISATION
        // ===================================================

        /// <summary>
        /// The one entry for every optimise control: shows the orb, then runs the preview in
        /// SafePreviewMode and the live pipeline otherwise.
        /// </summary>
        private void StartOptimiseJob(bool deltaOnly)
        {
            // Switches only when another page is showing, so the orb and its progress are on
            // screen before the run begins.
            if (_currentPage != OptimisePageIndex) SwitchPage(OptimisePageIndex, true);
            // Brings the orb tab forward even when the user was on Autopilot, Technician or
            // Community. It is skipped when the Optimise page has not yet built its sub-tab hub.
            if (_selectOptimiseSubTab != null) _selectOptimiseSubTab(0);
            // deltaOnly reaches both paths unchanged, so a changes-only request stays changes-only
            // in preview and in live runs.
            if (SafePreviewMode) RunOptimisation(deltaOnly);
            else RunOptPipeline(deltaOnly);
        }

        // New and drifted tweaks are both in AllPendingTweaks, which is what a changes-only run
        // applies.
        private bool HasPendingOptimisations()
        {
            // A null audit or any other state gives false, and callers then run the whole profile.
            // For example, State WindowsDriftDetected gives true, so the hero button calls
            // StartOptimiseJob(true).
            return _optAudit != null &&
                   (_optAudit.State == OptimisationHealthState.NewTweaksAvailable ||
                    _optAudit.State == OptimisationHealthState.WindowsDriftDetected);
        }

        // ===================================================
        //  HOME
        // ===================================================

        /// <summary>
        /// Built at start-up and again once full hardware detection finishes, so it only holds
        /// controls that can be rebuilt freely.
        /// </summary>
        private UIElement BuildHomePage()
        {
            // The page is one vertical stack: header, delta banner, hero, then the hardware grid,
            // all inside the ScrollViewer returned at the end.
            var stack = new StackPanel();

            // Two columns: the star column takes the titles and the auto column sizes itself to
            // the ping badge.
            var header = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titles = new StackPanel();
            titles.Children.Add(new TextBlock { Text = "Control Center", FontFamily = Theme.DisplayFont, FontSize = 24, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure });
            // The build is appended only when OsBuild is positive. With OsBuild 0 the line is just
            // the tier label, a bullet and the OS name.
            titles.Children.Add(new TextBlock { Text = _hw.SystemTierLabel() + "  •  " + _hw.OsName + (_hw.OsBuild > 0 ? " (build " + _hw.OsBuild + ")" : ""), FontSize = 13.5, Foreground = Theme.TextSilver, Margin = new Thickness(0, 3, 0, 0) });
            header.Children.Add(titles);

            // Starts as a placeholder. The text block and its border are kept in fields so later
            // updates can change them after the page is built.
            _homePingBadgeText = new TextBlock { Text = "— ms", FontFamily = Theme.MonoFont, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Theme.TextSilver };
            _homePingBadgeBorder = new Border
            {
                Background = Theme.SurfaceRecess,
                BorderBrush = Theme.BorderDim,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 4, 12, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Child = _homePingBadgeText
            };
            // Column 1 is the auto column, so the badge sits at the right edge of the header.
            Grid.SetColumn(_homePingBadgeBorder, 1);
            header.Children.Add(_homePingBadgeBorder);
            stack.Children.Add(header);

            // Optimisation delta banner, shown by RefreshOptimisationAuditUi.
            _homeOptDeltaTitle = new TextBlock { FontFamily = Theme.DisplayFont, FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = Theme.KineticCyan };
            _homeOptDeltaDesc = new TextBlock { FontSize = 12.5, Foreground = Theme.TextSilver, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            // Always asks for a changes-only run, whereas the hero button decides through
            // HasPendingOptimisations.
            _homeOptDeltaBtn = new KineticActionBtn("Apply Updates", ActionStyle.Primary, 12.5) { VerticalAlignment = VerticalAlignment.Center };
            _homeOptDeltaBtn.Clicked += () => StartOptimiseJob(true);
            var bannerGrid = new Grid();
            bannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var bannerText = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
            bannerText.Children.Add(_homeOptDeltaTitle);
            bannerText.Children.Add(_homeOptDeltaDesc);
            bannerGrid.Children.Add(bannerText);
            Grid.SetColumn(_homeOptDeltaBtn, 1);
            bannerGrid.Children.Add(_homeOptDeltaBtn);
            // Collapsed at build time and given no background here, so the banner takes no space
            // until it is shown.
            _homeOptDeltaBanner = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18, 12, 18, 12),
                Margin = new Thickness(0, 0, 0, 14),
                Visibility = Visibility.Collapsed,
                Child = bannerGrid
            };
            stack.Children.Add(_homeOptDeltaBanner);

            // Hero: optimise button on the left, live ping on the right.
            var hero = new WakandaPanel(14, false) { InnerPadding = new Thickness(24, 20, 24, 20), Margin = new Thickness(0, 0, 0, 14) };
            hero.SetHeroMode();
            var heroGrid = new Grid();
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var heroLeft = new StackPanel();
            heroLeft.Children.Add(new TextBlock { Text = "Tune this PC for gaming", FontFamily = Theme.DisplayFont, FontSize = 19, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure });
            heroLeft.Children.Add(new TextBlock { Text = "Safe, reversible Windows, GPU, network and input-latency tuning. Every original setting is backed up first.", FontSize = 12.5, Foreground = Theme.TextSilver, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 14), MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left });
            // The Clicked handler calls HasPendingOptimisations at click time rather than at build
            // time, so audit changes made after the page was built still pick the right kind of
            // run.
            _homeHeroOptBtn = new KineticActionBtn("Optimise PC", ActionStyle.Primary, 13) { HorizontalAlignment = HorizontalAlignment.Left, MinHeight = 36 };
            _homeHeroOptBtn.Clicked += () => StartOptimiseJob(HasPendingOptimisations());
            heroLeft.Children.Add(_homeHeroOptBtn);
            heroGrid.Children.Add(heroLeft);

            // The fixed width of 240 also fixes the width of the ping bar track, because the track
            // stretches across this stack.
            var pingStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Width = 240 };
            pingStack.Children.Add(new TextBlock { Text = "NETWORK LATENCY", FontFamily = Theme.MonoFont, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextMuted });
            _homePingDetailText = new TextBlock { Text = "Live Ping: measuring…", FontSize = 12.5, Foreground = Theme.TextSilver, Margin = new Thickness(0, 5, 0, 8) };
            pingStack.Children.Add(_homePingDetailText);
            _homePingBarTrack = new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1), ClipToBounds = true };
            // The fill starts at zero width and is left-aligned, so growing its Width fills the
            // bar from the left. ClipToBounds on the track keeps the fill inside the track's
            // rounded border.
            _homePingBarFill = new Border { Height = 6, Width = 0, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Background = Theme.KineticCyan };
            _homePingBarTrack.Child = _homePingBarFill;
            pingStack.Children.Add(_homePingBarTrack);
            Grid.SetColumn(pingStack, 1);
            heroGrid.Children.Add(pingStack);
            hero.PanelContent = heroGrid;
            stack.Children.Add(hero);

            // Hardware summary of _hw.
            stack.Children.Add(new TextBlock { Text = "THIS PC", FontFamily = Theme.MonoFont, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Theme.TextMuted, Margin = new Thickness(2, 0, 0, 8) });
            var hwGrid = new Grid();
            // Builds five columns with a 10-pixel gap before every column after the first: star,
            // gap, star, gap, star. At c = 0 only a star column is added, and at c = 1 and c = 2 a
            // gap then a star.
            for (int c = 0; c < 3; c++)
            {
                if (c > 0) hwGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                hwGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            // Rows are auto, a 10-pixel gap, then auto. AddHardwareTile puts tile row r at grid
            // row r × 2, so tiles never land in the gap row.
            hwGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            hwGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            hwGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // A VRAM size of zero or less falls back to the vendor name. Format "0.#" turns 8 into
            // "8 GB VRAM" and 7.5 into "7.5 GB VRAM".
            string vram = _hw.GpuVramGb > 0 ? _hw.GpuVramGb.ToString("0.#") + " GB VRAM" : _hw.GpuVendor;
            string driver = string.IsNullOrEmpty(_hw.GpuDriverVersion) ? "" : "  •  driver " + _hw.GpuDriverVersion;
            string ramSpeed = _hw.RamSpeedMhz > 0 ? "  •  " + _hw.RamSpeedMhz + " MHz" : "";
            // When the total size is unknown only the drive letter is shown. For letter "C:",
            // 120.4 GB free and 476.9 GB total, format "0" gives "C:  120 GB free of 477 GB".
            string drive = _hw.PrimaryDriveTotalGb > 0
                ? _hw.PrimaryDriveLetter + "  " + _hw.PrimaryDriveFreeGb.ToString("0") + " GB free of " + _hw.PrimaryDriveTotalGb.ToString("0") + " GB"
                : _hw.PrimaryDriveLetter;
            // Tiles are placed at logical rows 0–1 and columns 0–2, giving two rows of three
            // tiles.
            AddHardwareTile(hwGrid, 0, 0, Theme.IcoCpu, "PROCESSOR", _hw.CpuName, _hw.PhysicalCores + " cores  •  " + _hw.LogicalProcessors + " threads", Theme.VibBright);
            AddHardwareTile(hwGrid, 0, 1, Theme.IcoGpu, "GRAPHICS", _hw.GpuName, vram + driver, Theme.PlasmaMagenta);
            AddHardwareTile(hwGrid, 0, 2, Theme.IcoRam, "MEMORY", _hw.RamTotalGb > 0 ? _hw.RamTotalGb.ToString("0") + " GB " + _hw.RamType : _hw.RamType, (_hw.RamUsedGb > 0 ? _hw.RamUsedGb.ToString("0.0") + " GB in use" : "") + ramSpeed, Theme.KineticCyan);
            AddHardwareTile(hwGrid, 1, 0, Theme.IcoBoard, "MOTHERBOARD", _hw.MotherboardName, string.IsNullOrEmpty(_hw.BiosVersion) ? "" : "BIOS " + _hw.BiosVersion, Theme.KineticAmber);
            AddHardwareTile(hwGrid, 1, 1, Theme.IcoDrive, "STORAGE", _hw.PrimaryDriveModel, drive, Theme.KineticMint);
            AddHardwareTile(hwGrid, 1, 2, Theme.IcoNetwork, "NETWORK", _hw.ActiveNicName, _hw.ActiveNicType + (string.IsNullOrEmpty(_hw.ActiveNicSpeed) ? "" : "  •  " + _hw.ActiveNicSpeed), Theme.VibViolet);
            stack.Children.Add(hwGrid);

            // Because the page is rebuilt after full detection, each rebuild points the Home
            // fields at the new controls. Any update made after that reaches only the newest tree.
            return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// row and col are tile positions, not grid tracks. They are doubled below to skip the
        /// 10-pixel spacer tracks, so row 1, col 2 lands in grid row 2, column 4.
        /// </summary>
        private static void AddHardwareTile(Grid host, int row, int col, string icon, string caption, string value, string detail, Brush accent)
        {
            var tile = new WakandaPanel(12, false) { InnerPadding = new Thickness(14, 12, 14, 12) };
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The icon badge takes the auto column and is top-aligned, so it lines up with the
            // caption rather than centring against the three text lines.
            var badge = Theme.MakeIconBadge(icon, accent, 32, 15.5);
            badge.Margin = new Thickness(0, 0, 12, 0);
            badge.VerticalAlignment = VerticalAlignment.Top;
            g.Children.Add(badge);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = caption, FontFamily = Theme.MonoFont, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Theme.TextMuted });
            // The value and detail lines trim with an ellipsis instead of wrapping, so a long CPU
            // or GPU name keeps every tile the same height.
            text.Children.Add(new TextBlock { Text = value, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextPure, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });
            text.Children.Add(new TextBlock { Text = detail, FontSize = 11.5, Foreground = Theme.TextSilver, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });
            Grid.SetColumn(text, 1);
            g.Children.Add(text);
            tile.PanelContent = g;
            // The host must already have the five-column, three-row layout built in BuildHomePage,
            // or these indices point past its tracks.
            Grid.SetRow(tile, row * 2);
            Grid.SetColumn(tile, col * 2);
            host.Children.Add(tile);
        }

        /// <summary>
        /// Pings every few seconds while Home is showing; the badge keeps its last reading on
        /// other pages.
        /// </summary>
        private void StartHomeLivePingLoop()
        {
            // Guards against a second call, which would otherwise add a second timer and a second
            // Closed handler.
            if (_homePingTimer != null) return;
            _homePingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // The timer keeps ticking on every page, but a ping is taken only while page 0 (Home)
            // is current.
            _homePingTimer.Tick += (s, e) => { if (_currentPage == 0) UpdateHomePingLiveIndicator(); };
            _homePingTimer.Start();
            // Stops the timer when the window closes, so no tick runs against a closed window.
            Closed += (s, e) => { if (_homePingTimer != null) _homePingTimer.Stop(); };
            // Takes a first reading at once instead of waiting for the first 5-second tick.
            UpdateHomePingLiveIndicator();
        }

        // ===================================================
        //  OPTIMISE
        // ===================================================

        /// <summary>
        /// The orb on the first tab; the Game Autopilot, AI Technician and community profile
        /// panels share the page on their own tabs.
        /// </summary>
        private UIElement BuildOptimisePage()
        {
            // The orb tab is this centred stack: title, subtitle, reactor, status text, progress
            // bar and audit card.
            var page = new StackPanel();
            page.Children.Add(new TextBlock { Text = "Optimise", FontFamily = Theme.DisplayFont, FontSize = 24, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, HorizontalAlignment = HorizontalAlignment.Center });
            page.Children.Add(new TextBlock { Text = "One click applies the KINETIC performance profile. Every change is reversible from Tools › Backups.", FontSize = 13, Foreground = Theme.TextSilver, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 6) });

            // The reactor is 300 x 300: UpdateOptProgressArc draws around (150, 150) at radius 99,
            // on the track ellipse below.
            var reactor = new Grid { Width = 300, Height = 300, HorizontalAlignment = HorizontalAlignment.Center };
            // Decorative layers have hit testing turned off, so only the core button reacts to the
            // mouse even where they overlap it.
            _optAura = new Ellipse { Width = 290, Height = 290, IsHitTestVisible = false, Fill = new RadialGradientBrush(Color.FromArgb(90, 99, 102, 241), Color.FromArgb(0, 8, 9, 14)) };
            reactor.Children.Add(_optAura);

            // Each wave's ScaleTransform is kept in a field for SetOptimisePulseWaves to animate.
            // The origin at 0.5, 0.5 makes the ring grow from its centre, and opacity 0 hides it
            // until a run starts.
            _optPulseScale1 = new ScaleTransform(1, 1);
            _optPulseWave1 = new Ellipse { Width = 176, Height = 176, StrokeThickness = 2, Stroke = Theme.VibViolet, Opacity = 0, IsHitTestVisible = false, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = _optPulseScale1 };
            _optPulseScale2 = new ScaleTransform(1, 1);
            _optPulseWave2 = new Ellipse { Width = 176, Height = 176, StrokeThickness = 1.6, Stroke = Theme.VibViolet, Opacity = 0, IsHitTestVisible = false, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = _optPulseScale2 };
            reactor.Children.Add(_optPulseWave1);
            reactor.Children.Add(_optPulseWave2);

            // The outer arc path is the full 300 × 300 size with its geometry drawn about (150,
            // 150), so rotating around the element's middle keeps the arc concentric with the
            // core.
            _optOuterRot = new RotateTransform(0);
            reactor.Children.Add(new Path
            {
                Width = 300, Height = 300, IsHitTestVisible = false, Opacity = 0.85,
                Data = BuildArcGeometry(150, 150, 136, 0, 70, 100, 190, 220, 320),
                Stroke = Theme.RimGrad, StrokeThickness = 2.2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = _optOuterRot
            });
            _optInnerRot = new RotateTransform(0);
            reactor.Children.Add(new Path
            {
                Width = 300, Height = 300, IsHitTestVisible = false, Opacity = 0.7,
                Data = BuildArcGeometry(150, 150, 118, 30, 140, 200, 300),
                Stroke = Theme.VibViolet, StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = _optInnerRot
            });
            // The static track: a 198-pixel ellipse has radius 99, the radius the progress arc is
            // drawn at. Its stroke thickness of 6 matches the arc's, so the arc lies exactly over
            // it.
            reactor.Children.Add(new Ellipse { Width = 198, Height = 198, Stroke = new SolidColorBrush(Color.FromArgb(70, 99, 102, 241)), StrokeThickness = 6, IsHitTestVisible = false });
            // No Data is set here, so the arc draws nothing until progress geometry is assigned.
            _optProgressArc = new Path
            {
                Width = 300, Height = 300, IsHitTestVisible = false,
                Stroke = Theme.EnergyBtnGrad, StrokeThickness = 6,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            };
            reactor.Children.Add(_optProgressArc);

            _optButtonMainText = new TextBlock { Text = "Optimise", FontFamily = Theme.DisplayFont, FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, HorizontalAlignment = HorizontalAlignment.Center };
            _optButtonSubText = new TextBlock { Text = "Click to start", FontFamily = Theme.MonoFont, FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = Theme.VibBright, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
            var coreText = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            coreText.Children.Add(_optButtonMainText);
            coreText.Children.Add(_optButtonSubText);
            // Kept in a field because AnimateCoreScale eases this transform on hover. The centre
            // origin keeps the core centred while it scales.
            _optCoreScale = new ScaleTransform(1, 1);
            // A 170 × 170 border with CornerRadius 85 (half its width) is drawn as a circle.
            _optCoreButton = new Border
            {
                Width = 170, Height = 170,
                CornerRadius = new CornerRadius(85),
                Background = new RadialGradientBrush(Color.FromRgb(30, 28, 58), Color.FromRgb(12, 12, 22)),
                BorderBrush = Theme.VibViolet,
                BorderThickness = new Thickness(1.6),
                Cursor = Cursors.Hand,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = _optCoreScale,
                Child = coreText
            };
            // Hover scaling is skipped while _isOptimising is true, so moving the mouse over the
            // core during a run leaves its size alone.
            _optCoreButton.MouseEnter += (s, e) => { if (!_isOptimising) AnimateCoreScale(1.03, 160); };
            _optCoreButton.MouseLeave += (s, e) => { if (!_isOptimising) AnimateCoreScale(1.0, 160); };
            // Pending new or drifted tweaks make the orb apply just those; otherwise it runs the
            // whole profile.
            _optCoreButton.MouseLeftButtonDown += (s, e) => { e.Handled = true; if (!_isOptimising) StartOptimiseJob(HasPendingOptimisations()); };
            reactor.Children.Add(_optCoreButton);
            page.Children.Add(reactor);

            // Wraps at 560 pixels and centres its text, so long status messages stay under the
            // reactor.
            _optStatusText = new TextBlock { Text = "Ready — your original settings are backed up before anything changes.", FontSize = 13, Foreground = Theme.TextSilver, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 560, Margin = new Thickness(0, 4, 0, 10) };
            page.Children.Add(_optStatusText);

            var barRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // The track is 420 pixels wide and clips the fill. The percent label has a fixed width
            // of 44 and is right-aligned, so the bar does not shift as the text changes from "0%"
            // to "100%".
            _optBarTrack = new Border { Width = 420, Height = 6, CornerRadius = new CornerRadius(3), Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1), ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center };
            _optBarFill = new Border { Height = 6, Width = 0, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Background = Theme.EnergyBtnGrad };
            _optBarTrack.Child = _optBarFill;
            _optPctText = new TextBlock { Text = "0%", FontFamily = Theme.MonoFont, FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextSilver, Width = 44, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            barRow.Children.Add(_optBarTrack);
            barRow.Children.Add(_optPctText);
            page.Children.Add(barRow);

            // Audit card, filled by RefreshOptimisationAuditUi.
            _optDeltaTitle = new TextBlock { FontFamily = Theme.DisplayFont, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Theme.KineticCyan };
            _optDeltaListText = new TextBlock { FontSize = 12, Foreground = Theme.TextSilver, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
            // Both card buttons ignore clicks while a run is in progress. Apply New Updates always
            // asks for a changes-only run, and Full Re-run always asks for the whole profile,
            // whatever the audit says.
            _optApplyNewBtn = new KineticActionBtn("Apply New Updates", ActionStyle.Primary, 12) { MinHeight = 30, Margin = new Thickness(0, 0, 8, 0) };
            _optApplyNewBtn.Clicked += () => { if (!_isOptimising) StartOptimiseJob(true); };
            _optFullRerunBtn = new KineticActionBtn("Full Re-run", ActionStyle.Ghost, 12) { MinHeight = 30 };
            _optFullRerunBtn.Clicked += () => { if (!_isOptimising) StartOptimiseJob(false); };
            var deltaGrid = new Grid();
            deltaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            deltaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var deltaText = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
            deltaText.Children.Add(_optDeltaTitle);
            deltaText.Children.Add(_optDeltaListText);
            deltaGrid.Children.Add(deltaText);
            var deltaBtns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            deltaBtns.Children.Add(_optApplyNewBtn);
            deltaBtns.Children.Add(_optFullRerunBtn);
            Grid.SetColumn(deltaBtns, 1);
            deltaGrid.Children.Add(deltaBtns);
            // Collapsed at build time, so the card takes no space until it is shown.
            _optDeltaCard = new Border
            {
                Background = Theme.PanelDark,
                BorderBrush = Theme.BorderDim,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 16, 0, 0),
                MaxWidth = 720,
                Visibility = Visibility.Collapsed,
                Child = deltaGrid
            };
            page.Children.Add(_optDeltaCard);

            // Index 0 of the tab set, the tab that StartOptimiseJob selects through
            // _selectOptimiseSubTab(0).
            var orbTab = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            // The other tabs are filled when first shown, so their views get the fully detected
            // profile rather than the quick one this page is built with. Each page is taken once,
            // as an element has one parent.
            var autopilotHost = new Border();
            // The hosts start empty. The Autopilot and Technician hosts sit in scrollers, while
            // the community host is placed directly, so that view has no outer scroller here.
            var technicianHost = new Border();
            var communityHost = new Border();
            // The order must match the titles array passed to BuildSubTabHub, because the callback
            // below treats index 1 as Autopilot, 2 as Technician and 3 as Community.
            var tabs = new UIElement[]
            {
                orbTab,
                new ScrollViewer { Content = autopilotHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                new ScrollViewer { Content = technicianHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                communityHost
            };
            // BuildSubTabHub takes the titles, the tab contents and a callback that receives a tab
            // index, and returns through its out parameter the delegate that selects a tab.
            return BuildSubTabHub(
                new[] { "Optimise", "Game Autopilot", "AI Technician", "Community Profiles" },
                tabs,
                idx =>
                {
                    // The Child null check makes each fill happen once. Both panels come from the
                    // same _autopilotView, so EnsureAutopilotView runs before either panel is
                    // taken.
                    if (idx == 1 && autopilotHost.Child == null)
                    {
                        EnsureAutopilotView();
                        autopilotHost.Child = _autopilotView.TakeAutopilotPanel();
                    }
                    else if (idx == 2 && technicianHost.Child == null)
                    {
                        EnsureAutopilotView();
                        technicianHost.Child = _autopilotView.TakeTechnicianPanel();
                    }
                    else if (idx == 3)
                    {
                        // The view is created once, with SafePreviewMode as it stands at that
                        // moment. The session is passed as a lambda, so the view reads the current
                        // _session each time it calls it rather than the one present at creation.
                        if (_communityView == null)
                        {
                            _communityView = new CommunityProfilesView(_hw, SafePreviewMode, () => _session, ShowToast);
                            communityHost.Child = _communityView;
                        }
                        // Reloads the list on every visit.
                        _communityView.OnActivated();
                    }
                },
                out _selectOptimiseSubTab);
        }

        /// <summary>
        /// Eases the orb's core to scale over ms milliseconds.
        /// </summary>
        private void AnimateCoreScale(double scale, int ms)
        {
            // Returns when the Optimise page has not been built, because the transform does not
            // exist yet.
            if (_optCoreScale == null) return;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var ax = new DoubleAnimation(scale, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease };
            var ay = new DoubleAnimation(scale, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease };
            // Asks for up to 120 frames per second so the short hover ease looks smooth.
            Timeline.SetDesiredFrameRate(ax, 120);
            Timeline.SetDesiredFrameRate(ay, 120);
            // Starting a new animation on the same property replaces the running one and starts
            // from the current animated value, so leaving the core halfway through the grow eases
            // back without a jump.
            _optCoreScale.BeginAnimation(ScaleTransform.ScaleXProperty, ax);
            _optCoreScale.BeginAnimation(ScaleTransform.ScaleYProperty, ay);
        }

        /// <summary>
        /// Two rings expanding from the core while a run is going; off stops them and hides them.
        /// </summary>
        private void SetOptimisePulseWaves(bool on, Brush brush)
        {
            // The two arrays are paired by index, so wave i is always animated through scale i.
            var waves = new[] { _optPulseWave1, _optPulseWave2 };
            var scales = new[] { _optPulseScale1, _optPulseScale2 };
            for (int i = 0; i < waves.Length; i++)
            {
                // Both fields are null before the Optimise page is built, and such pairs are
                // skipped.
                if (waves[i] == null || scales[i] == null) continue;
                if (!on)
                {
                    // Clearing the animations lets the local values below take effect again.
                    scales[i].BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    scales[i].BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    waves[i].BeginAnimation(OpacityProperty, null);
                    scales[i].ScaleX = 1;
                    scales[i].ScaleY = 1;
                    waves[i].Opacity = 0;
                    continue;
                }
                // A null brush keeps the ring's current stroke.
                if (brush != null) waves[i].Stroke = brush;
                // The second ring starts half a cycle later so the two never overlap.
                var begin = TimeSpan.FromSeconds(i * 0.9);
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                // Scaling from 1.0 to 1.65 over 1.8 s takes a 176-pixel ring to about 290 pixels,
                // the width of the aura. The opacity fades from 0.75 to 0 over the same time, so
                // each ring vanishes as it reaches full size.
                var grow = new DoubleAnimation(1.0, 1.65, TimeSpan.FromSeconds(1.8)) { BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease };
                var fade = new DoubleAnimation(0.75, 0, TimeSpan.FromSeconds(1.8)) { BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease };
                scales[i].BeginAnimation(ScaleTransform.ScaleXProperty, grow);
                scales[i].BeginAnimation(ScaleTransform.ScaleYProperty, grow);
                waves[i].BeginAnimation(OpacityProperty, fade);
            }
        }

        // ===================================================
        //  APPS & DRIVERS
        // ===================================================

        private UIElement BuildAppsPage()
        {
            // Rows: hero (auto), progress (auto), then the app list (star). Only the list scrolls,
            // and the buttons and progress bar stay in view.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var hero = new WakandaPanel(14, false) { InnerPadding = new Thickness(22, 16, 22, 16), Margin = new Thickness(0, 0, 0, 12) };
            hero.SetHeroMode();
            var heroGrid = new Grid();
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
            titles.Children.Add(new TextBlock { Text = "Apps & Drivers", FontFamily = Theme.DisplayFont, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure });
            titles.Children.Add(new TextBlock { Text = "Select apps to install, or tune the ones you have with verified driver settings.", FontSize = 12.5, Foreground = Theme.TextSilver, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap });
            _gpuDriverInfoText = new TextBlock { FontFamily = Theme.MonoFont, FontSize = 11.5, Foreground = Theme.KineticCyan, Margin = new Thickness(0, 6, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            titles.Children.Add(_gpuDriverInfoText);
            heroGrid.Children.Add(titles);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _appsInstallSelBtn = new KineticActionBtn("Install Selected", ActionStyle.Primary, 12.5) { Margin = new Thickness(0, 0, 8, 0) };
            _appsInstallSelBtn.Clicked += () =>
            {
                // The selection is read at click time. An empty selection shows a toast and
                // installs nothing.
                var batch = _apps.Items.Where(i => i.IsSelected).ToList();
                if (batch.Count == 0) { ShowToast("Select one or more apps first", 2.8); return; }
                RunAppsInstallBatch(batch);
            };
            var optimiseBtn = new KineticActionBtn("Optimise Installed", ActionStyle.Ghost, 12.5) { Margin = new Thickness(0, 0, 8, 0) };
            optimiseBtn.Clicked += () =>
            {
                // Preview mode calls the click handler directly, passing this button as the sender
                // and null event arguments.
                if (SafePreviewMode) InstallAppsOptimise_Click(optimiseBtn, null);
                else OptimiseInstalledAppsAsync();
            };
            // Starts with a generic label. RefreshHardwareAndDriversWorkspace renames it when the
            // plan is supported.
            _gpuDriverBtn = new KineticActionBtn("GPU Driver", ActionStyle.Ghost, 12.5);
            _gpuDriverBtn.Clicked += () =>
            {
                if (SafePreviewMode) InstallGpuDriversPro_Click(_gpuDriverBtn, null);
                else RunAutomatedGpuDriverInstallAsync();
            };
            buttons.Children.Add(_appsInstallSelBtn);
            buttons.Children.Add(optimiseBtn);
            buttons.Children.Add(_gpuDriverBtn);
            Grid.SetColumn(buttons, 1);
            heroGrid.Children.Add(buttons);
            hero.PanelContent = heroGrid;
            grid.Children.Add(hero);

            // Progress of the install and optimise jobs.
            var progress = new Grid { Margin = new Thickness(2, 0, 2, 12) };
            progress.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            progress.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            progress.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            progress.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _appsStatusText = new TextBlock { Text = "Ready", FontSize = 12, Foreground = Theme.TextMuted, TextTrimming = TextTrimming.CharacterEllipsis };
            _appsPctText = new TextBlock { Text = "", FontFamily = Theme.MonoFont, FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextSilver };
            Grid.SetColumn(_appsPctText, 1);
            _appsBarTrack = new Border { Height = 5, CornerRadius = new CornerRadius(2.5), Background = Theme.SurfaceRecess, ClipToBounds = true, Margin = new Thickness(0, 6, 0, 0) };
            _appsBarFill = new Border { Height = 5, Width = 0, CornerRadius = new CornerRadius(2.5), HorizontalAlignment = HorizontalAlignment.Left, Background = Theme.EnergyBtnGrad };
            _appsBarTrack.Child = _appsBarFill;
            Grid.SetRow(_appsBarTrack, 1);
            Grid.SetColumnSpan(_appsBarTrack, 2);
            progress.Children.Add(_appsStatusText);
            progress.Children.Add(_appsPctText);
            progress.Children.Add(_appsBarTrack);
            Grid.SetRow(progress, 1);
            grid.Children.Add(progress);

            // Kept in a field so the app list can be placed into this host later. Only this host
            // sits inside the scroller.
            _appsGridHost = new Grid();
            var scroll = new ScrollViewer { Content = _appsGridHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 2, 0) };
            Grid.SetRow(scroll, 2);
            grid.Children.Add(scroll);

            // Runs after _gpuDriverBtn and _gpuDriverInfoText exist, so their text is set on the
            // first build.
            RefreshHardwareAndDriversWorkspace();
            return grid;
        }

        /// <summary>
        /// Returns early when the Apps page has not been built. With three apps selected, the label
        /// reads "Install Selected (3)".
        /// </summary>
        private void UpdateInstallSelectedButtonLabel()
        {
            if (_appsInstallSelBtn == null) return;
            int selectedCount = _apps.Items.Count(i => i.IsSelected);
            _appsInstallSelBtn.ButtonText = selectedCount > 0 ? "Install Selected (" + selectedCount + ")" : "Install Selected";
        }

        /// <summary>
        /// Re-reads the GPU driver plan and redraws the driver line and the app list.
        /// </summary>
        private void RefreshHardwareAndDriversWorkspace()
        {
            // Any exception from the plan lookup is treated as no plan. The button then reads "GPU
            // Driver", and the info line uses the detected GPU name.
            try { _gpuPlan = GpuDriverEngine.GetConfiguredPlan(_hw); } catch { _gpuPlan = null; }
            bool supported = _gpuPlan != null && _gpuPlan.IsSupported;
            if (_gpuDriverBtn != null)
                _gpuDriverBtn.ButtonText = supported ? "Install " + _gpuPlan.Vendor + " Driver" : "GPU Driver";
            if (_gpuDriverInfoText != null)
            {
                // A driver installed this session is newer than what detection saw at start-up.
                string installed = !string.IsNullOrEmpty(_lastGpuDriverVersion) ? _lastGpuDriverVersion : _hw.GpuDriverVersion;
                // When neither the session-installed nor the detected version is known, the line
                // reads "driver unknown". The recommended part appears only for a supported plan
                // with a non-empty recommendation.
                _gpuDriverInfoText.Text = (supported ? _gpuPlan.GpuName : _hw.GpuName)
                    + "  •  driver " + (string.IsNullOrEmpty(installed) ? "unknown" : installed)
                    + (supported && !string.IsNullOrEmpty(_gpuPlan.RecommendedVersion) ? "  •  recommended " + _gpuPlan.RecommendedVersion : "");
            }
            // The app list is redrawn after the plan is re-read, so anything in the list that
            // depends on the plan follows the new plan.
            RefreshAppsList();
        }

        /// <summary>
        /// The catalogue id an app id belongs to (null when the catalogue has no such app); the
        /// app-side twin of WingetInstaller.BundleIdForWinget.
        /// </summary>
        private string BundleIdForApp(string appId)
        {
            // Returns null for a null or empty id, or when no catalogue is loaded.
            if (string.IsNullOrEmpty(appId) || _apps == null) return null;
            // Matching ignores case, but the catalogue's own spelling of the id is returned, so an
            // id typed in other casing comes back normalised.
            var item = _apps.Items.FirstOrDefault(i => string.Equals(i.Id, appId, StringComparison.OrdinalIgnoreCase));
            return item != null ? item.Id : null;
        }

        /// <summary>
        /// Runs the plan's winget upgrade; a package winget reports as not installed is installed
        /// instead. Returns 0 on success (including "already the newest"), else winget's code.
        /// </summary>
        private int UpgradeOrInstallPackage(string wingetId, string arguments, string vendor, string version)
        {
            // winget's code for "no installed package matches the id".
            const int NoInstalledPackage = unchecked((int)0x8A150014);
            // The loader shows the vendor and the target version while winget runs.
            UpdateModalLoader("Updating " + vendor + " driver…", "winget " + wingetId + " → " + version);

            // The plan's arguments name the package; the id is added when they don't.
            string args = arguments.IndexOf(wingetId, StringComparison.OrdinalIgnoreCase) >= 0
                ? arguments
                : arguments + " --id " + wingetId + " -e";
            // For example, plan arguments of "upgrade --silent" that don't contain the id become
            // "upgrade --silent --id", then the id, then " -e". Arguments that already contain the
            // id in any casing are used unchanged.
            string output;
            int code = WingetInstaller.Run(args, out output);
            // Every code that WingetInstaller.IsSuccess accepts becomes 0, so callers check for a
            // single success value.
            if (WingetInstaller.IsSuccess(code)) return 0;
            // Only this one code leads to a fresh install, and that install's own result is
            // returned.
            if (code == NoInstalledPackage) return GpuDriverEngine.InstallViaWinget(wingetId);
            // Any other failure is passed back unchanged for the caller to report.
            return code;
        }

        // ===================================================
        //  PROFILE
        // ===================================================

        private UIElement BuildProfilePage()
        {
            // The page is a header, a hero with avatar, identity and sign-out, and then a details
            // panel of caption and value rows.
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = "Account", FontFamily = Theme.DisplayFont, FontSize = 24, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure });
            stack.Children.Add(new TextBlock { Text = "Your KINETIC sign-in, licence and device.", FontSize = 13.5, Foreground = Theme.TextSilver, Margin = new Thickness(0, 3, 0, 16) });

            var hero = new WakandaPanel(14, false) { InnerPadding = new Thickness(22, 18, 22, 18), Margin = new Thickness(0, 0, 0, 14) };
            hero.SetHeroMode();
            var heroGrid = new Grid();
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var avatarBox = new Grid { Width = 72, Height = 72, Margin = new Thickness(0, 0, 18, 0), VerticalAlignment = VerticalAlignment.Center };
            // The avatar ellipse is built without a fill. The field keeps it reachable for later
            // account updates.
            _profileHeroAvatar = new Ellipse { Width = 72, Height = 72, Stroke = Theme.BorderLit, StrokeThickness = 1.5 };
            avatarBox.Children.Add(_profileHeroAvatar);
            // Shares the avatar's grid cell, aligned bottom-right so it overlays the corner of the
            // avatar, and starts collapsed.
            _profileProviderBadgeIcon = new Image { Width = 22, Height = 22, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Visibility = Visibility.Collapsed };
            // High-quality scaling keeps the provider icon sharp when it is drawn smaller than its
            // source at 22 × 22.
            RenderOptions.SetBitmapScalingMode(_profileProviderBadgeIcon, BitmapScalingMode.HighQuality);
            avatarBox.Children.Add(_profileProviderBadgeIcon);
            heroGrid.Children.Add(avatarBox);

            var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _profileNameText = new TextBlock { FontFamily = Theme.DisplayFont, FontSize = 21, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, TextTrimming = TextTrimming.CharacterEllipsis };
            _profileEmailText = new TextBlock { FontSize = 12.5, Foreground = Theme.TextSilver, Margin = new Thickness(0, 2, 0, 8) };
            var planTag = Theme.MakeTag("", Theme.KineticMint, Theme.MintGlowFill, Theme.KineticMint);
            // The cast relies on MakeTag returning a border whose Child is a TextBlock. Keeping
            // that inner text block lets the plan and provider labels change without rebuilding
            // the tags.
            _profilePlanTagText = (TextBlock)planTag.Child;
            var providerTag = Theme.MakeTag("", Theme.VibBright, Theme.VibGlowFill, Theme.VibViolet);
            providerTag.Margin = new Thickness(8, 0, 0, 0);
            _profileProviderTagText = (TextBlock)providerTag.Child;
            var tags = new StackPanel { Orientation = Orientation.Horizontal };
            tags.Children.Add(planTag);
            tags.Children.Add(providerTag);
            who.Children.Add(_profileNameText);
            who.Children.Add(_profileEmailText);
            who.Children.Add(tags);
            Grid.SetColumn(who, 1);
            heroGrid.Children.Add(who);

            var signOutBtn = new KineticActionBtn("Sign out", ActionStyle.Danger, 12.5) { VerticalAlignment = VerticalAlignment.Center };
            // Sign-out is wired as a method group, so clicking the button calls
            // SignOutToLoginScreen directly.
            signOutBtn.Clicked += SignOutToLoginScreen;
            Grid.SetColumn(signOutBtn, 2);
            heroGrid.Children.Add(signOutBtn);
            hero.PanelContent = heroGrid;
            stack.Children.Add(hero);

            var details = new WakandaPanel(14, false) { InnerPadding = new Thickness(0) };
            var rows = new StackPanel();
            // Each call adds one row to the panel and returns its empty value text block, which is
            // stored for later filling.
            _profileAuthMethodText = AddProfileRow(rows, "SIGN-IN METHOD", false);
            _profileHwidText = AddProfileRow(rows, "DEVICE ID (HWID)", false);
            _profileAvatarSourceText = AddProfileRow(rows, "AVATAR", true);
            details.PanelContent = rows;
            stack.Children.Add(details);

            // Called last, after every profile field above points at the new controls of this
            // build.
            UpdateAccountPillVisual();
            return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// Every row except the last gets a 1-pixel bottom divider. For the three account rows,
        /// SIGN-IN METHOD and DEVICE ID have dividers and AVATAR does not. The caption column is
        /// fixed at 180 pixels so all values line up.
        /// </summary>
        private static TextBlock AddProfileRow(StackPanel host, string caption, bool last)
        {
            var row = new Border { BorderBrush = Theme.RowDivider, BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1), Padding = new Thickness(20, 13, 20, 13) };
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.Children.Add(new TextBlock { Text = caption, FontFamily = Theme.MonoFont, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextMuted, VerticalAlignment = VerticalAlignment.Center });
            var value = new TextBlock { FontSize = 13, Foreground = Theme.TextPure, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(value, 1);
            g.Children.Add(value);
            row.Child = g;
            host.Children.Add(row);
            return value;
        }
    }
}
