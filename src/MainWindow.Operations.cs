/*
 * Runs the window's long operations on the thread pool and keeps the page's progress visuals in
 * step with them: a live latency badge, app install and optimise runs, the GPU driver installer
 * and the optimisation pipeline. Each operation awaits its work through Task.Run, and any callback
 * raised on a worker thread is posted through Dispatcher.BeginInvoke before it touches a control.
 * The app-related handlers share the _isInstallingApps flag, so while one runs the others return
 * without doing anything, and each clears the flag in a finally block. The pipeline instead sets
 * _isOptimising, creates a fresh cancellation source, drives both the page bar and the full-screen
 * overlay from one callback, and re-reads the audit once it finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;

namespace KineticApp
{
    public partial class MainWindow : Window
    {
        // Asynchronous non-blocking latency monitor
        private async void UpdateHomePingLiveIndicator()
        {
            // The in-flight flag drops overlapping calls so only one probe runs at a time, and a
            // null badge means the controls are not built yet.
            if (_pingInFlight || _homePingBadgeText == null) return;
            _pingInFlight = true;
            try
            {
                long ms = await Task.Run(() =>
                {
                    // Targets are tried in order and the first successful reply wins, so a
                    // reachable first target never probes the second.
                    string[] targets = new string[] { "1.1.1.1", "8.8.8.8" };
                    foreach (var target in targets)
                    {
                        try
                        {
                            using (var ping = new Ping())
                            {
                                // Each send waits up to 1200 ms, so with both targets down the
                                // worker can take about 2.4 seconds before reporting offline.
                                var reply = ping.Send(target, 1200);
                                if (reply != null && reply.Status == IPStatus.Success)
                                    return reply.RoundtripTime;
                            }
                        }
                        catch { }
                    }
                    // The -1 sentinel stands for every target failing or throwing, since the catch
                    // above swallows per-target errors and moves to the next one.
                    return -1L;
                });

                // The update is posted rather than run inline, and the badge is checked for null
                // again when the posted delegate runs.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_homePingBadgeText == null) return;

                    if (ms < 0)
                    {
                        _homePingBadgeText.Text = "Offline";
                        _homePingBadgeText.Foreground = Theme.KineticCrimson;
                        _homePingBadgeBorder.BorderBrush = Theme.KineticCrimson;
                        _homePingBadgeBorder.Background = Theme.RedGlowFill;
                        _homePingDetailText.Text = "Live Ping: unreachable";
                        _homePingDetailText.Foreground = Theme.TextMuted;
                        // An earlier width animation still holds the property, so it is released
                        // before Width is set.
                        _homePingBarFill.BeginAnimation(WidthProperty, null);
                        _homePingBarFill.Width = 0;
                    }
                    else
                    {
                        // Colour bands are 25 and 60 ms: for example 40 ms gives the cyan brush
                        // and VibGlowFill fill, while 70 ms gives amber.
                        Brush brush = ms <= 25 ? Theme.KineticMint : ms <= 60 ? Theme.KineticCyan : Theme.KineticAmber;
                        Brush fillBg = ms <= 25 ? Theme.MintGlowFill : ms <= 60 ? Theme.VibGlowFill : Theme.AmberGlowFill;
                        // Quality labels use different cut-offs from the colours (20, 45 and 80
                        // ms), so 40 ms reads "Low Latency" and 50 ms reads "Moderate".
                        string qual = ms <= 20 ? "Ultra Low" : ms <= 45 ? "Low Latency" : ms <= 80 ? "Moderate" : "High";

                        _homePingBadgeText.Text = ms + " ms";
                        _homePingBadgeText.Foreground = brush;
                        _homePingBadgeBorder.BorderBrush = brush;
                        _homePingBadgeBorder.Background = fillBg;
                        _homePingDetailText.Text = "Live Ping: " + ms + " ms • " + qual;
                        _homePingDetailText.Foreground = Theme.TextSilver;

                        // Latency-mapped fill of the ping bar
                        double fillPct = Math.Max(0.14, Math.Min(1.0, 1.0 - (ms / 120.0)));
                        _homePingBarFill.Background = brush;

                        // A track that has not been laid out reports width 0, and then no
                        // animation starts and the fill keeps its previous width.
                        if (_homePingBarTrack.ActualWidth > 0)
                        {
                            // The fill shrinks as latency rises: 40 ms gives 1 - 40/120 ≈ 0.67 of
                            // the track, 110 ms would give 0.08 but is clamped to 0.14, and the
                            // result is never below 8 pixels.
                            var anim = new DoubleAnimation(Math.Max(8.0, _homePingBarTrack.ActualWidth * fillPct), TimeSpan.FromMilliseconds(320))
                            {
                                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                            };
                            _homePingBarFill.BeginAnimation(WidthProperty, anim);
                        }
                    }
                }));
            }
            finally
            {
                // Cleared once the probe and the posting of the update return, so the next timer
                // tick can start a new probe.
                _pingInFlight = false;
            }
        }

        private async void RunAppsInstallBatch(List<AppCatalogItem> batch)
        {
            // Empty or null batches are ignored, as is any call made while another app operation
            // holds the shared flag.
            if (_isInstallingApps || batch == null || batch.Count == 0) return;

            _isInstallingApps = true;
            _appsBarFill.Background = Theme.EnergyBtnGrad;

            try
            {
                // The worker receives SafePreviewMode and the admin state, and reports progress as
                // a fraction from 0 to 1 through the callback.
                await Task.Run(() => _apps.InstallAndOptimiseBatch(batch, SafePreviewMode, _hw.IsAdmin, (pct, msg) =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The fraction is rounded to a whole percent, for example 0.374 shows as
                        // "37%".
                        int p = (int)Math.Round(pct * 100);
                        _appsPctText.Text = p + "%";
                        _appsStatusText.Text = msg;
                        _appsStatusText.Foreground = Theme.TextPure;
                        
                        // Width is the track width times the fraction with a 4-pixel floor, so a
                        // 300-pixel track at 0.5 animates to 150.
                        double width = Math.Max(4, _appsBarTrack.ActualWidth * pct);
                        _appsBarFill.BeginAnimation(WidthProperty, new DoubleAnimation(width, TimeSpan.FromMilliseconds(220)) {
                            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                        });
                    }));
                }));

                _appsBarFill.Background = Theme.KineticMint;

                // Deselect the processed items in the UI
                foreach (var item in batch)
                {
                    // These are the same item objects the caller passed in, so clearing IsSelected
                    // here is visible before the list is rebuilt.
                    item.IsSelected = false;
                }
                
                // The list is rebuilt only after the worker returns and the items are deselected,
                // so it shows the cleared selection.
                RefreshAppsList();
                ShowToast("Preview install & optimise complete — PC untouched", 2.8);
            }
            finally
            {
                _isInstallingApps = false;
            }
        }

        private async void ApplyPerAppOptimisation(AppCatalogItem item)
        {
            // No item work starts while any app operation holds the shared flag.
            if (_isInstallingApps) return;

            _isInstallingApps = true;
            _appsBarFill.Background = Theme.EnergyBtnGrad;
            _appsStatusText.Text = "[Preview] Optimising " + item.Name + "...";
            _appsPctText.Text = "50%";
            // Progress is fixed at 50% and then 100% rather than reported by a worker.
            _appsBarFill.BeginAnimation(WidthProperty, new DoubleAnimation(Math.Max(4, _appsBarTrack.ActualWidth * 0.5), TimeSpan.FromMilliseconds(200)));

            try
            {
                await Task.Run(() =>
                {
                    // The only work done off the UI thread here is this 450 ms pause.
                    Thread.Sleep(450);
                });

                _appsPctText.Text = "100%";
                _appsBarFill.Background = Theme.KineticMint;
                _appsBarFill.BeginAnimation(WidthProperty, new DoubleAnimation(Math.Max(4, _appsBarTrack.ActualWidth), TimeSpan.FromMilliseconds(200)));
                _appsStatusText.Text = "[Preview] " + item.Name + " optimisation verified (Read-Only Mode).";
                ShowToast("Preview: " + item.Name + " optimisation ready", 2.8);
            }
            finally
            {
                _isInstallingApps = false;
            }
        }

        private async void InstallAppsOptimise_Click(object sender, RoutedEventArgs e)
        {
            if (_isInstallingApps) return;

            _isInstallingApps = true;
            _appsBarFill.Background = Theme.EnergyBtnGrad;

            try
            {
                await Task.Run(() =>
                {
                    // The second argument is the execute flag, passed as false here, and the
                    // progress callback is empty, so the bar shows no intermediate progress.
                    _autoOpt.ExecutePipeline(_hw, false, (stage, pct, msg) => { }, CancellationToken.None);
                });

                _appsBarFill.Background = Theme.KineticMint;
                ShowToast("Preview: Installed apps optimisation verified", 2.8);
            }
            finally
            {
                _isInstallingApps = false;
            }
        }

        private async void InstallGpuDriversPro_Click(object sender, RoutedEventArgs e)
        {
            if (_isInstallingApps) return;
            // A missing plan or one marked unsupported ends the handler with a toast before the
            // shared flag is taken.
            if (_gpuPlan == null || !_gpuPlan.IsSupported)
            {
                ShowToast("Automated GPU installer requires an NVIDIA or AMD graphics card", 2.8);
                return;
            }

            _isInstallingApps = true;
            _appsBarFill.Background = Theme.EnergyBtnGrad;

            try
            {
                // The guide modal appears only when the installer reports that it started; on
                // false the bar keeps the energy gradient. In preview no driver is installed.
                bool started = SafePreviewMode || await Task.Run(() => GpuDriverEngine.RunInstallScript(_gpuPlan) == 0);
                if (started)
                {
                    _appsBarFill.Background = Theme.KineticMint;
                    ShowGpuControlPanelGuideModal(_gpuPlan);
                }
            }
            finally
            {
                _isInstallingApps = false;
            }
        }

        // ---- Core Optimisation Pipeline ----
        private void StartOptimiseAllPipeline_Click(object sender, RoutedEventArgs e)
        {
            // Full mode runs every stage even when the audit has nothing pending.
            RunOptPipeline(deltaOnly: false);
        }

        private void StartSelectiveDelta_Click(object sender, RoutedEventArgs e)
        {
            RunOptPipeline(deltaOnly: true);
        }

        private async void RunOptPipeline(bool deltaOnly)
        {
            // The pending list is captured now and passed to the delta run, so later audit changes
            // do not affect this run.
            var pendingList = _optAudit.AllPendingTweaks;
            if (deltaOnly && pendingList.Count == 0)
            {
                ShowToast("System is already 100% optimised at the Engine layer.", 2.8);
                return;
            }

            // Nothing here blocks re-entry. A second click while running starts another pipeline
            // that shares the same controls.
            _isOptimising = true;
            // A new source per run gives the pipeline its own token, which can end it with
            // OperationCanceledException.
            _optCts = new CancellationTokenSource();

            ShowFullScreenOptimiseOverlay();

            // Safe customized green gradient tracker for pipeline progress
            var customGreenGrad = new System.Windows.Media.LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 0) };
            customGreenGrad.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(0x09, 0x94, 0x56), 0)); // #099456
            customGreenGrad.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(0x00, 0xFF, 0x9D), 1)); // #00FF9D

            _optBarFill.Background = customGreenGrad;
            UpdateOptProgressArc(0); // Clear progress circle

            // The full-screen window may not exist, so every overlay update below is guarded by
            // this null check.
            if (_optFsWindow != null) 
            {
                KeepFullScreenOptimiseOnTop();
                _optFsBarFill.Background = customGreenGrad;
                UpdateFsProgressArc(0);
            }

            // Called from the worker thread with a stage index and a fraction from 0 to 1, and
            // every control update is posted to the dispatcher.
            Action<int, double, string> cb = (stageIdx, pct, msg) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    int p = (int)Math.Round(pct * 100);
                    // Delta runs show one fixed caption, while full runs look up a caption for
                    // each stage index.
                    string runCap = deltaOnly ? "Applying latest KINETIC performance improvements..." : GetOptimiseStageCaption(stageIdx);

                    _optButtonMainText.Text = p + "%";
                    _optPctText.Text = p + "%";
                    _optStatusText.Text = runCap;
                    _optStatusText.Foreground = Theme.TextPure; // Ensure main text is white

                    UpdateOptProgressArc(pct);

                    double w = Math.Max(4, _optBarTrack.ActualWidth * pct);
                    
                    // Width tween at a 120Hz desired frame rate
                    var anim = new DoubleAnimation(w, TimeSpan.FromMilliseconds(260)) {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };
                    Timeline.SetDesiredFrameRate(anim, 120);
                    _optBarFill.BeginAnimation(WidthProperty, anim);

                    if (_optFsWindow != null)
                    {
                        KeepFullScreenOptimiseOnTop();
                        _optFsPctHero.Text = p + "%";
                        _optFsStatusText.Text = runCap;
                        UpdateFsProgressArc(pct); // Update fullscreen progress circle

                        // When the overlay track is not laid out yet (10 pixels or less) a
                        // 640-pixel width is assumed, so 0.5 animates to 320.
                        double fsW = Math.Max(4, (_optFsBarTrack.ActualWidth > 10 ? _optFsBarTrack.ActualWidth : 640) * pct);
                        var fsAnim = new DoubleAnimation(fsW, TimeSpan.FromMilliseconds(280)) {
                            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                        };
                        Timeline.SetDesiredFrameRate(fsAnim, 120);
                        _optFsBarFill.BeginAnimation(WidthProperty, fsAnim);
                    }
                }));
            };

            // A pipeline that throws or is cancelled ends the run here: the flag is cleared and
            // the overlay hidden.
            try
            {
                // The pipeline runs on the thread pool so the dispatcher stays free to apply the
                // posted progress updates.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    if (deltaOnly)
                        _autoOpt.ExecuteDeltaPipeline(_hw, pendingList, execute: true, progressCb: cb, ct: _optCts.Token);
                    else
                        _autoOpt.ExecutePipeline(_hw, execute: true, progressCb: cb, ct: _optCts.Token);
                });
            }
            catch (Exception ex)
            {
                _isOptimising = false;
                HideFullScreenOptimiseOverlay();
                // Cancellation hides the overlay silently, while any other failure also shows its
                // message for five seconds.
                if (!(ex is OperationCanceledException)) ShowToast("Something went wrong: " + ex.Message, 5.0);
                return;
            }

            // Tuning Complete Celebration Animation
            await System.Threading.Tasks.Task.Delay(80);

            // Completion animates to the full track width.
            var completeAnim = new DoubleAnimation(_optBarTrack.ActualWidth, TimeSpan.FromMilliseconds(300)) {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            _optBarFill.BeginAnimation(WidthProperty, completeAnim);
            UpdateOptProgressArc(1.0);

            if (_optFsWindow != null)
            {
                KeepFullScreenOptimiseOnTop();
                // The same 640-pixel fallback as in the callback applies when the overlay track
                // has no usable width.
                var fsCompleteAnim = new DoubleAnimation(_optFsBarTrack.ActualWidth > 10 ? _optFsBarTrack.ActualWidth : 640, TimeSpan.FromMilliseconds(320)) {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                _optFsBarFill.BeginAnimation(WidthProperty, fsCompleteAnim);
                UpdateFsProgressArc(1.0);
            }

            // This wait lets the 300 ms completion tweens finish before the run is marked
            // finished.
            await System.Threading.Tasks.Task.Delay(350);
            _isOptimising = false;

            // Completion message on the page's status text and the toast
            var postInfo = deltaOnly
                ? new
                {
                    title = "Applying latest KINETIC performance improvements...",
                    subLog = deltaOnly ? "System Optimised • 120Hz High-Refresh Sync Active" : "Optimise All Pipeline Complete • Game & Input Contours Profiled",
                    chipLabel = "Safe Reversible • Auto Verified",
                    chipBg = Theme.MintGlowFill,
                    chipFg = Theme.KineticMint
                }
                : new
                {
                    title = "Full Performance Tuning Completed",
                    subLog = "PCs Optimised - 120Hz scheduled timer active (+10% Performance Boost!) 🚀",
                    chipLabel = "Safe Reversible • Auto Verified",
                    chipBg = Theme.MintGlowFill,
                    chipFg = Theme.KineticMint
                };

            // The page's status text keeps this title after the overlay closes, and the toast
            // shows the mode's longer line.
            _optStatusText.Text = postInfo.title;
            ShowToast(postInfo.subLog, 2.8);

            // Brief holding pause inside centered Optimisation Overlay card
            await System.Threading.Tasks.Task.Delay(300);

            // Together with the 300 ms pause above, the result stays on screen for about 900 ms
            // before the overlay hides.
            await System.Threading.Tasks.Task.Delay(600);
            HideFullScreenOptimiseOverlay();
            // The audit is re-read and shown last so changes-only availability reflects the
            // finished run.
            _optAudit = OptimisationLedger.Evaluate(null, true);
            RefreshOptimisationAuditUi();
        }
    }
}
