/*
 * Builds a tabbed competition view in code: a command strip with five sub-tabs, a workspace that
 * holds one page at a time, and a full-size overlay for row details. The constructor builds every
 * page once, and SwitchSub swaps them in and starts the fetch for the chosen page through
 * CompeteApiClient. A successful leaderboard fetch is cached in _lastRows, which then feeds both
 * the detail overlay and the two compare selectors. Each list refresh is an async void that stamps
 * a sequence number, so a stale response is dropped. The capture flow runs in a fixed order:
 * request a server challenge, capture frames, submit the result. A privacy settings object is
 * loaded from and saved to the server, drives the sanitized hardware preview, and is passed into
 * each capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace KineticApp
{
    /// <summary>
    /// The root grid is also the layout. Row 0 holds the strip, row 2 holds the workspace, and the
    /// overlay spans all rows. Every control field below is null until the page that owns it is
    /// built in the constructor.
    /// </summary>
    public sealed class CompeteView : Grid
    {
        private readonly HardwareProfile _hw;
        /// <summary>
        /// This is invoked at each use rather than cached, so every request carries whatever
        /// session is current at that moment. Only StartVerifiedBenchmarkAsync checks the result
        /// for null or for being unauthenticated.
        /// </summary>
        private readonly Func<AuthSession> _getSession;
        /// <summary>
        /// Takes a message and a number; the calls in this view pass values from 2.5 to 4.5 with
        /// the text. The constructor substitutes a no-op for null, so no call site checks it.
        /// </summary>
        private readonly Action<string, double> _toast;

        /// <summary>
        /// Holds only the active page. SwitchSub clears it before inserting the next page.
        /// </summary>
        private Grid _subHost = null;
        /// <summary>
        /// MakeSubTab fills this list in label order, so index i here matches label i in
        /// _subTabLabels and page i in _subPages. SwitchSub depends on the three staying aligned.
        /// </summary>
        private readonly List<Border> _subTabs = new();
        private readonly List<TextBlock> _subTabLabels = new();
        /// <summary>
        /// Starts as an empty array so the field is not null before the constructor assigns the
        /// five built pages.
        /// </summary>
        private UIElement[] _subPages = Array.Empty<UIElement>();
        /// <summary>
        /// Written by SwitchSub to the index of the highlighted tab and shown page.
        /// </summary>
        private int _activeSub = 0;
        /// <summary>
        /// True while a capture run is in progress, so a second Start click returns at once. It is
        /// reset in a finally block, so early returns and exceptions both release it.
        /// </summary>
        private bool _isCapturing = false;
        /// <summary>
        /// Stays false while the constructor builds pages. Filling and reselecting combos fires
        /// SelectionChanged handlers, and RefreshLeaderboardAsync returns early on this flag
        /// instead of going to the network.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// A new source is created for each capture run, and its token is handed to the capture
        /// engine.
        /// </summary>
        private CancellationTokenSource _capCts;

        // Leaderboard UI refs
        private ComboBox _lbGameBox = null;
        private ComboBox _lbResBox = null;
        private ComboBox _lbModeBox = null;
        private ComboBox _lbPresetBox = null;
        private ComboBox _lbSortBox = null;
        /// <summary>
        /// Collapsed after a successful load. It becomes visible with explanatory text when the
        /// schema is reported missing or the load fails.
        /// </summary>
        private Border _lbBanner = null;
        private TextBlock _lbBannerText = null;
        private StackPanel _lbListHost = null;
        /// <summary>
        /// Semi-transparent overlay that covers the whole view. It is added after the strip and
        /// workspace, so it draws above them. ShowFullReportModal fills it, and Close collapses it.
        /// </summary>
        private Grid _reportModal = null;
        /// <summary>
        /// Holds the last successful leaderboard result in displayed order. The compare selectors
        /// get one label per row in this same order, so a selector's SelectedIndex is also an index
        /// into this list.
        /// </summary>
        private List<LeaderboardRow> _lastRows = new();
        /// <summary>
        /// Numbers each refresh of a list; a response that is not the newest is dropped, so an
        /// older request finishing last cannot repaint or append to the list.
        /// </summary>
        private int _lbRefreshSeq, _histRefreshSeq, _compRefreshSeq;

        // Benchmark UI refs
        private ComboBox _bmGameBox = null;
        private ComboBox _bmResBox = null;
        private ComboBox _bmModeBox = null;
        private ComboBox _bmPresetBox = null;
        private ComboBox _bmDurBox = null;
        private TextBlock _bmPmStatus = null;
        private TextBlock _bmProcStatus = null;
        private TextBlock _bmCaptureStatus = null;
        /// <summary>
        /// The fill width is computed from this track's ActualWidth. ClipToBounds keeps the fill
        /// inside the rounded corners.
        /// </summary>
        private Border _bmBarTrack = null;
        /// <summary>
        /// Starts at zero width. ReportCaptureProgress sets its Width directly, and the final
        /// submit stages set it to 96% and then 100% of the track.
        /// </summary>
        private Border _bmBarFill = null;
        private TextBlock _bmVerdictText = null;

        // My Ranking refs
        private StackPanel _histHost = null;
        /// <summary>
        /// RefreshHistoryAndAchievementsAsync clears and refills both this host and _histHost.
        /// </summary>
        private StackPanel _achHost = null;

        // Competitions refs
        private StackPanel _compEventsHost = null;

        // Compare refs
        private ComboBox _cmpLeftBox = null;
        private ComboBox _cmpRightBox = null;
        /// <summary>
        /// Receives a single bordered monospaced text block, or a hint message, each time
        /// RenderCompareTable runs.
        /// </summary>
        private Grid _cmpTableHost = null;

        // Privacy refs
        private CompetePrivacySettings _privacy = new();
        /// <summary>
        /// These switches mirror _privacy field by field. LoadMyPrivacyAsync writes them from it,
        /// and SaveMyPrivacyAsync copies them back into it. All seven are created together, so a
        /// null check on one stands for all.
        /// </summary>
        private KineticSwitch _swOptIn = null;
        private KineticSwitch _swPublic = null;
        private KineticSwitch _swMobo = null;
        private KineticSwitch _swRamSpeed = null;
        private KineticSwitch _swDriver = null;
        private KineticSwitch _swOs = null;
        private KineticSwitch _swTemps = null;
        private KineticInput _countryInput = null;
        /// <summary>
        /// Shows CompeteBenchmarkEngine.BuildSanitizedHardware output for _hw under the current
        /// _privacy. It is rewritten after each load or save.
        /// </summary>
        private TextBlock _hwPreviewText = null;

        /// <summary>
        /// Builds the strip, the workspace and the overlay, in that order. It then builds all five
        /// pages, each of which stores its controls into fields. Because the overlay is added
        /// before the pages exist, it sits above the workspace no matter what is later placed in
        /// it. No data is fetched here; OnActivated starts the first loads.
        /// </summary>
        public CompeteView(HardwareProfile hw, Func<AuthSession> getSession, Action<string, double> toast, bool embeddedInLab = false)
        {
            // A null profile becomes a default instance, so later reads of _hw need no null check.
            _hw = hw ?? new HardwareProfile();
            _getSession = getSession;
            _toast = toast ?? new Action<string, double>((m, s) => { });

            // Three rows: the strip sized to content, a fixed 8-pixel gap, and the workspace,
            // which takes all remaining height.
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Command Strip
            var stripPanel = new WakandaPanel(10) { InnerPadding = embeddedInLab ? new Thickness(12, 6, 12, 6) : new Thickness(16, 10, 16, 10) };
            // In embedded mode the strip skips hero styling and uses the tighter padding chosen
            // above, so it fits inside a host view.
            if (!embeddedInLab) stripPanel.SetHeroMode();
            Grid stripGrid = new Grid();
            // Columns are brand (auto), sub-tabs (star) and the Web Portal button (auto).
            stripGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            stripGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            stripGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Brand label
            if (!embeddedInLab)
            {
                var brandPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                brandPanel.Children.Add(new TextBlock
                {
                    Text = "KINETIC COMPETE",
                    FontFamily = Theme.DisplayFont,
                    FontSize = 15.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = Theme.TextPure,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                stripGrid.Children.Add(brandPanel);
            }

            // Sub tabs
            var subTabsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = embeddedInLab ? HorizontalAlignment.Left : HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The order must match the _subPages array below and the index dispatch in SwitchSub:
            // 0 leaderboards, 1 ranking, 2 competitions, 3 compare, 4 privacy.
            string[] subLabels = new[] { "Leaderboards", "My Ranking", "Competitions", "Compare Players", "Privacy" };
            for (int i = 0; i < subLabels.Length; i++)
                subTabsRow.Children.Add(MakeSubTab(i, subLabels[i]));
            // With no brand label, the tabs move into column 0 and span it and the star column, so
            // they left-align from the strip's start instead of centering.
            Grid.SetColumn(subTabsRow, embeddedInLab ? 0 : 1);
            if (embeddedInLab) Grid.SetColumnSpan(subTabsRow, 2);
            stripGrid.Children.Add(subTabsRow);

            // Web Portal action
            var webPortalBtn = new KineticActionBtn("Web Portal", ActionStyle.Ghost, fontSize: 11) { MinHeight = 26 };
            webPortalBtn.Clicked += () =>
            {
                // UseShellExecute hands the address to the shell's default handler. Any exception
                // from the launch is swallowed and reported as a toast.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://compete-portal.example/compete.html") { UseShellExecute = true }); }
                catch { _toast("Could not open web portal", 2.5); }
            };
            Grid.SetColumn(webPortalBtn, 2);
            stripGrid.Children.Add(webPortalBtn);

            stripPanel.PanelContent = stripGrid;
            Grid.SetRow(stripPanel, 0);
            Children.Add(stripPanel);

            // Workspace host
            _subHost = new Grid();
            // Row 2 is the star row, so the active page gets all height left after the strip and
            // the gap.
            Grid.SetRow(_subHost, 2);
            Children.Add(_subHost);

            // Detail modal layer
            _reportModal = new Grid { Background = new SolidColorBrush(Color.FromArgb(215, 5, 4, 10)), Visibility = Visibility.Collapsed };
            // Spanning all three rows lets the overlay dim and block the strip as well as the
            // page.
            Grid.SetRowSpan(_reportModal, 3);
            Children.Add(_reportModal);

            // Build 5 sub-pages
            _subPages = new[]
            {
                BuildLeaderboardsSubPage(),
                BuildMyRankingSubPage(),
                BuildCompetitionsSubPage(),
                BuildCompareSubPage(),
                BuildPrivacySubPage(),
            };

            // Shows the first page without a fetch. Data loads wait for OnActivated.
            SwitchSub(0, fetchData: false);
            // Set only after every page exists. From here on, filter changes trigger real
            // leaderboard requests.
            _isInitialized = true;
        }

        /// <summary>
        /// Exposes the settings object this view loads, edits and passes to captures.
        /// </summary>
        public CompetePrivacySettings CurrentPrivacy => _privacy;

        /// <summary>
        /// Intended to run after construction. It starts a leaderboard fetch and a privacy load;
        /// both are async void methods, so they run concurrently and this method returns before
        /// either finishes.
        /// </summary>
        public void OnActivated()
        {
            _isInitialized = true;
            RefreshLeaderboardAsync();
            LoadMyPrivacyAsync();
        }

        /// <summary>
        /// Creates one clickable tab, registers its border and label in the parallel lists, and
        /// returns the border for the caller to place. Calls must happen in index order so that
        /// list positions equal idx.
        /// </summary>
        private Border MakeSubTab(int idx, string text)
        {
            var lbl = new TextBlock { Text = text, FontFamily = Theme.BodyFont, FontSize = 11.8, FontWeight = FontWeights.Medium, Foreground = Theme.TextMuted };
            var border = new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 4.5, 10, 4.5),
                Margin = new Thickness(2, 0, 2, 0),
                Cursor = Cursors.Hand,
                Child = lbl,
            };
            // Marking the event handled stops it from bubbling to parent elements. idx is captured
            // per tab, so each tab always switches to its own page.
            border.MouseLeftButtonDown += (s, e) => { e.Handled = true; SwitchSub(idx); };
            _subTabs.Add(border);
            _subTabLabels.Add(lbl);
            return border;
        }

        /// <summary>
        /// Restyles every tab, shows the chosen page, and by default starts that page's data load.
        /// idx must lie within 0–4; there is no bounds check.
        /// </summary>
        private void SwitchSub(int idx, bool fetchData = true)
        {
            _activeSub = idx;
            for (int i = 0; i < _subTabs.Count; i++)
            {
                bool active = i == idx;
                // The active tab gets a translucent tinted fill and an accent border. All other
                // tabs reset to transparent, so exactly one tab is highlighted after each call.
                _subTabs[i].Background = active ? new SolidColorBrush(Color.FromArgb(30, 56, 189, 248)) : Brushes.Transparent;
                _subTabs[i].BorderBrush = active ? Theme.KineticCyan : Brushes.Transparent;
                _subTabLabels[i].Foreground = active ? Theme.TextPure : Theme.TextMuted;
                _subTabLabels[i].FontWeight = active ? FontWeights.SemiBold : FontWeights.Medium;
            }
            // Clearing must come first. A WPF element can have only one parent, and the pages are
            // reused instances that may already sit in this host.
            _subHost.Children.Clear();
            _subHost.Children.Add(_subPages[idx]);

            // Compare (3) rebuilds its selectors from the cached _lastRows without a network call.
            // The other pages each start their own fetch.
            if (fetchData)
            {
                if (idx == 0) RefreshLeaderboardAsync();
                else if (idx == 1) RefreshHistoryAndAchievementsAsync();
                else if (idx == 2) RefreshCompetitionsAsync();
                else if (idx == 3) PopulateCompareSelectors();
                else if (idx == 4) LoadMyPrivacyAsync();
            }
        }

        // ==================== SUB-PAGE 0: LEADERBOARDS ====================

        private static ComboBox MakeFilterCombo(IEnumerable<string> items, double width)
        {
            // Selects the first item when any exist, so SelectedItem is non-null for a non-empty
            // list. With no items the combo stays at index -1.
            var cb = new ComboBox { Width = width, Height = 30, Margin = new Thickness(0, 0, 8, 0), FontFamily = Theme.BodyFont, FontSize = 12 };
            foreach (var i in items) cb.Items.Add(i);
            if (cb.Items.Count > 0) cb.SelectedIndex = 0;
            return cb;
        }

        private UIElement BuildLeaderboardsSubPage()
        {
            // Three rows: the filter bar, the message banner, and the table, which takes the
            // remaining height.
            Grid outer = new Grid();
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var filterPanel = new WakandaPanel(10) { InnerPadding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 10) };
            var fr = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Lists only games not flagged as coming soon. GetSelectedGame later maps the chosen
            // name back to its definition.
            _lbGameBox = MakeFilterCombo(CompeteBenchmarkEngine.Games.Where(x => !x.IsComingSoon).Select(x => x.Name), 152);
            _lbResBox = MakeFilterCombo(new[] { "1080p", "1440p", "4K" }, 86);
            // These initial mode and preset items are replaced by SyncRenderModesForSelectedGame
            // at the end of this method.
            _lbModeBox = MakeFilterCombo(new[] { "Performance Mode", "DirectX 12", "DirectX 11", "Vulkan" }, 144);
            _lbPresetBox = MakeFilterCombo(new[] { "Competitive", "Low", "Medium", "High", "Ultra", "All" }, 112);
            _lbSortBox = MakeFilterCombo(new[] { "Highest FPS", "Best 1% Lows", "Best Consistency", "Recently Verified" }, 142);

            // A game change rebuilds the mode and preset lists and then refreshes. Clearing and
            // reselecting those combos also fires their own SelectionChanged handlers, so one game
            // change can start several refreshes. _lbRefreshSeq lets only the newest response
            // draw.
            _lbGameBox.SelectionChanged += (s, e) => SyncRenderModesForSelectedGame(_lbGameBox, _lbModeBox, _lbPresetBox, true);
            _lbResBox.SelectionChanged += (s, e) => RefreshLeaderboardAsync();
            _lbModeBox.SelectionChanged += (s, e) => RefreshLeaderboardAsync();
            _lbPresetBox.SelectionChanged += (s, e) => RefreshLeaderboardAsync();
            _lbSortBox.SelectionChanged += (s, e) => RefreshLeaderboardAsync();

            var refreshBtn = new KineticActionBtn("Refresh", ActionStyle.Primary, fontSize: 11.5) { MinHeight = 28 };
            refreshBtn.Clicked += RefreshLeaderboardAsync;

            fr.Children.Add(_lbGameBox); fr.Children.Add(_lbResBox); fr.Children.Add(_lbModeBox);
            fr.Children.Add(_lbPresetBox); fr.Children.Add(_lbSortBox); fr.Children.Add(refreshBtn);
            filterPanel.PanelContent = fr;
            Grid.SetRow(filterPanel, 0);
            outer.Children.Add(filterPanel);

            // Starts collapsed. RefreshLeaderboardAsync shows it for schema or load errors and
            // hides it after a successful load.
            _lbBanner = new Border { Background = new SolidColorBrush(Color.FromArgb(30, 56, 189, 248)), BorderBrush = Theme.KineticCyan, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 9, 14, 9), Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
            _lbBannerText = new TextBlock { FontSize = 12, Foreground = Theme.TextPure, TextWrapping = TextWrapping.Wrap };
            _lbBanner.Child = _lbBannerText;
            Grid.SetRow(_lbBanner, 1);
            outer.Children.Add(_lbBanner);

            var tablePanel = new WakandaPanel(12) { InnerPadding = new Thickness(0) };
            Grid tableGrid = new Grid();
            tableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tableGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var headerBorder = new Border { Background = Theme.SurfaceRecess, BorderBrush = Theme.RowDivider, BorderThickness = new Thickness(0,0,0,1), Padding = new Thickness(16, 9, 16, 9) };
            // The header and every data row use the same column layout, so header labels line up
            // over row values.
            var headerGrid = MakeLeaderboardGridCols();
            AddColText(headerGrid, 0, "#", Theme.TextMuted, HorizontalAlignment.Left, false, false);
            AddColText(headerGrid, 1, "COMPETITOR", Theme.TextMuted, HorizontalAlignment.Left, false, false);
            AddColText(headerGrid, 2, "HARDWARE (CPU / GPU)", Theme.TextMuted, HorizontalAlignment.Left, false, false);
            AddColText(headerGrid, 3, "AVG FPS", Theme.TextMuted, HorizontalAlignment.Right, false, false);
            AddColText(headerGrid, 4, "1% LOW", Theme.TextMuted, HorizontalAlignment.Right, false, false);
            AddColText(headerGrid, 5, "0.1% LOW", Theme.TextMuted, HorizontalAlignment.Right, false, false);
            AddColText(headerGrid, 6, "CONSISTENCY", Theme.TextMuted, HorizontalAlignment.Right, false, false);
            AddColText(headerGrid, 7, "TRUST", Theme.TextMuted, HorizontalAlignment.Right, false, false);
            headerBorder.Child = headerGrid;
            tableGrid.Children.Add(headerBorder);

            // Only the rows scroll; the header stays fixed above them in row 0.
            var scrollView = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _lbListHost = new StackPanel();
            scrollView.Content = _lbListHost;
            Grid.SetRow(scrollView, 1);
            tableGrid.Children.Add(scrollView);

            tablePanel.PanelContent = tableGrid;
            Grid.SetRow(tablePanel, 2);
            outer.Children.Add(tablePanel);

            // Runs with triggerRefresh false. Any refresh that its combo changes provoke still
            // returns early, because _isInitialized is false during construction.
            SyncRenderModesForSelectedGame(_lbGameBox, _lbModeBox, _lbPresetBox, false);
            return outer;
        }

        /// <summary>
        /// Replaces the mode and preset items with the selected game's values and selects the first
        /// of each. It optionally starts a leaderboard refresh. The leaderboard and capture pages
        /// share it by passing their own three combos.
        /// </summary>
        private void SyncRenderModesForSelectedGame(ComboBox gameCb, ComboBox modeCb, ComboBox presetCb, bool triggerRefresh)
        {
            CompeteGameDef game = GetSelectedGame(gameCb);
            // Leaves both combos untouched when no game resolves.
            if (game == null) return;
            modeCb.Items.Clear();
            foreach (string m in game.RenderModes) modeCb.Items.Add(m);
            modeCb.SelectedIndex = 0;
            presetCb.Items.Clear();
            foreach (string p in game.Presets) presetCb.Items.Add(p);
            // "All" is appended after the game's presets, so index 0 is the game's first preset,
            // never "All".
            presetCb.Items.Add("All");
            presetCb.SelectedIndex = 0;
            if (triggerRefresh) RefreshLeaderboardAsync();
        }

        /// <summary>
        /// Uses a fixed default name when the combo or its selection is null. It falls back to the
        /// first definition in Games when no name matches, so a selection missing from Games yields
        /// Games[0].
        /// </summary>
        private static CompeteGameDef GetSelectedGame(ComboBox cb)
        {
            string name = cb?.SelectedItem?.ToString() ?? "Fortnite";
            return CompeteBenchmarkEngine.Games.FirstOrDefault(x => x.Name == name) ?? CompeteBenchmarkEngine.Games[0];
        }

        /// <summary>
        /// Column widths are fixed except the hardware column, which takes the leftover width. The
        /// layout is 36 for rank, 165 for competitor, three 82-wide FPS columns, 95 for consistency
        /// and 110 for trust.
        /// </summary>
        private static Grid MakeLeaderboardGridCols()
        {
            return new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(36) },
                    new ColumnDefinition { Width = new GridLength(165) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(82) },
                    new ColumnDefinition { Width = new GridLength(82) },
                    new ColumnDefinition { Width = new GridLength(82) },
                    new ColumnDefinition { Width = new GridLength(95) },
                    new ColumnDefinition { Width = new GridLength(110) },
                }
            };
        }

        /// <summary>
        /// mono selects the monospace font at size 12 instead of the body font at 11. bold switches
        /// from SemiBold to Bold. Overflowing text is cut with an ellipsis so it never spills into
        /// the next column.
        /// </summary>
        private static void AddColText(Grid g, int col, string txt, Brush fg, HorizontalAlignment align, bool mono = false, bool bold = false)
        {
            var t = new TextBlock { Text = txt, FontFamily = mono ? Theme.MonoFont : Theme.BodyFont, FontSize = mono ? 12 : 11, FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold, Foreground = fg, HorizontalAlignment = align, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(t, col);
            g.Children.Add(t);
        }

        /// <summary>
        /// Reads the filters, shows a loading line, fetches and then rebuilds the table. The whole
        /// body sits in a catch-all, because an exception escaping an async void would not reach
        /// any caller.
        /// </summary>
        private async void RefreshLeaderboardAsync()
        {
            try
            {
                // Skips work during construction and before the leaderboard page exists.
                if (!_isInitialized || _lbListHost == null) return;
                // When called off the UI thread, it re-posts itself onto the dispatcher and
                // returns. The re-posted call repeats every check.
                if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(RefreshLeaderboardAsync)); return; }

                CompeteGameDef game = GetSelectedGame(_lbGameBox);
                // Each missing selection falls back to a fixed default, so the request always has
                // non-null filter strings.
                string res = _lbResBox.SelectedItem?.ToString() ?? "1080p";
                string mode = _lbModeBox.SelectedItem?.ToString() ?? "Performance Mode";
                string preset = _lbPresetBox.SelectedItem?.ToString() ?? "Competitive";
                string sortStr = _lbSortBox.SelectedItem?.ToString() ?? "Highest FPS";

                // Maps the sort label to a column-and-direction string. For example, "Best 1%
                // Lows" becomes "low_1_fps.desc", and any unrecognised label becomes
                // "avg_fps.desc".
                string sortCol = sortStr == "Best 1% Lows" ? "low_1_fps.desc"
                    : sortStr == "Best Consistency" ? "frametime_consistency_score.desc"
                    : sortStr == "Recently Verified" ? "updated_at.desc"
                    : "avg_fps.desc";

                // The previous rows are removed at once and replaced with a loading line until the
                // response arrives.
                _lbListHost.Children.Clear();
                _lbListHost.Children.Add(new TextBlock { Text = "Loading live verified standings from Supabase...", FontSize = 12.5, Foreground = Theme.TextMuted, Margin = new Thickness(18, 22, 18, 18) });

                // The number is taken before the await. If another refresh starts while this one
                // waits, its higher number makes this response stale.
                int seq = ++_lbRefreshSeq;
                CompeteApiResult<List<LeaderboardRow>> r = await CompeteApiClient.FetchLeaderboardAsync(_getSession(), game.Slug, res, mode, preset, "All", sortCol, 50);
                // A newer refresh has been started since, so this result is discarded without
                // touching the UI.
                if (seq != _lbRefreshSeq) return;
                // The list is cleared again first, so the loading line, or rows from an earlier
                // draw, never remain beside the new content.
                Dispatcher.Invoke(new Action(() =>
                {
                    _lbListHost.Children.Clear();

                    // A missing schema is checked before general failure, so that case gets its
                    // own banner text and waiting message.
                    if (r.SchemaNotInitialized)
                    {
                        _lbBanner.Visibility = Visibility.Visible;
                        _lbBannerText.Text = "Supabase schema pending: Run KINETIC-Web\\supabase\\001_kinetic_compete.sql in your Supabase SQL Editor once to activate live KINETIC COMPETE tables, RLS, and server verification.";
                        _lbListHost.Children.Add(new TextBlock { Text = "Waiting for Supabase migration (001_kinetic_compete.sql).", FontSize = 12.5, Foreground = Theme.TextMuted, Margin = new Thickness(18, 20, 18, 18) });
                        return;
                    }

                    // On other failures, only the banner explains the error; the list is left
                    // empty.
                    if (!r.Success)
                    {
                        _lbBanner.Visibility = Visibility.Visible;
                        _lbBannerText.Text = "Could not load leaderboard: " + r.Error;
                        return;
                    }

                    _lbBanner.Visibility = Visibility.Collapsed;
                    // A null Data is treated as an empty result, so _lastRows is never null.
                    _lastRows = r.Data ?? new List<LeaderboardRow>();
                    // The compare selectors list _lastRows by index, so they follow every change.
                    PopulateCompareSelectors();

                    // Empty result: a message naming the current filters replaces the table rows.
                    if (_lastRows.Count == 0)
                    {
                        _lbListHost.Children.Add(new TextBlock { Text = $"No verified entries yet for {game.Name} • {res} • {mode} ({preset}). Be the first to submit a PresentMon ETW benchmark in the 'Run Benchmark' tab!", FontSize = 12.8, Foreground = Theme.TextSilver, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(18, 24, 18, 18) });
                        return;
                    }

                    for (int i = 0; i < _lastRows.Count; i++)
                    {
                        // Copied into a loop-local variable so each row's click handler opens its
                        // own entry rather than a shared loop value.
                        LeaderboardRow captured = _lastRows[i];
                        var border = new Border { BorderBrush = Theme.RowDivider, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(16, 10, 16, 10), Background = Brushes.Transparent, Cursor = Cursors.Hand };
                        border.MouseEnter += (s, e) => border.Background = Theme.PanelHover;
                        border.MouseLeave += (s, e) => border.Background = Brushes.Transparent;
                        // Handled stops the click from bubbling, then the overlay opens with this
                        // row's full report.
                        border.MouseLeftButtonDown += (s, e) => { e.Handled = true; ShowFullReportModal(captured); };

                        Grid row = MakeLeaderboardGridCols();
                        // The rank is the 1-based display position. The first three ranks use the
                        // accent color and bold weight, so index 2 prints "#3" highlighted and
                        // index 3 prints "#4" muted.
                        AddColText(row, 0, $"#{i + 1}", i < 3 ? Theme.KineticCyan : Theme.TextMuted, HorizontalAlignment.Left, true, i < 3);
                        // A non-empty country code is appended in brackets, so a name "Sam" with
                        // code "DE" shows "Sam [DE]".
                        string userStr = captured.DisplayName + (string.IsNullOrEmpty(captured.CountryCode) ? "" : " [" + captured.CountryCode + "]");
                        AddColText(row, 1, userStr, Theme.TextPure, HorizontalAlignment.Left, false, true);
                        AddColText(row, 2, captured.CpuModel + "  +  " + captured.GpuModel, Theme.TextSilver, HorizontalAlignment.Left, false, false);
                        AddColText(row, 3, captured.AvgFps.ToString("0.0"), Theme.TextPure, HorizontalAlignment.Right, true, true);
                        AddColText(row, 4, captured.Low1Fps.ToString("0.0"), Theme.KineticCyan, HorizontalAlignment.Right, true, true);
                        AddColText(row, 5, captured.Low01Fps.ToString("0.0"), Theme.TextSilver, HorizontalAlignment.Right, true, false);
                        // A consistency of 88 or above is tinted mint. For example, 88.0 prints
                        // "88.0%" in mint and 87.9 prints in silver.
                        AddColText(row, 6, captured.ConsistencyScore.ToString("0.0") + "%", captured.ConsistencyScore >= 88 ? Theme.KineticMint : Theme.TextSilver, HorizontalAlignment.Right, true, false);

                        // A level of 3 or more shows "L3 Comp" and level 2 shows "L2 Verified".
                        // Every other value, including 0 and negatives, falls into "L1 Comm". The
                        // brush on the next line follows the same three cases.
                        string trustLvl = captured.VerificationLevel >= 3 ? "L3 Comp" : captured.VerificationLevel == 2 ? "L2 Verified" : "L1 Comm";
                        Brush trustBrush = captured.VerificationLevel >= 3 ? Theme.KineticMint : captured.VerificationLevel == 2 ? Theme.KineticCyan : Theme.KineticAmber;
                        AddColText(row, 7, trustLvl, trustBrush, HorizontalAlignment.Right, true, true);

                        border.Child = row;
                        _lbListHost.Children.Add(border);
                    }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the overlay card for one row on every open and then shows the overlay. Close
        /// only collapses the overlay; the old card stays until the next open clears it.
        /// </summary>
        private void ShowFullReportModal(LeaderboardRow row)
        {
            _reportModal.Children.Clear();
            var modalCard = new WakandaPanel(14) { Width = 680, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, InnerPadding = new Thickness(24, 20, 24, 20) };
            modalCard.SetHeroMode();

            var stack = new StackPanel();
            Grid top = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel left = new StackPanel();
            left.Children.Add(new TextBlock { Text = row.DisplayName + " — " + row.GameName, FontFamily = Theme.DisplayFont, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure });
            left.Children.Add(new TextBlock { Text = $"{row.Resolution} • {row.RenderingMode} • {row.GraphicsPreset} • Level {row.VerificationLevel} ({row.CaptureMethod})", FontSize = 12, Foreground = Theme.KineticCyan, Margin = new Thickness(0, 3, 0, 0) });
            top.Children.Add(left);

            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal };
            var followBtn = new KineticActionBtn("Follow", ActionStyle.Ghost, 12) { Margin = new Thickness(0, 0, 8, 0) };
            followBtn.Clicked += async () =>
            {
                // Passes true as the toggle value and reports success or the error text through a
                // toast. A thrown exception is not caught here.
                var res = await CompeteApiClient.ToggleFollowAsync(_getSession(), row.UserId, true);
                _toast(res.Success ? "Following " + row.DisplayName : "Follow failed: " + res.Error, 2.8);
            };
            var closeBtn = new KineticActionBtn("Close", ActionStyle.Primary, 12);
            closeBtn.Clicked += () => { _reportModal.Visibility = Visibility.Collapsed; };
            actions.Children.Add(followBtn);
            actions.Children.Add(closeBtn);
            Grid.SetColumn(actions, 1);
            top.Children.Add(actions);
            stack.Children.Add(top);

            // Nullable telemetry goes through the Fmt helpers, which print "N/A" when a value is
            // absent. Empty hardware strings print "Hidden". RAM speed appears only when present
            // and above zero. The "0.#" format drops a zero decimal, so 16.0 prints "16" and 7.5
            // prints "7.5".
            string detail = $@"FPS METRICS (Frame-Time Derived)
  Average FPS: {row.AvgFps:0.00}   |   1% Low: {row.Low1Fps:0.00}   |   0.1% Low: {row.Low01Fps:0.00}
  Avg Frame Time: {row.AvgFrameTimeMs:0.000} ms   |   P95: {row.P95FrameTimeMs:0.000} ms   |   P99: {row.P99FrameTimeMs:0.000} ms
  Consistency: {row.ConsistencyScore:0.0}/100   |   Stutters: {row.StutterCount} ({row.StutterRatePerMin:0.0}/min)   |   Frames: {row.FrameCount} ({row.DurationSec:0.0}s)

SYSTEM TELEMETRY
  CPU: {FmtPct(row.CpuUtilPct)} Util, {FmtTemp(row.CpuTempC)} Temp, {FmtMhz(row.CpuClockMhz)} Clock   |   GPU: {FmtPct(row.GpuUtilPct)} Util, {FmtTemp(row.GpuTempC)} Temp, {FmtMhz(row.GpuClockMhz)} Clock
  RAM Used: {FmtMb(row.RamUsedMb)}   |   VRAM Used: {FmtMb(row.VramUsedMb)}   |   Background Processes: {(row.BgProcessCount.HasValue ? row.BgProcessCount.Value.ToString() : "N/A")}

HARDWARE PROFILE ({row.HardwareTier})
  CPU: {row.CpuModel}
  GPU: {row.GpuModel} ({row.GpuVramGb:0.#} GB VRAM)   |   Driver: {(string.IsNullOrEmpty(row.GpuDriverVersion) ? "Hidden" : row.GpuDriverVersion)}
  RAM: {row.RamGb:0.#} GB {(row.RamSpeedMhz.HasValue && row.RamSpeedMhz.Value > 0 ? "@ " + row.RamSpeedMhz.Value + " MHz" : "")}   |   Board: {(string.IsNullOrEmpty(row.MotherboardModel) ? "Hidden" : row.MotherboardModel)}   |   OS: {(string.IsNullOrEmpty(row.WindowsVersion) ? "Hidden" : row.WindowsVersion)}";

            stack.Children.Add(new Border
            {
                Background = Theme.SurfaceRecess,
                BorderBrush = Theme.BorderDim,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 12, 14, 12),
                Child = new TextBlock { Text = detail, FontFamily = Theme.MonoFont, FontSize = 11.5, Foreground = Theme.TextSilver, TextWrapping = TextWrapping.Wrap }
            });

            modalCard.PanelContent = stack;
            _reportModal.Children.Add(modalCard);
            // Visibility is set last, after the card is in place, so the overlay never shows
            // empty.
            _reportModal.Visibility = Visibility.Visible;
        }

        // ==================== BENCHMARK ====================

        private UIElement BuildBenchmarkSubPage()
        {
            // Builds the capture page: a status header, then a run panel with filters, start and
            // detect buttons, a status line, a progress bar and a verdict line.
            // StartVerifiedBenchmarkAsync, ReportCaptureProgress and RefreshPresentMonIndicator
            // write to the controls stored in fields here.
            StackPanel outer = new StackPanel();

            var statusPanel = new WakandaPanel(12) { InnerPadding = new Thickness(20, 16, 20, 16), Margin = new Thickness(0, 0, 0, 12) };
            statusPanel.SetHeroMode();
            Grid topGrid = new Grid();
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var statusStack = new StackPanel();
            statusStack.Children.Add(new TextBlock { Text = "Verified Benchmark Capture Studio", FontFamily = Theme.DisplayFont, FontSize = 16.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure });
            statusStack.Children.Add(new TextBlock { Text = "Built-in external frame-time capture (zero game injection, anti-cheat safe). Server validates single-use challenge, frame-time math, clocks, and anomalies.", FontSize = 12, Foreground = Theme.TextMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 16, 0) });

            _bmPmStatus = new TextBlock { Text = "Built-In Frame Capture Engine: Ready", FontFamily = Theme.MonoFont, FontSize = 11.5, Foreground = Theme.KineticMint, Margin = new Thickness(0, 8, 0, 0) };
            statusStack.Children.Add(_bmPmStatus);

            topGrid.Children.Add(statusStack);
            statusPanel.PanelContent = topGrid;
            outer.Children.Add(statusPanel);

            var runPanel = new WakandaPanel(12) { InnerPadding = new Thickness(20, 16, 20, 16) };
            StackPanel inner = new StackPanel();

            StackPanel configRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            _bmGameBox = MakeFilterCombo(CompeteBenchmarkEngine.Games.Where(x => !x.IsComingSoon).Select(x => x.Name), 160);
            _bmResBox = MakeFilterCombo(new[] { "1080p", "1440p", "4K" }, 90);
            _bmModeBox = MakeFilterCombo(new[] { "Performance Mode", "DirectX 12", "DirectX 11", "Vulkan" }, 148);
            // These initial items are replaced by SyncRenderModesForSelectedGame at the end of
            // this method, which also appends "All" to the presets, as it does for the
            // leaderboard.
            _bmPresetBox = MakeFilterCombo(new[] { "Competitive", "Low", "Medium", "High", "Ultra" }, 118);
            // StartVerifiedBenchmarkAsync maps the chosen label to seconds.
            _bmDurBox = MakeFilterCombo(new[] { "30s", "60s", "120s" }, 78);

            // Passes triggerRefresh false because this page has no list to reload. It re-checks
            // the capture engine and the game process instead.
            _bmGameBox.SelectionChanged += (s, e) => { SyncRenderModesForSelectedGame(_bmGameBox, _bmModeBox, _bmPresetBox, false); RefreshPresentMonIndicator(); };

            configRow.Children.Add(_bmGameBox); configRow.Children.Add(_bmResBox); configRow.Children.Add(_bmModeBox); configRow.Children.Add(_bmPresetBox); configRow.Children.Add(_bmDurBox);
            inner.Children.Add(configRow);

            _bmProcStatus = new TextBlock { Text = "Launch your selected game, then click Start Verified Benchmark.", FontSize = 12, Foreground = Theme.TextSilver, Margin = new Thickness(0, 0, 0, 12) };
            inner.Children.Add(_bmProcStatus);

            StackPanel actBtnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            var startBtn = new KineticActionBtn("Start Verified Benchmark", ActionStyle.Primary, 13) { Margin = new Thickness(0, 0, 10, 0) };
            startBtn.Clicked += StartVerifiedBenchmarkAsync;
            var detectBtn = new KineticActionBtn("Detect Game Process", ActionStyle.Ghost, 12.5);
            detectBtn.Clicked += RefreshPresentMonIndicator;
            actBtnRow.Children.Add(startBtn); actBtnRow.Children.Add(detectBtn);
            inner.Children.Add(actBtnRow);

            _bmCaptureStatus = new TextBlock { Text = "Idle — ready to request server challenge.", FontSize = 12, Foreground = Theme.TextMuted, Margin = new Thickness(0, 0, 0, 6) };
            inner.Children.Add(_bmCaptureStatus);

            _bmBarTrack = new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1), ClipToBounds = true, Margin = new Thickness(0, 0, 0, 12) };
            // Left-aligned with zero width, so the fill grows from the left edge as Width is
            // raised.
            _bmBarFill = new Border { Height = 6, Width = 0, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Background = Theme.KineticCyan };
            _bmBarTrack.Child = _bmBarFill;
            inner.Children.Add(_bmBarTrack);

            _bmVerdictText = new TextBlock { Text = "", FontFamily = Theme.MonoFont, FontSize = 12, Foreground = Theme.KineticMint, TextWrapping = TextWrapping.Wrap };
            inner.Children.Add(_bmVerdictText);

            runPanel.PanelContent = inner;
            outer.Children.Add(runPanel);

            SyncRenderModesForSelectedGame(_bmGameBox, _bmModeBox, _bmPresetBox, false);
            return outer;
        }

        /// <summary>
        /// Updates the engine status line and the target process line for the selected game. Both
        /// status lines start as fixed text and only change when this method runs.
        /// </summary>
        private void RefreshPresentMonIndicator()
        {
            if (_bmPmStatus == null) return;
            string exe = CompeteBenchmarkEngine.FindPresentMonExe();
            // Only the wording depends on whether the engine finds an executable. Both cases use
            // the same mint color.
            _bmPmStatus.Text = string.IsNullOrEmpty(exe) ? "Built-In Frame Capture Engine: Ready on demand" : "Built-In Frame Capture Engine: Active & Ready (Anti-Cheat Safe)";
            _bmPmStatus.Foreground = Theme.KineticMint;

            CompeteGameDef game = GetSelectedGame(_bmGameBox);
            // An empty or null result means the game is not running. That case is shown muted, and
            // a detected process name is shown in mint.
            string detected = CompeteBenchmarkEngine.DetectRunningGameProcess(game);
            if (_bmProcStatus != null)
            {
                _bmProcStatus.Text = string.IsNullOrEmpty(detected)
                    ? $"Target Process ({game.Name}): Not currently running • Max Verification Level: L{game.MaxVerificationLevel}"
                    : $"Target Process Detected: {detected} • Ready for ETW Capture (Max Level: L{game.MaxVerificationLevel})";
                _bmProcStatus.Foreground = string.IsNullOrEmpty(detected) ? Theme.TextMuted : Theme.KineticMint;
            }
        }

        /// <summary>
        /// Runs one capture end to end. It checks the guard, the session and the running game; then
        /// requests a challenge, captures, submits, and shows the verdict. Each stage writes
        /// _bmCaptureStatus before awaiting, so the line shows which stage failed.
        /// </summary>
        private async void StartVerifiedBenchmarkAsync()
        {
            // Ignores clicks while a capture is already running.
            if (_isCapturing) return;
            AuthSession sess = _getSession();
            if (sess == null || !sess.IsAuthenticated)
            {
                _toast("Sign in with Discord or Google first.", 3.0);
                return;
            }

            CompeteGameDef game = GetSelectedGame(_bmGameBox);
            string runningProcess = CompeteBenchmarkEngine.DetectRunningGameProcess(game);
            // Without a running process there is nothing to capture, so it toasts and refreshes
            // the indicator to show the missing process.
            if (string.IsNullOrEmpty(runningProcess))
            {
                _toast("Launch " + game.Name + " first so PresentMon can attach externally to its process.", 4.0);
                RefreshPresentMonIndicator();
                return;
            }

            // Dereferences SelectedItem directly. This depends on each combo holding a selection,
            // which MakeFilterCombo and SyncRenderModesForSelectedGame set to index 0 when items
            // exist.
            string res = _bmResBox.SelectedItem.ToString()!;
            string mode = _bmModeBox.SelectedItem.ToString()!;
            string preset = _bmPresetBox.SelectedItem.ToString()!;
            // "120s" maps to 120 and "60s" to 60; any other label, including "30s", maps to 30.
            int dur = _bmDurBox.SelectedItem.ToString() == "120s" ? 120 : (_bmDurBox.SelectedItem.ToString() == "60s" ? 60 : 30);

            // Set before the first await, so a click during the challenge request already hits the
            // guard. A new token source is created for this run.
            _isCapturing = true;
            _capCts = new CancellationTokenSource();
            _bmVerdictText.Text = "";

            try
            {
                _bmCaptureStatus.Text = "Requesting single-use server challenge from Supabase...";
                // Requests the challenge at the game's maximum verification level. On rejection
                // the method returns, and the finally block still clears _isCapturing.
                var ch = await CompeteApiClient.RequestChallengeAsync(sess, game.Slug, res, preset, mode, game.MaxVerificationLevel);
                if (!ch.Success)
                {
                    _bmCaptureStatus.Text = "Challenge rejected: " + ch.Error;
                    _toast(ch.Error, 4.5);
                    return;
                }

                Action<double, string> progressFn = ReportCaptureProgress;

                // Receives the challenge's session id and nonce along with the hardware profile
                // and the current privacy settings. Progress arrives through ReportCaptureProgress
                // while this await is pending.
                var captured = await CompeteBenchmarkEngine.RunPresentMonCaptureAsync(
                    game, runningProcess, res, preset, mode, dur, ch.Data.SessionId, ch.Data.ChallengeNonce, _hw, _privacy, progressFn, _capCts.Token);

                _bmCaptureStatus.Text = "Uploading telemetry & running server-side verification...";
                // Jumps the bar to 96% during upload. Before layout, ActualWidth is 10 or less, so
                // 600 is used: a 500-wide track gives 480, and an unmeasured one gives 576.
                _bmBarFill.Width = (_bmBarTrack.ActualWidth > 10 ? _bmBarTrack.ActualWidth : 600) * 0.96;

                var submit = await CompeteApiClient.SubmitBenchmarkAsync(sess, captured);
                if (!submit.Success)
                {
                    _bmCaptureStatus.Text = "Submission error: " + submit.Error;
                    _toast(submit.Error, 4.5);
                    return;
                }

                // Fills the whole track only after the server accepts the submission.
                _bmBarFill.Width = _bmBarTrack.ActualWidth > 10 ? _bmBarTrack.ActualWidth : 600;
                _bmCaptureStatus.Text = "Server verification complete (" + submit.Data.Status.ToUpperInvariant() + ").";
                // Mixes server-returned values (status, level, average, 1% low, anomaly score)
                // with values taken from the local capture (0.1% low, consistency). The status is
                // upper-cased for display.
                _bmVerdictText.Text = $"Status: {submit.Data.Status.ToUpperInvariant()}  •  Level {submit.Data.VerificationLevel}  •  Avg: {submit.Data.AvgFps:0.0} FPS  •  1% Low: {submit.Data.Low1Fps:0.0} FPS  •  0.1% Low: {captured.FrameStats.Low01Fps:0.0} FPS  •  Consistency: {captured.FrameStats.ConsistencyScore:0.0}/100  •  Anomaly Score: {submit.Data.AnomalyScore}";

                _toast("Benchmark verified & recorded (" + submit.Data.AvgFps.ToString("0.0") + " FPS)", 4.0);
            }
            catch (Exception ex)
            {
                // Any exception from the challenge, the capture or the submission ends up here as
                // status text and a toast.
                _bmCaptureStatus.Text = "Capture failed: " + ex.Message;
                _toast(ex.Message, 4.0);
            }
            finally
            {
                // Runs on every exit path, including the early returns inside the try, so a later
                // click can start a new run.
                _isCapturing = false;
            }
        }

        /// <summary>
        /// Posts with BeginInvoke, so it can be called from any thread and returns without waiting
        /// for the UI. The fill width is the fraction of the track, or of 600 before layout, with a
        /// minimum of 4. A 400-wide track at 0.25 gives 100, and at 0.001 the result rises from 0.4
        /// to 4 so the bar stays visible.
        /// </summary>
        private void ReportCaptureProgress(double frac, string msg)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                _bmCaptureStatus.Text = msg;
                _bmBarFill.Width = Math.Max(4, (_bmBarTrack.ActualWidth > 10 ? _bmBarTrack.ActualWidth : 600) * frac);
            }));
        }

        // ==================== SUB-PAGE 1: MY RANKING ====================

        private UIElement BuildMyRankingSubPage()
        {
            // Two panels side by side at a 1.6 to 1 width ratio, with a 12-pixel gap column
            // between them.
            Grid root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            WakandaPanel histPanel = new WakandaPanel(12) { InnerPadding = new Thickness(16, 14, 16, 14) };
            StackPanel histStack = new StackPanel();
            histStack.Children.Add(new TextBlock { Text = "My Benchmark History & FPS Gains", FontFamily = Theme.DisplayFont, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, Margin = new Thickness(0, 0, 0, 10) });
            _histHost = new StackPanel();
            // Caps the visible height at 460 so long histories scroll inside the panel instead of
            // growing the page.
            histStack.Children.Add(new ScrollViewer { Content = _histHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 460 });
            histPanel.PanelContent = histStack;
            Grid.SetColumn(histPanel, 0);
            root.Children.Add(histPanel);

            WakandaPanel achPanel = new WakandaPanel(12) { InnerPadding = new Thickness(16, 14, 16, 14) };
            StackPanel achStack = new StackPanel();
            achStack.Children.Add(new TextBlock { Text = "Achievements & Badges", FontFamily = Theme.DisplayFont, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, Margin = new Thickness(0, 0, 0, 10) });
            _achHost = new StackPanel();
            achStack.Children.Add(new ScrollViewer { Content = _achHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 460 });
            achPanel.PanelContent = achStack;
            Grid.SetColumn(achPanel, 2);
            root.Children.Add(achPanel);
            return root;
        }

        /// <summary>
        /// Clears both panels, then fetches history and achievements one after the other. A single
        /// sequence number covers both, so a newer refresh stops this one after either await.
        /// </summary>
        private async void RefreshHistoryAndAchievementsAsync()
        {
            if (_histHost == null || _achHost == null) return;
            _histHost.Children.Clear(); _achHost.Children.Clear();
            AuthSession sess = _getSession();
            // Stamped before the first await. Both result checks below compare against it.
            int seq = ++_histRefreshSeq;

            var history = await CompeteApiClient.FetchMyHistoryAsync(sess);
            if (seq != _histRefreshSeq) return;
            // On failure Data is not read, because the || short-circuits before Data.Count.
            if (!history.Success || history.Data.Count == 0)
                _histHost.Children.Add(new TextBlock { Text = history.SchemaNotInitialized ? "Run 001_kinetic_compete.sql in Supabase first." : "No personal benchmark runs recorded yet.", FontSize = 12, Foreground = Theme.TextMuted });
            else
                foreach (var row in history.Data)
                {
                    // A zero delta adds nothing. Otherwise the sign is written explicitly for
                    // gains: 3.24 gives "  (+3.2 FPS)" and -1.5 gives "  (-1.5 FPS)", because the
                    // format supplies the minus sign itself.
                    string deltaStr = row.DeltaAvgFps == 0 ? "" : $"  ({(row.DeltaAvgFps > 0 ? "+" : "")}{row.DeltaAvgFps:0.0} FPS)";
                    // Only rows with a positive delta are tinted mint.
                    _histHost.Children.Add(new Border { BorderBrush = Theme.RowDivider, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(4, 8, 4, 8), Child = new TextBlock { Text = $"{row.GameSlug.ToUpperInvariant()} ({row.Resolution} {row.RenderingMode})  •  {row.AvgFps:0.0} FPS | 1% Low {row.Low1Fps:0.0} | {row.ConsistencyScore:0.0}%{deltaStr}", FontFamily = Theme.MonoFont, FontSize = 11.5, Foreground = row.DeltaAvgFps > 0 ? Theme.KineticMint : Theme.TextSilver } });
                }

            var achievements = await CompeteApiClient.FetchMyAchievementsAsync(sess);
            // Checked again because another refresh may have started during this second await. A
            // stale call then stops after drawing history but before drawing badges.
            if (seq != _histRefreshSeq) return;
            if (!achievements.Success || achievements.Data.Count == 0)
                _achHost.Children.Add(new TextBlock { Text = "Complete verified benchmarks to unlock badges (KINETIC Verified, Frame-Pacing Master, Latency Tuner).", FontSize = 12, Foreground = Theme.TextMuted, TextWrapping = TextWrapping.Wrap });
            else
                foreach (var badge in achievements.Data)
                {
                    StackPanel bs = new StackPanel();
                    bs.Children.Add(new TextBlock { Text = badge.BadgeTitle, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Theme.KineticCyan });
                    bs.Children.Add(new TextBlock { Text = badge.BadgeDescription, FontSize = 11.5, Foreground = Theme.TextMuted, TextWrapping = TextWrapping.Wrap });
                    _achHost.Children.Add(new Border { Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 8), Child = bs });
                }
        }

        // ==================== SUB-PAGE 2: COMPETITIONS ====================

        private UIElement BuildCompetitionsSubPage()
        {
            // One scrolling list of event cards, capped at 460 high.
            var panel = new WakandaPanel(12) { InnerPadding = new Thickness(18, 16, 18, 16) };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = "Active Weekly & Monthly Competitions", FontFamily = Theme.DisplayFont, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, Margin = new Thickness(0, 0, 0, 12) });
            _compEventsHost = new StackPanel();
            stack.Children.Add(new ScrollViewer { Content = _compEventsHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 460 });
            panel.PanelContent = stack;
            return panel;
        }

        /// <summary>
        /// Clears the list, fetches, and draws one card per event, unless a newer call has started
        /// meanwhile.
        /// </summary>
        private async void RefreshCompetitionsAsync()
        {
            if (_compEventsHost == null) return;
            // Cleared before the await, so the list is empty while the request is pending.
            _compEventsHost.Children.Clear();
            int seq = ++_compRefreshSeq;
            var r = await CompeteApiClient.FetchCompetitionsAsync(_getSession());
            if (seq != _compRefreshSeq) return;
            // Failure and an empty result both show a single message; the missing-schema case gets
            // a setup hint instead.
            if (!r.Success || r.Data.Count == 0)
            {
                _compEventsHost.Children.Add(new TextBlock { Text = r.SchemaNotInitialized ? "Run 001_kinetic_compete.sql in Supabase to seed active Weekly & Monthly competitions." : "No active competition events.", FontSize = 12.5, Foreground = Theme.TextMuted });
                return;
            }
            // Data is non-null here, since reaching this point needs a successful result with a
            // non-zero count.
            foreach (var ev in r.Data!)
            {
                StackPanel evStack = new StackPanel();
                // The cadence is upper-cased into a bracketed tag, so "weekly" shows as
                // "[WEEKLY]".
                evStack.Children.Add(new TextBlock { Text = "[" + ev.Cadence.ToUpperInvariant() + "]  " + ev.Title, FontFamily = Theme.DisplayFont, FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure });
                evStack.Children.Add(new TextBlock { Text = $"Category: {ev.GameSlug.ToUpperInvariant()} • {ev.Resolution} • {ev.RenderingMode} ({ev.GraphicsPreset})  |  Min Level: L{ev.MinVerificationLevel}  |  Ranked by: {ev.Metric}", FontFamily = Theme.MonoFont, FontSize = 11.5, Foreground = Theme.KineticCyan, Margin = new Thickness(0, 4, 0, 0) });
                _compEventsHost.Children.Add(new Border { Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 10), Child = evStack });
            }
        }

        // ==================== SUB-PAGE 3: COMPARE ====================

        private UIElement BuildCompareSubPage()
        {
            // Two selectors above a table host. Either selector changing redraws the table.
            var panel = new WakandaPanel(12) { InnerPadding = new Thickness(18, 16, 18, 16) };
            StackPanel stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = "Compare Two Verified Systems", FontFamily = Theme.DisplayFont, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, Margin = new Thickness(0, 0, 0, 10) });
            StackPanel pick = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            _cmpLeftBox = new ComboBox { Width = 300, Height = 30, Margin = new Thickness(0, 0, 12, 0) };
            _cmpRightBox = new ComboBox { Width = 300, Height = 30, Margin = new Thickness(0, 0, 12, 0) };
            // Each handler also fires while PopulateCompareSelectors clears and reselects items,
            // so the table redraws several times during one population.
            _cmpLeftBox.SelectionChanged += (s, e) => RenderCompareTable();
            _cmpRightBox.SelectionChanged += (s, e) => RenderCompareTable();
            pick.Children.Add(_cmpLeftBox); pick.Children.Add(_cmpRightBox);
            stack.Children.Add(pick);

            _cmpTableHost = new Grid();
            stack.Children.Add(_cmpTableHost);
            panel.PanelContent = stack;
            return panel;
        }

        /// <summary>
        /// Rebuilds both selectors from _lastRows, one label per row in the same order, then
        /// renders the table. RefreshLeaderboardAsync calls it after every successful load, and
        /// SwitchSub calls it for the Compare tab.
        /// </summary>
        private void PopulateCompareSelectors()
        {
            if (_cmpLeftBox == null || _cmpRightBox == null) return;
            // Clearing resets both selections to -1. The redraws this fires therefore show the
            // hint text until the selections are set below.
            _cmpLeftBox.Items.Clear(); _cmpRightBox.Items.Clear();
            foreach (var row in _lastRows)
            {
                string label = $"{row.DisplayName} — {row.GpuModel} ({row.AvgFps:0.0} FPS)";
                _cmpLeftBox.Items.Add(label); _cmpRightBox.Items.Add(label);
            }
            if (_cmpLeftBox.Items.Count > 0) _cmpLeftBox.SelectedIndex = 0;
            // The right selector defaults to the second row, so two different entries show side by
            // side. With only one row it stays at -1 and the hint remains.
            if (_cmpRightBox.Items.Count > 1) _cmpRightBox.SelectedIndex = 1;
            RenderCompareTable();
        }

        /// <summary>
        /// Draws a fixed-width text table comparing the two selected rows. Selector indices are
        /// used directly as indices into _lastRows.
        /// </summary>
        private void RenderCompareTable()
        {
            if (_cmpTableHost == null) return;
            _cmpTableHost.Children.Clear();
            // Needs at least two cached rows and a selection in each box. Choosing the same entry
            // on both sides still renders, with identical columns.
            if (_lastRows.Count < 2 || _cmpLeftBox.SelectedIndex < 0 || _cmpRightBox.SelectedIndex < 0)
            {
                _cmpTableHost.Children.Add(new TextBlock { Text = "Load at least two entries in the Leaderboards tab to compare them side by side.", FontSize = 12.5, Foreground = Theme.TextMuted });
                return;
            }

            var a = _lastRows[_cmpLeftBox.SelectedIndex];
            var b = _lastRows[_cmpRightBox.SelectedIndex];

            // The ",-28" alignment pads each value to 28 characters on the left, so columns line
            // up in the monospace font. CPU and GPU names go through TrimLen first so they stay
            // within that width.
            string cmpText = $@"METRIC             |  {a.DisplayName,-28}  |  {b.DisplayName,-28}
--------------------------------------------------------------------------------
Average FPS        |  {a.AvgFps.ToString("0.0 FPS"),-28}  |  {b.AvgFps.ToString("0.0 FPS"),-28}
1% Low FPS         |  {a.Low1Fps.ToString("0.0 FPS"),-28}  |  {b.Low1Fps.ToString("0.0 FPS"),-28}
0.1% Low FPS       |  {a.Low01Fps.ToString("0.0 FPS"),-28}  |  {b.Low01Fps.ToString("0.0 FPS"),-28}
Avg Frame Time     |  {a.AvgFrameTimeMs.ToString("0.00 ms"),-28}  |  {b.AvgFrameTimeMs.ToString("0.00 ms"),-28}
P99 Frame Time     |  {a.P99FrameTimeMs.ToString("0.00 ms"),-28}  |  {b.P99FrameTimeMs.ToString("0.00 ms"),-28}
Consistency        |  {a.ConsistencyScore.ToString("0.0 / 100"),-28}  |  {b.ConsistencyScore.ToString("0.0 / 100"),-28}
CPU                |  {TrimLen(a.CpuModel, 28),-28}  |  {TrimLen(b.CpuModel, 28),-28}
GPU                |  {TrimLen(a.GpuModel, 28),-28}  |  {TrimLen(b.GpuModel, 28),-28}
RAM                |  {a.RamGb.ToString("0.# GB"),-28}  |  {b.RamGb.ToString("0.# GB"),-28}";

            _cmpTableHost.Children.Add(new Border
            {
                Background = Theme.SurfaceRecess,
                BorderBrush = Theme.BorderDim,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Child = new TextBlock { Text = cmpText, FontFamily = Theme.MonoFont, FontSize = 11.5, Foreground = Theme.TextPure }
            });
        }

        // ==================== SUB-PAGE 4: PRIVACY ====================

        private UIElement BuildPrivacySubPage()
        {
            // Settings on the left and the sanitized preview on the right, at a 1.15 to 1 width
            // ratio with a 14-pixel gap column.
            Grid root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            WakandaPanel panel = new WakandaPanel(12) { InnerPadding = new Thickness(18, 16, 18, 16) };
            StackPanel stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = "Opt-In & Privacy Controls", FontFamily = Theme.DisplayFont, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, Margin = new Thickness(0, 0, 0, 10) });

            // Each call appends a labelled row to the stack and returns its switch, so the
            // on-screen order follows these calls.
            _swOptIn = AddToggleRow(stack, "Opt In to KINETIC COMPETE (Required to submit)");
            _swPublic = AddToggleRow(stack, "Public Profile & Leaderboard Visibility");
            _swMobo = AddToggleRow(stack, "Display Motherboard Model");
            _swRamSpeed = AddToggleRow(stack, "Display RAM Speed (MHz)");
            _swDriver = AddToggleRow(stack, "Display GPU Driver Version");
            _swOs = AddToggleRow(stack, "Display Windows Version");
            _swTemps = AddToggleRow(stack, "Display CPU / GPU Temperatures");

            StackPanel cc = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 12) };
            cc.Children.Add(new TextBlock { Text = "Optional Country Code (e.g. GB, US, DE):", FontSize = 12, Foreground = Theme.TextSilver, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            _countryInput = new KineticInput("GB") { Width = 80 };
            cc.Children.Add(_countryInput);
            stack.Children.Add(cc);

            StackPanel act = new StackPanel { Orientation = Orientation.Horizontal };
            var saveBtn = new KineticActionBtn("Save Privacy Settings", ActionStyle.Primary, 12) { Margin = new Thickness(0, 0, 8, 0) };
            saveBtn.Clicked += SaveMyPrivacyAsync;
            var delHistBtn = new KineticActionBtn("Delete History", ActionStyle.Ghost, 12) { Margin = new Thickness(0, 0, 8, 0) };
            // Deletes history on the server and reports the result through a toast. A thrown
            // exception is not caught here.
            delHistBtn.Clicked += async () =>
            {
                var r = await CompeteApiClient.DeleteMyHistoryAsync(_getSession());
                _toast(r.Success ? "All benchmark history & leaderboard entries deleted." : "Error: " + r.Error, 3.5);
            };
            var delProfBtn = new KineticActionBtn("Delete Profile", ActionStyle.Danger, 12);
            delProfBtn.Clicked += async () =>
            {
                var r = await CompeteApiClient.DeleteMyProfileAsync(_getSession());
                _toast(r.Success ? "Public KINETIC COMPETE profile permanently deleted." : "Error: " + r.Error, 3.5);
                // Reloads the profile after deletion so the switches and preview reflect what the
                // server now returns. If that load fails, the current settings stay as they are.
                LoadMyPrivacyAsync();
            };
            act.Children.Add(saveBtn); act.Children.Add(delHistBtn); act.Children.Add(delProfBtn);
            stack.Children.Add(act);
            panel.PanelContent = stack;
            Grid.SetColumn(panel, 0);
            root.Children.Add(panel);

            WakandaPanel view = new WakandaPanel(12) { InnerPadding = new Thickness(18, 16, 18, 16) };
            StackPanel vstack = new StackPanel();
            vstack.Children.Add(new TextBlock { Text = "Your Sanitized Hardware Profile", FontFamily = Theme.DisplayFont, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, Margin = new Thickness(0, 0, 0, 6) });
            vstack.Children.Add(new TextBlock { Text = "NEVER uploaded: MachineGuid, Windows keys, motherboard/CPU serials, file paths, or Windows usernames.", FontSize = 11.5, Foreground = Theme.KineticMint, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            _hwPreviewText = new TextBlock { FontFamily = Theme.MonoFont, FontSize = 11.8, Foreground = Theme.TextSilver, TextWrapping = TextWrapping.Wrap };
            vstack.Children.Add(new Border { Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Child = _hwPreviewText });
            view.PanelContent = vstack;
            Grid.SetColumn(view, 2);
            root.Children.Add(view);
            // The first preview uses the initial _privacy, before any server load has run.
            UpdateSanitizedHardwarePreview();
            return root;
        }

        /// <summary>
        /// Adds one row with the label in the star column and the switch in the auto column, so
        /// every switch aligns at the right edge. Each switch starts unchecked.
        /// </summary>
        private static KineticSwitch AddToggleRow(StackPanel host, string label)
        {
            Grid g = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.Children.Add(new TextBlock { Text = label, FontSize = 12.2, Foreground = Theme.TextSilver, VerticalAlignment = VerticalAlignment.Center });
            var sw = new KineticSwitch(false);
            Grid.SetColumn(sw, 1);
            g.Children.Add(sw);
            host.Children.Add(g);
            return sw;
        }

        /// <summary>
        /// Fetches the profile and keeps the current _privacy when the call fails or returns no
        /// data. It then mirrors the settings into the switches if the privacy page exists, and
        /// refreshes the preview.
        /// </summary>
        private async void LoadMyPrivacyAsync()
        {
            var res = await CompeteApiClient.GetMyProfileAsync(_getSession());
            if (res.Success && res.Data != null) _privacy = res.Data;
            // One null check covers every switch and the country input, since all are created
            // together in BuildPrivacySubPage.
            if (_swOptIn != null)
            {
                _swOptIn.SetChecked(_privacy.OptIn); _swPublic.SetChecked(_privacy.IsPublic); _swMobo.SetChecked(_privacy.ShowMotherboard);
                _swRamSpeed.SetChecked(_privacy.ShowRamSpeed); _swDriver.SetChecked(_privacy.ShowDriverVersion); _swOs.SetChecked(_privacy.ShowOsVersion);
                // A null country code is shown as an empty input.
                _swTemps.SetChecked(_privacy.ShowTemps); _countryInput.Text = _privacy.CountryCode ?? "";
            }
            UpdateSanitizedHardwarePreview();
        }

        /// <summary>
        /// Copies the switches into _privacy and updates the preview, then uploads. Because the
        /// copy happens first, the local settings and later captures use the new values even if the
        /// save fails.
        /// </summary>
        private async void SaveMyPrivacyAsync()
        {
            _privacy.OptIn = _swOptIn.IsChecked; _privacy.IsPublic = _swPublic.IsChecked;
            _privacy.ShowMotherboard = _swMobo.IsChecked; _privacy.ShowRamSpeed = _swRamSpeed.IsChecked;
            _privacy.ShowDriverVersion = _swDriver.IsChecked; _privacy.ShowOsVersion = _swOs.IsChecked;
            // The country text is trimmed and upper-cased, so " gb " is stored as "GB" and a null
            // text becomes an empty string.
            _privacy.ShowTemps = _swTemps.IsChecked; _privacy.CountryCode = (_countryInput.Text ?? "").Trim().ToUpperInvariant();
            UpdateSanitizedHardwarePreview();
            // Reports success or the error text through a toast. A thrown exception is not caught
            // here.
            var res = await CompeteApiClient.SaveMyProfileAsync(_getSession(), _privacy);
            _toast(res.Success ? "KINETIC COMPETE privacy settings saved." : "Save failed: " + res.Error, 3.5);
        }

        /// <summary>
        /// Asks the capture engine for the snapshot built from _hw under _privacy and prints it as
        /// aligned monospace lines. It does nothing until the privacy page has created the preview
        /// text block.
        /// </summary>
        private void UpdateSanitizedHardwarePreview()
        {
            if (_hwPreviewText == null) return;
            SanitizedHardwareSnapshot san = CompeteBenchmarkEngine.BuildSanitizedHardware(_hw, _privacy);
            // A RAM speed of 0 or less prints "(speed hidden)", and an empty motherboard, driver
            // or Windows string prints "(hidden)". What counts as hidden comes from the snapshot,
            // not from the switches directly.
            _hwPreviewText.Text = $"Tier:        {san.HardwareTier}\nCPU:         {san.CpuModel} ({san.CpuCores}C / {san.CpuThreads}T)\nGPU:         {san.GpuModel} ({san.GpuVramGb:0.#} GB VRAM)\nRAM:         {san.RamGb:0.#} GB {san.RamType} {(san.RamSpeedMhz > 0 ? "@ " + san.RamSpeedMhz + " MHz" : "(speed hidden)")}\nMotherboard: {(string.IsNullOrEmpty(san.MotherboardModel) ? "(hidden)" : san.MotherboardModel)}\nGPU Driver:  {(string.IsNullOrEmpty(san.GpuDriverVersion) ? "(hidden)" : san.GpuDriverVersion)}\nWindows:     {(string.IsNullOrEmpty(san.WindowsVersion) ? "(hidden)" : san.WindowsVersion)}";
        }

        /// <summary>
        /// A null value prints "N/A"; otherwise one decimal is kept, so 45.27 prints "45.3%".
        /// </summary>
        private static string FmtPct(double? v) => v.HasValue ? v.Value.ToString("0.0") + "%" : "N/A";
        /// <summary>
        /// Same rule as FmtPct with a degree suffix: 71.04 prints "71.0 °C", and null prints "N/A".
        /// </summary>
        private static string FmtTemp(double? v) => v.HasValue ? v.Value.ToString("0.0") + " °C" : "N/A";
        /// <summary>
        /// Integer values print as-is with a unit, so 1950 prints "1950 MHz". FmtMb below works the
        /// same way with "MB".
        /// </summary>
        private static string FmtMhz(int? v) => v.HasValue ? v.Value + " MHz" : "N/A";
        private static string FmtMb(int? v) => v.HasValue ? v.Value + " MB" : "N/A";
        /// <summary>
        /// Keeps strings of max characters or fewer unchanged and returns "" for null or empty
        /// input. A longer string keeps max - 1 characters plus an ellipsis, so a 30-character name
        /// with max 28 becomes 27 characters and "…", 28 in all.
        /// </summary>
        private static string TrimLen(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > max ? s.Substring(0, max - 1) + "…" : s;
        }
    }
}
