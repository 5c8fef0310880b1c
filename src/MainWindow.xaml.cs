/*
 * Builds the sign-in overlay that covers the window until a session exists, and moves the window
 * between its signed-in and signed-out states. BuildLoginOverlay assembles a drag bar with
 * minimize and close buttons and a centered card whose provider buttons, email-and-key row and
 * preview link each hand off to a sign-in path; BuildOAuthButton supplies the styled provider
 * buttons. CompleteSignIn stores the session, fades and shrinks the overlay away and fades the top
 * bar and page host in, while SignOutToLoginScreen reverses those steps. Both rely on
 * _loginOverlay, _topBarRef and _pageHost already being set; BuildLoginOverlay returns the overlay
 * without storing it and only assigns _loginEmailInput and _loginStatusText.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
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
        /// Each call creates a new overlay and reassigns _loginEmailInput and _loginStatusText, so
        /// after a second call those fields point at the newer overlay's controls.
        /// </summary>
        private Grid BuildLoginOverlay()
        {
            // An alpha of 90 out of 255, about 35% opacity, dims the window behind the overlay
            // while still letting it show through.
            Grid overlay = new Grid
            {
                Background = new SolidColorBrush(Color.FromArgb(90, 6, 7, 12))
            };

            // Dragging bar at top for frameless window (replaces OS title bar)
            Grid dragBar = new Grid
            {
                Height = 54,
                VerticalAlignment = VerticalAlignment.Top,
                Background = Brushes.Transparent
            };
            // Only this 54-pixel strip across the top starts a window drag, so pressing inside the
            // card never moves the window.
            dragBar.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    // DragMove throws when the left button is no longer down by the time it runs;
                    // the catch discards that and any other failure so the handler never throws.
                    try { DragMove(); } catch { }
                }
            };

            StackPanel chrome = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            // Both chrome buttons get the same size argument of 10; only the close button passes
            // true.
            chrome.Children.Add(CreateChromeBtn(
                Theme.IconMin,
                10, false,
                () => WindowState = WindowState.Minimized));
            chrome.Children.Add(CreateChromeBtn(
                Theme.IconClose,
                10, true,
                () => Close()));
            dragBar.Children.Add(chrome);
            overlay.Children.Add(dragBar);

            // Centered login card
            WakandaPanel card = new WakandaPanel(14, false)
            {
                Width = 420,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                InnerPadding = new Thickness(0)
            };
            card.SetHeroMode();

            Grid cardContent = new Grid();
            // Row 0 is a fixed 2-pixel row that holds the accent strip, which has no row set and
            // so defaults to row 0; the Auto row 1 receives the body near the end of the method.
            cardContent.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2) });
            cardContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Accent strip at top of card
            cardContent.Children.Add(new Border
            {
                Height = 2,
                CornerRadius = new CornerRadius(14, 14, 0, 0),
                Background = new LinearGradientBrush(
                    Color.FromRgb(99, 102, 241),
                    Color.FromRgb(56, 189, 248),
                    0)
            });

            StackPanel body = new StackPanel
            {
                Margin = new Thickness(30, 28, 30, 24)
            };

            // Logo + product name row
            StackPanel logoRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            };
            // The dot's gradient uses a 45-degree angle, so it runs diagonally, unlike the
            // 0-degree, left-to-right accent strip.
            Ellipse logoDot = new Ellipse
            {
                Width = 7,
                Height = 7,
                Fill = new LinearGradientBrush(
                    Color.FromRgb(129, 140, 248),
                    Color.FromRgb(56, 189, 248), 45),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            logoRow.Children.Add(logoDot);
            logoRow.Children.Add(new TextBlock
            {
                Text = "KINETIC",
                FontFamily = Theme.DisplayFont,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = Theme.TextPure,
                VerticalAlignment = VerticalAlignment.Center
            });
            body.Children.Add(logoRow);

            body.Children.Add(new TextBlock
            {
                Text = "Sign in to access your KINETIC suite",
                FontSize = 13,
                Foreground = Theme.TextSilver,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 22)
            });

            // Discord SSO button
            Border discordBtn = BuildOAuthButton(
                "Continue with Discord",
                "discord",
                Color.FromRgb(88, 101, 242));
            discordBtn.Margin = new Thickness(0, 0, 0, 10);
            // Marking the event handled stops it from bubbling further up the overlay; the flow
            // call is not awaited, so the handler returns at once while sign-in continues on its
            // own.
            discordBtn.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                // The provider string chooses the flow; the Google button calls the same method
                // with "Google".
                LoginFlow_OnClickAsync("Discord");
            };
            body.Children.Add(discordBtn);

            // Google SSO button
            Border googleBtn = BuildOAuthButton(
                "Continue with Google",
                "google",
                Color.FromRgb(226, 232, 240));
            googleBtn.Margin = new Thickness(0, 0, 0, 18);
            googleBtn.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                LoginFlow_OnClickAsync("Google");
            };
            body.Children.Add(googleBtn);

            // "or email + licence key" divider
            Grid divider = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            // Star, Auto, star columns let the caption take its natural width while the two
            // 1-pixel lines split the remaining width equally on each side.
            divider.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            divider.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            divider.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The left line has no column set, so it lands in column 0.
            divider.Children.Add(new Border { Height = 1, Background = Theme.RowDivider, VerticalAlignment = VerticalAlignment.Center });
            TextBlock orText = new TextBlock
            {
                Text = "or account email & licence key",
                FontSize = 11,
                Foreground = Theme.TextMuted,
                Margin = new Thickness(12, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(orText, 1);
            divider.Children.Add(orText);
            Border orRight = new Border { Height = 1, Background = Theme.RowDivider, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(orRight, 2);
            divider.Children.Add(orRight);
            body.Children.Add(divider);

            // Account email input
            _loginEmailInput = new KineticInput("Account email used on licence-portal.example")
            {
                Height = 36,
                Margin = new Thickness(0, 0, 0, 8)
            };
            // Kept in a field, unlike keyInput, which is handed straight to the activation
            // handler.
            body.Children.Add(_loginEmailInput);

            Grid licenseRow = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            licenseRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // An 8-pixel spacer column separates the key input, which defaults to column 0, from
            // the Activate button in column 2.
            licenseRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            licenseRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            KineticInput keyInput = new KineticInput("KIN-XXXX-XXXX-XXXX-XXXX")
            {
                Height = 36
            };
            licenseRow.Children.Add(keyInput);

            KineticActionBtn loginBtn = new KineticActionBtn("Activate", ActionStyle.Primary, 12)
            {
                MinHeight = 36
            };
            // The key is activated against the licence server with the account email above.
            loginBtn.Clicked += () => KeyActivate_OnClickAsync(keyInput);
            Grid.SetColumn(loginBtn, 2);
            licenseRow.Children.Add(loginBtn);
            body.Children.Add(licenseRow);

            // Kept in a field so SignOutToLoginScreen can later replace its message and colour.
            _loginStatusText = new TextBlock
            {
                Text = "Sign in with your licence-portal.example account (licence auto-linked) or enter email + key",
                FontSize = 11,
                Foreground = Theme.TextMuted,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 12)
            };
            body.Children.Add(_loginStatusText);

            StackPanel footerLinks = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            TextBlock createLink = new TextBlock
            {
                Text = "Get a licence at licence-portal.example",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Theme.KineticCyan,
                Cursor = Cursors.Hand
            };
            createLink.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                // UseShellExecute must be true for a URL to open in the default browser on .NET
                // Core and later, where it defaults to false; the empty catch keeps a failed
                // launch from escaping the click handler.
                try { Process.Start(new System.Diagnostics.ProcessStartInfo("https://licence-portal.example/dashboard.html") { UseShellExecute = true }); }
                catch { }
            };
            footerLinks.Children.Add(createLink);
            footerLinks.Children.Add(new TextBlock
            {
                Text = "  •  ",
                FontSize = 11.5,
                Foreground = Theme.TextMuted
            });
            TextBlock previewLink = new TextBlock
            {
                Text = "Continue in Preview Mode",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Theme.VibBright,
                Cursor = Cursors.Hand
            };
            previewLink.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                // Preview mode builds a session locally with no network call, using the Windows
                // user name and the computed hardware id; AvatarUrl is left unset, so
                // CompleteSignIn passes true to RefreshAvatar.
                CompleteSignIn(new AuthSession
                {
                    Provider = "Preview",
                    DisplayName = Environment.UserName,
                    PlanName = "Preview",
                    AccessToken = "preview",
                    Hwid = AuthManager.ComputeHwid()
                });
            };
            footerLinks.Children.Add(previewLink);
            body.Children.Add(footerLinks);

            // Places the body in row 1, directly below the 2-pixel accent row.
            Grid.SetRow(body, 1);
            cardContent.Children.Add(body);
            card.PanelContent = cardContent;

            overlay.Children.Add(card);

            return overlay;
        }

        /// <summary>
        /// Provider OAuth button for the login overlay (Discord / Google).
        /// </summary>
        private Border BuildOAuthButton(string label, string iconId, Color hoverAccent)
        {
            // The initial border and background must match the brushes restored in the MouseLeave
            // handler below, or the button changes appearance after the first hover.
            Border button = new Border
            {
                Height = 42,
                CornerRadius = new CornerRadius(8),
                Background = Theme.SurfaceRecess,
                BorderBrush = Theme.BorderDim,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };

            StackPanel content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // When LoadAppIcon returns null the button still works and shows only its label,
            // centered.
            System.Windows.Media.Imaging.BitmapImage icon = LoadAppIcon(iconId);
            if (icon != null)
            {
                Image img = new Image
                {
                    Source = icon,
                    Width = 18,
                    Height = 18,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // High-quality scaling keeps the icon smooth when the bitmap is drawn down to 18
                // by 18 pixels.
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                content.Children.Add(img);
            }

            TextBlock text = new TextBlock
            {
                Text = label,
                FontFamily = Theme.BodyFont,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Theme.TextPure,
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(text);

            button.Child = content;

            // The hover brushes are created once per button and reused on every hover; the
            // background keeps the accent's RGB at alpha 30, so the Discord accent (88, 101, 242)
            // becomes ARGB (30, 88, 101, 242), a faint tint.
            SolidColorBrush hoverBorder = new SolidColorBrush(hoverAccent);
            SolidColorBrush hoverBg = new SolidColorBrush(Color.FromArgb(30, hoverAccent.R, hoverAccent.G, hoverAccent.B));

            button.MouseEnter += (s, e) =>
            {
                button.BorderBrush = hoverBorder;
                button.Background = hoverBg;
            };
            button.MouseLeave += (s, e) =>
            {
                button.BorderBrush = Theme.BorderDim;
                button.Background = Theme.SurfaceRecess;
            };

            return button;
        }

        /// <summary>
        /// Requires a non-null session, since AvatarUrl and DisplayName are read from it, and
        /// requires _loginOverlay, _topBarRef and _pageHost to be set.
        /// </summary>
        private void CompleteSignIn(AuthSession session)
        {
            _session = session;
            UpdateAccountPillVisual();
            // Passes true when the session has no avatar URL, either null or empty.
            RefreshAvatar(string.IsNullOrEmpty(session.AvatarUrl));

            QuinticEase easeOut = new QuinticEase { EasingMode = EasingMode.EaseOut };

            // Hit testing is switched off at once rather than after the fade, so clicks during the
            // 260 ms animation cannot reach the overlay's buttons and start another sign-in.
            _loginOverlay.IsHitTestVisible = false;
            // A fresh transform per call, centered by the 0.5, 0.5 origin, makes the overlay
            // shrink toward its middle from 1.0 to 0.96 while it fades.
            ScaleTransform scaleDown = new ScaleTransform(1.0, 1.0);
            _loginOverlay.RenderTransformOrigin = new Point(0.5, 0.5);
            _loginOverlay.RenderTransform = scaleDown;

            DoubleAnimation fadeLogin = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = easeOut };
            DoubleAnimation scaleLoginX = new DoubleAnimation(1.0, 0.96, TimeSpan.FromMilliseconds(260)) { EasingFunction = easeOut };
            DoubleAnimation scaleLoginY = new DoubleAnimation(1.0, 0.96, TimeSpan.FromMilliseconds(260)) { EasingFunction = easeOut };
            // Requests up to 120 frames per second instead of WPF's default of 60 for smoother
            // motion.
            Timeline.SetDesiredFrameRate(fadeLogin, 120);
            // Only the fade's completion collapses the overlay and drops the transform; the
            // opacity animation keeps holding 0 afterward, which is why SignOutToLoginScreen
            // starts a new opacity animation instead of relying on a plain assignment.
            fadeLogin.Completed += (s, e) =>
            {
                _loginOverlay.Visibility = Visibility.Collapsed;
                _loginOverlay.RenderTransform = Transform.Identity;
            };
            _loginOverlay.BeginAnimation(UIElement.OpacityProperty, fadeLogin);
            scaleDown.BeginAnimation(ScaleTransform.ScaleXProperty, scaleLoginX);
            scaleDown.BeginAnimation(ScaleTransform.ScaleYProperty, scaleLoginY);

            // The top bar and page host become clickable before their fade starts, and one shared
            // timeline fades both in together over 320 ms.
            _topBarRef.IsHitTestVisible = true;
            _pageHost.IsHitTestVisible = true;
            DoubleAnimation showUi = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = easeOut };
            Timeline.SetDesiredFrameRate(showUi, 120);
            _topBarRef.BeginAnimation(UIElement.OpacityProperty, showUi);
            _pageHost.BeginAnimation(UIElement.OpacityProperty, showUi);
            // For a preview session the toast reads "Signed in as " followed by the Windows user
            // name and " (Preview)".
            ShowToast("Signed in as " + session.DisplayName + " (" + session.Provider + ")", 3.2);
        }

        private void SignOutToLoginScreen()
        {
            // Sign-out goes through AuthManager first, then the local session is cleared so
            // nothing downstream still sees the old one.
            AuthManager.SignOut();
            _session = null;

            // The account pill may not exist yet, so it is hidden only when present.
            if (_accountPill != null)
            {
                _accountPill.Visibility = Visibility.Collapsed;
            }
            ApplyAvatarBitmap(null);
            // Leaves the profile page for page 0 when it is current, since no session remains to
            // show.
            if (_currentPage == ProfilePageIndex)
            {
                SwitchPage(0, false);
            }

            // Supplying only a target value animates from the current opacity, so a fade-in that
            // is still running continues smoothly down to 0.
            _topBarRef.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(200)));
            _pageHost.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(200)));
            // Input is blocked immediately instead of after the 200 ms fade, so the app cannot be
            // used while the overlay returns.
            _topBarRef.IsHitTestVisible = false;
            _pageHost.IsHitTestVisible = false;

            // Overwrites whatever message and colour were last shown on the card.
            _loginStatusText.Text = "Signed out • Choose Discord, Google, or enter a license key.";
            _loginStatusText.Foreground = Theme.TextMuted;
            // Visibility has to be restored because CompleteSignIn collapses the overlay when its
            // fade completes.
            _loginOverlay.Visibility = Visibility.Visible;
            _loginOverlay.IsHitTestVisible = true;
            // The new animation replaces the held one from CompleteSignIn and drives opacity from
            // 0 to 1 over 260 ms with the same ease-out curve.
            _loginOverlay.Opacity = 0;
            _loginOverlay.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseOut } });
        }
    }
}
