/*
 * Drives two flows for the main window: checking for, downloading and installing application
 * updates, and signing in through OAuth or a licence key. The update methods share
 * `_isUpdateBusy`, so only one check or verified download runs at a time. They pass state along
 * through `_pendingUpdateManifest` and `_verifiedUpdateZipPath`: a check records the offered
 * manifest, a verified download records the package path, and the install button reads both. The
 * two sign-in handlers share `_pendingOAuthSession`, so a browser sign-in that finds no linked
 * licence can be finished later by entering a key.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;


using System.Security.Principal;
using System.ServiceProcess;

namespace KineticApp
{
    public partial class MainWindow : Window
    {
        private async void RunUpdateCheckAsync(bool userInitiated)
        {
            // This guard is shared with DownloadAndVerifyUpdateAsync, so a check cannot start
            // while that download is running, and the reverse. A second request while busy is
            // dropped, not queued.
            if (_isUpdateBusy) return;
            _isUpdateBusy = true;
            try
            {
                if (_updStatusTxt != null) _updStatusTxt.Text = "Status: Checking Cloudflare update API (" + _updateState.Channel + ")...";

                var result = await UpdateManager.CheckForUpdateAsync(_updateState, CancellationToken.None);
                // Saving happens before any status branch, so what the check recorded in
                // `_updateState` is persisted whether it found an update or reported a failure;
                // only a thrown exception skips it.
                _updateState.Save();

                if (result.Status == UpdateCheckStatus.ApiUnavailable)
                {
                    if (_updStatusTxt != null) _updStatusTxt.Text = "Status: Update service unavailable (offline or not deployed yet).";
                    if (_updLatestVerTxt != null) _updLatestVerTxt.Text = "Unavailable";
                    if (userInitiated) ShowToast("Update server unreachable — KINETIC will keep working normally.", 3.5);
                    return;
                }
                if (result.Status == UpdateCheckStatus.VerificationFailed)
                {
                    if (_updStatusTxt != null) _updStatusTxt.Text = "Status: Security check failed — " + result.Message;
                    if (userInitiated) ShowToast("Update rejected: " + result.Message, 4.5);
                    return;
                }

                // A manifest can come back even when the app is up to date, so the latest-version
                // label is filled in before the up-to-date branch.
                if (result.Manifest != null && _updLatestVerTxt != null)
                    _updLatestVerTxt.Text = "v" + result.Manifest.version;

                if (result.Status == UpdateCheckStatus.UpToDate)
                {
                    if (_settingsUpdateDot != null) _settingsUpdateDot.Visibility = Visibility.Collapsed;
                    if (_updStatusTxt != null) _updStatusTxt.Text = "Status: Up to date (v" + result.CurrentVersion + ").";
                    if (_updInstallBtn != null) _updInstallBtn.Visibility = Visibility.Collapsed;
                    if (result.Manifest != null && _updNotesTxt != null)
                    {
                        // Blank release notes leave the notes text as it was instead of showing an
                        // empty "v1.2 — " line.
                        if (!String.IsNullOrWhiteSpace(result.Manifest.release_notes))
                            _updNotesTxt.Text = "v" + result.Manifest.version + " — " + result.Manifest.release_notes;
                    }
                    if (userInitiated) ShowToast("KINETIC is up to date (v" + result.CurrentVersion + ")", 3);
                    return;
                }

                // Update available.
                _pendingUpdateManifest = result.Manifest;
                // Clearing the path stops the install button from reusing a package verified for
                // an earlier manifest; it must be downloaded and verified again.
                _verifiedUpdateZipPath = "";
                // For example, a `package_size` of 5,242,880 bytes gives 5.0, shown as "5.00 MB"
                // in the banner.
                double mb = result.Manifest.package_size / (1024.0 * 1024.0);
                string sizeLbl = mb.ToString("0.00") + " MB";

                if (_settingsUpdateDot != null)
                {
                    // Amber marks a mandatory update and cyan an optional one, so the settings dot
                    // shows urgency before the panel is opened.
                    _settingsUpdateDot.Fill = result.EffectiveMandatory ? Theme.KineticAmber : Theme.KineticCyan;
                    _settingsUpdateDot.Visibility = Visibility.Visible;
                }
                SyncSettingsUpdateUiFromPending();
                ShowToast("New KINETIC update v" + result.Manifest.version + " is available!", 4.5);

                if (result.EffectiveMandatory)
                {
                    // Mandatory: blocking modal + auto-download
                    ShowMandatoryUpdateModal(result.Manifest);
                    // The flag is cleared first so a check can run again once this one has
                    // handed over to the download.
                    _isUpdateBusy = false;
                    await DownloadAndPrepareUpdateAsync(result.Manifest, false);
                }
                else
                {
                    if (_updBanner != null && _updBannerText != null)
                    {
                        _updBannerText.Text = String.Format("KINETIC v{0} is available ({1})", result.Manifest.version, sizeLbl);
                        // With auto-update on, the button already reads "Downloading..." because
                        // the download starts just below without a click.
                        _updBannerActionBtn.ButtonText = _updateState.AutoUpdateEnabled ? "Downloading..." : "Update Now";
                        _updBanner.Visibility = Visibility.Visible;
                    }

                    if (_updateState.AutoUpdateEnabled)
                    {
                        // The flag is cleared for the same reason as the mandatory path.
                        _isUpdateBusy = false;
                        await DownloadAndPrepareUpdateAsync(result.Manifest, false);
                    }
                }
            }
            catch (Exception ex)
            {
                if (_updStatusTxt != null) _updStatusTxt.Text = "Status: Update check failed — " + ex.Message;
                if (userInitiated) ShowToast("Update check failed: " + ex.Message, 3.5);
            }
            finally
            {
                // This also runs after the awaited download returns, on every early return and
                // after a caught exception, so the flag never stays set.
                _isUpdateBusy = false;
            }
        }

        /// <summary>
        /// Downloads the package and verifies it through `UpdateManager`, then records the verified
        /// file path and switches the panel and banner to an install prompt. It returns silently on
        /// a null manifest or while the busy flag is set. With no catch, an exception reaches the
        /// caller, and the finally still clears the flag.
        /// </summary>
        private async System.Threading.Tasks.Task DownloadAndVerifyUpdateAsync(ReleaseManifest manifest, bool autoInstallWhenVerified)
        {
            if (manifest == null || _isUpdateBusy) return;
            _isUpdateBusy = true;

            try
            {
                if (_updProgTrack != null) _updProgTrack.Visibility = Visibility.Visible;
                if (_updStatusTxt != null) _updStatusTxt.Text = "Status: Downloading v" + manifest.version + "...";

                // The tuple is read as: Item1 for success, Item2 for the verified file path, and
                // Item3 for the message shown on failure.
                Tuple<bool, string, string> verifyResult = await UpdateManager.DownloadAndVerifyPackageAsync(manifest, delegate(DownloadProgressInfo p)
                {
                    // `BeginInvoke` queues each progress update on the window's dispatcher, so the
                    // controls are touched on the UI thread whichever thread reports progress. The
                    // downloader does not wait for the UI to repaint.
                    this.Dispatcher.BeginInvoke(new System.Action(delegate()
                    {
                        double pct = p.Percent;
                        // The `Math.Max` keeps the total shown at least "0.1 MB" when `TotalBytes`
                        // is zero or unknown.
                        string txt = String.Format("Downloading v{0}: {1:0}% ({2:0.0}/{3:0.0} MB)", manifest.version, pct, p.BytesReceived / (1024.0 * 1024.0), Math.Max(0.1, p.TotalBytes / (1024.0 * 1024.0)));
                        if (_updStatusTxt != null) _updStatusTxt.Text = "Status: " + txt;
                        if (_updBannerText != null) _updBannerText.Text = txt;
                        if (_updProgFill != null && _updProgTrack != null)
                            _updProgFill.Width = Math.Max(4, (_updProgTrack.ActualWidth > 10 ? _updProgTrack.ActualWidth : 520) * (pct / 100.0));
                    }));
                }, CancellationToken.None);

                if (!verifyResult.Item1)
                {
                    if (_updStatusTxt != null) _updStatusTxt.Text = "Status: " + verifyResult.Item3;
                    // A failed verification keeps no path, and the banner offers a retry of the
                    // same manifest.
                    if (_updBannerActionBtn != null) _updBannerActionBtn.ButtonText = "Retry Update";
                    ShowToast(verifyResult.Item3, 4.5);
                    return;
                }

                _verifiedUpdateZipPath = verifyResult.Item2;
                if (_updStatusTxt != null) _updStatusTxt.Text = "Status: v" + manifest.version + " verified (ECDSA + SHA-256) — ready to install!";
                if (_updInstallBtn != null)
                {
                    _updInstallBtn.ButtonText = "Install & Restart";
                    _updInstallBtn.Visibility = Visibility.Visible;
                }
                if (_updBannerText != null) _updBannerText.Text = "KINETIC v" + manifest.version + " downloaded & verified — ready to install.";
                if (_updBannerActionBtn != null) _updBannerActionBtn.ButtonText = "Install & Restart";

                // Install only starts after the path is stored and the UI updated, because
                // `InstallVerifiedUpdate` is also the path taken from the install button.
                if (autoInstallWhenVerified) InstallVerifiedUpdate();
            }
            finally
            {
                _isUpdateBusy = false;
            }
        }

        private async void InstallUpdateBtn_OnClick(object sender, RoutedEventArgs e)
        {
            if (_pendingUpdateManifest == null) return;
            // `File.Exists` also covers a verified package that was deleted after verification; in
            // that case the code falls through to downloading it again.
            if (!String.IsNullOrEmpty(_verifiedUpdateZipPath) && File.Exists(_verifiedUpdateZipPath))
            {
                InstallVerifiedUpdate();
                return;
            }
            // Not downloaded yet — download first.
            await DownloadAndPrepareUpdateAsync(_pendingUpdateManifest, false);
        }

        /// <summary>
        /// `_isSigningIn` ignores repeat clicks while a sign-in is running. The two-minute token
        /// covers both the OAuth sign-in and the licence lookup. Any exception, including
        /// cancellation when the token expires, is reported as cancelled or timed out.
        /// </summary>
        public async void LoginFlow_OnClickAsync(string provider)
        {
            if (_isSigningIn) return;
            _isSigningIn = true;
            _loginStatusText.Text = String.IsNullOrEmpty("https://account.example")
                ? "Signing in with " + provider + " (Preview OAuth)..."
                : "Opening browser for " + provider + " sign-in...";
            _loginStatusText.Foreground = Theme.KineticCyan;

            try
            {
                using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
                {
                    AuthSession session = await AuthManager.SignInWithOAuthAsync(provider, true, cts.Token);
                    if (session != null && session.IsAuthenticated)
                    {
                        _loginStatusText.Text = "Signed in — checking linked KINETIC licence...";
                        _loginStatusText.Foreground = Theme.KineticCyan;
                        // The hardware value `_hw` goes with the session, so the licence lookup is
                        // tied to this machine as well as to the account.
                        var linked = await LicenceManager.ActivateByAccountAsync(session, _hw, cts.Token);
                        if (linked.Success && linked.State != null)
                        {
                            // `ToUpperInvariant` makes the plan name independent of the user's
                            // culture.
                            session.PlanName = linked.State.LicenceType.ToUpperInvariant();
                            _pendingOAuthSession = null;
                            AuthManager.SaveSession(session);
                            CompleteSignIn(session);
                        }
                        else
                        {
                            // The authenticated session is kept instead of dropped.
                            // `KeyActivate_OnClickAsync` then passes it along with the key and
                            // reuses it, and the email box is pre-filled for that step.
                            _pendingOAuthSession = session;
                            if (_loginEmailInput != null && !String.IsNullOrEmpty(session.Email))
                                _loginEmailInput.Text = session.Email;
                            _loginStatusText.Text = linked.Message;
                            _loginStatusText.Foreground = Theme.KineticAmber;
                        }
                    }
                    else
                    {
                        _loginStatusText.Text = provider + " sign-in did not complete. Please try again.";
                        _loginStatusText.Foreground = Theme.KineticAmber;
                    }
                }
            }
            catch
            {
                _loginStatusText.Text = "Sign-in cancelled or timed out.";
                _loginStatusText.Foreground = Theme.KineticAmber;
            }
            finally
            {
                _isSigningIn = false;
            }
        }

        /// <summary>
        /// Activates a licence key against an account email and completes sign-in. It reuses a
        /// pending OAuth session when there is one; otherwise it builds a licence-only session. It
        /// does not use the `_isSigningIn` guard.
        /// </summary>
        private async void KeyActivate_OnClickAsync(KineticInput keyInput)
        {
            string email = _loginEmailInput != null ? (_loginEmailInput.Text ?? "") : "";
            email = email.Trim();
            // This is only a basic format check: any non-empty text containing '@' passes, for
            // example "a@b".
            if (String.IsNullOrEmpty(email) || email.IndexOf('@') < 0)
            {
                _loginStatusText.Text = "Enter the email you used to sign in on account.example along with your licence key.";
                _loginStatusText.Foreground = Theme.KineticAmber;
                return;
            }
            _loginStatusText.Text = "Verifying licence key & account email over HTTPS...";
            _loginStatusText.Foreground = Theme.KineticCyan;

            var r = await LicenceManager.ActivateKeyAsync(keyInput.Text, _pendingOAuthSession, _hw, CancellationToken.None, null, null, null, false, null, email);

            if (!r.Success || r.State == null)
            {
                _loginStatusText.Text = r.Message;
                _loginStatusText.Foreground = Theme.KineticAmber;
                return;
            }

            AuthSession session = _pendingOAuthSession ?? new AuthSession
            {
                Provider = "Licence",
                DisplayName = email.Split('@')[0],
                Email = email,
                AccessToken = "ent_" + r.State.LicenceId,
                Hwid = AuthManager.ComputeHwid(),
                SignedInUtc = DateTime.UtcNow
            };
            // An email already on the OAuth session takes priority; the typed email only fills it
            // when it is empty.
            session.Email = String.IsNullOrEmpty(session.Email) ? email : session.Email;
            session.PlanName = r.State.LicenceType.ToUpperInvariant();
            // Clearing the pending session before saving stops a later key activation from
            // attaching to a session that is already completed.
            _pendingOAuthSession = null;
            AuthManager.SaveSession(session);
            CompleteSignIn(session);
        }
    }
}
