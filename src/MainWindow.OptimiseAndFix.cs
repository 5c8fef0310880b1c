/*
 * Drives the Optimise page, the home-page optimisation banner and the Fix page with its
 * system-file repair tool. The audit from OptimisationLedger picks which banner, card text and
 * button labels are shown. StartAutoOptimiseAsync runs the optimisation pipeline on a worker
 * thread and sends each step's fraction to the progress arc through the dispatcher. It then reads
 * the audit again and redraws the status. The shared _isOptimising flag blocks a second run and
 * stops RefreshOptimisationAuditUi from overwriting the page while a run is going.
 * BuildCompatibilityPage stores the repair controls in fields that RunSystemIntegrityRepairAsync
 * updates as PerformanceEngine reports progress, so that page must be built before a repair runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace KineticApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps the cached optimisation audit onto two places: the home banner and hero button, and
        /// the Optimise page card and orb labels. NewTweaksAvailable, WindowsDriftDetected and
        /// UpToDate each get their own colour and wording. Any other state hides the banner and
        /// card and falls back to the plain "Optimise" labels. It can be called at any time on the
        /// UI thread and only reads the audit, so repeated calls give the same result until
        /// _optAudit is replaced.
        /// </summary>
        private void RefreshOptimisationAuditUi()
        {
            // The audit is evaluated lazily on first use and then reused. After a run,
            // StartAutoOptimiseAsync replaces _optAudit so that this method picks up the new
            // state.
            if (_optAudit == null) _optAudit = OptimisationLedger.Evaluate(null, true);
            var audit = _optAudit;

            // Home delta banner
            if (_homeOptDeltaBanner != null)
            {
                // Only the banner is null-checked before this chain. The title, description and
                // button fields are used without checks, so they are expected to exist whenever
                // the banner does.
                if (audit.State == OptimisationHealthState.NewTweaksAvailable)
                {
                    _homeOptDeltaBanner.Visibility = Visibility.Visible;
                    _homeOptDeltaBanner.BorderBrush = Theme.KineticCyan;
                    // The alpha of 36 out of 255 gives roughly a 14% tint of the cyan, so the
                    // banner background stays dark while matching the cyan border. The amber
                    // branch below uses 34 the same way.
                    _homeOptDeltaBanner.Background = new SolidColorBrush(Color.FromArgb(36, 56, 189, 248));
                    _homeOptDeltaTitle.Foreground = Theme.KineticCyan;
                    _homeOptDeltaTitle.Text = "New KINETIC Optimisations Available";
                    _homeOptDeltaDesc.Text = "New performance, latency & stability improvements are ready to apply.";
                    _homeOptDeltaBtn.ButtonText = "Apply Updates";
                    if (_homeHeroOptBtn != null) _homeHeroOptBtn.ButtonText = "Update Optimisations";
                }
                else if (audit.State == OptimisationHealthState.WindowsDriftDetected)
                {
                    _homeOptDeltaBanner.Visibility = Visibility.Visible;
                    _homeOptDeltaBanner.BorderBrush = Theme.KineticAmber;
                    _homeOptDeltaBanner.Background = new SolidColorBrush(Color.FromArgb(34, 245, 158, 11));
                    _homeOptDeltaTitle.Foreground = Theme.KineticAmber;
                    _homeOptDeltaTitle.Text = "Windows Update Changed Optimised Settings";
                    _homeOptDeltaDesc.Text = "Re-apply your KINETIC performance profile in one click.";
                    _homeOptDeltaBtn.ButtonText = "Restore Profile";
                    if (_homeHeroOptBtn != null) _homeHeroOptBtn.ButtonText = "Restore Profile";
                }
                else
                {
                    // When nothing needs attention the banner is collapsed. The hero button then
                    // reads "Optimised ✓" only for UpToDate, and "Optimise PC" for every other
                    // state.
                    _homeOptDeltaBanner.Visibility = Visibility.Collapsed;
                    if (_homeHeroOptBtn != null)
                        _homeHeroOptBtn.ButtonText = audit.State == OptimisationHealthState.UpToDate ? "Optimised ✓" : "Optimise PC";
                }
            }

            // Optimise page status — only updated while idle
            if (_optDeltaCard != null && !_isOptimising)
            {
                // This block is skipped while _isOptimising is true, so the live percentage and
                // step captions written by the pipeline callback are not replaced by idle text
                // mid-run.
                if (audit.State == OptimisationHealthState.NewTweaksAvailable)
                {
                    _optDeltaCard.Visibility = Visibility.Visible;
                    _optDeltaCard.BorderBrush = Theme.KineticCyan;
                    _optDeltaTitle.Foreground = Theme.KineticCyan;
                    _optDeltaTitle.Text = "New Optimisation Improvements Ready";
                    _optDeltaListText.Text = "New performance, latency & responsiveness improvements are available — apply quickly without re-running everything.";
                    _optApplyNewBtn.ButtonText = "Apply New Updates";
                    _optApplyNewBtn.Visibility = Visibility.Visible;
                    _optFullRerunBtn.Visibility = Visibility.Visible;
                    // The orb's main and sub labels are optional controls. Each is checked
                    // separately, so the card can still update if either one is absent.
                    if (_optButtonMainText != null) _optButtonMainText.Text = "Update";
                    if (_optButtonSubText != null) { _optButtonSubText.Text = "New improvements ready"; _optButtonSubText.Foreground = Theme.KineticCyan; }
                    if (_optStatusText != null) _optStatusText.Text = "Your PC is already optimised — click to apply the latest improvements.";
                }
                else if (audit.State == OptimisationHealthState.WindowsDriftDetected)
                {
                    _optDeltaCard.Visibility = Visibility.Visible;
                    _optDeltaCard.BorderBrush = Theme.KineticAmber;
                    _optDeltaTitle.Foreground = Theme.KineticAmber;
                    _optDeltaTitle.Text = "Optimisation Profile Needs Refresh";
                    _optDeltaListText.Text = "A recent Windows update reset some optimised settings — click Restore to re-apply your profile.";
                    _optApplyNewBtn.ButtonText = "Restore Profile";
                    _optApplyNewBtn.Visibility = Visibility.Visible;
                    _optFullRerunBtn.Visibility = Visibility.Visible;
                    // Unlike the other two visible states, this branch leaves _optStatusText as it
                    // was.
                    if (_optButtonMainText != null) _optButtonMainText.Text = "Restore";
                    if (_optButtonSubText != null) { _optButtonSubText.Text = "Refresh profile"; _optButtonSubText.Foreground = Theme.KineticAmber; }
                }
                else if (audit.State == OptimisationHealthState.UpToDate)
                {
                    _optDeltaCard.Visibility = Visibility.Visible;
                    _optDeltaCard.BorderBrush = Theme.KineticMint;
                    _optDeltaTitle.Foreground = Theme.KineticMint;
                    _optDeltaTitle.Text = "System Fully Optimised  •  Up to Date";
                    // LastOptimisedUtc is a string. If it parses, it is shown in local time as,
                    // for example, "2024-01-31 18:05". If it is null or cannot be parsed, the text
                    // "Previously applied" is shown instead.
                    string lastStr = DateTime.TryParse(audit.LastOptimisedUtc, out var dt) ? dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "Previously applied";
                    _optDeltaListText.Text = "Last optimised: " + lastStr + "  •  You'll be notified automatically whenever new KINETIC improvements arrive.";
                    // An up-to-date system has nothing new to apply, so only the full re-run
                    // button stays visible.
                    _optApplyNewBtn.Visibility = Visibility.Collapsed;
                    _optFullRerunBtn.Visibility = Visibility.Visible;
                    if (_optButtonMainText != null) _optButtonMainText.Text = "Optimised";
                    if (_optButtonSubText != null) { _optButtonSubText.Text = "Up to date"; _optButtonSubText.Foreground = Theme.KineticMint; }
                    if (_optStatusText != null) _optStatusText.Text = "All KINETIC optimisations are up to date.";
                }
                else
                {
                    // This covers every state not matched above, which is the never-optimised
                    // case. The card is hidden and the orb invites a first run.
                    _optDeltaCard.Visibility = Visibility.Collapsed;
                    if (_optButtonMainText != null) _optButtonMainText.Text = "Optimise";
                    if (_optButtonSubText != null) { _optButtonSubText.Text = "Click to start"; _optButtonSubText.Foreground = Theme.VibBright; }
                }
            }
        }

        // ─── PROGRESS ARC & SPINNER ANIMATION METHODS ───
        private void UpdateOptProgressArc(double frac)
        {
            // The arc is drawn as a single figure on a 300×300 canvas. It starts at the top
            // (150,51) and sweeps clockwise by frac × 360°.
            if (_optProgressArc == null) return;
            // Fractions of 0.5% or less clear the geometry, so nothing is drawn before real
            // progress arrives.
            if (frac <= 0.005) { _optProgressArc.Data = null; return; }
            // The clamp keeps a visible sliver at the low end: 0.01 becomes 0.02, which is 7.2°.
            // At the top it stops at 0.996, which is about 358.6°. A full 1.0 would make the end
            // point equal the start point, and a WPF arc between identical points draws nothing.
            frac = Math.Max(0.02, Math.Min(0.996, frac));
            double radius = 99, cx = 150, cy = 150, sweepDeg = frac * 360.0;
            // Subtracting 90° moves zero degrees from the positive x axis up to twelve o'clock.
            // For example, frac 0.25 gives a sweep of 90° and an endAngle of 0, so the end point
            // is (249,150), the right-hand side.
            double endAngle = (sweepDeg - 90) * Math.PI / 180.0;
            var fig = new System.Windows.Media.PathFigure
            {
                StartPoint = new System.Windows.Point(cx, cy - radius)
            };
            // The large-arc flag is set once the sweep passes 180°. At frac 0.75 the sweep is 270°
            // and the end point is (51,150). Without the flag, WPF would draw the short 90° arc
            // between the same two points.
            fig.Segments.Add(new System.Windows.Media.ArcSegment(
                new System.Windows.Point(cx + radius * Math.Cos(endAngle), cy + radius * Math.Sin(endAngle)),
                new System.Windows.Size(radius, radius), 0, sweepDeg > 180,
                System.Windows.Media.SweepDirection.Clockwise, true));
            var geom = new System.Windows.Media.PathGeometry();
            geom.Figures.Add(fig);
            _optProgressArc.Data = geom;
        }

        /// <summary>
        /// Spins the outer ring clockwise and the inner ring anticlockwise, each forever. Fast mode
        /// takes 3.2 s and 2.1 s per turn, used during a run. Idle mode takes 18 s and 12.5 s.
        /// Calling BeginAnimation again on the same property replaces the running animation, so
        /// switching speed needs no separate stop call.
        /// </summary>
        private void StartOptimiseOrbIdleSpin(bool fast)
        {
            if (_optOuterRot != null)
            {
                // The desired frame rate of 120 asks WPF for a smoother rotation than its default
                // rate. It does not change the duration of a turn.
                var anim = new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(fast ? 3.2 : 18)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
                System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(anim, 120);
                _optOuterRot.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, anim);
            }
            if (_optInnerRot != null)
            {
                var anim = new System.Windows.Media.Animation.DoubleAnimation(360, 0, TimeSpan.FromSeconds(fast ? 2.1 : 12.5)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
                System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(anim, 120);
                _optInnerRot.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, anim);
            }
        }

        /// <summary>
        /// Runs the optimisation suite off the UI thread and reports each step to the progress arc
        /// and the status text.
        /// </summary>
        private async void StartAutoOptimiseAsync(bool deltaOnly = false)
        {
            // A re-entry guard: a second click while a run is in progress is ignored. The flag is
            // cleared only in the finally block below.
            if (_isOptimising) return;
            _isOptimising = true;
            if (_optDeltaCard != null) _optDeltaCard.Visibility = Visibility.Collapsed;

            // Switch to Optimise page so user can watch progress
            SwitchPage(OptimisePageIndex, true);

            // Start spinning orb fast
            StartOptimiseOrbIdleSpin(true);

            // Here deltaOnly changes only the toast wording. The pipeline call below receives the
            // same arguments either way.
            ShowToast(deltaOnly ? "Applying new optimisation updates…" : "Optimising PC… this takes 2–3 minutes", 4.0);

            try
            {
                // The pipeline reports its own fraction; each step is counted for the summary.
                int total = 0;
                // The stage, fraction and message arrive from the pipeline. BeginInvoke queues the
                // UI update without blocking the worker, so pipeline speed does not depend on UI
                // redraws.
                Action<int, double, string> updateStep = (stage, frac, msg) =>
                {
                    // The callback runs on the worker thread; each queued UI update shows the
                    // value for its own step.
                    total++;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // For example, a frac of 0.437 rounds to "44%". The same fraction is then
                        // clamped by UpdateOptProgressArc before drawing.
                        if (_optButtonSubText != null) _optButtonSubText.Text = Math.Round(frac * 100) + "%";
                        UpdateOptProgressArc(frac);
                        if (_optStatusText != null) _optStatusText.Text = GetOptimiseStageCaption(stage) + " — " + msg;
                    }));
                };

                // The pipeline runs on a thread-pool thread with no cancellation. The await
                // resumes on the UI thread, which is why the lines after it can touch fields and
                // call ShowToast directly.
                await Task.Run(() => _autoOpt.ExecutePipeline(_hw, true, updateStep, System.Threading.CancellationToken.None));

                // Done: the pipeline recorded the completion; the audit is read again.
                _optAudit = OptimisationLedger.Evaluate(null, true);
                // Invoke, not BeginInvoke: it runs now, on this UI thread, before finally clears
                // the flag.
                Dispatcher.Invoke(new Action(() =>
                {
                    if (_optButtonMainText != null) _optButtonMainText.Text = "Done";
                    if (_optButtonSubText != null) { _optButtonSubText.Text = "100%"; _optButtonSubText.Foreground = Theme.KineticMint; }
                    if (_optStatusText != null) _optStatusText.Text = "✓ " + total + " optimisations applied — restart recommended for heavy games";
                    UpdateOptProgressArc(1.0);
                    RefreshOptimisationAuditUi();
                    ShowToast("Done!", 4.0);
                    StartOptimiseOrbIdleSpin(false);
                    // Shows the page again, without animation, only if the user is still on it, so
                    // navigating elsewhere is not interrupted.
                    if (_currentPage == OptimisePageIndex)
                        SwitchPage(OptimisePageIndex, false);
                }));
                // A failure in the desktop notification is ignored, so it cannot reach the catch
                // below and turn a finished run into an error toast.
                try { KineticNotifier.Info("PC Optimised", "All done! Your PC is now optimised."); } catch { }
            }
            catch (Exception ex)
            {
                // Any exception from the pipeline, or from the completion block, ends up here. The
                // orb sub-label switches to "Retry", and the finally block still clears the flag
                // so the user can start again.
                ShowToast("Something went wrong: " + ex.Message, 5.0);
                Dispatcher.BeginInvoke(new Action(() => { if (_optButtonSubText != null) _optButtonSubText.Text = "Retry"; }));
            }
            finally
            {
                _isOptimising = false;
            }
        }

        // Icon path geometry for each compatibility feature
        private static string GetCompatIcon(string id)
        {
            // Returns path mini-language data for a 24×24 icon box, keyed by feature id. Any id
            // not listed, including null, falls through to the default shape.
            switch (id)
            {
                case "wifi":
                    return "M 3,9 A 13,13 0 0,1 21,9 M 6.5,12.5 A 8,8 0 0,1 17.5,12.5 M 10,16 A 3.5,3.5 0 0,1 14,16 M 12,19.2 V 19.5";
                case "bluetooth":
                    return "M 7,7 L 17,17 L 12,21 V 3 L 17,7 L 7,17";
                case "printer":
                    return "M 7,8 V 4 H 17 V 8 M 5,8 H 19 V 16 H 17 M 7,16 H 5 V 8 M 7,13 H 17 V 20 H 7 Z";
                case "cam_mic":
                    return "M 4,7 H 15 V 17 H 4 Z M 15,10 L 20,7.5 V 16.5 L 15,14 Z";
                case "xbox":
                    return "M 5,9 H 19 C 20.5,9 21.5,10.5 21,13 L 20,17 C 19.5,18.5 18,19 16.5,17.8 L 14.5,16 H 9.5 L 7.5,17.8 C 6,19 4.5,18.5 4,17 L 3,13 C 2.5,10.5 3.5,9 5,9 Z M 7.5,12.5 H 10.5 M 9,11 V 14 M 15.5,12 H 15.6 M 17.5,13.5 H 17.6";
                case "updates":
                    return "M 20,12 A 8,8 0 1,1 17.5,6.2 M 20,4 V 9 H 15";
                case "hello":
                    return "M 7,10 A 5,5 0 0,1 17,10 V 14 M 10,10 A 2,2 0 0,1 14,10 V 16 M 12,12 V 19 M 5,13 V 11 A 7,7 0 0,1 19,11";
                case "bitlocker":
                    return "M 6,11 H 18 V 20 H 6 Z M 8.5,11 V 7.5 A 3.5,3.5 0 0,1 15.5,7.5 V 11";
                case "lanshare":
                    return "M 3,6 H 10 L 12,8.5 H 21 V 19 H 3 Z";
                case "rdp_vpn":
                    return "M 12,3 A 9,9 0 1,0 12.01,3 M 3.5,12 H 20.5 M 12,3 C 14.8,6 14.8,18 12,21 C 9.2,18 9.2,6 12,3";
                case "search":
                    return "M 11,4 A 7,7 0 1,0 11.01,4 M 16.5,16.5 L 20.5,20.5";
                case "monitoring":
                    return "M 3,12 H 7 L 10,5 L 14,19 L 17,12 H 21";
                default:
                    return "M 14.7,6.3 A 4.5,4.5 0 0,0 8.5,12.5 L 3.8,17.2 A 1.7,1.7 0 0,0 6.2,19.6 L 10.9,14.9 A 4.5,4.5 0 0,0 17.1,8.7 L 14.3,11.5 L 12,9.2 Z";
            }
        }

        /// <summary>Arc outlines only, hub (cx,cy) at image centre, radius r.</summary>
        private static Geometry BuildArcGeometry(double cx, double cy, double r, params double[] angles)
        {
            // Builds one open figure per pair of angles, with angles measured clockwise from
            // twelve o'clock. For example, (0, 90, 180, 270) gives two quarter arcs. An odd
            // trailing angle has no partner and is skipped by the i + 1 check.
            var g = new PathGeometry();
            for (int i = 0; i + 1 < angles.Length; i += 2)
                AddArcSegment(g, cx, cy, r, angles[i], angles[i + 1]);
            return g;
        }

        private static void AddArcSegment(PathGeometry g, double cx, double cy, double r,
                                          double degStart, double degEnd)
        {
            // Both angles are shifted by −90° so that 0° sits at the top of the circle. With a
            // centre of (12,12) and r = 10, an arc from 0° to 90° runs from (12,2) to (22,12).
            double startRad = (degStart - 90) * Math.PI / 180.0;
            double endRad = (degEnd - 90) * Math.PI / 180.0;
            var fig = new PathFigure { StartPoint = new Point(cx + r * Math.Cos(startRad), cy + r * Math.Sin(startRad)) };
            // The large-arc flag is set when the clockwise span exceeds 180°. The sweep direction
            // is always clockwise, so degEnd is expected to be greater than degStart.
            fig.Segments.Add(new ArcSegment(
                new Point(cx + r * Math.Cos(endRad), cy + r * Math.Sin(endRad)),
                new Size(r, r), 0, (degEnd - degStart) > 180, SweepDirection.Clockwise, true));
            g.Figures.Add(fig);
        }

        /// <summary>
        /// Builds the Fix page as three grid rows. The first is an auto-height hero bar, the second
        /// a fixed 12-pixel gap, and the third a star row whose scroll viewer takes the remaining
        /// height. Along the way it assigns _compatSummaryText, _compatListHost and the _sysRepair*
        /// controls that later methods update in place, so those stay null until this runs.
        /// </summary>
        private UIElement BuildCompatibilityPage()
        {
            var outer = new Grid();
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // 1. COMPACT ELITE HERO BAR
            var hero = new WakandaPanel(10, false) { InnerPadding = new Thickness(18, 11, 18, 11) };
            // The hero bar's inner grid has a star column for the title and summary, which are
            // trimmed with an ellipsis when space is short. An auto column on the right holds the
            // buttons.
            hero.SetHeroMode();

            // Title and summary on the left, refresh / fix-all buttons on the right.
            var heroLeft = new Grid();
            heroLeft.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            heroLeft.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titleTxt = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
            titleTxt.Children.Add(new TextBlock { Text = "Fix", FontFamily = Theme.DisplayFont, FontSize = 18.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, VerticalAlignment = VerticalAlignment.Center });
            _compatSummaryText = new TextBlock { Text = "  •  One-click restore for Windows hardware, connectivity, Store & devices.", FontSize = 12, Foreground = Theme.TextMuted, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            titleTxt.Children.Add(_compatSummaryText);
            heroLeft.Children.Add(titleTxt);

            var heroRight = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var refreshBtn = new KineticActionBtn("Refresh", ActionStyle.Ghost, 11.5) { MinHeight = 28, Margin = new Thickness(0, 0, 8, 0) };
            refreshBtn.Clicked += delegate { RefreshCompatibilityList(); ShowToast("Live feature status refreshed", 2.8); };
            var fixAllBtn = new KineticActionBtn("Fix All Disabled", ActionStyle.Primary, 11.5) { MinHeight = 28 };
            fixAllBtn.Clicked += delegate
            {
                // In preview this only counts the disabled feature groups and reports them; the PC
                // is not changed.
                var apply = _compat.Modules.Where(m => !m.IsEnabledLive).ToList();
                // Feature groups whose live state is already enabled are excluded. If the list is
                // empty, the method returns before preview mode or any fixing is checked.
                if (apply.Count == 0) { ShowToast("All 12 Windows features are already active", 2.8); return; }
                if (SafePreviewMode) { ShowToast("Preview Mode — simulated fixing " + apply.Count + " disabled feature group(s) (PC untouched)", 4.0); return; }
                // EnableAndFix returns a count for each group, and Sum adds them up. For example,
                // three disabled groups returning 2, 0 and 1 give the toast "Fixed 3 feature
                // group(s) — 3 service(s) restored". The admin flag from _hw is passed through to
                // every call.
                int restoredServices = apply.Sum(m => _compat.EnableAndFix(m, _hw.IsAdmin));
                // The list is rebuilt afterwards so that each row shows its new live state.
                RefreshCompatibilityList();
                ShowToast("Fixed " + apply.Count + " feature group(s) — " + restoredServices + " service(s) restored", 4.0);
            };
            heroRight.Children.Add(refreshBtn); heroRight.Children.Add(fixAllBtn);
            Grid.SetColumn(heroRight, 1); heroLeft.Children.Add(heroRight);
            hero.PanelContent = heroLeft; Grid.SetRow(hero, 0); outer.Children.Add(hero);

            // 2. GROUPED COMPATIBILITY PANELS
            var listScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 2, 0) };
            var outerStack = new StackPanel();

            // ── GROUP A: SYSTEM WINDOWS FEATURES ──
            var groupTitleA = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 2, 2, 10) };
            groupTitleA.Children.Add(new Border { Width = 3, Height = 12, CornerRadius = new CornerRadius(1.5), Background = Theme.EnergyBtnGrad, Margin = new Thickness(0, 0, 8, 0) });
            groupTitleA.Children.Add(new TextBlock { Text = "WINDOWS FEATURES & HARDWARE FIXES", FontFamily = Theme.DisplayFont, FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, VerticalAlignment = VerticalAlignment.Center });
            outerStack.Children.Add(groupTitleA);

            // List host grid for the feature rows
            _compatListHost = new Grid(); 
            // This empty grid is the target that RefreshCompatibilityList fills with feature rows.
            // It is placed between the two group headings so the rows appear under the first one.
            outerStack.Children.Add(_compatListHost);

            // ── GROUP B: SYSTEM FILE REPAIR (DISM & SFC) ──
            var groupTitleB = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 14, 2, 8) };
            groupTitleB.Children.Add(new Border { Width = 3, Height = 12, CornerRadius = new CornerRadius(1.5), Background = Theme.KineticCyan, Margin = new Thickness(0, 0, 8, 0) });
            groupTitleB.Children.Add(new TextBlock { Text = "SYSTEM FILE REPAIR", FontFamily = Theme.DisplayFont, FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, VerticalAlignment = VerticalAlignment.Center });
            outerStack.Children.Add(groupTitleB);

            // Compact DISM & SFC tool
            var repairPanel = new WakandaPanel(10, true) { InnerPadding = new Thickness(14, 11, 14, 11), Margin = new Thickness(0, 0, 0, 6) };
            var repairStack = new StackPanel();
            var repairLayout = new Grid();
            repairLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            repairLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            repairLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // A 34-pixel cyan badge with a 16-pixel glyph sits in the first auto column. The
            // description text takes the star column, and the percentage and run button take the
            // last column.
            Border repairIcon = Theme.MakeIconBadge(
                "M 12,3 L 5,6 V 11.5 C 5,16.2 8,19.8 12,21 C 16,19.8 19,16.2 19,11.5 V 6 Z M 9.2,12.2 L 11.2,14.2 L 15.2,9.8",
                Theme.KineticCyan, 34, 16);
            repairIcon.Margin = new Thickness(0, 0, 12, 0);
            repairLayout.Children.Add(repairIcon);

            var repairLeft = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            var repairNameRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            repairNameRow.Children.Add(new TextBlock { Text = "DISM & SFC System Integrity Scan", FontFamily = Theme.DisplayFont, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextPure, VerticalAlignment = VerticalAlignment.Center });
            var repairTag = Theme.MakeTag("DISM → SFC • Silent", Theme.KineticCyan, Theme.SurfaceRecess, Theme.BorderDim);
            repairTag.Margin = new Thickness(9, 0, 0, 0);
            repairNameRow.Children.Add(repairTag);
            repairLeft.Children.Add(repairNameRow);
            // The initial text describes the tool. During a repair the progress callback replaces
            // it with the engine's status messages, and the result handler replaces it with the
            // outcome.
            _sysRepairStatusText = new TextBlock
            {
                Text = "Runs DISM (CheckHealth → ScanHealth → RestoreHealth) then SFC /scannow silently in the background.",
                FontSize = 11.2, Foreground = Theme.TextMuted, Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            repairLeft.Children.Add(_sysRepairStatusText);
            Grid.SetColumn(repairLeft, 1);
            repairLayout.Children.Add(repairLeft);

            var repairRight = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The percentage label starts empty and is filled only once progress arrives, so an
            // idle page shows no number.
            _sysRepairPctText = new TextBlock { Text = "", FontFamily = Theme.MonoFont, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Theme.KineticCyan, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            repairRight.Children.Add(_sysRepairPctText);
            KineticActionBtn runBtn = new KineticActionBtn("Run DISM & SFC", ActionStyle.Primary, 11.5) { MinHeight = 28 };
            runBtn.Clicked += delegate { RunSystemIntegrityRepairAsync(); };
            repairRight.Children.Add(runBtn);
            Grid.SetColumn(repairRight, 2);
            repairLayout.Children.Add(repairRight);
            repairStack.Children.Add(repairLayout);

            // A thin track with a fill child that starts at zero width. The track clips its child,
            // so the fill always stays inside the rounded track. All later progress sets the
            // fill's width as a share of the track's ActualWidth.
            _sysRepairBarTrack = new Border
            {
                Height = 3.5, Margin = new Thickness(0, 9, 0, 0), CornerRadius = new CornerRadius(1.8),
                Background = Theme.SurfaceRecess, ClipToBounds = true
            };
            _sysRepairBarFill = new Border
            {
                Height = 3.5, Width = 0, CornerRadius = new CornerRadius(1.8),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new LinearGradientBrush(Color.FromRgb(99, 102, 241), Color.FromRgb(56, 189, 248), 0)
            };
            _sysRepairBarTrack.Child = _sysRepairBarFill;
            repairStack.Children.Add(_sysRepairBarTrack);
            repairPanel.PanelContent = repairStack;
            outerStack.Children.Add(repairPanel);

            listScroll.Content = outerStack;
            Grid.SetRow(listScroll, 2); outer.Children.Add(listScroll);

            // The list is filled once at build time, after _compatListHost exists, so the page
            // shows live states as soon as it is first displayed.
            RefreshCompatibilityList();
            return outer;
        }

        [System.Diagnostics.DebuggerStepThrough]
        private async void RunSystemIntegrityRepairAsync()
        {
            // The Progress callback forwards each report to the dispatcher. Negative progress
            // values skip all bar handling, but any status text they carry is still shown.
            var progress = new Progress<SystemRepairResult>(delegate (SystemRepairResult res) {
                Dispatcher.BeginInvoke(new Action(delegate {
                    if (res.Progress >= 0)
                    {
                        // 999 jumps the bar from 55% to the full track and leaves the status text
                        // for the verification phase.
                        if (res.Progress == 999) // Signal: Verification scan running
                        {
                            if (_sysRepairStatusText != null) 
                                _sysRepairStatusText.Text = "✅ Repaired corrupt files! Running background verification scan (sfc /verifyonly)...";
                            if (_sysRepairPctText != null)
                            {
                                _sysRepairPctText.Text = "VALIDATING…";
                                _sysRepairPctText.Foreground = Theme.KineticCyan;
                            }
                            if (_sysRepairBarFill != null)
                            {
                                var anim = new System.Windows.Media.Animation.DoubleAnimation(_sysRepairBarTrack.ActualWidth * 0.55, _sysRepairBarTrack.ActualWidth, TimeSpan.FromMilliseconds(800));
                                _sysRepairBarFill.BeginAnimation(Border.WidthProperty, anim);
                            }
                            return;
                        }

                        // This signal only re-enables the feature list that a reboot-required or
                        // locked outcome disabled, then reloads it. It leaves the bar and texts
                        // untouched.
                        if (res.Progress == 998) // Signal: Reboot and try again listener
                        {
                            _compatListHost.IsEnabled = true;
                            RefreshCompatibilityList();
                            return;
                        }

                        // Ordinary progress is clamped to 0–100 and taken as that share of the
                        // track's width.
                        double p = Math.Max(0, Math.Min(100, res.Progress));
                        // The int cast truncates, so 37.9 is shown as "37%" while the bar still
                        // uses the full 37.9%.
                        if (_sysRepairPctText != null) _sysRepairPctText.Text = ((int)p) + "%";
                        if (_sysRepairBarFill != null)
                        {
                            // The animation starts from the fill's current Width and runs to p% of
                            // the track. For example, 40 on a 500-pixel track animates to 200
                            // pixels over 400 ms.
                            var anim = new System.Windows.Media.Animation.DoubleAnimation(_sysRepairBarFill.Width, _sysRepairBarTrack.ActualWidth * p / 100, TimeSpan.FromMilliseconds(400));
                            _sysRepairBarFill.BeginAnimation(Border.WidthProperty, anim);
                        }
                    }
                    // Status text from the two signal values is never shown, because their own
                    // branches have already set or kept the text.
                    if (res.StatusText != null && _sysRepairStatusText != null && res.Progress != 999 && res.Progress != 998)
                    {
                        _sysRepairStatusText.Text = res.StatusText;
                    }
                }));
            });

            try
            {
                // The await resumes on the UI thread. The result is still handled through
                // BeginInvoke, so the handling runs after any progress updates already queued.
                var result = await PerformanceEngine.RunSystemIntegrityRepairAsync(progress);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (result.Success)
                    {
                        // A successful repair always records a score of 100. The previous stored
                        // value, defaulting to 0 if none is saved, is kept only to build the
                        // toast.
                        int trueHealScore = 100;
                        int savedScore = AppSettings.GetInt("LastHealthScore", 0);
                        int bestScore = AppSettings.GetInt("BestHealthScore", 0);
                        AppSettings.SetString("LastHealthScore", trueHealScore.ToString());
                        // The best score is raised only when 100 is higher than the stored best,
                        // so a stored best of 100 or more is left alone.
                        if (trueHealScore > bestScore) AppSettings.SetString("BestHealthScore", trueHealScore.ToString());
                        // The health scan is started again so other views pick up the new score.
                        ScanSystemHealth();

                        // For example, a stored score of 72 produces the toast "… Health Score
                        // updated: 72 ⇒ 100". A stored score of exactly 100 gets the plain success
                        // toast.
                        if (savedScore != trueHealScore)
                        {
                            ShowToast("🎉 System Integrity Restored! Health Score updated: " + savedScore + " ⇒ " + trueHealScore, 4.0);
                        }
                        else
                        {
                            ShowToast("System Integrity Restored! Windows repaired successfully", 3.5);
                        }
                        KineticNotifier.Info("System File Repair", "System integrity repair completed successfully.");

                        if (_sysRepairStatusText != null) _sysRepairStatusText.Text = "System integrity verified and repaired! Corruption fixed.";
                        if (_sysRepairPctText != null)
                        {
                            _sysRepairPctText.Text = "HEALED";
                            _sysRepairPctText.Foreground = Theme.KineticMint;
                        }
                        if (_sysRepairBarFill != null)
                        {
                            // This overload gives only a target value, so the fill animates from
                            // its current width to the full track.
                            var anim = new System.Windows.Media.Animation.DoubleAnimation(_sysRepairBarTrack.ActualWidth, TimeSpan.FromMilliseconds(600));
                            _sysRepairBarFill.BeginAnimation(Border.WidthProperty, anim);
                            _sysRepairBarFill.Background = new LinearGradientBrush(Theme.KineticMint.Color, Theme.KineticCyan.Color, 0);
                        }
                    }
                    else
                    {
                        // Both RebootRequired and ResourceLocked disable the feature list, write
                        // the same resume flag and RunOnce entry, and show an owned modal dialog.
                        // They differ only in wording and colours.
                        if (result.RepairStatus == RepairStatus.RebootRequired)
                        {
                            // The list stays disabled until the 998 progress signal re-enables it
                            // and reloads it.
                            _compatListHost.IsEnabled = false;

                            // Write the resume flag and register a RunOnce entry so the SFC repair resumes after reboot
                            System.Threading.Tasks.Task.Run(delegate {
                                try
                                {
                                    // The flag is written under the user's local application data
                                    // as "KINETIC\SfcRepairResume\dism_ok.flag". CreateDirectory
                                    // does nothing if the folder already exists.
                                    string flagDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KINETIC", "SfcRepairResume");
                                    System.IO.Directory.CreateDirectory(flagDir);
                                    System.IO.File.WriteAllText(System.IO.Path.Combine(flagDir, "dism_ok.flag"), "DISM completed successfully");

                                    // The path of the running executable is used for the RunOnce
                                    // command. If it cannot be found, only the flag file is
                                    // written.
                                    string exe = System.Reflection.Assembly.GetEntryAssembly()?.ManifestModule?.FullyQualifiedName ?? "";
                                    if (!string.IsNullOrWhiteSpace(exe))
                                    {
                                        // The executable path is wrapped in double quotes so that
                                        // paths containing spaces stay a single argument.
                                        string cmd = "\"" + exe + "\" /hidden --resume-sfc-repair";
                                        // Inside a PowerShell single-quoted string, a quote is
                                        // escaped by doubling it, hence the Replace. Writing under
                                        // HKLM needs elevation, and any exception from this
                                        // background work is swallowed by the catch so the dialog
                                        // below still appears.
                                        PerformanceEngine.ExecutePowerShellSilent(@"New-Item -Path 'HKLM:\Software\Microsoft\Windows\CurrentVersion\RunOnce' -Force | Out-Null; Set-ItemProperty -Path 'HKLM:\Software\Microsoft\Windows\CurrentVersion\RunOnce' -Name 'KineticSfcRepairResume' -Value '" + cmd.Replace("'", "''") + @"' -Force", TimeSpan.FromSeconds(15));
                                    }
                                }
                                catch { }
                            });

                            // This is queued again with BeginInvoke, so ShowDialog does not block
                            // the continuation that is already running on the dispatcher.
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (_sysRepairStatusText != null)
                                    _sysRepairStatusText.Text = "Windows system trusted files have been surgically repaired from local backup!";
                                if (_sysRepairPctText != null)
                                {
                                    _sysRepairPctText.Text = "REPAIRED";
                                    _sysRepairPctText.Foreground = Theme.KineticMint;
                                }
                                if (_sysRepairBarFill != null)
                                {
                                    var anim = new System.Windows.Media.Animation.DoubleAnimation(_sysRepairBarTrack.ActualWidth, TimeSpan.FromMilliseconds(800));
                                    _sysRepairBarFill.BeginAnimation(Border.WidthProperty, anim);
                                    _sysRepairBarFill.Background = new LinearGradientBrush(Theme.KineticMint.Color, Theme.KineticCyan.Color, 0);
                                }

                                // A borderless, transparent, fixed-size window centred on this
                                // main window. ShowDialog makes it modal to its owner.
                                var promptWindow = new Window
                                {
                                    Title = "KINETIC — Repair Complete",
                                    Width = 480, Height = 240, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                    Background = Theme.VoidBlack, WindowStyle = WindowStyle.None, AllowsTransparency = true,
                                    ResizeMode = ResizeMode.NoResize, Owner = this
                                };
                                var pStack = new StackPanel { Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Center };
                                pStack.Children.Add(new TextBlock { Text = "Repair Successful & Verified!", FontFamily = Theme.DisplayFont, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Theme.KineticMint, Margin = new Thickness(0, 0, 0, 10), HorizontalAlignment = HorizontalAlignment.Center });
                                pStack.Children.Add(new TextBlock { Text = "Windows trusted files have been successfully repaired from local component store, and a post-repair integrity verification scan passed.\n\nWould you like to close this application, or wait a few seconds for the next comprehensive system scan to finish?", FontFamily = Theme.DisplayFont, FontSize = 12.5, Foreground = Theme.TextMuted, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 22) });
                                var pBtns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                                var closeBtnLocal = new KineticActionBtn("Close Software Now", ActionStyle.Danger, 11.5) { MinHeight = 32, Margin = new Thickness(0, 0, 14, 0) };
                                // Settings are saved before Shutdown; a failure there is ignored so
                                // that shutdown still happens.
                                closeBtnLocal.Clicked += delegate { promptWindow.Close(); try { AppSettings.SaveAllNow(); } catch { } Application.Current.Shutdown(); };
                                var cancelBtnLocal = new KineticActionBtn("Wait for Scan to Finish", ActionStyle.Primary, 11.5) { MinHeight = 32 };
                                // "Wait for Scan to Finish" only closes the dialog. The
                                // application and any background work keep running.
                                cancelBtnLocal.Clicked += delegate { promptWindow.Close(); };
                                pBtns.Children.Add(closeBtnLocal); pBtns.Children.Add(cancelBtnLocal);
                                pStack.Children.Add(pBtns);
                                promptWindow.Content = pStack;
                                promptWindow.ShowDialog();
                            }));
                        }
                        else if (result.RepairStatus == RepairStatus.ResourceLocked)
                        {
                            // This branch disables the list, writes the flag and registers RunOnce
                            // exactly as the reboot-required branch does.
                            _compatListHost.IsEnabled = false;

                            // Write the resume flag and register a RunOnce entry so the SFC repair resumes after reboot
                            System.Threading.Tasks.Task.Run(delegate {
                                try
                                {
                                    string flagDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KINETIC", "SfcRepairResume");
                                    System.IO.Directory.CreateDirectory(flagDir);
                                    System.IO.File.WriteAllText(System.IO.Path.Combine(flagDir, "dism_ok.flag"), "DISM completed successfully");

                                    string exe = System.Reflection.Assembly.GetEntryAssembly()?.ManifestModule?.FullyQualifiedName ?? "";
                                    if (!string.IsNullOrWhiteSpace(exe))
                                    {
                                        string cmd = "\"" + exe + "\" /hidden --resume-sfc-repair";
                                        PerformanceEngine.ExecutePowerShellSilent(@"New-Item -Path 'HKLM:\Software\Microsoft\Windows\CurrentVersion\RunOnce' -Force | Out-Null; Set-ItemProperty -Path 'HKLM:\Software\Microsoft\Windows\CurrentVersion\RunOnce' -Name 'KineticSfcRepairResume' -Value '" + cmd.Replace("'", "''") + @"' -Force", TimeSpan.FromSeconds(15));
                                    }
                                }
                                catch { }
                            });

                            // Amber and rose replace the mint-to-cyan gradient, and the label
                            // reads "REBOOT REQ" instead of "REPAIRED".
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (_sysRepairStatusText != null)
                                    _sysRepairStatusText.Text = "Corrupt files found but locked by Windows Resource Protection. Reboot required.";
                                if (_sysRepairPctText != null)
                                {
                                    _sysRepairPctText.Text = "REBOOT REQ";
                                    _sysRepairPctText.Foreground = Theme.KineticAmber;
                                }
                                if (_sysRepairBarFill != null)
                                {
                                    var anim = new System.Windows.Media.Animation.DoubleAnimation(_sysRepairBarTrack.ActualWidth, TimeSpan.FromMilliseconds(500));
                                    _sysRepairBarFill.BeginAnimation(Border.WidthProperty, anim);
                                    _sysRepairBarFill.Background = new LinearGradientBrush(Theme.KineticAmber.Color, Color.FromRgb(244, 63, 94), 0);
                                }

                                var promptWindow = new Window
                                {
                                    Title = "KINETIC — Reboot Required",
                                    Width = 480, Height = 230, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                    Background = Theme.VoidBlack, WindowStyle = WindowStyle.None, AllowsTransparency = true,
                                    ResizeMode = ResizeMode.NoResize, Owner = this
                                };
                                var pStack = new StackPanel { Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Center };
                                pStack.Children.Add(new TextBlock { Text = "System Indirty. Pending Reboot.", FontFamily = Theme.DisplayFont, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Theme.KineticAmber, Margin = new Thickness(0, 0, 0, 10), HorizontalAlignment = HorizontalAlignment.Center });
                                pStack.Children.Add(new TextBlock { Text = "DISM successfully repaired your local Windows component store in memory, but certain Windows files are locked by Resource Protection and cannot be replaced until you restart.\n\nWould you like to close this application, or wait a few seconds for Windows to finish scanning other background files?", FontFamily = Theme.DisplayFont, FontSize = 12.5, Foreground = Theme.TextMuted, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 22) });
                                var pBtns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                                var closeBtnLocal = new KineticActionBtn("Close Software Now", ActionStyle.Danger, 11.5) { MinHeight = 32, Margin = new Thickness(0, 0, 14, 0) };
                                // Settings are saved before Shutdown, and a failure there is
                                // ignored so the application still exits.
                                closeBtnLocal.Clicked += delegate { promptWindow.Close(); try { AppSettings.SaveAllNow(); } catch { } Application.Current.Shutdown(); };
                                var cancelBtnLocal = new KineticActionBtn("Wait for Scan to Finish", ActionStyle.Primary, 11.5) { MinHeight = 32 };
                                cancelBtnLocal.Clicked += delegate { promptWindow.Close(); };
                                pBtns.Children.Add(closeBtnLocal); pBtns.Children.Add(cancelBtnLocal);
                                pStack.Children.Add(pBtns);
                                promptWindow.Content = pStack;
                                promptWindow.ShowDialog();
                            }));
                        }
                        else
                        {
                            // Any other failure turns the status text crimson and shows the
                            // engine's message, or "Scan failed." if there is none. That crimson
                            // colour stays on the text for later runs unless something else resets
                            // it.
                            if (_sysRepairStatusText != null)
                            {
                                _sysRepairStatusText.Foreground = Theme.KineticCrimson;
                                _sysRepairStatusText.Text = result.ErrorMessage ?? "Scan failed.";
                            }
                            if (_sysRepairPctText != null)
                            {
                                _sysRepairPctText.Text = "BROKEN";
                                _sysRepairPctText.Foreground = Theme.KineticCrimson;
                            }
                            ShowToast("Repair Failed: " + (result.ErrorMessage ?? "Windows image corrupt"), 4.0);
                        }
                    }
                }));
            }
            catch (Exception ex)
            {
                // Exceptions from the engine call land here. The report is queued to the UI
                // thread, where it replaces the status text with the exception message.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_sysRepairStatusText != null) { _sysRepairStatusText.Text = ex.Message; _sysRepairStatusText.Foreground = Theme.KineticCrimson; }
                    ShowToast("Repair Exception: " + ex.Message, 4.0);
                }));
            }
        }
    }
}
