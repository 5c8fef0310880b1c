/*
 * Builds the shell of the main window: a top bar with the logo, the page navigation, the account
 * pill and the window buttons, plus pages built on first use, a sub-tab strip, the account, avatar
 * and licence displays, cached embedded icons and cards on the modal overlay. BuildTopBar creates
 * the nav items and pill controls and stores them in fields, which later refreshes such as
 * UpdateAccountPillVisual and UpdateLicenceUI write into; every refresh null-checks its targets,
 * so it can run before the profile or settings page exists. UpdateAccountPillVisual re-applies the
 * current avatar and then calls UpdateLicenceUI, so one call refreshes the pill, the avatar and
 * the plan text. The modal loader and the static KineticSupport summary cards both clear and reuse
 * the same overlay Grid, so showing one replaces the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace KineticApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Levels the app and driver jobs pass with their toasts. This window has one toast banner,
        /// so every level shows the same way.
        /// </summary>
        private enum ToastLevel { Success, Caution }

        // The settings licence tag, so UpdateLicenceUI can refresh it after the page is built.
        private Border          _settingsLicenceTag;
        // The last avatar applied; null means the initial-letter placeholder is showing.
        private BitmapSource    _avatarBitmap;
        /// <summary>
        /// The loader card while it is showing; ShowModalLoader sets it and HideModalLoader clears
        /// it. UpdateModalLoader does nothing while it is null, so its parts below are only touched
        /// while a loader is up.
        /// </summary>
        private Border          _modalLoaderCard;
        private TextBlock       _modalLoaderTitle;
        private TextBlock       _modalLoaderSub;
        /// <summary>
        /// Track and fill of the progress bar; the fill's width is animated as a share of the
        /// track's width.
        /// </summary>
        private Border          _modalLoaderBarTrack;
        private Border          _modalLoaderBarFill;
        /// <summary>
        /// Spins the loader's arc; HideModalLoader clears its animation so the endless rotation
        /// stops.
        /// </summary>
        private RotateTransform _modalLoaderSpin;

        // ===================================================
        //  TOP BAR
        // ===================================================
        private Border BuildTopBar()
        {
            // The bottom border line of one pixel divides the bar from the page below.
            var bar = new Border
            {
                Background = Theme.ChromeDark,
                BorderBrush = Theme.BorderDim,
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            // The whole bar is the drag area; nav entries, the pill and the window buttons mark
            // their clicks handled so they never start a drag.
            bar.MouseLeftButtonDown += (s, e) =>
            {
                // A double click toggles maximise and returns early, so the second click does not
                // also start a drag.
                if (e.ClickCount == 2) { ToggleMaximize(); return; }
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    // DragMove can throw when the left button is no longer down by the time it
                    // runs; the empty catch drops that failure so the click is ignored and nothing
                    // else breaks.
                    try { DragMove(); } catch { }
                }
            };

            // Three columns: the logo sizes to its content, the nav takes all the remaining width,
            // and the pill and window buttons size to their content on the right.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var logo = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(22, 0, 26, 0) };
            logo.Children.Add(new Ellipse
            {
                Width = 7, Height = 7, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                Fill = new LinearGradientBrush(Color.FromRgb(129, 140, 248), Color.FromRgb(56, 189, 248), 45)
            });
            logo.Children.Add(new TextBlock { Text = "KINETIC", FontFamily = Theme.DisplayFont, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, VerticalAlignment = VerticalAlignment.Center });
            grid.Children.Add(logo);

            // Pages 0-5 in index order; the profile page (6) is reached through the account pill.
            string[] labels = { "Home", "Optimise", "Apps", "Lab", "Tools", "Settings" };
            // Parallel to labels: icons[i] goes with labels[i], so both arrays must keep the same
            // length and order.
            string[] icons = { Theme.IcoHome, Theme.IcoBolt, Theme.IcoApps, Theme.IcoActivity, Theme.IcoWrench, Theme.IcoSettings };
            var nav = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            for (int i = 0; i < labels.Length; i++)
            {
                // A copy made for each pass, so every handler below captures its own page index
                // and not the shared loop variable.
                int idx = i;
                var item = new Grid { Cursor = Cursors.Hand, Margin = new Thickness(2, 0, 2, 0), Background = Brushes.Transparent };
                // A clear border under the content; it is stored in _navLasers at the same index
                // as the item, label and icon.
                var laser = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Background = Brushes.Transparent, BorderBrush = Brushes.Transparent };
                item.Children.Add(laser);

                var content = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 7, 12, 7) };
                var icon = Theme.MakeStrokeIcon(icons[i], 15, Theme.TextMuted);
                icon.Margin = new Thickness(0, 0, 7, 0);
                var label = new TextBlock { Text = labels[i], FontFamily = Theme.BodyFont, FontSize = 13, FontWeight = FontWeights.Medium, Foreground = Theme.TextMuted, VerticalAlignment = VerticalAlignment.Center };
                content.Children.Add(icon);
                content.Children.Add(label);
                item.Children.Add(content);

                // Only the Settings entry gets the update dot, placed in its top right corner; it
                // starts collapsed.
                if (idx == SettingsPageIndex)
                {
                    // Shown by the update check when a new version is waiting.
                    _settingsUpdateDot = new Ellipse
                    {
                        Width = 7, Height = 7, Fill = Theme.KineticCyan, IsHitTestVisible = false,
                        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 4, 5, 0), Visibility = Visibility.Collapsed
                    };
                    item.Children.Add(_settingsUpdateDot);
                }

                // Hover only recolours entries that are not the current page, so the active page's
                // label keeps its colour.
                item.MouseEnter += (s, e) => { if (_currentPage != idx) label.Foreground = Theme.TextSilver; };
                item.MouseLeave += (s, e) => { if (_currentPage != idx) label.Foreground = Theme.TextMuted; };
                // Marked handled so the bar's drag handler never sees this click.
                item.MouseLeftButtonDown += (s, e) => { e.Handled = true; SwitchPage(idx, true); };

                // The four nav lists are filled in page order, so index i in each one is page i.
                _navItems.Add(item);
                _navLabels.Add(label);
                _navIcons.Add(icon);
                _navLasers.Add(laser);
                nav.Children.Add(item);
            }
            Grid.SetColumn(nav, 1);
            grid.Children.Add(nav);

            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };

            // Account pill: avatar, provider logo and name; opens the profile page.
            var pillContent = new StackPanel { Orientation = Orientation.Horizontal };
            // A 22 by 22 ellipse whose Fill is the avatar brush set by ApplyAvatarBitmap.
            _accountPillAvatar = new Ellipse { Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            // The provider logo starts collapsed; UpdateAccountPillVisual shows it only when art
            // for the provider exists.
            _accountPillIcon = new Image { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), Visibility = Visibility.Collapsed };
            RenderOptions.SetBitmapScalingMode(_accountPillIcon, BitmapScalingMode.HighQuality);
            // Long names are cut with an ellipsis at 190 units, so the pill can't push the window
            // buttons off the bar.
            _accountPillText = new TextBlock { Text = "Account", FontFamily = Theme.BodyFont, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextSilver, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 190, TextTrimming = TextTrimming.CharacterEllipsis };
            pillContent.Children.Add(_accountPillAvatar);
            pillContent.Children.Add(_accountPillIcon);
            pillContent.Children.Add(_accountPillText);
            _accountPill = new Border
            {
                Background = Theme.PanelDark,
                BorderBrush = Theme.BorderDim,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(5, 4, 12, 4),
                Margin = new Thickness(0, 0, 12, 0),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Child = pillContent,
            };
            // Handled like the nav entries, so opening the profile page does not start a window
            // drag.
            _accountPill.MouseLeftButtonDown += (s, e) => { e.Handled = true; SwitchPage(ProfilePageIndex, true); };
            // Paints the placeholder straight away; with no session yet the name is empty, so the
            // letter is "?".
            ApplyAvatarBitmap(null);
            right.Children.Add(_accountPill);

            right.Children.Add(CreateChromeBtn(Theme.IconMin, 10, false, () => WindowState = WindowState.Minimized));
            right.Children.Add(CreateChromeBtn(Theme.IconMax, 10, false, ToggleMaximize));
            // Only the close button passes true, which gives it the crimson hover.
            right.Children.Add(CreateChromeBtn(Theme.IconClose, 10, true, () => Close()));
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);

            bar.Child = grid;
            return bar;
        }

        /// <summary>
        /// A window button drawn from a filled path; the close button turns crimson on hover.
        /// </summary>
        private Border CreateChromeBtn(string pathData, double size, bool isClose, Action onClick)
        {
            // The path is drawn in silver at rest; the hover handlers below swap its fill.
            var icon = Theme.MakeIcon(pathData, size, Theme.TextSilver);
            var btn = new Border
            {
                Width = 40, Height = 30,
                CornerRadius = new CornerRadius(6),
                Background = Brushes.Transparent,
                Margin = new Thickness(2, 0, 0, 0),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Child = icon,
            };
            btn.MouseEnter += (s, e) =>
            {
                // Close turns crimson with a white glyph and the other buttons get the panel hover
                // colour; leaving puts both back.
                btn.Background = isClose ? Theme.KineticCrimson : Theme.PanelHover;
                icon.Fill = isClose ? Brushes.White : Theme.TextPure;
            };
            btn.MouseLeave += (s, e) =>
            {
                btn.Background = Brushes.Transparent;
                icon.Fill = Theme.TextSilver;
            };
            // Handled so the bar does not drag; a null action makes the button do nothing.
            btn.MouseLeftButtonDown += (s, e) => { e.Handled = true; if (onClick != null) onClick(); };
            return btn;
        }

        // ===================================================
        //  PAGES
        // ===================================================

        /// <summary>
        /// Builds a page the first time it is shown and keeps it in _pages afterwards.
        /// </summary>
        private UIElement EnsurePageBuilt(int idx)
        {
            // A page that was built before is returned as it is, so its state lives on between
            // visits.
            if (_pages[idx] != null) return _pages[idx];
            switch (idx)
            {
                // The home page matches the literal 0, while the other pages use their named index
                // constants.
                case 0:
                    _pages[idx] = BuildHomePage();
                    break;
                case OptimisePageIndex:
                    _pages[idx] = BuildOptimisePage();
                    break;
                case AppsPageIndex:
                    _pages[idx] = BuildAppsPage();
                    break;
                case LabPageIndex:
                    // The compete view is made first because the Lab view takes it as an argument.
                    // Both get the session as a lambda, so they read _session when they need it
                    // and see a sign-in that happens after the Lab was built.
                    _competeView = new CompeteView(_hw, () => _session, ShowToast, true);
                    _perfLabView = new PerformanceLabView(_hw, () => _session, ShowToast, _competeView);
                    _pages[idx] = _perfLabView;
                    break;
                case ToolsPageIndex:
                    // The Crash Detective tab comes from the autopilot view.
                    EnsureAutopilotView();
                    // An index that matches no case leaves the slot empty, and null is returned.
                    _pages[idx] = BuildToolsHubPage();
                    break;
                case SettingsPageIndex:
                    _pages[idx] = BuildSettingsPage();
                    // Runs after the settings page exists, so an update found before the page was
                    // first opened still shows on it.
                    SyncSettingsUpdateUiFromPending();
                    break;
                case ProfilePageIndex:
                    _pages[idx] = BuildProfilePage();
                    break;
            }
            return _pages[idx];
        }

        private void EnsureAutopilotView()
        {
            // Built once; both the tools page and any later caller share this one instance.
            if (_autopilotView != null) return;
            // The technician reads the latest live snapshot and network run from the Lab, which
            // is built only when first opened; until then it gets none.
            _autopilotView = new AutopilotHubView(_hw, SafePreviewMode,
                () => _perfLabView != null ? _perfLabView.LatestSnapshot : null,
                () => _perfLabView != null ? _perfLabView.LatestNetwork : null,
                ShowToast);
        }

        /// <summary>
        /// A sub-tab strip over pages that share one host; select switches tabs from code as the
        /// strip does on click, and onSelected (may be null) hears every switch.
        /// </summary>
        private UIElement BuildSubTabHub(string[] labels, UIElement[] pages, Action<int> onSelected, out Action<int> select)
        {
            // Rows: the tab strip, a fixed 12-unit gap, then the host that fills the rest.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var strip = new StackPanel { Orientation = Orientation.Horizontal };
            var stripBox = new Border
            {
                Background = Theme.SurfaceRecess,
                BorderBrush = Theme.BorderDim,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(3),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = strip,
            };
            root.Children.Add(stripBox);

            // All pages share this one host cell; only the selected page is its child at any time.
            var host = new Grid();
            Grid.SetRow(host, 2);
            root.Children.Add(host);

            var tabs = new List<Border>();
            var tabLabels = new List<TextBlock>();
            Action<int> doSelect = idx =>
            {
                // An index outside pages is ignored, so a label with no page behind it does
                // nothing when clicked.
                if (idx < 0 || idx >= pages.Length) return;
                for (int i = 0; i < tabs.Count; i++)
                {
                    bool on = i == idx;
                    // Each selection makes a new translucent cyan brush for the active tab and
                    // clears the fill on the others.
                    tabs[i].Background = on ? new SolidColorBrush(Color.FromArgb(30, 56, 189, 248)) : Brushes.Transparent;
                    tabs[i].BorderBrush = on ? Theme.KineticCyan : Brushes.Transparent;
                    tabLabels[i].Foreground = on ? Theme.TextPure : Theme.TextMuted;
                }
                // Pages are built once and only swapped, so their state survives tab switches.
                host.Children.Clear();
                host.Children.Add(pages[idx]);
                // Runs after the swap, so a listener sees the new page already in place.
                if (onSelected != null) onSelected(idx);
            };

            for (int i = 0; i < labels.Length; i++)
            {
                int idx = i;
                var lbl = new TextBlock { Text = labels[i], FontFamily = Theme.BodyFont, FontSize = 12, FontWeight = FontWeights.Medium, Foreground = Theme.TextMuted };
                var tab = new Border
                {
                    Background = Brushes.Transparent,
                    BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(13, 5, 13, 5),
                    Margin = new Thickness(0, 0, 2, 0),
                    Cursor = Cursors.Hand,
                    Child = lbl,
                };
                // Handled so the click does not also reach the handlers of the parents.
                tab.MouseLeftButtonDown += (s, e) => { e.Handled = true; doSelect(idx); };
                tabs.Add(tab);
                tabLabels.Add(lbl);
                strip.Children.Add(tab);
            }

            // The first tab is selected while building, so onSelected(0) fires before the caller
            // has the select delegate. With no pages the call returns early and the host stays
            // empty.
            doSelect(0);
            select = doSelect;
            return root;
        }

        // ===================================================
        //  ACCOUNT PILL, AVATAR, LICENCE
        // ===================================================

        /// <summary>
        /// Pushes the signed-in session into the pill and the profile page; with no session the
        /// pill is hidden.
        /// </summary>
        private void UpdateAccountPillVisual()
        {
            // Read once into a local, so all the controls below show the same session.
            var s = _session;
            if (_accountPill != null) _accountPill.Visibility = s != null ? Visibility.Visible : Visibility.Collapsed;
            if (s == null) return;

            // An empty provider counts as "Preview", which then picks the preview wording further
            // down.
            string provider = string.IsNullOrEmpty(s.Provider) ? "Preview" : s.Provider;
            // Provider logos are looked up by the same ids as the sign-in buttons ("discord",
            // "google"); with no art the logo stays hidden.
            var providerIcon = LoadAppIcon(provider.ToLowerInvariant());
            if (_accountPillIcon != null)
            {
                _accountPillIcon.Source = providerIcon;
                _accountPillIcon.Visibility = providerIcon != null ? Visibility.Visible : Visibility.Collapsed;
            }
            if (_profileProviderBadgeIcon != null)
            {
                _profileProviderBadgeIcon.Source = providerIcon;
                _profileProviderBadgeIcon.Visibility = providerIcon != null ? Visibility.Visible : Visibility.Collapsed;
            }
            if (_profileNameText != null) _profileNameText.Text = s.DisplayName;
            if (_profileEmailText != null) _profileEmailText.Text = string.IsNullOrEmpty(s.Email) ? "No email on this account" : s.Email;
            if (_profileProviderTagText != null) _profileProviderTagText.Text = provider.ToUpperInvariant();
            if (_profileAuthMethodText != null)
            {
                string p = provider.ToLowerInvariant();
                // Maps the lower-case provider to a sign-in method: "Google" gives "Google sign-in
                // (OAuth)", "licence" gives the key-and-email text, and any other provider is
                // shown as it is.
                _profileAuthMethodText.Text = p == "discord" || p == "google" ? provider + " sign-in (OAuth)"
                    : p == "licence" ? "Licence key + account email"
                    : p == "preview" ? "Preview mode (no account)"
                    : provider;
            }
            // With no HWID on the session, one is computed on the spot from this machine.
            if (_profileHwidText != null) _profileHwidText.Text = string.IsNullOrEmpty(s.Hwid) ? AuthManager.ComputeHwid() : s.Hwid;

            // Re-applied so the placeholder letter follows the current name.
            ApplyAvatarBitmap(_avatarBitmap);
            // Also sets the pill's name and plan text; the pill text is written nowhere else in
            // this code.
            UpdateLicenceUI();
        }

        private static BitmapImage DecodeAvatarBitmap(byte[] bytes)
        {
            // Null or empty input gives null, and ApplyAvatarBitmap then shows the placeholder.
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                var bmp = new BitmapImage();
                using (var ms = new System.IO.MemoryStream(bytes))
                {
                    bmp.BeginInit();
                    // OnLoad reads the whole stream now, so it can be closed straight after.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    // Decodes to 96 pixels wide, with the height scaled to match, so a large photo
                    // does not sit at full size in memory; the avatars drawn here are only 22 or
                    // 40 units across.
                    bmp.DecodePixelWidth = 96;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                }
                // Frozen so a bitmap decoded off the UI thread can still be shown.
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>
        /// Shows the avatar in the pill and on the profile page; null shows the initial-letter
        /// placeholder.
        /// </summary>
        private void ApplyAvatarBitmap(BitmapSource bmp)
        {
            // Stored before painting, so UpdateAccountPillVisual can re-apply the same picture
            // when the name changes.
            _avatarBitmap = bmp;
            Brush fill;
            if (bmp != null)
            {
                fill = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
            }
            else
            {
                // The name is trimmed first, e.g. "  jo " gives "J"; a missing or blank name gives
                // "?".
                string name = _session != null ? (_session.DisplayName ?? "").Trim() : "";
                fill = MakeInitialAvatarBrush(name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?");
            }
            // The same brush is shared by the pill and the profile hero.
            if (_accountPillAvatar != null) _accountPillAvatar.Fill = fill;
            if (_profileHeroAvatar != null) _profileHeroAvatar.Fill = fill;
            if (_profileAvatarSourceText != null)
            {
                // The source line names the session's provider; with no session the provider part
                // is left empty.
                _profileAvatarSourceText.Text = bmp != null
                    ? "Profile picture from your " + (_session != null ? _session.Provider : "") + " account"
                    : "Initial placeholder (no profile picture)";
            }
        }

        private static Brush MakeInitialAvatarBrush(string letter)
        {
            // A 40 by 40 face with the gradient and one centred white letter; a new face and brush
            // are made on each call.
            var face = new Grid { Width = 40, Height = 40, Background = Theme.EnergyBtnGrad };
            face.Children.Add(new TextBlock
            {
                Text = letter,
                FontFamily = Theme.DisplayFont, FontSize = 19, FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            });
            // The face is never in the visual tree, so it is laid out here for the brush to draw.
            face.Measure(new Size(40, 40));
            // Without Measure and Arrange the face has no size and the VisualBrush would draw
            // nothing.
            face.Arrange(new Rect(0, 0, 40, 40));
            return new VisualBrush(face) { Stretch = Stretch.UniformToFill };
        }

        /// <summary>
        /// Shows the stored licence state in the settings tag, the profile plan tag and the pill.
        /// </summary>
        private void UpdateLicenceUI()
        {
            StoredLicenceState st = null;
            // A failed load is treated the same as having no licence, and the preview wording is
            // used.
            try { st = LicenceManager.LoadState(); } catch { }
            // Same wording as the settings tag when the page is built.
            bool hasLicence = st != null && !string.IsNullOrEmpty(st.LicenceType);
            // e.g. type "pro" with status "active" gives "PRO • ACTIVE"; a null status leaves "PRO
            // • ".
            string tag = hasLicence
                ? st.LicenceType.ToUpperInvariant() + " • " + (st.Status ?? "").ToUpperInvariant()
                : "Preview Mode";
            // The plan comes first from the licence type, then from the session's plan name, and
            // otherwise is "Preview".
            string plan = hasLicence ? st.LicenceType.ToUpperInvariant()
                : (_session != null && !string.IsNullOrEmpty(_session.PlanName) ? _session.PlanName : "Preview");

            // The tag only updates if its child is a TextBlock; any other child is left as it is.
            var settingsTagText = _settingsLicenceTag != null ? _settingsLicenceTag.Child as TextBlock : null;
            if (settingsTagText != null) settingsTagText.Text = tag;
            // The profile tag shows the full tag when there is a licence, and only the plan name
            // otherwise.
            if (_profilePlanTagText != null) _profilePlanTagText.Text = hasLicence ? tag : plan;
            // e.g. "Name  ·  PRO"; the text is only set while signed in, since the pill is hidden
            // otherwise.
            if (_accountPillText != null && _session != null)
                _accountPillText.Text = _session.DisplayName + "  ·  " + plan;
        }

        // ===================================================
        //  ICONS
        // ===================================================

        /// <summary>
        /// An embedded image named "&lt;id&gt;.png" (or .ico), cached by id; null when the build
        /// carries no such resource. Misses are cached too, so list rebuilds don't search again.
        /// </summary>
        private BitmapImage LoadAppIcon(string id)
        {
            // Empty ids return null at once and are never cached.
            if (string.IsNullOrEmpty(id)) return null;
            BitmapImage cached;
            // A cached null also counts as a hit, so a missing icon is searched for only once.
            if (_appIconCache.TryGetValue(id, out cached)) return cached;

            BitmapImage bmp = null;
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // Resources are named by file name, as the embedded fonts are.
                string res = asm.GetManifestResourceNames().FirstOrDefault(n =>
                    string.Equals(n, id + ".png", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, id + ".ico", StringComparison.OrdinalIgnoreCase));
                if (res != null)
                {
                    using (var s = asm.GetManifestResourceStream(res))
                    {
                        bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = s;
                        bmp.EndInit();
                        // OnLoad has read the stream before it is disposed, and Freeze makes the
                        // bitmap read-only so it can be shared.
                        bmp.Freeze();
                    }
                }
            }
            catch { bmp = null; }
            _appIconCache[id] = bmp;
            return bmp;
        }

        // ===================================================
        //  TOASTS AND MODALS
        // ===================================================

        private void ShowToast(string msg, double seconds, ToastLevel level, bool notify)
        {
            ShowToast(msg, seconds);
        }

        /// <summary>
        /// A small busy card on the GPU modal overlay; UpdateModalLoader changes its text and,
        /// given a fraction 0..1, its bar.
        /// </summary>
        private void ShowModalLoader(string title, string subtitle)
        {
            // With no overlay the call does nothing, and the card fields are left as they were.
            if (_gpuModalOverlay == null) return;
            // Anything already on the overlay, such as a summary card, is replaced.
            _gpuModalOverlay.Children.Clear();

            var card = new WakandaPanel(16, false)
            {
                Width = 420,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                InnerPadding = new Thickness(26, 22, 26, 22)
            };
            // The loader uses the panel's hero look, as the summary cards do.
            card.SetHeroMode();
            var stack = new StackPanel();

            // A new transform on every show; the field always points at the arc being drawn now.
            _modalLoaderSpin = new RotateTransform(0);
            stack.Children.Add(new Path
            {
                Width = 48, Height = 48,
                Data = BuildArcGeometry(24, 24, 20, 0, 250),
                Stroke = new LinearGradientBrush(Color.FromRgb(168, 85, 247), Color.FromRgb(56, 189, 248), 0),
                StrokeThickness = 3.2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = _modalLoaderSpin,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            });
            // One full turn every 0.9 seconds, repeated until HideModalLoader clears the
            // animation.
            _modalLoaderSpin.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever });

            _modalLoaderTitle = new TextBlock { Text = title, FontFamily = Theme.DisplayFont, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
            _modalLoaderSub = new TextBlock { Text = subtitle, FontSize = 12, Foreground = Theme.TextSilver, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            stack.Children.Add(_modalLoaderTitle);
            stack.Children.Add(_modalLoaderSub);

            _modalLoaderBarTrack = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = Theme.SurfaceRecess, ClipToBounds = true, Margin = new Thickness(0, 16, 0, 0) };
            // Starts at zero width, aligned left, so growing its width fills the track from the
            // left.
            _modalLoaderBarFill = new Border { Height = 4, Width = 0, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left, Background = Theme.EnergyBtnGrad };
            _modalLoaderBarTrack.Child = _modalLoaderBarFill;
            stack.Children.Add(_modalLoaderBarTrack);

            card.PanelContent = stack;
            // Set last, once every part exists; from here on UpdateModalLoader and HideModalLoader
            // treat this card as the active loader.
            _modalLoaderCard = card;
            _gpuModalOverlay.Children.Add(card);
            _gpuModalOverlay.Visibility = Visibility.Visible;
        }

        private void UpdateModalLoader(string title, string subtitle, double progress = -1)
        {
            // After the loader is hidden, updates do nothing.
            if (_modalLoaderCard == null) return;
            _modalLoaderTitle.Text = title;
            _modalLoaderSub.Text = subtitle;
            // A negative progress, the default, changes only the text and leaves the bar as it is.
            if (progress < 0) return;
            // Before layout the track has no width yet; the card's inner width stands in.
            double trackW = _modalLoaderBarTrack.ActualWidth > 0 ? _modalLoaderBarTrack.ActualWidth : 368;
            // Animates from the current width, so steps slide forward; e.g. progress 0.5 on a 368
            // track reaches 184 in 260 ms. Values above 1 are clamped to the full width.
            _modalLoaderBarFill.BeginAnimation(WidthProperty,
                new DoubleAnimation(trackW * Math.Min(1.0, progress), TimeSpan.FromMilliseconds(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            // At completion the fill turns mint; the next ShowModalLoader builds a fresh fill with
            // the gradient.
            if (progress >= 1) _modalLoaderBarFill.Background = Theme.KineticMint;
        }

        /// <summary>
        /// Closes the loader; another modal that replaced it on the overlay is left alone.
        /// </summary>
        private void HideModalLoader()
        {
            // The field is cleared first, so later UpdateModalLoader calls do nothing whatever the
            // overlay now holds.
            var card = _modalLoaderCard;
            _modalLoaderCard = null;
            if (_modalLoaderSpin != null) _modalLoaderSpin.BeginAnimation(RotateTransform.AngleProperty, null);
            // If another card, such as a summary from KineticSupport, has replaced the loader, the
            // overlay stays open for it.
            if (card == null || _gpuModalOverlay == null || !_gpuModalOverlay.Children.Contains(card)) return;
            _gpuModalOverlay.Children.Clear();
            _gpuModalOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Result cards of the app optimisation jobs, drawn on the window's modal overlay like the GPU
    /// control panel guide.
    /// </summary>
    internal static class KineticSupport
    {
        /// <summary>
        /// Reports one app's run: zero applied settings gives the amber "nothing was changed" card,
        /// and a positive count gives the mint card with the backup note.
        /// </summary>
        public static void ShowOptimiseSummaryModal(Grid overlay, string title, AppCatalogItem item, int applied)
        {
            string name = item != null ? item.Name : "App";
            // e.g. applied 3 for an app named X gives "3 verified driver setting(s) applied for
            // X."
            string sub = applied > 0
                ? applied + " verified driver setting(s) applied for " + name + "."
                : "No verified driver settings apply to " + name + " yet — nothing was changed.";
            ShowSummaryCard(overlay, title, sub, applied > 0 ? Theme.KineticMint : Theme.KineticAmber, new[]
            {
                ("App", name),
                ("Status", item != null && item.IsInstalled ? "Installed" : "Not installed"),
                ("Settings applied", applied.ToString()),
            }, applied > 0);
        }

        /// <summary>
        /// Reports a run over every installed app; the accent follows appsOptimised, while the
        /// backup note follows settingsApplied.
        /// </summary>
        public static void ShowOptimiseResultsSummary(Grid overlay, int appsOptimised, int settingsApplied, int appsWithSettings, int appsInstalled, int appsInCatalogue)
        {
            string sub = appsOptimised > 0
                ? appsOptimised + " installed app(s) tuned with verified driver settings."
                : "No installed app has verified driver settings yet — nothing was changed.";
            ShowSummaryCard(overlay, "Installed Apps Optimisation", sub, appsOptimised > 0 ? Theme.KineticMint : Theme.KineticAmber, new[]
            {
                ("Apps optimised", appsOptimised.ToString()),
                ("Settings applied", settingsApplied.ToString()),
                ("Apps with verified settings", appsWithSettings.ToString()),
                ("Installed apps found", appsInstalled + " of " + appsInCatalogue),
            }, settingsApplied > 0);
        }

        /// <summary>
        /// Replaces whatever is on the overlay, including a running modal loader, with a fading
        /// card of label and value rows and a Done button.
        /// </summary>
        private static void ShowSummaryCard(Grid overlay, string title, string subtitle, Brush accent, (string Label, string Value)[] rows, bool changed)
        {
            if (overlay == null) return;
            overlay.Children.Clear();

            var card = new WakandaPanel(16, false)
            {
                Width = 460,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                InnerPadding = new Thickness(24, 20, 24, 20)
            };
            card.SetHeroMode();
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = title, FontFamily = Theme.DisplayFont, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure });
            stack.Children.Add(new TextBlock { Text = subtitle, FontSize = 12.5, Foreground = accent, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 14) });

            var table = new Border { Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(14, 8, 14, 8) };
            var rowsStack = new StackPanel();
            // One two-column grid per row: the label stretches and the value sits right-aligned in
            // bold mono type.
            foreach (var r in rows)
            {
                var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.Children.Add(new TextBlock { Text = r.Label, FontSize = 12, Foreground = Theme.TextSilver });
                var v = new TextBlock { Text = r.Value, FontFamily = Theme.MonoFont, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure };
                Grid.SetColumn(v, 1);
                g.Children.Add(v);
                rowsStack.Children.Add(g);
            }
            table.Child = rowsStack;
            stack.Children.Add(table);

            var bottom = new Grid { Margin = new Thickness(0, 16, 0, 0) };
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The backup note appears only when something changed, with Done kept in the
            // right-hand column either way.
            if (changed)
            {
                bottom.Children.Add(new TextBlock { Text = "Originals are kept in Backups; Restore Defaults reverts them.", FontSize = 11.5, Foreground = Theme.TextMuted, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
            }
            var done = new KineticActionBtn("Done", ActionStyle.Primary, 12.5) { MinHeight = 32 };
            done.Clicked += () =>
            {
                // Done collapses and empties the overlay, so the card is dropped and not just
                // hidden.
                overlay.Visibility = Visibility.Collapsed;
                overlay.Children.Clear();
            };
            Grid.SetColumn(done, 1);
            bottom.Children.Add(done);
            stack.Children.Add(bottom);

            card.PanelContent = stack;
            overlay.Children.Add(card);
            overlay.Visibility = Visibility.Visible;
            // Opacity starts at 0 so the card fades in over 160 ms once it is on screen.
            card.Opacity = 0;
            card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
        }
    }
}
