/*
 * Handles the window's action buttons, mostly as previews that animate or toast without applying
 * changes. The optimisation run sets a busy flag and a fresh cancellation source, animates the orb
 * and overlay, and waits about 3.5 seconds on a worker thread. It then shows completion, re-audits
 * through OptimisationLedger and refreshes the audit UI. Repair, clean and scan work runs on
 * worker threads, and repair progress is marshalled back through the dispatcher. Licence actions
 * await LicenceManager calls and always end with UpdateLicenceUI.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace KineticApp
{
    public partial class MainWindow : Window
    {

        private async void RunOptimisation(bool deltaOnly)
        {
            // Re-entry guard: the flag is set below and cleared both after the re-audit and in the
            // finally block, so a second click during a run does nothing.
            if (_isOptimising) return;
            // With no audit yet, the empty list forces runDelta to false, so the full-run wording
            // is used.
            var pendingList = _optAudit != null ? _optAudit.AllPendingTweaks : new System.Collections.Generic.List<OptimisationTweakDef>();
            // runDelta only chooses the status and toast texts; for example, deltaOnly true with 0
            // pending tweaks still shows the full-run messages.
            bool runDelta = deltaOnly && pendingList.Count > 0;
            _isOptimising = true;
            // A new token source is created each run, and the worker loop polls it to stop early.
            _optCts = new CancellationTokenSource();
            AnimateCoreScale(0.93, 90);
            // The 95 ms pause lets the 0.93 press-in step play before the 1.015 overshoot starts.
            await Task.Delay(95);
            AnimateCoreScale(1.015, 220);

            // Full-screen optimise overlay
            ShowFullScreenOptimiseOverlay();

            // Start effects on the optimise orb
            StartOptimiseOrbIdleSpin(true);
            SetOptimisePulseWaves(true, new SolidColorBrush(Color.FromRgb(0xE8, 0x79, 0xF9))); // magenta pulse

            if (_optAura != null) _optAura.Fill = new RadialGradientBrush(Color.FromArgb(140, 168, 85, 247), Color.FromArgb(0, 8, 9, 14));
            _optButtonMainText.Text = "0%";
            _optButtonSubText.Text = "Previewing";
            _optCoreButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE8, 0x79, 0xF9));

            var progressBrush = new LinearGradientBrush(Color.FromRgb(0xA8, 0x55, 0xF7), Color.FromRgb(0x38, 0xBD, 0xF8), 0);
            _optBarFill.Background = progressBrush;
            _optProgressArc.Stroke = progressBrush;

            try
            {
                // Nothing is applied here: the worker only loops for about 3.5 s, sleeping 35 ms
                // between checks, so a cancel is noticed within roughly one sleep and surfaces as
                // OperationCanceledException.
                await Task.Run(() =>
                {
                    var start = DateTime.Now;
                    while ((DateTime.Now - start).TotalSeconds < 3.5)
                    {
                        if (_optCts.IsCancellationRequested) throw new OperationCanceledException();
                        Thread.Sleep(35);
                    }
                });

                // Reveal full 100% / Complete on hero overlay
                if (_optFsWindow != null)
                {
                    // Raises the overlay again before the completion texts and the full arc are
                    // written.
                    KeepFullScreenOptimiseOnTop();
                    _optFsPctHero.Text = "100%";
                    _optFsSubLabel.Text = "COMPLETE";
                    _optFsSubLabel.Foreground = Theme.KineticMint;
                    _optFsCoreCircle.BorderBrush = Theme.KineticMint;
                    _optFsProgressArc.Stroke = Theme.KineticMint;
                    _optFsBarFill.Background = Theme.KineticMint;
                    _optFsStatusText.Text = runDelta ? "Latest KINETIC improvements applied cleanly!" : "Optimisation complete — restart your PC to apply all settings.";
                    UpdateFsProgressArc(1.0);

                    // The completion hero stays visible for 1.4 s before the overlay is hidden.
                    await Task.Delay(1400);
                    HideFullScreenOptimiseOverlay();
                }

                // Stop orb effects, reveal Complete success
                SetOptimisePulseWaves(false, null);
                AnimateCoreScale(1.0, 260);
                if (_optAura != null) _optAura.Fill = new RadialGradientBrush(Color.FromArgb(105, 34, 197, 94), Color.FromArgb(0, 8, 9, 14));
                _optCoreButton.BorderBrush = Theme.KineticMint;
                _optProgressArc.Stroke = Theme.KineticMint;
                _optBarFill.Background = Theme.KineticMint;

                // Re-evaluate live state after the operation
                _optAudit = OptimisationLedger.Evaluate(null, true);
                // Cleared before the refresh call so RefreshOptimisationAuditUi already sees the
                // run as finished; the finally block clears it again.
                _isOptimising = false;
                RefreshOptimisationAuditUi();

                // "Done" is shown only when the fresh audit reports UpToDate; otherwise the button
                // keeps the "0%" and "Previewing" text set at the start.
                if (_optAudit.State == OptimisationHealthState.UpToDate)
                {
                    _optButtonMainText.Text = "Done";
                    _optButtonSubText.Text = "Run again";
                    _optButtonSubText.Foreground = Theme.KineticMint;
                }

                ShowToast(runDelta ? "Preview: Latest improvements verified (Read-Only Mode)" : "Preview complete — Explorer restarts & prompts to restart PC in live mode", 6.0);
            }
            catch (OperationCanceledException)
            {
                // On cancel only the overlay is hidden here; the pulse waves and idle spin are
                // stopped in the finally block.
                HideFullScreenOptimiseOverlay();
            }
            finally
            {
                // Runs on success, cancel or any other exception, so the busy flag and orb effects
                // never stay on.
                _isOptimising = false;
                SetOptimisePulseWaves(false, null);
                StartOptimiseOrbIdleSpin(false);
            }
        }

        private async void SysRepairButton_Click(object sender, RoutedEventArgs e)
        {
            // Blocks overlapping repair previews; the flag is reset in finally even if the dry run
            // throws.
            if (_isRunningSysRepair) return;
            _isRunningSysRepair = true;
            _sysRepairBarFill.Background = new LinearGradientBrush(Color.FromRgb(0x63, 0x66, 0xF1), Color.FromRgb(0x38, 0xBD, 0xF8), 0);

            try
            {
                // The dry run blocks a worker thread while its progress callbacks update the
                // repair row asynchronously.
                await Task.Run(() => RunSystemRepairSimulated());
                _sysRepairBarFill.Background = Theme.KineticMint;
                _sysRepairPctText.Foreground = Theme.KineticMint;
                ShowToast("Preview complete — DISM → SFC silent sequence verified (PC untouched)", 5.5);
            }
            finally
            {
                _isRunningSysRepair = false;
            }
        }

        /// <summary>
        /// Preview of the DISM → SFC repair: the engine's dry run, with its progress shown on the
        /// repair row. Runs on a worker thread, so the controls are written on the dispatcher.
        /// </summary>
        private void RunSystemRepairSimulated()
        {
            // Each callback is queued with BeginInvoke, so the worker never waits on the UI.
            // Percent rounds the fraction, so 0.456 shows 46%. The width has a 4-pixel floor, so
            // with a 200-pixel track, 0.5 gives 100 and 0 still gives 4.
            _compat.RunSystemIntegrityRepair(true, _hw.IsAdmin, (frac, msg) => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_sysRepairStatusText != null) _sysRepairStatusText.Text = msg;
                if (_sysRepairPctText != null) _sysRepairPctText.Text = (int)Math.Round(frac * 100) + "%";
                if (_sysRepairBarFill != null && _sysRepairBarTrack != null) _sysRepairBarFill.Width = Math.Max(4, _sysRepairBarTrack.ActualWidth * frac);
            })));
        }

        private async void RunCleanerScanAsync(bool silent)
        {
            // Silent scans, such as the one after cleaning, skip the placeholder text and the
            // result toast.
            if (!silent && _cleanBigBytes != null) _cleanBigBytes.Text = "Scanning...";
            long bytes = await Task.Run(() => _cleaner.ScanAll());
            // The total is stored before the list is rebuilt, which suggests the rebuild reads it.
            _totalCleanBytes = bytes;
            RebuildCleanerList();
            if (!silent) ShowToast("Scan complete — " + CleanerEngine.FormatBytes(bytes) + " found", 2.8);
        }

        private async void CleanerCleanButton_Click(object sender, RoutedEventArgs e)
        {
            int deleted = 0;
            // The out count is assigned inside the worker lambda and read only after the await, so
            // it holds the value CleanSelected set.
            long freed = await Task.Run(() => _cleaner.CleanSelected(out deleted));
            ShowToast(string.Format("Freed {0} ({1:N0} files)", CleanerEngine.FormatBytes(freed), deleted), 2.8);
            // Not awaited; the rescan refreshes the list in the background after the toast.
            RunCleanerScanAsync(true);
        }

        private async void CreateRestorePointButton_Click(object sender, RoutedEventArgs e)
        {
            // Preview stub: only a toast is shown, and nothing is awaited.
            ShowToast("Preview Mode — Restore Point creation paused", 2.8);
        }

        private async void RestartExplorerButton_Click(object sender, RoutedEventArgs e)
        {
            // Preview stub: Explorer is not touched.
            ShowToast("Preview Mode — Restart Explorer simulated", 2.8);
        }

        private async void ResetKineticSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Preview stub: no settings are reset.
            ShowToast("Preview Mode — Your PC settings were not modified", 2.8);
        }

        private async void LicSaveButton_Click(KineticInput keyBox, TextBlock licSubTxt)
        {
            // A null key becomes an empty string, and surrounding whitespace is trimmed before
            // activation.
            var key = (keyBox.Text ?? "").Trim();
            licSubTxt.Text = "Verifying licence key over HTTPS...";
            var email = _session != null ? _session.Email : null;
            // No cancellation is possible, so the label stays on the verifying text until the call
            // returns.
            var result = await LicenceManager.ActivateKeyAsync(key, _session, _hw, CancellationToken.None, null, null, null, false, null, email);
            if (result.Success && result.State != null)
            {
                keyBox.Text = "";
                // The expiry is cut to at most its first 10 characters, so a 25-character value
                // shows 10 and a shorter one shows whole. An empty or null value reads Lifetime.
                licSubTxt.Text = string.Format("{0}  •  {1} of {2} devices active  •  {3}",
                    result.State.KeyHint, result.State.ActiveDevices, result.State.MaxDevices,
                    string.IsNullOrEmpty(result.State.ExpiresAtUtc) ? "Lifetime" : "Expires " + result.State.ExpiresAtUtc.Substring(0, Math.Min(10, result.State.ExpiresAtUtc.Length)));
                ShowToast(result.Message, 4.0);
            }
            else
            {
                // On failure the key box keeps its text, so the user can correct it.
                licSubTxt.Text = result.Message;
                ShowToast(result.Message, 4.5);
            }
            // Runs after both outcomes so the rest of the licence UI matches the new state.
            UpdateLicenceUI();
        }

        private async void LicRefreshButton_Click(TextBlock licSubTxt)
        {
            licSubTxt.Text = "Contacting KINETIC licence authority...";
            var result = await LicenceManager.VerifyOnlineAsync(_session, _hw, CancellationToken.None);
            // The success text upper-cases the licence type and shows the device count; otherwise
            // the result message is shown.
            licSubTxt.Text = result.Success && result.State != null
                ? string.Format("Verified: {0} ({1} of {2} devices active)", result.State.LicenceType.ToUpperInvariant(), result.State.ActiveDevices, result.State.MaxDevices)
                : result.Message;
            ShowToast(result.Message, 3.8);
            UpdateLicenceUI();
        }

        private async void LicDeactivateButton_Click(TextBlock licSubTxt)
        {
            // Only the returned message is used; the session and hardware objects are not passed.
            var result = await LicenceManager.DeactivateCurrentDeviceAsync(CancellationToken.None);
            licSubTxt.Text = result.Message;
            ShowToast(result.Message, 3.8);
            UpdateLicenceUI();
        }

        private void UpdateChannel_Changed(object sender, SelectionChangedEventArgs e)
        {
            var cb = sender as ComboBox;
            // Index 1 means beta; any other index, including -1 for no selection, means stable.
            _updateState.Channel = (cb.SelectedIndex == 1) ? "beta" : "stable";
            // The channel is saved before the toast and the update check, so the check runs
            // against the saved choice.
            _updateState.Save();
            ShowToast("Update channel switched to " + (_updateState.Channel == "beta" ? "Beta" : "Stable"), 2.8);
            // Not awaited; the update check runs in the background after the channel switch.
            RunUpdateCheckAsync(true);
        }
    }
}
