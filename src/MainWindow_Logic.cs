/*
 * Builds parts of the main window's UI in code: a three-column grid of feature-group cards, the
 * cleaner page, and the quick-actions page of launcher cards. RefreshCompatibilityList rebuilds
 * the feature-group grid from `_compat` each time it runs. It needs `_compatListHost` to exist
 * first, and each card's action pill calls back into it so the grid is redrawn from fresh live
 * status. BuildCleanerPage stores its summary text blocks, power bar and list host in fields, so
 * other methods can fill them after a scan. The fix and clean handlers check SafePreviewMode and
 * show a toast instead of changing the system when it is set.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace KineticApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the whole compatibility grid on every call. It refreshes live status, clears
        /// all children and all row and column definitions, then lays out one card per module.
        /// Because everything is recreated, calling it again after a fix is how card colours,
        /// status text and button labels change. The old cards and their handlers are dropped along
        /// with the cleared children.
        /// </summary>
        private void RefreshCompatibilityList()
        {
            // Returns without doing anything when the host has not been built yet, so an early
            // call changes nothing.
            if (_compatListHost == null) return;
            // Live status is refreshed before counting and drawing, so `broken` and each card's
            // accent reflect current state and not an earlier read.
            _compat.RefreshLiveStatus();
            _compatListHost.Children.Clear();
            _compatListHost.ColumnDefinitions.Clear();
            _compatListHost.RowDefinitions.Clear();

            int total = _compat.Modules.Count;
            // `broken` counts modules whose IsEnabledLive is false. With zero modules, both counts
            // are 0 and the summary reads "All 0 ...".
            int broken = _compat.Modules.Count(m => !m.IsEnabledLive);
            
            if (_compatSummaryText != null)
            {
                _compatSummaryText.Text = broken == 0
                    ? $"  •  All {total} Windows feature groups are active."
                    : $"  •  {broken} of {total} feature group(s) have disabled services — click Fix to restore.";
            }

            // Three star columns with 10-pixel gutters between them make five grid columns,
            // indices 0 to 4. Cards are placed only on the even indices 0, 2 and 4.
            for (int c = 0; c < 3; c++)
            {
                _compatListHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                if (c < 2) _compatListHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            }
            // Ceiling division by three. For example, 7 modules give (7+2)/3 = 3 rows, 3 modules
            // give 1 row, and 0 modules give 0 rows.
            int numRows = (total + 2) / 3;
            // Each content row sizes to its card, with a 10-pixel spacer row after every row
            // except the last, so content rows land on even indices 0, 2, 4 and so on.
            for (int r = 0; r < numRows; r++)
            {
                _compatListHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                if (r < numRows - 1) _compatListHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            }

            for (int i = 0; i < total; i++)
            {
                // Declared inside the loop body, so each card's lambdas capture their own module
                // and not the shared loop index.
                var captured = _compat.Modules[i];
                // Maps the flat index onto the gutter-aware grid. For example, i = 4 gives row
                // (4/3)*2 = 2 and column (4%3)*2 = 2, the middle card of the second row.
                int row = (i / 3) * 2;
                int col = (i % 3) * 2;

                // The description appears both as the card tooltip and as the trimmed second line,
                // so text cut off by the ellipsis can still be read on hover.
                var panel = new WakandaPanel(10, true)
                {
                    InnerPadding = new Thickness(13, 11, 13, 11),
                    ToolTip = captured.Description
                };

                var content = new Grid();
                content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // Three columns: the auto-sized icon badge, the star-width title and status stack
                // that trims with an ellipsis, and the auto-sized action pill on the right.
                var topRow = new Grid();
                topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Mint when the group is live-enabled, amber otherwise. The same brush colours the
                // badge, the status dot and the status text, so all three always agree.
                Brush accent = captured.IsEnabledLive ? Theme.KineticMint : Theme.KineticAmber;
                var badge = Theme.MakeIconBadge(GetCompatIcon(captured.Id), accent, 32, 15.5);
                badge.Margin = new Thickness(0, 0, 10, 0);
                topRow.Children.Add(badge);

                var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                textStack.Children.Add(new TextBlock { Text = captured.Title, FontFamily = Theme.DisplayFont, FontSize = 12.8, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextPure, TextTrimming = TextTrimming.CharacterEllipsis });

                var statusStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) };
                statusStack.Children.Add(new Ellipse { Width = 5, Height = 5, Fill = accent, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center });
                // An enabled group always reads "Active"; otherwise the module's own StatusText is
                // shown.
                statusStack.Children.Add(new TextBlock { Text = captured.IsEnabledLive ? "Active" : captured.StatusText, FontSize = 10.8, Foreground = accent });
                textStack.Children.Add(statusStack);
                Grid.SetColumn(textStack, 1);
                topRow.Children.Add(textStack);

                // Only the "updates" module gets a different label when disabled ("Set Manual"
                // instead of "Fix"). Every enabled module shows "Verify".
                string btnText = captured.Id == "updates" 
                    ? (captured.IsEnabledLive ? "Verify" : "Set Manual")
                    : (captured.IsEnabledLive ? "Verify" : "Fix");
                
                // The pill is a Border with a mouse handler, not a Button, so its hover and press
                // look are set by hand below. A disabled group gets the violet glow styling to
                // draw attention.
                var pillBtn = new Border
                {
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(10, 5, 10, 5),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = captured.IsEnabledLive ? Theme.SurfaceRecess : Theme.VibGlowFill,
                    BorderBrush = captured.IsEnabledLive ? Theme.BorderDim : Theme.VibViolet,
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    Child = new TextBlock { Text = btnText, FontSize = 11.0, FontWeight = FontWeights.SemiBold, Foreground = captured.IsEnabledLive ? Theme.TextSilver : Theme.TextPure }
                };
                // Hover swaps in the highlight brushes. MouseLeave recomputes the resting brushes
                // from captured.IsEnabledLive, using the same expressions as the initializer above
                // so the pill returns to its original look.
                pillBtn.MouseEnter += (s, e) => { pillBtn.BorderBrush = Theme.VibBright; pillBtn.Background = Theme.PanelHover; };
                pillBtn.MouseLeave += (s, e) => { pillBtn.BorderBrush = captured.IsEnabledLive ? Theme.BorderDim : Theme.VibViolet; pillBtn.Background = captured.IsEnabledLive ? Theme.SurfaceRecess : Theme.VibGlowFill; };
                pillBtn.MouseLeftButtonDown += (s, e) => 
                {
                    // Marks the click handled so the press is not passed on to the enclosing card
                    // panel.
                    e.Handled = true;
                    if (!SafePreviewMode)
                    {
                        // EnableAndFix gets the admin flag and returns the count shown in the
                        // toast. The list is then rebuilt so this card shows the new live status.
                        // Without admin, the toast adds a hint to run as administrator.
                        int restored = _compat.EnableAndFix(captured, _hw.IsAdmin);
                        RefreshCompatibilityList();
                        ShowToast(captured.Title + ": " + restored + " service(s) restored" + (_hw.IsAdmin ? "" : " — run KINETIC as administrator to fix"), 4.5);
                    }
                    else if (captured.Id == "updates")
                        ShowToast("Preview Mode — Windows Updates (Manual) & MS Store toggled (restart required in live mode)", 4.5);
                    else
                        ShowToast("Preview Mode — " + captured.Title + " fix simulated (your PC was not modified)", 4.5);
                };
                Grid.SetColumn(pillBtn, 2);
                topRow.Children.Add(pillBtn);

                content.Children.Add(topRow);

                var descText = new TextBlock { Text = captured.Description, FontSize = 11.0, Foreground = Theme.TextMuted, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 8, 0, 0) };
                Grid.SetRow(descText, 1);
                content.Children.Add(descText);

                panel.PanelContent = content;
                Grid.SetRow(panel, row);
                Grid.SetColumn(panel, col);
                _compatListHost.Children.Add(panel);
            }
        }

        /// <summary>
        /// Lays out the cleaner page: a hero ribbon in an Auto row above a list panel that fills
        /// the remaining height. The fields assigned here start as placeholders, and the list host
        /// starts empty until a scan fills it.
        /// </summary>
        private UIElement BuildCleanerPage()
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var ribbon = new WakandaPanel(14, false)
            {
                InnerPadding = new Thickness(22, 16, 22, 16),
                Margin = new Thickness(0, 0, 0, 14)
            };
            ribbon.SetHeroMode();
            var ribbonGrid = new Grid();
            ribbonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ribbonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            var sizeRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
            // Shows "Scanning..." until scan results replace the text in the field.
            _cleanBigBytes = new TextBlock { Text = "Scanning...", FontFamily = Theme.DisplayFont, FontSize = 28, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure };
            _cleanSubText = new TextBlock { Text = "Reclaimable temporary files and caches", FontSize = 13, Foreground = Theme.TextSilver, Margin = new Thickness(14, 0, 0, 5) };
            sizeRow.Children.Add(_cleanBigBytes);
            sizeRow.Children.Add(_cleanSubText);
            left.Children.Add(sizeRow);

            // The bar is left-aligned and capped at 440 pixels, so it does not stretch across the
            // whole ribbon on wide windows.
            _cleanBar = new PowerCellBar(18, 7) { MaxWidth = 440, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            left.Children.Add(_cleanBar);

            ribbonGrid.Children.Add(left);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var recyclebinBtn = new KineticActionBtn("Open Recycle Bin", ActionStyle.Ghost, 12.5) { Margin = new Thickness(0, 0, 8, 0) };
            // Opens the Recycle Bin through Explorer's shell: namespace. If the process cannot
            // start, the exception is caught and a toast is shown instead.
            recyclebinBtn.Clicked += () => { try { Process.Start("explorer.exe", "shell:RecycleBinFolder"); } catch { ShowToast("Unable to open Recycle Bin", 2.8); } };

            var emptyBinBtn = new KineticActionBtn("Empty Recycle Bin", ActionStyle.Ghost, 12.5) { Margin = new Thickness(0, 0, 8, 0) };
            emptyBinBtn.Clicked += async () =>
            {
                ShowToast("Preview Mode — Recycle Bin simulated", 2.8);
            };

            var rescanBtn = new KineticActionBtn("Rescan", ActionStyle.Ghost, 12.5) { Margin = new Thickness(0, 0, 8, 0) };
            // Rescan restarts the scan by calling RunCleanerScanAsync with false.
            rescanBtn.Clicked += () => RunCleanerScanAsync(false);

            var cleanBtn = new KineticActionBtn("Clean Selected", ActionStyle.Primary, 12.5);
            // In preview mode only a toast is shown. Otherwise the click is passed to
            // CleanerCleanButton_Click, with the button as sender and null event arguments.
            cleanBtn.Clicked += () =>
            {
                if (SafePreviewMode) ShowToast("Preview Mode — Cleanup simulated (no files deleted)", 2.8);
                else CleanerCleanButton_Click(cleanBtn, null);
            };

            buttons.Children.Add(recyclebinBtn);
            buttons.Children.Add(emptyBinBtn);
            buttons.Children.Add(rescanBtn);
            buttons.Children.Add(cleanBtn);
            Grid.SetColumn(buttons, 1);
            ribbonGrid.Children.Add(buttons);

            ribbon.PanelContent = ribbonGrid;
            Grid.SetRow(ribbon, 0);
            grid.Children.Add(ribbon);

            var listPanel = new WakandaPanel(14, false) { InnerPadding = new Thickness(0) };
            var listGrid = new Grid();
            listGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            listGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Column header for the cleaner list: a star-width location column, then fixed 130,
            // 120 and 76 pixel columns for type, size and include. Size and include labels are
            // right-aligned.
            var headerRow = new Border
            {
                Background = Theme.SurfaceRecess,
                BorderBrush = Theme.RowDivider,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(20, 10, 20, 10)
            };
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });

            headerGrid.Children.Add(new TextBlock { Text = "LOCATION", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Theme.TextMuted });
            var typeLbl = new TextBlock { Text = "TYPE", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Theme.TextMuted };
            Grid.SetColumn(typeLbl, 1); headerGrid.Children.Add(typeLbl);
            var sizeLbl = new TextBlock { Text = "SIZE", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Theme.TextMuted, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(sizeLbl, 2); headerGrid.Children.Add(sizeLbl);
            var includeLbl = new TextBlock { Text = "INCLUDE", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Theme.TextMuted, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(includeLbl, 3); headerGrid.Children.Add(includeLbl);
            headerRow.Child = headerGrid;
            listGrid.Children.Add(headerRow);

            // Only the list area scrolls. The header sits above it in row 0 of listGrid, so it
            // stays in view while rows scroll.
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _cleanListHost = new StackPanel();
            scroll.Content = _cleanListHost;
            Grid.SetRow(scroll, 1);
            listGrid.Children.Add(scroll);

            listPanel.PanelContent = listGrid;
            Grid.SetRow(listPanel, 1);
            grid.Children.Add(listPanel);

            return grid;
        }

        /// <summary>
        /// Lays out the quick-actions page: a hero ribbon, a 14-pixel spacer row, then a star row
        /// holding the card grid.
        /// </summary>
        private UIElement BuildQuickPage()
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var ribbon = new WakandaPanel(12, false)
            {
                InnerPadding = new Thickness(20, 14, 20, 14)
            };
            ribbon.SetHeroMode();
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = "Quick Actions", FontFamily = Theme.DisplayFont, FontSize = 19, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure });
            stack.Children.Add(new TextBlock { Text = "Instant one-click shortcuts to power controls, BIOS/UEFI, classic Sound settings, Explorer, and Windows tools.", FontSize = 12.2, Foreground = Theme.TextMuted, Margin = new Thickness(0, 3, 0, 0) });
            ribbon.PanelContent = stack;
            Grid.SetRow(ribbon, 0);
            grid.Children.Add(ribbon);

            var buttonsGrid = new Grid();
            // Four star columns and three Auto rows, with a 12-pixel gutter added before every
            // column and row except the first. That gives 7 columns and 5 rows, and cards sit on
            // the even indices.
            for (int c = 0; c < 4; c++)
            {
                if (c > 0) buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
                buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            for (int r = 0; r < 3; r++)
            {
                if (r > 0) buttonsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
                buttonsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            // Builds one launcher card. It has a 2-pixel top strip whose horizontal gradient runs
            // from the accent to the same colour at alpha 40, and a 34-pixel badge tinted with the
            // accent at alpha 28 fill and alpha 85 border. Below the badge come the title and a
            // wrapping subtitle. The r and c arguments are logical positions and are doubled to
            // skip the gutter rows and columns.
            Action<string, string, string, System.Windows.Media.Color, int, int, Action> addCard = (title, sub, icoPath, accent, r, c, onClick) =>
            {
                var card = new WakandaPanel(12, false)
                {
                    InnerPadding = new Thickness(0),
                    Cursor = Cursors.Hand
                };
                var cardGrid = new Grid();
                cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2) });
                cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // A gradient angle of 0 runs the colour change left to right along the strip. The
                // top corners are rounded to 12 to match the card's own corner radius.
                cardGrid.Children.Add(new Border { Background = new LinearGradientBrush(accent, System.Windows.Media.Color.FromArgb(40, accent.R, accent.G, accent.B), 0), CornerRadius = new CornerRadius(12, 12, 0, 0) });
                var inner = new StackPanel { Margin = new Thickness(16, 15, 16, 16) };
                var badgeBorder = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(28, accent.R, accent.G, accent.B)), BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(85, accent.R, accent.G, accent.B)), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12), Child = Theme.MakeStrokeIcon(icoPath, 16.5, new SolidColorBrush(accent), 1.9) };
                inner.Children.Add(badgeBorder);
                inner.Children.Add(new TextBlock { Text = title, FontFamily = Theme.DisplayFont, FontSize = 14.2, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextPure });
                inner.Children.Add(new TextBlock { Text = sub, FontSize = 11.5, Foreground = Theme.TextMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
                Grid.SetRow(inner, 1);
                cardGrid.Children.Add(inner);
                card.PanelContent = cardGrid;
                // Marks the press handled and then runs the card's action, so a single press
                // triggers exactly one action.
                card.MouseLeftButtonDown += (s, e) => { e.Handled = true; onClick(); };
                Grid.SetRow(card, r * 2);
                Grid.SetColumn(card, c * 2);
                buttonsGrid.Children.Add(card);
            };

            // The first row's four cards only show preview toasts; none of them starts a process.
            addCard("Restart PC", "Reboot Windows cleanly right now.", "M 20,12 A 8,8 0 1,1 17.5,6.2 M 20,4 V 9 H 15", System.Windows.Media.Color.FromRgb(168, 85, 247), 0, 0, () => ShowToast("Preview Mode — Restart simulated", 2.8));
            addCard("Restart to BIOS", "Reboot directly into UEFI / BIOS firmware.", "M 4,4 H 20 V 20 H 4 Z M 8,8 H 13 V 13 H 8 Z M 16,8 V 16 M 8,16 H 13", System.Windows.Media.Color.FromRgb(232, 121, 249), 0, 1, () => ShowToast("Preview Mode — UEFI reboot simulated", 2.8));
            addCard("Shut Down PC", "Power off Windows immediately.", "M 13,2 L 4,14 H 12 L 11,22 L 20,10 H 12 Z", System.Windows.Media.Color.FromRgb(244, 63, 94), 0, 2, () => ShowToast("Preview Mode — Shut down simulated", 2.8));
            // This async lambda is converted to an Action, so it runs as async void. It waits 100
            // ms, then shows its toast.
            addCard("Restart Explorer", "Refresh taskbar, desktop, and shell instantly.", "M 3,4 H 21 V 16 H 3 Z M 8,20 H 16 M 12,16 V 20", System.Windows.Media.Color.FromRgb(56, 189, 248), 0, 3, async () =>
            {
                await Task.Delay(100);
                ShowToast("Preview Mode — Explorer restart simulated", 2.8);
            });

            // The second and third rows start Windows tools with Process.Start. Start failures are
            // caught; only the Sound card reports one with a toast, and the others ignore it
            // silently.
            addCard("More Sound Settings", "Open classic Playback & Recording devices.", "M 3,12 H 7 L 10,5 L 14,19 L 17,12 H 21", System.Windows.Media.Color.FromRgb(52, 211, 153), 1, 0, () => { try { Process.Start("rundll32.exe", "shell32.dll,Control_RunDLL mmsys.cpl,,0"); } catch { ShowToast("Could not open Sound Settings", 2.8); } });
            addCard("Control Panel", "Open classic Windows Control Panel.", "M 4,6 H 20 M 4,12 H 20 M 4,18 H 20 M 8,4 V 8 M 16,10 V 14 M 10,16 V 20", System.Windows.Media.Color.FromRgb(129, 140, 248), 1, 1, () => { try { Process.Start("control.exe"); } catch { } });
            // .msc, .cpl and ms-settings: targets are started with UseShellExecute = true so the
            // shell resolves them through file associations and protocol handlers. The .exe
            // targets and rundll32 are started directly by name.
            addCard("Device Manager", "Inspect hardware, drivers, and USB devices.", "M 7,7 H 17 V 17 H 7 Z M 9.5,9.5 H 14.5 V 14.5 H 9.5 Z M 9,3 V 7 M 15,3 V 7 M 9,17 V 21 M 15,17 V 21 M 3,9 H 7 M 3,15 H 7 M 17,9 H 21 M 17,15 H 21", System.Windows.Media.Color.FromRgb(56, 189, 248), 1, 2, () => { try { Process.Start(new ProcessStartInfo("devmgmt.msc") { UseShellExecute = true }); } catch { } });
            addCard("Task Manager", "Monitor processes, CPU, and RAM usage.", "M 4,16 A 8,8 0 1,1 20,16 M 12,15 L 16.5,10.5 M 11,16 A 1,1 0 1,0 13,16 A 1,1 0 1,0 11,16", System.Windows.Media.Color.FromRgb(168, 85, 247), 1, 3, () => { try { Process.Start("taskmgr.exe"); } catch { } });
            addCard("Network Adapters", "Open classic Network Connections (ncpa.cpl).", "M 12,3 A 9,9 0 1,0 12.01,3 M 3.5,12 H 20.5 M 12,3 C 14.8,6 14.8,18 12,21 C 9.2,18 9.2,6 12,3", System.Windows.Media.Color.FromRgb(56, 189, 248), 2, 0, () => { try { Process.Start(new ProcessStartInfo("ncpa.cpl") { UseShellExecute = true }); } catch { } });
            addCard("Power Options", "View & verify Kinetic Power plan settings.", "M 13,2 L 4,14 H 12 L 11,22 L 20,10 H 12 Z", System.Windows.Media.Color.FromRgb(251, 191, 36), 2, 1, () => { try { Process.Start(new ProcessStartInfo("powercfg.cpl") { UseShellExecute = true }); } catch { } });
            addCard("Startup Apps", "Manage Windows startup applications.", "M 4,4 H 10 V 10 H 4 Z M 14,4 H 20 V 10 H 14 Z M 4,14 H 10 V 20 H 4 Z M 14,14 H 20 V 20 H 14 Z", System.Windows.Media.Color.FromRgb(129, 140, 248), 2, 2, () => { try { Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true }); } catch { } });
            addCard("Open Recycle Bin", "Browse or restore deleted files anytime.", "M 4,7 H 20 M 10,11 V 17 M 14,11 V 17 M 6,7 L 7,20 H 17 L 18,7 M 9,7 V 4 H 15 V 7", System.Windows.Media.Color.FromRgb(52, 211, 153), 2, 3, () => { try { Process.Start("explorer.exe", "shell:RecycleBinFolder"); } catch { } });

            // The card grid goes in row 2, below the 14-pixel spacer that separates it from the
            // ribbon.
            Grid.SetRow(buttonsGrid, 2);
            grid.Children.Add(buttonsGrid);

            return grid;
        }
    }
}
