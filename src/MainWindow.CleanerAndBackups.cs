/*
 * Builds the shader cleaner list and the backups page of the main window, and refreshes the backup
 * summary after settings change. RebuildCleanerList rebuilds every row from _cleaner.Targets, and
 * each row's switch writes back to its target and calls the method again, so totals and rows
 * always come from one pass. BuildBackupsPage keeps _backupCountText, _backupDateText and
 * _rpStatusText in fields so that RefreshBackups and the restore-point handler can update them
 * later. After a restore, ScanSystemHealth re-evaluates the audit and refreshes the views in turn,
 * ending with RefreshBackups.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Management;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Web.Script.Serialization;
using Drawing = System.Drawing;
using Wpfimg = System.Windows.Controls.Image;

namespace KineticApp
{
    public partial class MainWindow : Window
    {
        // ========================================================
        // SHADER CLEANER PAGE
        // ========================================================

        private void RebuildCleanerList()
        {
            // The list is rebuilt from scratch on every call, so the old rows must be cleared
            // first; without this, each toggle would append a second copy of every row.
            if (_cleanListHost == null) return;
            _cleanListHost.Children.Clear();

            // The headline is the sum of BytesFound over selected targets only. For example,
            // targets of 300 MB and 200 MB with only the first switched on give 300 MB.
            long selected = _cleaner.Targets.Where(t => t.IsSelected).Sum(t => t.BytesFound);

            if (_cleanBigBytes != null) _cleanBigBytes.Text = CleanerEngine.FormatBytes(selected);
            // _totalCleanBytes is only read here, so the "total" figure stays fixed while the
            // selected figure moves as switches change.
            if (_cleanSubText != null) _cleanSubText.Text = string.Format("selected of {0} total across {1} locations", CleanerEngine.FormatBytes(_totalCleanBytes), _cleaner.Targets.Count);
            if (_cleanBar != null)
                _cleanBar.SetFraction(_totalCleanBytes > 0 ? (double)selected / _totalCleanBytes : 0);

            for (int i = 0; i < _cleaner.Targets.Count; i++)
            {
                var target = _cleaner.Targets[i];
                // The last row gets no bottom border, so dividers appear only between rows and
                // never under the final one.
                bool last = i == _cleaner.Targets.Count - 1;

                var row = new Border
                {
                    Background = Brushes.Transparent,
                    BorderBrush = Theme.RowDivider,
                    BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1),
                    Padding = new Thickness(20, 12, 20, 12)
                };
                // Each closure captures the row created in this iteration, so hovering highlights
                // only that row.
                row.MouseEnter += (s, e) => row.Background = Theme.RowHover;
                row.MouseLeave += (s, e) => row.Background = Brushes.Transparent;

                var grid = new Grid();
                // There are five columns: the dot, the name (star width, taking the space left
                // over), the badge, the size and the switch. The fixed widths keep columns aligned
                // across rows, and the star column is where the description gets trimmed.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });

                var dot = new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = target.IsSelected ? Theme.PlasmaMagenta : Theme.BorderDim,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                grid.Children.Add(dot);

                var nameStack = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2, 0, 16, 0)
                };
                nameStack.Children.Add(new TextBlock
                {
                    Text = target.Name,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Theme.TextPure
                });
                nameStack.Children.Add(new TextBlock
                {
                    Text = target.Description,
                    FontSize = 12,
                    Foreground = Theme.TextMuted,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 2, 0, 0)
                });
                Grid.SetColumn(nameStack, 1);
                grid.Children.Add(nameStack);

                var badge = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // Targets flagged IsShaderWarning get an amber "Shader Cache" tag, and every other
                // target gets a mint "Safe" tag.
                if (target.IsShaderWarning)
                {
                    badge.Children.Add(Theme.MakeTag("Shader Cache", Theme.KineticAmber, Theme.AmberGlowFill, Theme.KineticAmber));
                }
                else
                {
                    badge.Children.Add(Theme.MakeTag("Safe", Theme.KineticMint, Theme.MintGlowFill, Theme.KineticMint));
                }
                Grid.SetColumn(badge, 2);
                grid.Children.Add(badge);

                var sizeStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
                sizeStack.Children.Add(new TextBlock
                {
                    Text = CleanerEngine.FormatBytes(target.BytesFound),
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = target.BytesFound > 0 ? Theme.TextPure : Theme.TextMuted,
                    HorizontalAlignment = HorizontalAlignment.Right
                });
                sizeStack.Children.Add(new TextBlock
                {
                    Text = target.FilesFound.ToString("N0") + " files",
                    FontSize = 11.5,
                    Foreground = Theme.TextMuted,
                    HorizontalAlignment = HorizontalAlignment.Right
                });
                Grid.SetColumn(sizeStack, 3);
                grid.Children.Add(sizeStack);

                var sw = new KineticSwitch(target.IsSelected)
                {
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                // The toggle updates the shared target and then rebuilds the whole list. That
                // recomputes the headline and bar and replaces this switch with a new one built
                // from the updated IsSelected.
                sw.Toggled += isOn =>
                {
                    target.IsSelected = isOn;
                    RebuildCleanerList();
                };
                Grid.SetColumn(sw, 4);
                grid.Children.Add(sw);

                row.Child = grid;
                _cleanListHost.Children.Add(row);
            }
        }

        // ========================================================
        // BACKUPS PAGE
        // ========================================================

        private UIElement BuildBackupsPage()
        {
            // The page is a vertical stack made of a header, a summary panel and an action panel.
            // The summary texts start as placeholders until RefreshBackups fills them.
            StackPanel sp = new StackPanel();
            sp.Children.Add(new TextBlock
            {
                Text = "Backups & Restore",
                FontFamily = Theme.DisplayFont,
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = Theme.TextPure
            });
            sp.Children.Add(new TextBlock
            {
                Text = "Original settings are automatically saved before any change is applied.",
                FontSize = 13.5,
                Foreground = Theme.TextSilver,
                Margin = new Thickness(0, 3, 0, 16)
            });

            var infoPanel = new WakandaPanel(14, false) { InnerPadding = new Thickness(22, 18, 22, 18), Margin = new Thickness(0, 0, 0, 14) };
            infoPanel.SetHeroMode();
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel leftStack = new StackPanel();
            leftStack.Children.Add(new TextBlock { Text = "SAVED BACKUP ENTRIES", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Theme.TextMuted });
            // The count and date text blocks are kept in fields because RefreshBackups writes to
            // them after the page is built.
            _backupCountText = new TextBlock
            {
                Text = "0 settings",
                FontFamily = Theme.DisplayFont,
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = Theme.KineticMint,
                Margin = new Thickness(0, 4, 0, 0)
            };
            leftStack.Children.Add(_backupCountText);
            grid.Children.Add(leftStack);

            StackPanel rightStack = new StackPanel();
            rightStack.Children.Add(new TextBlock { Text = "LAST UPDATED", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Theme.TextMuted });
            _backupDateText = new TextBlock
            {
                Text = "No backup yet",
                FontFamily = Theme.DisplayFont,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = Theme.TextPure,
                Margin = new Thickness(0, 6, 0, 0)
            };
            rightStack.Children.Add(_backupDateText);
            Grid.SetColumn(rightStack, 1);
            grid.Children.Add(rightStack);
            infoPanel.PanelContent = grid;
            sp.Children.Add(infoPanel);

            var actionPanel = new WakandaPanel(14, false) { InnerPadding = new Thickness(0) };
            var actionStack = new StackPanel();

            // Restore point row
            var rpRow = new Border
            {
                BorderBrush = Theme.RowDivider,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(20, 16, 20, 16)
            };
            var rpGrid = new Grid();
            rpGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rpGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var rpStack = new StackPanel();
            rpStack.Children.Add(new TextBlock { Text = "Windows System Restore Point", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextPure });
            // This status line is a field so that the click handler can replace it with progress
            // and then with the service's result message.
            _rpStatusText = new TextBlock
            {
                Text = "Create a native Windows checkpoint before applying changes.",
                FontSize = 12.5,
                Foreground = Theme.TextSilver,
                Margin = new Thickness(0, 3, 0, 0)
            };
            rpStack.Children.Add(_rpStatusText);
            rpGrid.Children.Add(rpStack);
            var rpBtn = new KineticActionBtn("Create Restore Point", ActionStyle.Primary, 13);
            // The handler shows an interim message, awaits the service, then displays whatever
            // string comes back. Mint is used only if that text contains "successfully" or
            // "already" (case-sensitive), and amber is used otherwise, so the colour depends on
            // the service's wording.
            rpBtn.Clicked += async () =>
            {
                _rpStatusText.Text = "Creating native restore point using system dialog services...";
                _rpStatusText.Foreground = Theme.TextSilver;
                string result = await RestorePointService.CreateRestorePointAsync();
                _rpStatusText.Text = result;
                _rpStatusText.Foreground = (result.Contains("successfully") || result.Contains("already")) 
                                            ? Theme.KineticMint : Theme.KineticAmber;
            };
            Grid.SetColumn(rpBtn, 1);
            rpGrid.Children.Add(rpBtn);
            rpRow.Child = rpGrid;
            actionStack.Children.Add(rpRow);

            // Restore defaults row
            var rdRow = new Border
            {
                Padding = new Thickness(20, 16, 20, 16)
            };
            var rdGrid = new Grid();
            rdGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rdGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var rdStack = new StackPanel();
            rdStack.Children.Add(new TextBlock { Text = "Restore Windows Defaults", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextPure });
            rdStack.Children.Add(new TextBlock
            {
                Text = "Reverts every setting changed by KINETIC back to its original state.",
                FontSize = 12.5,
                Foreground = Theme.TextSilver,
                Margin = new Thickness(0, 3, 0, 0)
            });
            rdGrid.Children.Add(rdStack);
            var actionsStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var openBtn = new KineticActionBtn("Open Folder", ActionStyle.Ghost, 13) { Margin = new Thickness(0, 0, 10, 0) };
            openBtn.Clicked += () =>
            {
                try
                {
                    // The backup folder is created first so that Explorer has a real directory to
                    // open. Exceptions from either call are caught and dropped, leaving the page
                    // unchanged.
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(BackupStore.BackupFile));
                    Process.Start("explorer.exe", System.IO.Path.GetDirectoryName(BackupStore.BackupFile));
                }
                catch { }
            };
            var restoreBtn = new KineticActionBtn("Restore Defaults", ActionStyle.Danger, 13);
            restoreBtn.Clicked += async () =>
            {
                // Any answer other than OK, including closing the dialog, returns before anything
                // is reverted.
                var confirm = MessageBox.Show("Restore every paused service and registry configuration back to true Microsoft defaults? This will reverse all KINETIC performance tweaks safely.", "KINETIC", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.OK) return;

                // The button is disabled while the restore runs so that a second click cannot
                // start another one. ApplyAllDefaults runs on the thread pool to keep the window
                // responsive. The await resumes on the UI thread, so the message box and
                // re-enabling happen there.
                restoreBtn.IsEnabled = false;
                int restoredCount = await Task.Run(() => BackupStore.Instance.ApplyAllDefaults());
                MessageBox.Show($"Success! Reverted {restoredCount} backup entries back to stock Windows defaults safely.", "Restore Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                restoreBtn.IsEnabled = true;
                // Re-scanning afterwards makes the audit, compatibility list and backup summary
                // reflect the reverted settings rather than the state before the restore.
                ScanSystemHealth();
            };
            actionsStack.Children.Add(openBtn);
            actionsStack.Children.Add(restoreBtn);
            Grid.SetColumn(actionsStack, 1);
            rdGrid.Children.Add(actionsStack);
            rdRow.Child = rdGrid;
            actionStack.Children.Add(rdRow);
            actionPanel.PanelContent = actionStack;
            sp.Children.Add(actionPanel);
            return sp;
        }

        /// <summary>
        /// Re-reads the live optimisation audit and refreshes the audit, compatibility and backups
        /// views after something changed the system's settings.
        /// </summary>
        private void ScanSystemHealth()
        {
            // The new audit is stored in _optAudit before any of the refresh calls below run.
            _optAudit = OptimisationLedger.Evaluate(null, true);
            RefreshOptimisationAuditUi();
            RefreshCompatibilityList();
            RefreshBackups();
        }

        private void RefreshBackups()
        {
            // The null checks let this run before the backups page exists; in that case nothing is
            // updated. The count is shown as a plain number followed by "settings".
            if (_backupCountText != null) _backupCountText.Text = _backups.Count + " settings";
            if (_backupDateText != null)
            {
                var lastSaved = _backups.LastSavedUtc;
                // LastSavedUtc is nullable, and a saved time is converted to local time and shown
                // as abbreviated month, two-digit day, four-digit year, two spaces and 24-hour
                // time. With no saved time, the text falls back to the same "No backup yet"
                // placeholder the page starts with.
                _backupDateText.Text = lastSaved.HasValue ? lastSaved.Value.ToLocalTime().ToString("MMM dd, yyyy  HH:mm") : "No backup yet";
            }
        }
    }
}
