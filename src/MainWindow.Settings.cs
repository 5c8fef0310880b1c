/*
 * Builds the settings page and the update banner, and runs the update flow behind them.
 * BuildSettingsPage stores the update text blocks, progress bar and install button in fields, and
 * BuildUpdateNotificationBanner stores the banner text and button; later methods null-check these
 * fields before writing to them. CheckForUpdatesAsync keeps the returned manifest in
 * _pendingUpdateManifest and refreshes the page and banner from it. DownloadAndPrepareUpdateAsync
 * records the downloaded zip in _verifiedUpdateZipPath, and InstallVerifiedUpdate hands off to the
 * updater and closes the window. The settings button, the banner and the mandatory modal all go
 * through HandleUpdateInstallClickAsync, which picks install or download from this shared state.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace KineticApp
{
    public partial class MainWindow
    {
        // ═════════════════════════════════════════════════════════════════════════
        // VIEW: SETTINGS
        // ═════════════════════════════════════════════════════════════════════════
        UIElement BuildSettingsPage()
        {
            // Root column for the three panels (licence, startup, updates); it is wrapped in a
            // vertically scrolling ScrollViewer at the end.
            var stack = new StackPanel();

            stack.Children.Add(new TextBlock
            {
                Text = "Account & Settings",
                FontFamily = Theme.DisplayFont, FontSize = 24, FontWeight = FontWeights.Bold,
                Foreground = Theme.TextPure
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Manage your KINETIC license and app preferences.",
                FontSize = 13.5, Foreground = Theme.TextSilver, Margin = new Thickness(0, 3, 0, 16)
            });

            var licPanel = new WakandaPanel(14, false) { InnerPadding = new Thickness(22, 18, 22, 18), Margin = new Thickness(0, 0, 0, 14) };
            licPanel.SetHeroMode();

            var lcStack = new StackPanel();
            var lcHeaderGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            lcHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            lcHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var lcStackHost = new StackPanel();
            lcStackHost.Children.Add(new TextBlock { Text = "KINETIC Licence", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure });

            // The licence state is read once, when the page is built; the subtitle and tag shown
            // here reflect that snapshot until the button handlers rewrite them.
            var initState = LicenceManager.LoadState();
            // With a licence id, the subtitle joins the key hint, the device count and the expiry.
            // An empty expiry reads "Lifetime"; otherwise only the first ten characters are kept,
            // so a 25-character timestamp shows its first 10, and a 6-character value is shown
            // whole.
            string subStr = !string.IsNullOrEmpty(initState.LicenceId)
                ? $"{initState.KeyHint}  •  {initState.ActiveDevices} of {initState.MaxDevices} devices active  •  {(string.IsNullOrEmpty(initState.ExpiresAtUtc) ? "Lifetime" : "Expires " + initState.ExpiresAtUtc.Substring(0, Math.Min(10, initState.ExpiresAtUtc.Length)))}"
                : "Enter your KIN-XXXX-XXXX-XXXX-XXXX licence key (always-online ECDSA verified).";

            var licSubTxt = new TextBlock { Text = subStr, FontSize = 12, Foreground = Theme.TextSilver, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };
            lcStackHost.Children.Add(licSubTxt);
            lcHeaderGrid.Children.Add(lcStackHost);

            // Type and status are upper-cased and joined with a bullet; without a licence type the
            // tag reads "Preview Mode".
            string tagText = !string.IsNullOrEmpty(initState.LicenceType)
                ? initState.LicenceType.ToUpperInvariant() + " • " + initState.Status.ToUpperInvariant()
                : "Preview Mode";
            // The tag takes its text at build time; UpdateLicenceUI rewrites it after activation,
            // verification or deactivation.
            var statusTag = Theme.MakeTag(tagText, Theme.KineticMint, Theme.MintGlowFill, Theme.KineticMint);
            // The tag is kept in a field so the licence handlers can reach it after this method
            // returns.
            _settingsLicenceTag = statusTag;
            Grid.SetColumn(statusTag, 1);
            lcHeaderGrid.Children.Add(statusTag);

            lcStack.Children.Add(lcHeaderGrid);

            // Four columns: the key box takes the remaining width, and the three buttons size to
            // their content.
            var licInputGrid = new Grid();
            licInputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            licInputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            licInputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            licInputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The key box starts empty each time the page is built; the saved key is not put back
            // into it.
            var keyBox = new KineticInput("KIN-XXXX-XXXX-XXXX-XXXX") { Text = "" };
            var actBtn = new KineticActionBtn("Activate", ActionStyle.Primary, 12.5) { Margin = new Thickness(10, 0, 0, 0) };
            // Activate, Verify and Deactivate go to the licence server through LicenceManager; each
            // handler writes the outcome to the subtitle and refreshes the licence UI.
            actBtn.Clicked += () => LicSaveButton_Click(keyBox, licSubTxt);

            var verBtn = new KineticActionBtn("Verify", ActionStyle.Ghost, 12) { Margin = new Thickness(8, 0, 0, 0) };
            verBtn.Clicked += () => LicRefreshButton_Click(licSubTxt);

            var deactBtn = new KineticActionBtn("Deactivate PC", ActionStyle.Ghost, 12) { Margin = new Thickness(8, 0, 0, 0) };
            deactBtn.Clicked += () => LicDeactivateButton_Click(licSubTxt);

            licInputGrid.Children.Add(keyBox);
            Grid.SetColumn(actBtn, 1);
            licInputGrid.Children.Add(actBtn);
            Grid.SetColumn(verBtn, 2);
            licInputGrid.Children.Add(verBtn);
            Grid.SetColumn(deactBtn, 3);
            licInputGrid.Children.Add(deactBtn);
            lcStack.Children.Add(licInputGrid);

            licPanel.PanelContent = lcStack;
            stack.Children.Add(licPanel);

            // ── Startup Toggle Panel ──
            var prefPanel = new WakandaPanel(14, false) { InnerPadding = new Thickness(20, 14, 20, 14) };
            var prefGrid = new Grid();
            prefGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            prefGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var prefLabels = new StackPanel();
            prefLabels.Children.Add(new TextBlock { Text = "Start with Windows", FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextPure });
            prefLabels.Children.Add(new TextBlock { Text = "Launch KINETIC automatically when you sign in to Windows.", FontSize = 12.5, Foreground = Theme.TextMuted, Margin = new Thickness(0, 2, 0, 0) });

            prefGrid.Children.Add(prefLabels);

            // The switch starts from the saved config value. Toggled is subscribed after
            // construction, so setting the initial state cannot run the handler.
            var startupSwitch = new KineticSwitch(_cfg.StartWithWindows);
            // In preview the new value is ignored and _cfg.StartWithWindows is not changed, so the
            // switch only affects what is shown until the page is rebuilt.
            startupSwitch.Toggled += (v) => {
                if (SafePreviewMode) { ShowToast("Preview Mode — Startup not modified", 2.8); return; }
                // After writing the setting, the value is read back from the registration rather
                // than copied from v, so _cfg follows what was actually stored.
                AppConfig.SetStartWithWindows(v);
                _cfg.StartWithWindows = AppConfig.IsStartWithWindowsRegistered();
            };
            Grid.SetColumn(startupSwitch, 1);
            prefGrid.Children.Add(startupSwitch);

            prefPanel.PanelContent = prefGrid;
            prefPanel.Margin = new Thickness(0, 0, 0, 14);
            stack.Children.Add(prefPanel);

            // ── Software Updates & Management Panel ──
            var updPanel = new WakandaPanel(14, false) { InnerPadding = new Thickness(22, 18, 22, 18) };
            var updCS = new StackPanel();

            var updHeaderGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            updHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            updHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var updStackHost = new StackPanel();
            updStackHost.Children.Add(new TextBlock { Text = "Software Updates", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure });
            updStackHost.Children.Add(new TextBlock { Text = "Cryptographically signed HTTPS releases delivered automatically via Cloudflare R2.", FontSize = 12, Foreground = Theme.TextMuted, Margin = new Thickness(0, 2, 0, 0) });
            updHeaderGrid.Children.Add(updStackHost);

            var settingsActionHost = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var checkBtn = new KineticActionBtn("Check for Updates", ActionStyle.Ghost, 12) { MinHeight = 30, Margin = new Thickness(0, 0, 8, 0) };
            checkBtn.Clicked += () => { RunUpdateCheckAsync(true); };

            // Hidden until SyncSettingsUpdateUiFromPending or a finished download makes it visible
            // and sets its text.
            _updInstallBtn = new KineticActionBtn("Download & Install", ActionStyle.Primary, 12) { MinHeight = 30, Visibility = Visibility.Collapsed };
            _updInstallBtn.Clicked += () => { HandleUpdateInstallClickAsync(); };

            settingsActionHost.Children.Add(checkBtn);
            settingsActionHost.Children.Add(_updInstallBtn);
            Grid.SetColumn(settingsActionHost, 1);
            updHeaderGrid.Children.Add(settingsActionHost);
            updCS.Children.Add(updHeaderGrid);

            var statGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            statGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The three tiles share one grid; each helper call returns the value text block so
            // later update code can rewrite it.
            _updCurVerTxt = MakeUpdateStatTile(statGrid, 0, "INSTALLED VERSION", "v" + UpdateManager.GetCurrentVersion(), Theme.KineticCyan);
            // Shows the last installed version from saved state, or "Checking..." when none is
            // stored, until SyncSettingsUpdateUiFromPending or the no-update branch of
            // CheckForUpdatesAsync replaces it.
            _updLatestVerTxt = MakeUpdateStatTile(statGrid, 1, "LATEST AVAILABLE", string.IsNullOrEmpty(_updateState.LastInstalledVersion) ? "Checking..." : "v" + _updateState.LastInstalledVersion, Theme.TextPure);

            string lastUpdStr = "Never";
            DateTime lastDt;
            // Both an empty value and an unparsable value keep "Never". A parsed time is shown in
            // local time as year-month-day hour:minute.
            if (!string.IsNullOrEmpty(_updateState.LastSuccessfulUpdateUtc) && DateTime.TryParse(_updateState.LastSuccessfulUpdateUtc, out lastDt))
            {
                lastUpdStr = lastDt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }
            _updLastDateTxt = MakeUpdateStatTile(statGrid, 2, "LAST SUCCESSFUL UPDATE", lastUpdStr, Theme.TextSilver);
            updCS.Children.Add(statGrid);

            var preferenceRow = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            preferenceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            preferenceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            preferenceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var chHost = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            chHost.Children.Add(new TextBlock { Text = "Update Channel:", FontSize = 12.5, Foreground = Theme.TextSilver, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            var chBox = new ComboBox { Width = 178, Height = 28, FontSize = 12 };
            chBox.Items.Add("Stable (Recommended)");
            chBox.Items.Add("Beta (Early Access)");
            // Only "beta" (any case) selects index 1; any other stored channel, including empty,
            // shows Stable. The index is set before SelectionChanged is subscribed, so this
            // initial selection does not save or re-check.
            chBox.SelectedIndex = string.Equals(_updateState.Channel, "beta", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // Changing the channel persists it before re-checking, so the check reads the new
            // channel from _updateState.
            chBox.SelectionChanged += (s, e) => {
                // Index 1 maps back to "beta" and every other index to "stable", the same pair
                // used to set the initial selection.
                _updateState.Channel = chBox.SelectedIndex == 1 ? "beta" : "stable";
                _updateState.Save();
                RunUpdateCheckAsync(true);
            };
            chHost.Children.Add(chBox);
            preferenceRow.Children.Add(chHost);

            var autoHost = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var autoLabels = new StackPanel { Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            autoLabels.Children.Add(new TextBlock { Text = "Automatic Updates", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextPure, HorizontalAlignment = HorizontalAlignment.Right });
            autoLabels.Children.Add(new TextBlock { Text = "Mandatory security updates are always enforced", FontSize = 10.5, Foreground = Theme.TextMuted, HorizontalAlignment = HorizontalAlignment.Right });
            autoHost.Children.Add(autoLabels);

            var autoSwitch = new KineticSwitch(_updateState.AutoUpdateEnabled);
            autoSwitch.Toggled += (v) => {
                // The flag is saved immediately, so CheckForUpdatesAsync and
                // DownloadAndPrepareUpdateAsync read the new value on their next run.
                _updateState.AutoUpdateEnabled = v;
                _updateState.Save();
                ShowToast(v ? "Automatic updates enabled" : "Automatic updates disabled (mandatory security updates still apply)", 2.8);
            };
            autoHost.Children.Add(autoSwitch);
            Grid.SetColumn(autoHost, 2);
            preferenceRow.Children.Add(autoHost);

            updCS.Children.Add(preferenceRow);

            _updStatusTxt = new TextBlock { Text = "Status: Ready", FontFamily = Theme.MonoFont, FontSize = 11.5, Foreground = Theme.TextSilver, Margin = new Thickness(0, 0, 0, 6) };
            updCS.Children.Add(_updStatusTxt);

            // The track is collapsed until a download starts. ClipToBounds keeps the rounded fill
            // inside it.
            _updProgTrack = new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1), ClipToBounds = true, Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
            // Left-aligned with width 0; DownloadAndPrepareUpdateAsync sets the width in units as
            // a fraction of the track width.
            _updProgFill = new Border { Height = 6, Width = 0, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Background = Theme.KineticCyan };
            _updProgTrack.Child = _updProgFill;
            updCS.Children.Add(_updProgTrack);

            _updNotesTxt = new TextBlock { Text = "Release notes will appear here when a new version is detected.", FontSize = 11.8, Foreground = Theme.TextMuted, TextWrapping = TextWrapping.Wrap };
            updCS.Children.Add(new Border { Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 9, 12, 9), Child = _updNotesTxt });

            updPanel.PanelContent = updCS;
            stack.Children.Add(updPanel);

            return new ScrollViewer
            {
                Content = stack,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
        }

        /// <summary>
        /// Adds one bordered title/value tile to column col of host and returns the value TextBlock
        /// so the caller can update it later. The margin puts no outer gap at the ends: col 0 gets
        /// 0 left and 6 right, col 1 gets 6 on both sides, col 2 gets 6 left and 0 right, leaving
        /// 12 units between neighbouring tiles.
        /// </summary>
        private static TextBlock MakeUpdateStatTile(Grid host, int col, string title, string initialVal, Brush valBrush)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = title, FontFamily = Theme.MonoFont, FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextMuted });
            var valueText = new TextBlock { Text = initialVal, FontFamily = Theme.MonoFont, FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = valBrush, Margin = new Thickness(0, 3, 0, 0) };
            sp.Children.Add(valueText);
            var bdr = new Border
            {
                Background = Theme.SurfaceRecess,
                BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(col == 0 ? 0 : 6, 0, col == 2 ? 0 : 6, 0),
                Child = sp
            };
            Grid.SetColumn(bdr, col);
            host.Children.Add(bdr);
            return valueText;
        }

        /// <summary>
        /// Creates the update banner collapsed and stores its text and action button in fields as a
        /// side effect. The Later handler hides _updBanner rather than the returned Border, so the
        /// caller has to store the result in that field.
        /// </summary>
        private Border BuildUpdateNotificationBanner()
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _updBannerText = new TextBlock
            {
                FontFamily = Theme.BodyFont, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = Theme.TextPure, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0)
            };
            g.Children.Add(_updBannerText);

            _updBannerActionBtn = new KineticActionBtn("Update Now", ActionStyle.Primary, 11.5) { MinHeight = 28, Margin = new Thickness(0, 0, 8, 0) };
            // Uses the same install handler as the settings button and the mandatory modal, so all
            // three follow the same download-or-install choice.
            _updBannerActionBtn.Clicked += () => { HandleUpdateInstallClickAsync(); };
            Grid.SetColumn(_updBannerActionBtn, 1);
            g.Children.Add(_updBannerActionBtn);

            var dismissBtn = new KineticActionBtn("Later", ActionStyle.Ghost, 11.5) { MinHeight = 28 };
            // Only hides the banner; the pending manifest and any downloaded zip stay, so the
            // settings button still works.
            dismissBtn.Clicked += () => { if (_updBanner != null) _updBanner.Visibility = Visibility.Collapsed; };
            Grid.SetColumn(dismissBtn, 2);
            g.Children.Add(dismissBtn);

            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(245, 17, 20, 34)),
                BorderBrush = Theme.KineticCyan, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 8, 12, 8), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed,
                Child = g
            };
        }

        /// <summary>
        /// Copies _pendingUpdateManifest into the settings tiles, status, notes and install button.
        /// It does nothing when no update is pending. Each control is null-checked because the
        /// settings page may not have been built yet.
        /// </summary>
        private void SyncSettingsUpdateUiFromPending()
        {
            if (_pendingUpdateManifest == null) return;
            // package_size is in bytes; dividing by 1048576 gives MiB. For example, 5242880 bytes
            // gives "5.00 MB".
            double mb = _pendingUpdateManifest.package_size / 1048576.0;
            string sizeStr = mb.ToString("0.00") + " MB";

            if (_updLatestVerTxt != null)
                _updLatestVerTxt.Text = "v" + _pendingUpdateManifest.version;

            if (_updNotesTxt != null)
                _updNotesTxt.Text = string.Format("v{0} ({1}) — {2}", _pendingUpdateManifest.version, _pendingUpdateManifest.channel.ToUpperInvariant(), _pendingUpdateManifest.release_notes);

            // A path alone is not enough: the file must still exist, so a cached zip that was
            // deleted falls back to the download wording.
            bool isVerified = !string.IsNullOrEmpty(_verifiedUpdateZipPath) && File.Exists(_verifiedUpdateZipPath);
            if (_updStatusTxt != null)
            {
                _updStatusTxt.Text = isVerified
                    ? "Status: v" + _pendingUpdateManifest.version + " verified — ready to install!"
                    : string.Format("Status: Update v{0} available ({1}).", _pendingUpdateManifest.version, sizeStr);
            }

            if (_updInstallBtn != null)
            {
                // Two labels: "Install & Restart" for a verified zip on disk, otherwise the
                // download label with the version, for example "Download & Install v2.1".
                _updInstallBtn.ButtonText = isVerified ? "Install & Restart" : "Download & Install v" + _pendingUpdateManifest.version;
                _updInstallBtn.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// async void, so every failure has to be handled in the catch below. userInitiated only
        /// controls feedback: background checks that find nothing, or that fail, change no text and
        /// show no toast.
        /// </summary>
        private async void CheckForUpdatesAsync(bool userInitiated)
        {
            try
            {
                var manifest = await UpdateManager.CheckLatestManifestAsync(_updateState);
                
                if (manifest != null)
                {
                    // Stored before the UI sync, because SyncSettingsUpdateUiFromPending and later
                    // install clicks read the manifest from this field.
                    _pendingUpdateManifest = manifest;
                    SyncSettingsUpdateUiFromPending();

                    // The settings page has already been updated at this point; without a built
                    // banner, the banner text, the mandatory modal and any automatic download are
                    // all skipped.
                    if (_updBanner == null || _updBannerActionBtn == null)
                        return;

                    _updBanner.Visibility = Visibility.Visible;
                    _updBannerActionBtn.Visibility = Visibility.Visible;

                    double mb = manifest.package_size / 1048576.0;
                    string sizeStr = mb.ToString("0.00") + " MB";

                    // The first ScrollViewer child of _pageHost gets a top margin of 28 while the
                    // banner is shown.
                    var sw = _pageHost.Children.OfType<ScrollViewer>().FirstOrDefault();
                    if (sw != null) sw.Margin = new Thickness(0, 28, 0, 0);

                    // A zip already verified for a pending update is offered for install directly
                    // and is not downloaded again.
                    if (!string.IsNullOrEmpty(_verifiedUpdateZipPath) && File.Exists(_verifiedUpdateZipPath))
                    {
                        _updBannerText.Text = "KINETIC v" + manifest.version + " is ready to install!";
                        _updBannerActionBtn.ButtonText = "Install & Restart";
                    }
                    else
                    {
                        if (manifest.mandatory)
                        {
                            _updBannerText.Text = "MANDATORY UPDATE: Download & Install v" + manifest.version + " now";
                            // The modal is shown whether or not automatic updates are on; with
                            // them on, the download also starts with install after verification
                            // requested.
                            ShowMandatoryUpdateModal(manifest);
                            if (_updateState.AutoUpdateEnabled)
                            {
                                DownloadAndPrepareUpdateAsync(manifest, true);
                            }
                        }
                        else
                        {
                            _updBannerText.Text = string.Format("Update v{0} ({1}) available for download!", manifest.version, sizeStr);
                            _updBannerActionBtn.ButtonText = "Download & Install v" + manifest.version;
                            if (_updateState.AutoUpdateEnabled)
                            {
                                // Passes false, so the download stops at "ready to install" and
                                // waits for a click, unless DownloadAndPrepareUpdateAsync's own
                                // silent rule applies.
                                DownloadAndPrepareUpdateAsync(manifest, false);
                            }
                        }
                    }
                }
                else
                {
                    if (userInitiated)
                    {
                        // Resets the latest tile to the running version and turns the notes mint,
                        // so a stale "Checking..." or old notes text does not stay.
                        if (_updLatestVerTxt != null) _updLatestVerTxt.Text = "v" + UpdateManager.GetCurrentVersion();
                        if (_updStatusTxt != null) _updStatusTxt.Text = "Status: You are on the latest version.";
                        if (_updNotesTxt != null)
                        {
                            _updNotesTxt.Text = "You are running the latest signed version of KINETIC.\nNo updates available.";
                            _updNotesTxt.Foreground = Theme.KineticMint;
                        }
                        ShowToast("You are on the latest version");
                    }
                }
            }
            catch (Exception ex)
            {
                if (userInitiated)
                {
                    // The exception message goes into the notes in amber, and the status line
                    // gives a fixed summary.
                    if (_updStatusTxt != null) _updStatusTxt.Text = "Status: Check failed (offline or service unreachable).";
                    if (_updNotesTxt != null)
                    {
                        _updNotesTxt.Text = "Check failed: " + ex.Message;
                        _updNotesTxt.Foreground = Theme.KineticAmber;
                    }
                    ShowToast("Update check failed");
                }
            }
        }

        /// <summary>
        /// Downloads the package, records it as verified, prepares the helper and optionally
        /// installs. Both buttons are disabled during the download and re-enabled on success or
        /// failure, and a call made while a download runs (the mandatory modal's button, another
        /// check) returns at once, so no parallel download starts.
        /// </summary>
        private async System.Threading.Tasks.Task DownloadAndPrepareUpdateAsync(ReleaseManifest manifest, bool autoInstallWhenVerified)
        {
            // This guard and flag, cleared in finally, make the method refuse to re-enter while a
            // download is running; the check and set are safe because both run on the UI thread
            // before the first await.
            if (_isUpdateDownloading) return;
            _isUpdateDownloading = true;
            try
            {
                if (_updProgTrack != null) _updProgTrack.Visibility = Visibility.Visible;
                if (_updProgFill != null)
                {
                    // ActualWidth can still be 0 because the track was collapsed until the line
                    // above, so widths of 10 or less fall back to 400. The 45% fill shows activity
                    // before the first progress report arrives.
                    double totalW = (_updProgTrack != null) ? _updProgTrack.ActualWidth : 400;
                    if (totalW <= 10) totalW = 400;
                    _updProgFill.Width = totalW * 0.45;
                }

                if (_updStatusTxt != null) _updStatusTxt.Text = "Status: Downloading v" + manifest.version + " artifact via Cloudflare R2...";
                if (_updBannerText != null) _updBannerText.Text = "Downloading v" + manifest.version + " artifact...";
                if (_updInstallBtn != null) _updInstallBtn.IsEnabled = false;
                if (_updBannerActionBtn != null) _updBannerActionBtn.IsEnabled = false;

                string zipPath = await UpdateManager.DownloadPackageAsync(manifest, (downloaded, total) =>
                {
                    // Reports with a total of zero or less are ignored, which avoids a division by
                    // zero; the bar and text then keep their last values.
                    if (_updStatusTxt != null && total > 0)
                    {
                        double pct = (double)downloaded / total;
                        double totalW = (_updProgTrack != null) ? _updProgTrack.ActualWidth : 400;
                        if (totalW <= 10) totalW = 400;
                        // The fill never drops below 12 units. Example: 3 MB of 12 MB gives pct
                        // 0.25, and with a 400-unit track the width is 100; at 1% the width would
                        // be 4, so it is raised to 12.
                        if (_updProgFill != null) _updProgFill.Width = Math.Max(12, totalW * pct);

                        // Byte counts are shown in MiB with one decimal, for example "3.0 / 12.0
                        // MB (25%)".
                        string sizeStr = string.Format("{0} / {1} MB", (downloaded / 1048576.0).ToString("0.0"), (total / 1048576.0).ToString("0.0"));
                        _updStatusTxt.Text = string.Format("Status: Downloading v{0} — {1} ({2}%)", manifest.version, sizeStr, (pct * 100).ToString("0"));
                        if (_updBannerText != null) _updBannerText.Text = string.Format("Downloading v{0} — {1}% complete", manifest.version, (pct * 100).ToString("0"));
                    }
                }, System.Threading.CancellationToken.None);

                // An empty path is treated as a failure, so it takes the same catch path as an
                // exception: the error is shown and the buttons change to Retry Download.
                if (string.IsNullOrEmpty(zipPath))
                {
                    throw new Exception("Failed to download file.");
                }

                if (_updStatusTxt != null) _updStatusTxt.Text = "Status: Verifying cryptographic integrity of v" + manifest.version + "...";
                if (_updBannerText != null) _updBannerText.Text = "Verifying and preparing helper for v" + manifest.version + "...";

                // These two fields are what SyncSettingsUpdateUiFromPending,
                // HandleUpdateInstallClickAsync and InstallVerifiedUpdate test to decide that an
                // install is possible.
                _pendingUpdateManifest = manifest;
                _verifiedUpdateZipPath = zipPath;

                // Saving the downloaded version keeps a record of it in persistent state, which
                // lasts after this window closes.
                _updateState.DownloadedVersion = manifest.version;
                _updateState.Save();

                // A silent helper is prepared only when the update is mandatory and automatic
                // updates are on; the same rule is used again in HandleUpdateInstallClickAsync.
                bool silent = manifest.mandatory && _updateState.AutoUpdateEnabled;
                string batPath = UpdateManager.PrepareUpdate(manifest, zipPath, silent);

                if (_updInstallBtn != null)
                {
                    _updInstallBtn.ButtonText = "Install & Restart";
                    _updInstallBtn.IsEnabled = true;
                    _updInstallBtn.Visibility = Visibility.Visible;
                }
                if (_updBannerActionBtn != null)
                {
                    _updBannerActionBtn.ButtonText = "Install & Restart";
                    _updBannerActionBtn.IsEnabled = true;
                    _updBannerActionBtn.Visibility = Visibility.Visible;
                }

                if (_updStatusTxt != null) _updStatusTxt.Text = "Status: v" + manifest.version + " verified and cached. Ready to install on restart.";
                if (_updBannerText != null) _updBannerText.Text = "KINETIC v" + manifest.version + " is ready to install!";

                ShowToast("Secure download & verification complete!");

                // A mandatory automatic update installs even when the caller passed false.
                if (silent || autoInstallWhenVerified)
                {
                    InstallVerifiedUpdate();
                }
            }
            catch (Exception ex)
            {
                // Both buttons become Retry Download and are enabled again. A click goes through
                // HandleUpdateInstallClickAsync, which downloads again when no zip exists on disk.
                if (_updStatusTxt != null) _updStatusTxt.Text = "Status: Download failed (" + ex.Message + ").";
                if (_updInstallBtn != null)
                {
                    _updInstallBtn.ButtonText = "Retry Download";
                    _updInstallBtn.IsEnabled = true;
                }
                if (_updBannerActionBtn != null)
                {
                    _updBannerActionBtn.ButtonText = "Retry Download";
                    _updBannerActionBtn.IsEnabled = true;
                }
                ShowToast("Download failed: " + ex.Message);
            }
            finally
            {
                _isUpdateDownloading = false;
            }
        }

        /// <summary>
        /// Shared click target for the settings button, the banner and the modal. With no pending
        /// manifest it starts a user-visible check instead. With a verified zip on disk it
        /// installs; otherwise it downloads with install after verification.
        /// </summary>
        private async void HandleUpdateInstallClickAsync()
        {
            if (_pendingUpdateManifest == null)
            {
                ShowToast("No update available. Checking...");
                CheckForUpdatesAsync(true);
                return;
            }

            if (!string.IsNullOrEmpty(_verifiedUpdateZipPath) && File.Exists(_verifiedUpdateZipPath))
            {
                bool silent = _pendingUpdateManifest.mandatory && _updateState.AutoUpdateEnabled;
                // The helper is prepared again from the cached zip, so its silent flag matches the
                // current mandatory and auto-update values before launch.
                UpdateManager.PrepareUpdate(_pendingUpdateManifest, _verifiedUpdateZipPath, silent);
                InstallVerifiedUpdate();
            }
            else
            {
                await DownloadAndPrepareUpdateAsync(_pendingUpdateManifest, true);
            }
        }

        private void InstallVerifiedUpdate()
        {
            // Needs both a manifest and a zip path; otherwise it returns without any message.
            if (_pendingUpdateManifest == null || string.IsNullOrEmpty(_verifiedUpdateZipPath)) return;
            // In preview the download and verification still run, but no updater is started and
            // the window stays open.
            if (SafePreviewMode)
            {
                ShowToast("Preview Mode — Update v" + _pendingUpdateManifest.version + " verified, install handoff paused in preview.", 4.0);
                return;
            }
            // The updater waits for this process to exit, so the window closes once it started.
            string error;
            // On failure LaunchUpdater returns the error text, which is shown for 4.5 seconds, and
            // the window stays open.
            if (UpdateManager.LaunchUpdater(_verifiedUpdateZipPath, _pendingUpdateManifest, true, out error)) Close();
            else ShowToast(error, 4.5);
        }

        private void ShowMandatoryUpdateModal(ReleaseManifest manifest)
        {
            // The modal host may not exist yet; in that case nothing is shown. Clearing it first
            // keeps repeated mandatory checks from stacking panels.
            if (_updMandatoryModal == null) return;
            _updMandatoryModal.Children.Clear();

            var modalPanel = new WakandaPanel(14, false) { Width = 470, InnerPadding = new Thickness(24, 20, 24, 20), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            modalPanel.SetHeroMode();

            var modalStack = new StackPanel();
            modalStack.Children.Add(new TextBlock { Text = "MANDATORY UPDATE REQUIRED", FontFamily = Theme.MonoFont, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Theme.KineticAmber, Margin = new Thickness(0, 0, 0, 6) });
            modalStack.Children.Add(new TextBlock { Text = "KINETIC v" + manifest.version + " is required to continue", FontFamily = Theme.DisplayFont, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, Margin = new Thickness(0, 0, 0, 8) });
            // Release notes that are empty or only whitespace are replaced by a fixed security
            // message.
            modalStack.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(manifest.release_notes) ? "Important security and compatibility update." : manifest.release_notes, FontSize = 12.5, Foreground = Theme.TextSilver, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });

            var mandateBtn = new KineticActionBtn("Download & Install Now", ActionStyle.Primary, 13) { HorizontalAlignment = HorizontalAlignment.Left };
            mandateBtn.Clicked += () => { HandleUpdateInstallClickAsync(); };
            modalStack.Children.Add(mandateBtn);

            modalPanel.PanelContent = modalStack;
            _updMandatoryModal.Children.Add(modalPanel);
            _updMandatoryModal.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// One timer is created on first use and reused. Later calls only change its interval, and
        /// Stop then Start restarts the countdown, so the newest message always gets its full time.
        /// For example, a 2.8 s toast at t=0 followed by another 2.8 s toast at t=2 hides at t=4.8.
        /// </summary>
        private void ShowToast(string msg, double seconds = 2.8)
        {
            _toastText.Text = msg;
            _toastBanner.Visibility = Visibility.Visible;

            if (_toastTimer == null)
            {
                _toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
                _toastTimer.Tick += (s, e) =>
                {
                    // The tick hides the banner and stops the timer, so each Start produces one
                    // hide.
                    _toastBanner.Visibility = Visibility.Collapsed;
                    _toastTimer.Stop();
                };
            }
            else
            {
                _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
            }

            _toastTimer.Stop();
            _toastTimer.Start();
        }

        private void ToggleMaximize()
        {
            // Any state other than Maximized, including Minimized, goes to Maximized; only
            // Maximized goes back to Normal.
            WindowState = (WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;
        }
    }
}
