/*
 * Builds a WPF view with a header of three clickable tabs over a host area that shows one of three
 * prebuilt pages: game autopilot controls, a diagnosis report and a crash timeline. A tab click
 * calls Switch, which restyles every tab and swaps the matching page into the host. The autopilot
 * page passes switch and combo changes to GameAutopilotEngine and redraws its status text and
 * audit log through RefreshAutopilotUi, which also runs when the engine raises StatusChanged. Both
 * scan pages fill their hosts asynchronously, and the latest crash list is kept in _lastCrashes,
 * shared by the diagnosis, the crash page and the export button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace KineticApp
{
    // Consolidated Autopilot, AI Technician & Crash Detective Master Control View
    public sealed class AutopilotHubView : Grid, IDisposable
    {
        /// <summary>
        /// Falls back to a default HardwareProfile when null is passed; its IsLaptop flag goes to
        /// the engine and the whole profile goes to the diagnosis.
        /// </summary>
        private readonly HardwareProfile _hw;
        private readonly GameAutopilotEngine _autopilot;
        /// <summary>
        /// Invoked when a diagnosis runs, after the crash scan completes, so the snapshot reflects
        /// that moment rather than construction time.
        /// </summary>
        private readonly Func<LiveHardwareSnapshot> _getSnap;
        private readonly Func<NetworkBenchmarkRecord> _getNet;
        /// <summary>
        /// Takes a message and a number; this view passes 3.0 or 3.5. The constructor substitutes a
        /// do-nothing delegate for null, so every call site can invoke it directly.
        /// </summary>
        private readonly Action<string, double> _toast;

        /// <summary>
        /// _tabs and _tabLabels are parallel. Entry i in each belongs to the same tab, and i is
        /// also the index of that tab's page in _pages, because MakeTab appends in creation order.
        /// </summary>
        private readonly List<Border> _tabs = new List<Border>();
        private readonly List<TextBlock> _tabLabels = new List<TextBlock>();
        /// <summary>
        /// Built once in the constructor and reused on every switch, so a page keeps its results
        /// while hidden. Index 0 is autopilot, 1 technician, 2 crash.
        /// </summary>
        private readonly UIElement[] _pages;
        /// <summary>
        /// Sits in row 2 and holds at most one page, because Switch clears it before adding.
        /// </summary>
        private readonly Grid _host = new Grid();

        /// <summary>
        /// These control fields are assigned only inside the Build*Sub methods and stay null until
        /// those run.
        /// </summary>
        private KineticSwitch _autoSwitch;
        private ComboBox _profBox;
        private TextBlock _autoStateText;
        private StackPanel _autoLogHost;
        private StackPanel _techHost;
        private StackPanel _crashHost;
        /// <summary>
        /// Holds the most recent crash scan from either page. It starts as an empty list, so
        /// exporting before any scan writes an empty report rather than failing on null.
        /// </summary>
        private List<CrashEventRecord> _lastCrashes = new List<CrashEventRecord>();

        /// <summary>
        /// Order matters here. Tabs must exist before the pages are built, and both must exist
        /// before Switch(0) runs. StatusChanged is subscribed before the autopilot page exists, and
        /// the null guard in RefreshAutopilotUi covers that gap.
        /// </summary>
        public AutopilotHubView(HardwareProfile hw, bool safePreviewMode, Func<LiveHardwareSnapshot> getSnap, Func<NetworkBenchmarkRecord> getNet, Action<string, double> toast)
        {
            _hw = hw ?? new HardwareProfile();
            _getSnap = getSnap;
            _getNet = getNet;
            _toast = toast ?? new Action<string, double>((_, __) => { });
            // The engine receives the preview flag and the laptop flag once; neither is changed
            // later by this view.
            _autopilot = new GameAutopilotEngine(safePreviewMode, _hw.IsLaptop);
            // BeginInvoke queues the redraw on this view's dispatcher thread, so the engine can
            // raise StatusChanged from any thread without this handler touching controls directly.
            _autopilot.StatusChanged += _ => Dispatcher.BeginInvoke(new Action(RefreshAutopilotUi));

            // There are three rows: the header sized to content, a fixed 10-pixel gap, and the
            // page host taking all remaining height.
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var heroPanel = new WakandaPanel(12, false) { InnerPadding = new Thickness(16, 10, 16, 10) };
            heroPanel.SetHeroMode();

            var topGrid = new Grid();
            // The title column sizes to its text, and the tab bar is centered in the star column
            // that takes the rest of the width.
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Branding Area
            topGrid.Children.Add(new TextBlock
            {
                Text = "AUTOPILOT & DIAGNOSTICS",
                FontFamily = Theme.DisplayFont,
                FontSize = 15, FontWeight = FontWeights.Bold,
                Foreground = Theme.TextPure,
                VerticalAlignment = VerticalAlignment.Center
            });

            // Segmented Tab Selector Bar
            var tabBar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // The order of these names fixes each tab's index, which must match the order of pages
            // built below.
            var tabNames = new[] { "Game Autopilot", "AI Technician", "Crash Detective" };
            for (int i = 0; i < tabNames.Length; i++)
                tabBar.Children.Add(MakeTab(i, tabNames[i]));
            Grid.SetColumn(tabBar, 1);
            topGrid.Children.Add(tabBar);

            heroPanel.PanelContent = topGrid;
            Grid.SetRow(heroPanel, 0);
            Children.Add(heroPanel);

            // Row 1 is left empty as the spacer, so the host goes into row 2.
            Grid.SetRow(_host, 2);
            Children.Add(_host);

            // Pre-build sub-panels
            _pages = new UIElement[]
            {
                BuildAutopilotSub(),
                BuildTechnicianSub(),
                BuildCrashSub()
            };

            // Opens on the autopilot page and styles its tab as selected.
            Switch(0);
        }

        // --- Single panels for embedding elsewhere ---
        // They hand out the hub's own pages rather than build copies, because a copy would take
        // over the shared control fields and the hub's pages would stop getting status, log and
        // scan results.
        public UIElement TakeAutopilotPanel()       => TakePage(0);
        /// <summary>
        /// Once a page has been taken, it is no longer in _host until Switch adds it back.
        /// </summary>
        public UIElement TakeTechnicianPanel()      => TakePage(1);
        public UIElement TakeCrashPanel()           => TakePage(2);

        /// <summary>A page shown elsewhere must first leave the hub's host, since an element has one parent.</summary>
        private UIElement TakePage(int idx)
        {
            // If the page is not the one currently in the host, nothing is removed and the page is
            // returned as is.
            _host.Children.Remove(_pages[idx]);
            return _pages[idx];
        }

        /// <summary>
        /// The idx parameter is captured by the click handler, so each tab switches to its own page
        /// even though all tabs share this method.
        /// </summary>
        private Border MakeTab(int idx, string text)
        {
            var lbl = new TextBlock
            {
                Text = text,
                FontFamily = Theme.BodyFont, FontSize = 12, FontWeight = FontWeights.Medium,
                Foreground = Theme.TextMuted
            };
            var b = new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 4.5, 12, 4.5),
                Margin = new Thickness(3, 0, 3, 0),
                Cursor = Cursors.Hand,
                Child = lbl
            };
            // Marking the event handled stops the press from bubbling up to the enclosing panels.
            b.MouseLeftButtonDown += (_, e) => { e.Handled = true; Switch(idx); };
            _tabs.Add(b);
            _tabLabels.Add(lbl);
            return b;
        }

        /// <summary>
        /// Every tab is restyled on each call, not just the old and new ones, so the selected look
        /// never sticks to more than one tab.
        /// </summary>
        private void Switch(int idx)
        {
            for (int i = 0; i < _tabs.Count; i++)
            {
                bool on = (i == idx);
                // The selected tab gets a mostly transparent fill, with alpha 30 out of 255, plus
                // a cyan border. The others go fully transparent.
                _tabs[i].Background = on ? new SolidColorBrush(Color.FromArgb(30, 56, 189, 248)) : Brushes.Transparent;
                _tabs[i].BorderBrush = on ? Theme.KineticCyan : Brushes.Transparent;
                _tabLabels[i].Foreground = on ? Theme.TextPure : Theme.TextMuted;
            }
            // Clearing first removes whichever page was showing. This also lets the same page be
            // added again when its own tab is clicked twice.
            _host.Children.Clear();
            _host.Children.Add(_pages[idx]);
        }

        // --- 1. AUTOPILOT SUB-PANEL ---
        private UIElement BuildAutopilotSub()
        {
            // Stacks a control card (title, description, on/off switch, profile combo, status
            // line) above a rollback log panel, all inside a ScrollViewer.
            var stack = new StackPanel();

            var card = new WakandaPanel(12, false) { InnerPadding = new Thickness(20, 16, 20, 16), Margin = new Thickness(0, 0, 0, 12) };
            var cardStack = new StackPanel();

            // Switch row
            var switchRow = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            switchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            switchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel();
            info.Children.Add(new TextBlock
            {
                Text = "KINETIC Game Autopilot",
                FontFamily = Theme.DisplayFont, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure
            });
            info.Children.Add(new TextBlock
            {
                Text = "Detects supported game launches, applies your chosen reversible profile, and automatically restores previous settings on exit. Never touches essential Windows services, anti-cheat, or game memory.",
                FontSize = 12, Foreground = Theme.TextMuted, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 14, 0)
            });
            switchRow.Children.Add(info);

            // The switch starts in the off position, and nothing here reads the engine to set it.
            _autoSwitch = new KineticSwitch(false);
            // Redraws immediately after enabling or disabling, rather than waiting for the engine
            // to report a status change.
            _autoSwitch.Toggled += on =>
            {
                _autopilot.SetEnabled(on);
                RefreshAutopilotUi();
            };
            Grid.SetColumn(_autoSwitch, 1);
            switchRow.Children.Add(_autoSwitch);

            cardStack.Children.Add(switchRow);

            // Profile selector
            var profRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            profRow.Children.Add(new TextBlock
            {
                Text = "Gaming Profile:", FontSize = 12.5, Foreground = Theme.TextSilver,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
            });
            // Combo items are added in Profiles order, so SelectedIndex maps directly to
            // Profiles[index].
            _profBox = new ComboBox { Width = 220, Height = 30 };
            foreach (var p in GameAutopilotEngine.Profiles)
                _profBox.Items.Add(p.Name);
            // The initial selection is set before SelectionChanged is attached, so it does not
            // write ActiveProfileId or trigger a redraw.
            _profBox.SelectedIndex = 0;
            _profBox.SelectionChanged += (_, __) =>
            {
                // SelectedIndex is -1 when nothing is selected. In that case the engine's profile
                // is left alone, but the UI is still refreshed.
                if (_profBox.SelectedIndex >= 0)
                    _autopilot.ActiveProfileId = GameAutopilotEngine.Profiles[_profBox.SelectedIndex].Id;
                RefreshAutopilotUi();
            };
            profRow.Children.Add(_profBox);
            cardStack.Children.Add(profRow);

            _autoStateText = new TextBlock
            {
                Text = "Status: Standby — toggle switch above to arm automatic game detection.",
                FontFamily = Theme.MonoFont, FontSize = 11.8, Foreground = Theme.KineticCyan
            };
            cardStack.Children.Add(_autoStateText);

            card.PanelContent = cardStack;
            stack.Children.Add(card);

            // Rollback log panel
            var logPanel = new WakandaPanel(12, false) { InnerPadding = new Thickness(18, 14, 18, 14) };
            var logStack = new StackPanel();
            logStack.Children.Add(new TextBlock
            {
                Text = "Autopilot Rollback & Event Log", FontFamily = Theme.DisplayFont,
                FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure,
                Margin = new Thickness(0, 0, 0, 8)
            });
            _autoLogHost = new StackPanel();
            logStack.Children.Add(_autoLogHost);
            logPanel.PanelContent = logStack;
            stack.Children.Add(logPanel);

            // First fill of the status and log, safe here because both _autoStateText and
            // _autoLogHost now exist.
            RefreshAutopilotUi();

            return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// Rebuilds the status line and log from the engine's current state each time, rather than
        /// patching the previous text.
        /// </summary>
        private void RefreshAutopilotUi()
        {
            // Returns early when called before the autopilot page is built, such as a queued
            // StatusChanged redraw.
            if (_autoStateText == null) return;
            // If ActiveProfileId matches no profile, the first profile is shown. For example, an
            // unknown id still displays Profiles[0]'s name.
            var activeProf = GameAutopilotEngine.Profiles.FirstOrDefault(p => p.Id == _autopilot.ActiveProfileId) ?? GameAutopilotEngine.Profiles[0];

            // There are three states. Enabled with no detected game shows ARMED, enabled with a
            // game name shows ACTIVE GAME, and disabled shows STANDBY with the profile
            // description.
            if (_autopilot.IsEnabled)
            {
                _autoStateText.Text = string.IsNullOrEmpty(_autopilot.ActiveDetectedGame)
                    ? $"ARMED ({activeProf.Name}) • Watching for game launch..."
                    : $"ACTIVE GAME: {_autopilot.ActiveDetectedGame} • Profile: {activeProf.Name}";
            }
            else
            {
                _autoStateText.Text = $"STANDBY • Selected: {activeProf.Name} — {activeProf.Description}";
            }

            _autoLogHost.Children.Clear();
            // Holds the AuditLog object's monitor while reading, so any code that locks the same
            // object cannot change it mid-enumeration.
            lock (_autopilot.AuditLog)
            {
                if (_autopilot.AuditLog.Count == 0)
                    _autoLogHost.Children.Add(new TextBlock { Text = "No Autopilot actions recorded yet.", FontSize = 12, Foreground = Theme.TextMuted });
                else
                {
                    // Shows at most the first 12 entries in list order. With 20 entries, only
                    // entries 0 through 11 appear.
                    foreach (var line in _autopilot.AuditLog.Take(12))
                        _autoLogHost.Children.Add(new TextBlock { Text = line, FontFamily = Theme.MonoFont, FontSize = 11.2, Foreground = Theme.TextSilver, Margin = new Thickness(0, 2, 0, 2) });
                }
            }
        }

        // --- 2. AI TECHNICIAN SUB-PANEL ---
        private UIElement BuildTechnicianSub()
        {
            // A header card with a scan button sits above _techHost, which starts with a hint and
            // is replaced by finding cards after each scan.
            var stack = new StackPanel();

            var panel = new WakandaPanel(12, false) { InnerPadding = new Thickness(18, 14, 18, 14), Margin = new Thickness(0, 0, 0, 12) };
            var pStack = new StackPanel();

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textStack = new StackPanel();
            textStack.Children.Add(new TextBlock
            {
                Text = "KINETIC AI Technician (Read-Only Evidence Diagnostics)",
                FontFamily = Theme.DisplayFont, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure
            });
            textStack.Children.Add(new TextBlock
            {
                Text = "Inspects PnP driver errors, memory pressure, power scheme, storage headroom, crash logs, and network stability. Never executes changes without your approval.",
                FontSize = 12, Foreground = Theme.TextMuted, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 14, 0)
            });
            row.Children.Add(textStack);

            var scanBtn = new KineticActionBtn("Run System Diagnosis", ActionStyle.Primary, 12.5) { VerticalAlignment = VerticalAlignment.Center };
            // The async void method is started and not awaited, so the click returns while the
            // scan runs.
            scanBtn.Clicked += () => RunTechnicianScanAsync();
            Grid.SetColumn(scanBtn, 1);
            row.Children.Add(scanBtn);

            pStack.Children.Add(row);
            panel.PanelContent = pStack;
            stack.Children.Add(panel);

            _techHost = new StackPanel();
            _techHost.Children.Add(new TextBlock { Text = "Click 'Run System Diagnosis' to inspect your Windows installation.", FontSize = 12.5, Foreground = Theme.TextMuted, Margin = new Thickness(4, 10, 4, 4) });
            stack.Children.Add(_techHost);

            return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// Continuations after each await resume on the UI thread, which lets this method clear and
        /// fill _techHost directly.
        /// </summary>
        private async void RunTechnicianScanAsync()
        {
            _techHost.Children.Clear();
            _techHost.Children.Add(new TextBlock { Text = "Scanning hardware, PnP drivers, Event Viewer crashes, memory & power plan...", FontSize = 12.5, Foreground = Theme.KineticCyan });

            // Refreshes the shared crash list over the last 7 days. Export and the diagnosis then
            // see the same data, but the crash page's cards are not redrawn.
            _lastCrashes = await CrashDetectiveEngine.ScanEventLogsAsync(7);
            // Both delegates are invoked here, after the crash scan has finished.
            var findings = await AiTechnicianEngine.RunFullDiagnosisAsync(_hw, _getSnap(), _getNet(), _lastCrashes);

            _techHost.Children.Clear();
            foreach (var f in findings)
            {
                // Exact, case-sensitive match. "Critical" is crimson, "Warning" is amber, and any
                // other severity string is mint.
                var severityBrush = f.Severity == "Critical" ? Theme.KineticCrimson : (f.Severity == "Warning" ? Theme.KineticAmber : Theme.KineticMint);
                var card = new StackPanel();
                card.Children.Add(new TextBlock { Text = $"[{f.Severity.ToUpperInvariant()}]  {f.WhatDetected}", FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = severityBrush });
                card.Children.Add(new TextBlock { Text = $"Why it matters: {f.WhyItMatters}", FontSize = 12, Foreground = Theme.TextPure, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 2) });
                card.Children.Add(new TextBlock { Text = $"Evidence: {f.SupportingEvidence}", FontFamily = Theme.MonoFont, FontSize = 11.2, Foreground = Theme.TextSilver, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) });
                // Four labelled fields are joined with newlines into one wrapped block beneath the
                // evidence line.
                card.Children.Add(new TextBlock { Text = string.Concat("Recommended Action: ", f.RecommendedAction, "\nExpected Benefit: ", f.ExpectedBenefit, "\nPotential Risks: ", f.PotentialRisks, "\nRollback: ", f.RollbackInstructions), FontSize = 11.8, Foreground = Theme.TextMuted, TextWrapping = TextWrapping.Wrap });

                _techHost.Children.Add(new Border
                {
                    Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 10),
                    Child = card
                });
            }
            // The count comes from the findings collection. For example, three findings produce
            // "Diagnosis complete (3 finding(s))".
            _toast($"Diagnosis complete ({findings.Count} finding(s))", 3.0);
        }

        // --- 3. CRASH DETECTIVE SUB-PANEL ---
        private UIElement BuildCrashSub()
        {
            // Mirrors the technician page's layout, but the header row has both a scan button and
            // an export button.
            var stack = new StackPanel();

            var panel = new WakandaPanel(12, false) { InnerPadding = new Thickness(18, 14, 18, 14), Margin = new Thickness(0, 0, 0, 12) };
            var pStack = new StackPanel();

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textStack = new StackPanel();
            textStack.Children.Add(new TextBlock
            {
                Text = "KINETIC Crash Detective (Event Viewer Forensics)",
                FontFamily = Theme.DisplayFont, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure
            });
            textStack.Children.Add(new TextBlock
            {
                Text = "Analyses Application crashes (1000), BSOD BugChecks (1001), GPU Driver TDR resets (4101), Kernel-Power (41), and Service crashes (7031/7034). Never deletes system files.",
                FontSize = 12, Foreground = Theme.TextMuted, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 14, 0)
            });
            row.Children.Add(textStack);

            var rightStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The 7 in this label matches the day count passed to ScanEventLogsAsync in
            // RunCrashScanAsync.
            var scanBtn = new KineticActionBtn("Scan Last 7 Days", ActionStyle.Primary, 12) { Margin = new Thickness(0, 0, 8, 0) };
            scanBtn.Clicked += () => RunCrashScanAsync();
            var exportBtn = new KineticActionBtn("Export Report", ActionStyle.Ghost, 12);
            exportBtn.Clicked += () =>
            {
                // The timestamp pattern gives year, month, day, underscore, hour, minute, second
                // from local time, so exports made at least a second apart get distinct file
                // names.
                var path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "KINETIC_Crash_Report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                // Writes whatever _lastCrashes holds at click time, whether it came from the
                // diagnosis scan or the crash scan.
                CrashDetectiveEngine.ExportCrashReport(_lastCrashes, path);
                _toast("Crash report exported to Desktop", 3.5);
            };
            rightStack.Children.Add(scanBtn);
            rightStack.Children.Add(exportBtn);
            Grid.SetColumn(rightStack, 1);
            row.Children.Add(rightStack);

            pStack.Children.Add(row);
            panel.PanelContent = pStack;
            stack.Children.Add(panel);

            // Starts with a hint line that each scan replaces.
            _crashHost = new StackPanel();
            _crashHost.Children.Add(new TextBlock { Text = "Click 'Scan Last 7 Days' to build your Windows crash timeline.", FontSize = 12.5, Foreground = Theme.TextMuted, Margin = new Thickness(4, 10, 4, 4) });
            stack.Children.Add(_crashHost);

            return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// Like the diagnosis, this resumes on the UI thread after the await and rebuilds
        /// _crashHost from scratch.
        /// </summary>
        private async void RunCrashScanAsync()
        {
            _crashHost.Children.Clear();
            _crashHost.Children.Add(new TextBlock { Text = "Querying Windows Application & System Event Logs...", FontSize = 12.5, Foreground = Theme.KineticCyan });

            // Replaces the shared list, so a later export reflects this scan.
            _lastCrashes = await CrashDetectiveEngine.ScanEventLogsAsync(7);

            _crashHost.Children.Clear();
            // An empty result shows a single mint message and returns early, so no toast is shown.
            if (_lastCrashes.Count == 0)
            {
                _crashHost.Children.Add(new TextBlock { Text = "No application crashes, GPU TDR resets, or BSODs recorded in the last 7 days.", FontSize = 13, Foreground = Theme.KineticMint, Margin = new Thickness(4, 10, 4, 4) });
                return;
            }

            foreach (var c in _lastCrashes)
            {
                var card = new StackPanel();
                card.Children.Add(new TextBlock
                {
                    Text = $"[{c.Timestamp}]  {c.Category}  •  {c.FaultingModule} ({c.ErrorCode})  •  Confidence: {c.Confidence}",
                    FontFamily = Theme.MonoFont, FontSize = 11.5, FontWeight = FontWeights.Bold,
                    Foreground = (c.Category.Contains("BSOD") || c.Category.Contains("TDR")) ? Theme.KineticCrimson : Theme.KineticAmber
                });
                card.Children.Add(new TextBlock
                {
                    Text = $"Probable Cause: {c.ProbableCause}\nSuggested Repair: {c.SuggestedRepair}",
                    FontSize = 12, Foreground = Theme.TextSilver, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
                });

                _crashHost.Children.Add(new Border
                {
                    Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 0, 0, 8),
                    Child = card
                });
            }
            // Reached only when at least one event was found. For example, two events give "Found
            // 2 event(s)".
            _toast($"Found {_lastCrashes.Count} event(s)", 3.0);
        }

        /// <summary>
        /// Only the engine is released. The pages and their controls are left to the WPF tree.
        /// </summary>
        public void Dispose()
        {
            _autopilot.Dispose();
        }
    }
}
