/*
 * Builds and runs the apps and GPU driver area of the main window. RefreshAppsList re-reads
 * catalog status from _apps and rebuilds a three-column grid of clickable cards in _appsGridHost.
 * Each card's action pill either installs the item through WingetInstaller or, for installed items
 * with auto-optimise settings, applies GpuDriverEngine settings. The install, optimise and driver
 * flows are async void handlers that wrap their work in the shared modal loader, pause briefly
 * between loader states with Task.Delay, and report results through toasts. The GPU guide modal
 * and the optimise summaries share _gpuModalOverlay, whose children are cleared before it is
 * refilled or closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace KineticApp
{
    public partial class MainWindow
    {
        // ------------------------------------------------------------------
        // APPS & DRIVERS  — premium app cards + install / auto-optimise
        // ------------------------------------------------------------------

        private void RefreshAppsList()
        {
            // Returns without doing anything until the host grid exists, so an early call has no
            // effect.
            if (_appsGridHost == null) return;
            // Status is refreshed first so the IsInstalled values read below drive the card
            // labels, colours and dot.
            _apps.RefreshStatus();
            // Children and both definition lists are cleared because the whole grid is rebuilt on
            // every call, including after each selection toggle.
            _appsGridHost.Children.Clear();
            _appsGridHost.ColumnDefinitions.Clear();
            _appsGridHost.RowDefinitions.Clear();

            const int cols = 3;
            const int gapSize = 8;
            // Gaps are real grid columns: three star columns interleaved with two fixed 8-unit gap
            // columns make five columns, and cards use only indices 0, 2 and 4.
            for (int i = 0; i < cols; i++)
            {
                _appsGridHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                if (i < cols - 1) _appsGridHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gapSize) });
            }

            // Ceiling division gives the card-row count: 7 items give (7 + 2) / 3 = 3 rows, and
            // zero items give zero rows, so an empty grid is left.
            int rows = (_apps.Items.Count + cols - 1) / cols;
            // Each card row except the last is followed by an 8-unit gap row, so 3 card rows
            // become 5 row definitions.
            for (int r = 0; r < rows; r++)
            {
                _appsGridHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                if (r < rows - 1) _appsGridHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(gapSize) });
            }

            for (int i = 0; i < _apps.Items.Count; i++)
            {
                // Copied to a local so each card's handlers capture that card's own item rather
                // than the shared loop index.
                var captured = _apps.Items[i];
                // Doubling the row and column skips the gap tracks: item 4 lands at row (4 / 3) *
                // 2 = 2 and column (4 % 3) * 2 = 2, the second card row and middle card column.
                int row = (i / cols) * 2;
                int col = (i % cols) * 2;

                var card = new WakandaPanel(9, true)
                {
                    InnerPadding = new Thickness(11, 8, 11, 8),
                    Cursor = Cursors.Hand,
                    ToolTip = captured.Description
                };
                // Selection is shown three ways: hero styling here, the icon border colour and the
                // filled check circle.
                if (captured.IsSelected) card.SetHeroMode();

                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var iconWrap = new Border
                {
                    Width = 32,
                    Height = 32,
                    CornerRadius = new CornerRadius(7),
                    Background = Theme.SurfaceRecess,
                    BorderBrush = captured.IsSelected ? Theme.VibViolet : Theme.BorderDim,
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // When no icon loads, the uppercase first letter of Name is shown instead, which
                // needs a non-empty name.
                var appIco = LoadAppIcon(captured.Id);
                if (appIco != null)
                {
                    var img = new Image { Source = appIco, Width = 20, Height = 20, Stretch = System.Windows.Media.Stretch.Uniform };
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    iconWrap.Child = img;
                }
                else
                {
                    iconWrap.Child = new TextBlock
                    {
                        Text = captured.Name.Substring(0, 1).ToUpperInvariant(),
                        FontFamily = Theme.DisplayFont,
                        FontSize = 14,
                        FontWeight = FontWeights.Bold,
                        Foreground = Theme.VibBright,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                }
                g.Children.Add(iconWrap);

                // The name and status stack sits in the star column, so a long name is trimmed
                // with an ellipsis rather than pushing out the pill and check circle.
                var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                stack.Children.Add(new TextBlock
                {
                    Text = captured.Name,
                    FontFamily = Theme.DisplayFont,
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Foreground = Theme.TextPure,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                var statusRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) };
                statusRow.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 5,
                    Height = 5,
                    Fill = captured.IsInstalled ? Theme.KineticMint : Theme.TextMuted,
                    Margin = new Thickness(0, 0, 5, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                statusRow.Children.Add(new TextBlock
                {
                    Text = captured.IsInstalled ? "Installed" : "Available",
                    FontSize = 10.5,
                    Foreground = captured.IsInstalled ? Theme.KineticMint : Theme.TextMuted
                });
                stack.Children.Add(statusRow);
                Grid.SetColumn(stack, 1);
                g.Children.Add(stack);

                // Picks one of three labels: not installed gives Install; installed with
                // auto-optimise gives Optimise; installed without it gives Reinstall, which runs
                // the same install path as Install.
                string actionLabel = captured.IsInstalled
                    ? (captured.HasAutoOptimise ? "Optimise" : "Reinstall")
                    : "Install";
                var actPill = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(9, 4, 9, 4),
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = captured.IsInstalled ? Theme.SurfaceRecess : Theme.VibGlowFill,
                    BorderBrush = captured.IsInstalled ? Theme.BorderDim : Theme.VibViolet,
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    Child = new TextBlock
                    {
                        Text = actionLabel,
                        FontSize = 10.8,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = captured.IsInstalled ? Theme.TextSilver : Theme.TextPure
                    }
                };
                // Hover recolours the pill, and MouseLeave restores the same install-state colours
                // used when the pill was built.
                actPill.MouseEnter += (s, e) => { actPill.BorderBrush = Theme.PlasmaMagenta; actPill.Background = Theme.PanelHover; };
                actPill.MouseLeave += (s, e) => { actPill.BorderBrush = captured.IsInstalled ? Theme.BorderDim : Theme.VibViolet; actPill.Background = captured.IsInstalled ? Theme.SurfaceRecess : Theme.VibGlowFill; };
                // Marking the event handled stops it reaching the card's handler, which would
                // otherwise also flip the selection and rebuild the grid.
                actPill.MouseLeftButtonDown += (s, e) => { e.Handled = true; if (captured.IsInstalled && captured.HasAutoOptimise) OptimiseSingleAppAsync(captured); else InstallAppsBatchAsync(new List<AppCatalogItem> { captured }); };
                Grid.SetColumn(actPill, 2);
                g.Children.Add(actPill);

                var check = new Border
                {
                    Width = 18,
                    Height = 18,
                    CornerRadius = new CornerRadius(9),
                    Background = captured.IsSelected ? Theme.EnergyBtnGrad : Theme.SurfaceRecess,
                    BorderBrush = captured.IsSelected ? Theme.PlasmaMagenta : Theme.BorderLit,
                    BorderThickness = new Thickness(1),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = captured.IsSelected ? "✓" : "",
                        FontSize = 10,
                        FontWeight = FontWeights.Bold,
                        Foreground = System.Windows.Media.Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                // The check circle takes the last Auto column, after the action pill in column 2.
                Grid.SetColumn(check, 3);
                g.Children.Add(check);

                card.PanelContent = g;
                // A click anywhere else on the card flips IsSelected and rebuilds the whole grid,
                // which also re-reads install status and updates the install-selected button
                // label.
                card.MouseLeftButtonDown += (s, e) => { captured.IsSelected = !captured.IsSelected; RefreshAppsList(); };
                Grid.SetRow(card, row);
                Grid.SetColumn(card, col);
                _appsGridHost.Children.Add(card);
            }

            // Keeps the install-selected button text in step with the selection just drawn.
            UpdateInstallSelectedButtonLabel();
        }

        /// <summary>
        /// Installs the items one at a time, awaiting each before starting the next, so the modal
        /// loader shows a single item with its position in the batch. It is async void and is
        /// started without awaiting from the card handler.
        /// </summary>
        private async void InstallAppsBatchAsync(List<AppCatalogItem> batch)
        {
            foreach (var a in batch) UpdateInstallSelectedButtonLabel();

            for (int ai = 0; ai < batch.Count; ai++)
            {
                var item = batch[ai];
                // The step text is one-based: the second item of three reads "step 2 of 3".
                ShowModalLoader($"Finding best {item.Name} build…", $"Checking several trusted catalogues for the latest verified installer · step {ai + 1} of {batch.Count}");
                string error = null;

                try
                {
                    // The short await yields to the dispatcher so the loader can draw before
                    // Install runs.
                    await Task.Delay(120);
                    // Install reports failure as a returned message; a null or whitespace result
                    // counts as success.
                    error = WingetInstaller.Install(item.WingetId);
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        ShowToast($"{item.Name} was not installed: {error}", 3.2);
                        await Task.Delay(300);
                        // When more items follow, the loader is also hidden here; the finally
                        // block hides it again on every path, including this continue.
                        if (ai + 1 < batch.Count)
                            try { HideModalLoader(); await Task.Delay(90); } catch { }
                        // continue still runs the finally block before the next item starts.
                        continue;
                    }

                    // The loader's final state for a successful item is held for 420 ms before the
                    // finally block hides it.
                    UpdateModalLoader($"{item.Name} deployed", "Registering application… complete", 1);
                    await Task.Delay(420);
                }
                catch (Exception ex)
                {
                    // The loader is hidden before the toast so the error is visible, and the
                    // longer 700 ms pause keeps it readable before the next item.
                    HideModalLoader();
                    ShowToast($"Unexpected error for {item.Name}: {ex.Message}", 3.2);
                    await Task.Delay(700);
                    continue;
                }
                finally
                {
                    // Runs after success, a returned error and an exception alike; a failure while
                    // hiding is swallowed so one item cannot stop the rest of the batch.
                    try { HideModalLoader(); await Task.Delay(90); } catch { }
                }
            }

            // Status is re-read and the card grid rebuilt once the whole batch is done, so
            // installed apps no longer show Available.
            RefreshAppsList();
            // The card rebuild above has already set this label, so this call sets it once more
            // after the batch.
            UpdateInstallSelectedButtonLabel();
        }

        /// <summary>
        /// Applies driver settings for one installed app, shows a summary with the number applied,
        /// then rebuilds the cards.
        /// </summary>
        private async void OptimiseSingleAppAsync(AppCatalogItem item)
        {
            ShowModalLoader($"Optimising {item.Name}…", "Applying verified performance tuning profiles");
            await Task.Delay(800);
            int applied = 0;
            try
            {
                // Chooses the key passed to the engine: WingetId is used only when it is non-blank
                // and BundleIdForWinget(WingetId) and BundleIdForApp(Id) both return strings that
                // are equal. A null from either call fails its pattern, so the catalog Id is used.
                if (!string.IsNullOrWhiteSpace(item.WingetId) && WingetInstaller.BundleIdForWinget(item.WingetId) is string wingetApp && BundleIdForApp(item.Id) is string mapped && mapped == wingetApp)
                    applied = GpuDriverEngine.ApplyOfficialAppDriverSettings(item.WingetId);
                else applied = GpuDriverEngine.ApplyOfficialAppDriverSettings(item.Id);
            }
            catch (Exception ex) { ShowToast($"{item.Name} optimisation failed: {ex.Message}", 3.2); }

            // The summary is shown even after a failure, with applied still 0, since the catch
            // only raises a toast.
            HideModalLoader();
            await Task.Delay(200);
            // The summary modal is drawn on the shared GPU overlay, so it replaces anything
            // already shown there.
            KineticSupport.ShowOptimiseSummaryModal(_gpuModalOverlay, $"{item.Name} Optimisation", item, applied);
            _apps.RefreshStatus();
            RefreshAppsList();
        }

        /// <summary>
        /// Applies driver settings to every installed app and shows a summary that pairs the
        /// engine's counts with catalog totals.
        /// </summary>
        private async void OptimiseInstalledAppsAsync()
        {
            ShowModalLoader("Running auto-optimise passes…", "Scanning installed apps for verified driver settings");
            // The loader's scanning state is held for 1000 ms before the status refresh and the
            // engine call run.
            await Task.Delay(1000);

            _apps.RefreshStatus();
            var allApps = _apps.Items;
            // These counts come from the refreshed catalog and are computed apart from the
            // engine's own counts; they are shown beside them only as context.
            var installed = allApps.Where(a => a.IsInstalled).ToList();
            var withSettings = allApps.Where(a => a.HasAutoOptimise).ToList();

            int appsOptimized = 0;
            int regKeysApplied = 0;
            // If the engine throws, both counts stay at zero and the summary still opens after the
            // toast.
            try
            {
                (appsOptimized, regKeysApplied) = GpuDriverEngine.ApplyAllInstalledAppsDriverSettings();
            }
            catch (Exception ex) { ShowToast("Optimising installed apps failed: " + ex.Message, 3.2); }

            HideModalLoader();
            await Task.Delay(200);

            // The five values are passed in this order: apps optimised, registry keys applied,
            // catalog items with settings, installed items and the catalog total.
            KineticSupport.ShowOptimiseResultsSummary(_gpuModalOverlay, appsOptimized, regKeysApplied,
                withSettings.Count, installed.Count, allApps.Count);
        }

        /// <summary>
        /// Runs the configured GPU driver plan and handles three outcomes: no plan defers to
        /// Windows Update with a toast, success records the version and applies a display profile,
        /// and a non-zero result or any exception sets fallback so the vendor update page opens.
        /// </summary>
        private async void RunAutomatedGpuDriverInstallAsync()
        {
            ShowModalLoader("Verifying driver payload from vendor...", "Scanning host machine hardware configuration & GPU presence");
            bool fallback = false;
            // Declared outside the try so the fallback step can still pass it on; it stays null if
            // GetConfiguredPlan threw.
            GpuDriverPlan plan = null;

            try
            {
                // A null plan is the case where no local adapter payload is found.
                plan = GpuDriverEngine.GetConfiguredPlan();
                await Task.Delay(900);

                if (plan == null)
                {
                    // In this branch fallback stays false, so only the toast is shown and the
                    // vendor update page is not opened.
                    UpdateModalLoader("Windows Update found", "No local GPU adapter payload detected · delegating to Windows Update");
                    await Task.Delay(600);
                    HideModalLoader();
                    await Task.Delay(120);
                    ShowToast("Delegating to Windows Update to discover appropriate driver package.", 4.0, ToastLevel.Caution, false);
                }
                else
                {
                    UpdateModalLoader("Applying hardware profile..." + "\r\n" + "Installing vendor package", "Installing " + plan.RecommendedVersion + " · automated silent mode");

                    // The script result is used as is unless the command carries the
                    // winget-update: prefix, in which case it is replaced below.
                    int result = GpuDriverEngine.RunInstallScript(plan);
                    // With that prefix the rest of the command is a package id, so
                    // "winget-update:X" yields "X". Arguments starting with "upgrade" route to
                    // UpgradeOrInstallPackage and anything else to InstallViaWinget.
                    if (plan.ScriptCommand.StartsWith("winget-update:", StringComparison.OrdinalIgnoreCase))
                    {
                        result = plan.ScriptArguments.StartsWith("upgrade", StringComparison.OrdinalIgnoreCase)
                            ? UpgradeOrInstallPackage(plan.ScriptCommand.Substring("winget-update:".Length), plan.ScriptArguments, plan.Vendor, plan.RecommendedVersion)
                            : GpuDriverEngine.InstallViaWinget(plan.ScriptCommand.Substring("winget-update:".Length));
                        // If no installed driver version can be read after the package step, the
                        // vendor update page opens at once, whatever the result.
                        if (string.IsNullOrWhiteSpace(GpuDriverEngine.GetInstalledDriverVersion())) GpuDriverEngine.OpenVendorUpdatePage(plan);
                    }
                    // Zero is success; any other value leads to the fallback path, which hides the
                    // loader and opens the vendor update page below.
                    if (result != 0)
                    {
                        UpdateModalLoader("Driver verification...", "Confirming PnP driver & GPU availability");
                        await Task.Delay(700);
                        fallback = true;
                        HideModalLoader();
                        ShowToast("Loading Windows Update page.", 3.8, ToastLevel.Caution, false);
                    }
                    else
                    {
                        UpdateModalLoader(plan.Vendor + " Driver applied" + "\r\n" + "Active", "Installed " + plan.RecommendedVersion + " · lowest latency tuning active");
                        await Task.Delay(800);
                        // A null version is stored as an empty string, both in the field and in
                        // the persisted settings below.
                        _lastGpuDriverVersion = plan.RecommendedVersion ?? "";
                        HideModalLoader();
                        // Vendor and version are saved under fixed setting keys so they can be
                        // read again later.
                        AppSettings.SetString("LastGpuDriverVendor", plan.Vendor ?? "");
                        AppSettings.SetString("LastGpuDriverVersion", _lastGpuDriverVersion);
                        await Task.Delay(120);
                        // The hardware workspace is refreshed before the display profile is
                        // applied, using the vendor string or an empty one.
                        RefreshHardwareAndDriversWorkspace();
                        GpuDriverEngine.ApplyGpuDisplayPerformanceProfile(plan.Vendor ?? "");
                        ShowToast(plan.Vendor + " Display driver optimized successfully", 3.5, ToastLevel.Success, false);
                    }
                }
            }
            catch
            {
                // Any exception, including one from GetConfiguredPlan or a toast call, ends here
                // and sets fallback; the hide is guarded because the loader may already be gone.
                try { HideModalLoader(); } catch { }
                fallback = true;
                ShowToast("GPU driver detection error.", 3.8, ToastLevel.Caution, false);
            }

            // Shared by the non-zero result and exception paths; the loader is hidden again so the
            // update page never opens behind it.
            if (fallback)
            {
                try { HideModalLoader(); } catch { }
                await Task.Delay(120);
                GpuDriverEngine.OpenVendorUpdatePage(plan);
            }
        }

        /// <summary>
        /// Shows a two-column list of control panel settings for the detected GPU vendor on the
        /// shared overlay.
        /// </summary>
        private void ShowGpuControlPanelGuideModal(GpuDriverPlan plan)
        {
            if (_gpuModalOverlay == null) return;
            // The first vendor layout is used for a null plan and for any Vendor other than the
            // exact, case-sensitive string compared here.
            bool isNvidia = plan == null || plan.Vendor != "AMD";

            // The overlay is shared with other modals, so it is emptied before this card is added.
            _gpuModalOverlay.Children.Clear();

            // Wide panel so the two-column tuning playbook reads clearly.
            var card = new WakandaPanel(16, false)
            {
                Width = 680,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                InnerPadding = new Thickness(24, 20, 24, 20)
            };
            // The card is always shown in hero styling.
            card.SetHeroMode();

            var grid = new Grid();
            // Five rows with fixed spacers between them; the header, step deck and bottom bar are
            // placed at rows 0, 2 and 4.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) }); // spacer
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // steps grid
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16) }); // spacer
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // bottom note + buttons

            // --- Header: vendor icon + title + subtitle ---
            var hdrGrid = new Grid();
            hdrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            hdrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var icoWrap = new Border
            {
                Width = 38,
                Height = 38,
                CornerRadius = new CornerRadius(8),
                Background = Theme.SurfaceRecess,
                BorderBrush = Theme.VibViolet,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The icon is keyed by vendor; if none loads, the bordered box is left empty, with no
            // letter fallback as on the app cards.
            var driverIco = LoadAppIcon(isNvidia ? "nvidia" : "amd");
            if (driverIco != null)
            {
                var icoImg = new Image { Source = driverIco, Width = 24, Height = 24, Stretch = System.Windows.Media.Stretch.Uniform };
                RenderOptions.SetBitmapScalingMode(icoImg, BitmapScalingMode.HighQuality);
                icoWrap.Child = icoImg;
            }
            hdrGrid.Children.Add(icoWrap);

            var hdrText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            hdrText.Children.Add(new TextBlock
            {
                Text = isNvidia ? "Driver Ready — NVIDIA Control Panel Next Steps" : "Driver Ready — AMD Control Panel Next Steps",
                FontFamily = Theme.DisplayFont,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = Theme.TextPure
            });
            hdrText.Children.Add(new TextBlock
            {
                Text = (plan != null ? (plan.GpuName + "  •  " + plan.RecommendedVersion) : "GPU Driver") + " — Apply these settings for lowest input lag & best frame pacing.",
                FontSize = 12,
                Foreground = Theme.TextSilver,
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(hdrText, 1);
            hdrGrid.Children.Add(hdrText);
            grid.Children.Add(hdrGrid);

            // --- Two-column step deck (NVIDIA or AMD) ---
            var stepsGrid = new Grid();
            // Two equal star columns with a 12-unit gap column between them; the right card is
            // placed in column 2.
            stepsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            stepsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            stepsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var leftCard = new Border
            {
                Background = Theme.SurfaceRecess,
                BorderBrush = Theme.BorderDim,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(14, 12, 14, 12)
            };

            var rightCard = new Border
            {
                Background = Theme.SurfaceRecess,
                BorderBrush = Theme.BorderDim,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(14, 12, 14, 12)
            };

            var leftStack = new StackPanel();
            var rightStack = new StackPanel();

            // Both branches fill the same two stacks, each with a heading followed by bullet rows
            // from MakeModalBullet.
            if (isNvidia)
            {
                // NVIDIA Column 1
                leftStack.Children.Add(new TextBlock
                {
                    Text = "MANAGE 3D SETTINGS",
                    FontFamily = Theme.DisplayFont,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = Theme.VibBright,
                    Margin = new Thickness(0, 0, 0, 8)
                });
                string[] colLeft = {
                    "Low Latency Mode  →  On (or Ultra if no Reflex)",
                    "Power Management Mode  →  Prefer maximum performance",
                    "Texture Filtering - Quality  →  High performance",
                    "Negative LOD Bias  →  Allow",
                    "Trilinear Optimization  →  On",
                    "Threaded Optimization  →  On",
                    "Shader Cache Size  →  Unlimited",
                    "Vertical Sync  →  Off",
                    "Preferred Refresh Rate  →  Highest available"
                };
                foreach (var t in colLeft)
                    leftStack.Children.Add(MakeModalBullet(t));

                // NVIDIA Column 2
                rightStack.Children.Add(new TextBlock
                {
                    Text = "DISPLAY, COLOR & SCALING",
                    FontFamily = Theme.DisplayFont,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = Theme.KineticCyan,
                    Margin = new Thickness(0, 0, 0, 8)
                });
                string[] colRight = {
                    "Change Resolution  →  Select Native resolution & max Hz",
                    "Color Settings  →  Use NVIDIA color settings",
                    "Output Dynamic Range  →  Full (0–255)",
                    "Desktop Size & Position  →  No scaling (Display/GPU)",
                    "Tick: Override the scaling mode set by games",
                    "Adjust Image Settings  →  Use advanced 3D settings",
                    "G-SYNC  →  Off for lowest latency (optional)",
                    "Restart PC once so MSI Mode, Ansel Off & HDCP Off lock in"
                };
                foreach (var t in colRight)
                    rightStack.Children.Add(MakeModalBullet(t));
            }
            else
            {
                // AMD Column 1
                leftStack.Children.Add(new TextBlock
                {
                    Text = "GRAPHICS SETTINGS",
                    FontFamily = Theme.DisplayFont,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = Theme.VibBright,
                    Margin = new Thickness(0, 0, 0, 8)
                });
                string[] colLeft = {
                    "Radeon Anti-Lag  →  Enabled (Off if using Anti-Lag 2)",
                    "Radeon Chill / Boost  →  Disabled",
                    "Radeon Image Sharpening  →  Disabled",
                    "Radeon Enhanced Sync  →  Disabled",
                    "Wait for Vertical Refresh  →  Always Off",
                    "Texture Filtering Quality  →  Performance",
                    "Surface Format Optimization  →  Enabled",
                    "Tessellation Mode  →  Override (Off)"
                };
                foreach (var t in colLeft)
                    leftStack.Children.Add(MakeModalBullet(t));

                // AMD Column 2
                rightStack.Children.Add(new TextBlock
                {
                    Text = "DISPLAY & FINAL STEPS",
                    FontFamily = Theme.DisplayFont,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = Theme.KineticCyan,
                    Margin = new Thickness(0, 0, 0, 8)
                });
                string[] colRight = {
                    "Display Settings  →  Select Native resolution & max Hz",
                    "Pixel Format  →  RGB 4:4:4 Pixel Format PC Standard (Full)",
                    "FreeSync  →  Off for minimum competitive input lag",
                    "AMD ULPS & Telemetry  →  Already disabled by KINETIC",
                    "GPU MSI Mode & MPO  →  Already enabled by KINETIC",
                    "Restart PC once so driver & MSI Mode lock in cleanly"
                };
                foreach (var t in colRight)
                    rightStack.Children.Add(MakeModalBullet(t));
            }

            // The left card has no column set, so it takes column 0 by default.
            leftCard.Child = leftStack;
            rightCard.Child = rightStack;
            stepsGrid.Children.Add(leftCard);
            Grid.SetColumn(rightCard, 2);
            stepsGrid.Children.Add(rightCard);
            Grid.SetRow(stepsGrid, 2);
            grid.Children.Add(stepsGrid);

            // --- Bottom note + buttons ---
            var bottomGrid = new Grid();
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            bottomGrid.Children.Add(new TextBlock
            {
                Text = "Preview Mode: No drivers were removed or installed on your PC.",
                FontSize = 11.5,
                Foreground = Theme.TextMuted,
                VerticalAlignment = VerticalAlignment.Center
            });

            var actionButtons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var btnOpen = new KineticActionBtn(
                isNvidia ? "Open NVIDIA Control Panel" : "Open Display Settings",
                ActionStyle.Ghost, 12)
            {
                MinHeight = 32,
                Margin = new Thickness(0, 0, 10, 0)
            };
            // The first vendor path tries the packaged-app shell path and, if that throws, the
            // executable name; the other path opens the display settings URI. Any failure that
            // escapes shows a toast.
            btnOpen.Clicked += () =>
            {
                try
                {
                    if (isNvidia)
                    {
                        try
                        {
                            // UseShellExecute is needed for the shell resolver to handle shell:
                            // and ms-settings: targets rather than treating them as file paths.
                            Process.Start(new ProcessStartInfo("shell:AppsFolder\\NVIDIACorp.NVIDIAControlPanel_56jybvy8sckqj!NVIDIACorp.NVIDIAControlPanel") { UseShellExecute = true });
                        }
                        catch
                        {
                            Process.Start(new ProcessStartInfo("nvcplui.exe") { UseShellExecute = true });
                        }
                    }
                    else
                    {
                        Process.Start(new ProcessStartInfo("ms-settings:display") { UseShellExecute = true });
                    }
                }
                catch
                {
                    ShowToast("Could not open Control Panel automatically", 2.8);
                }
            };

            var btnDone = new KineticActionBtn("Done", ActionStyle.Primary, 12.5) { MinHeight = 32 };
            // Collapsing and clearing the overlay lets the next modal start empty.
            btnDone.Clicked += () =>
            {
                _gpuModalOverlay.Visibility = Visibility.Collapsed;
                _gpuModalOverlay.Children.Clear();
            };

            actionButtons.Children.Add(btnOpen);
            actionButtons.Children.Add(btnDone);
            Grid.SetColumn(actionButtons, 1);
            bottomGrid.Children.Add(actionButtons);

            Grid.SetRow(bottomGrid, 4);
            grid.Children.Add(bottomGrid);

            card.PanelContent = grid;
            _gpuModalOverlay.Children.Add(card);

            // Show and animate
            _gpuModalOverlay.Visibility = Visibility.Visible;
            // Opacity is set to 0 before the 160 ms fade to 1 so the card does not show at full
            // opacity before the animation starts.
            card.Opacity = 0;
            card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
        }

        /// <summary>
        /// Builds one bullet row: a small dot offset 5 units down to line up with the first text
        /// line, and wrapping text capped at 265 units so it fits one column of the 680-wide card.
        /// </summary>
        private static UIElement MakeModalBullet(string text)
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
            row.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 5,
                Height = 5,
                Fill = Theme.KineticMint,
                Margin = new Thickness(0, 5, 8, 0),
                VerticalAlignment = VerticalAlignment.Top
            });
            row.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                Foreground = Theme.TextSilver,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 265
            });
            return row;
        }

        /// Build the Tools hub: a sub-tab strip over the Fix, Cleaner,
        /// Quick Actions, Crash Detective and Backups pages.
        private System.Windows.UIElement BuildToolsHubPage()
        {
            // The page order must match the titles array passed to BuildSubTabHub, since each
            // title is paired with the page at the same index.
            var pages = new System.Windows.UIElement[]
            {
                BuildCompatibilityPage(),  // Fix
                BuildCleanerPage(),        // Cleaner
                BuildQuickPage(),          // Quick Actions
                _autopilotView.TakeCrashPanel(),// Crash Detective
                BuildBackupsPage()         // Backups
            };
            // The cleaner's size text reads "Scanning..." until this first silent scan fills it.
            RunCleanerScanAsync(true);
            // The out parameter stores the hub's tab selector in _selectToolsSubTab so the tools
            // tabs can be switched from elsewhere in the window.
            return BuildSubTabHub(
                new[] { "Fix", "Cleaner", "Quick Actions", "Crash Detective", "Backups" },
                pages, null, out _selectToolsSubTab);
        }
    }
}
