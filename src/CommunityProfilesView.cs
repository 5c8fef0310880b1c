/*
 * Builds a two-column WPF screen for community profiles. The left column lists published profiles
 * from CommunityProfilesEngine, and each entry can be applied to the local hardware profile. The
 * right column collects a title, a description and a set of checked operation IDs, and publishes
 * them. Both columns read the shared game combo box: browsing filters by it, and publishing sends
 * it as the game slug with "all" turned into "general". Browse requests are numbered so that only
 * the latest response rebuilds the list, and a successful publish starts a fresh browse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace KineticApp
{
    public sealed class CommunityProfilesView : Grid
    {
        private readonly HardwareProfile _hw;
        private readonly bool _safePreview;
        private readonly Func<AuthSession> _getSession;
        private readonly Action<string, double> _toast;
        private KineticInput _searchBox;
        private ComboBox _gameBox;
        private StackPanel _listHost;
        private KineticInput _pubTitle;
        private KineticInput _pubDesc;
        /// <summary>
        /// Maps each approved operation key to its checkbox; PublishAsync reads back the keys whose
        /// boxes are ticked.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _opChecks = new Dictionary<string, CheckBox>();
        /// <summary>Numbers each browse; only the newest one's response repaints the list.</summary>
        private int _browseSeq;

        public CommunityProfilesView(HardwareProfile hw, bool safePreviewMode, Func<AuthSession> getSession, Action<string, double> toast)
        {
            // A null hardware profile becomes a default one, so applying and publishing can read
            // CpuName and GpuName without null checks.
            _hw = hw ?? new HardwareProfile();
            _safePreview = safePreviewMode;
            _getSession = getSession;
            // A null toast callback becomes a no-op, so every call site can invoke _toast
            // unconditionally.
            _toast = toast ?? delegate { };

            // Left column 1.45 star, a fixed 14px gutter, right column 1 star; at 1000px wide the
            // 986px left over splits into about 584px and 402px.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.45, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // LEFT PANEL: Browse Community Profiles
            var leftPanel = new WakandaPanel(12, false) { InnerPadding = new Thickness(18, 16, 18, 16) };
            var leftStack = new StackPanel();
            leftStack.Children.Add(new TextBlock { Text = "KINETIC Community Profiles", FontFamily = Theme.DisplayFont, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure });
            leftStack.Children.Add(new TextBlock { Text = "Strictly validated JSON operation IDs only — zero .bat, .ps1, .reg, or .exe uploads permitted.", FontSize = 12, Foreground = Theme.KineticMint, Margin = new Thickness(0, 3, 0, 12) });

            var filterRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            _gameBox = new ComboBox { Width = 135, Height = 30, Margin = new Thickness(0, 0, 8, 0) };
            // "all" and "general" come first, followed by slugs of games that are not marked
            // coming soon.
            _gameBox.Items.Add("all");
            _gameBox.Items.Add("general");
            foreach (var g in CompeteBenchmarkEngine.Games.Where(x => !x.IsComingSoon)) _gameBox.Items.Add(g.Slug);
            // Selecting index 0 ensures SelectedItem is non-null when browse and publish call
            // ToString on it.
            _gameBox.SelectedIndex = 0;

            _searchBox = new KineticInput("Search game, CPU, or GPU...") { Width = 220, Margin = new Thickness(0, 0, 8, 0) };
            var searchBtn = new KineticActionBtn("Search", ActionStyle.Primary, 12);
            // Fire-and-forget: a click does not wait for the previous browse, and the sequence
            // number settles overlaps.
            searchBtn.Clicked += delegate { RefreshBrowseAsync(); };
            filterRow.Children.Add(_gameBox);
            filterRow.Children.Add(_searchBox);
            filterRow.Children.Add(searchBtn);
            leftStack.Children.Add(filterRow);

            _listHost = new StackPanel();
            // The list grows until it reaches 460px, and a scrollbar appears after that.
            leftStack.Children.Add(new ScrollViewer { Content = _listHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 460 });
            leftPanel.PanelContent = leftStack;
            SetColumn(leftPanel, 0);
            Children.Add(leftPanel);

            // RIGHT PANEL: Publish Safe Profile
            var rightPanel = new WakandaPanel(12, false) { InnerPadding = new Thickness(18, 16, 18, 16) };
            var rightStack = new StackPanel();
            rightStack.Children.Add(new TextBlock { Text = "Publish Safe Structured Profile", FontFamily = Theme.DisplayFont, FontSize = 15.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure, Margin = new Thickness(0, 0, 0, 10) });

            _pubTitle = new KineticInput("Profile Title (e.g. Ryzen X3D Low-Latency)") { Margin = new Thickness(0, 0, 0, 8) };
            _pubDesc = new KineticInput("Short description...") { Margin = new Thickness(0, 0, 0, 10) };
            rightStack.Children.Add(_pubTitle);
            rightStack.Children.Add(_pubDesc);

            rightStack.Children.Add(new TextBlock { Text = "SELECT APPROVED SAFE OPERATIONS", FontFamily = Theme.MonoFont, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextMuted, Margin = new Thickness(0, 0, 0, 6) });

            var opsList = new StackPanel();
            foreach (var op in CommunityProfilesEngine.ApprovedOperations)
            {
                var cb = new CheckBox
                {
                    Content = op.Value,
                    Foreground = Theme.TextSilver,
                    FontSize = 11.5,
                    Margin = new Thickness(0, 2, 0, 4)
                };
                // The checkbox shows op.Value, but the key is what gets published.
                _opChecks[op.Key] = cb;
                opsList.Children.Add(cb);
            }
            rightStack.Children.Add(new ScrollViewer { Content = opsList, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 12) });

            var publishBtn = new KineticActionBtn("Validate & Publish Profile", ActionStyle.Primary, 12.5);
            publishBtn.Clicked += delegate { PublishAsync(); };
            rightStack.Children.Add(publishBtn);

            rightPanel.PanelContent = rightStack;
            SetColumn(rightPanel, 2);
            Children.Add(rightPanel);
        }

        /// <summary>
        /// Called when the view is shown, so the list loads on activation rather than in the
        /// constructor.
        /// </summary>
        public void OnActivated()
        {
            RefreshBrowseAsync();
        }

        /// <summary>
        /// Async void so it can be fired from button clicks and activation without awaiting;
        /// overlapping calls are not serialized, but a slower earlier request that finishes after a
        /// newer one is dropped.
        /// </summary>
        private async void RefreshBrowseAsync()
        {
            // The number is taken before the await, so each call keeps its own ticket to compare
            // against the newest one.
            int seq = ++_browseSeq;
            _listHost.Children.Clear();
            _listHost.Children.Add(new TextBlock { Text = "Loading community profiles from Supabase...", FontSize = 12, Foreground = Theme.TextMuted });

            var result = await CommunityProfilesEngine.BrowseProfilesAsync(_getSession(), _gameBox.SelectedItem.ToString(), _searchBox.Text);
            // If A gets 1 and B gets 2, and A finishes last, then 1 != 2 and A's result is dropped
            // so it cannot overwrite B's list.
            if (seq != _browseSeq) return;
            // Removes the loading message before the error, empty or result content is added.
            _listHost.Children.Clear();

            if (!result.Success)
            {
                // On failure only the engine's error text is shown, and no entries are built.
                _listHost.Children.Add(new TextBlock { Text = result.Error, FontSize = 12, Foreground = Theme.KineticCyan, TextWrapping = TextWrapping.Wrap });
                return;
            }

            if (result.Data.Count == 0)
            {
                _listHost.Children.Add(new TextBlock { Text = "No community profiles published yet. Publish the first safety-verified profile on the right!", FontSize = 12.5, Foreground = Theme.TextMuted, TextWrapping = TextWrapping.Wrap });
                return;
            }

            foreach (var entry in result.Data)
            {
                // Each Apply handler closes over its own entry, so clicking a button applies that
                // row's profile.
                var captured = entry;
                var container = new StackPanel();
                // A verified, untested entry with AvgRating 4.26 and RatingCount 8 gives "[Safety
                // Verified] [★ 4.3 (8)]".
                var ratingStr = (captured.IsSafetyVerified ? "[Safety Verified] " : "") + (captured.IsPerformanceTested ? "[Performance Tested] " : "") + $"[★ {captured.AvgRating:0.0} ({captured.RatingCount})]";

                container.Children.Add(new TextBlock { Text = captured.Title + "  —  by " + captured.AuthorName, FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = Theme.TextPure });
                container.Children.Add(new TextBlock { Text = $"{ratingStr}  •  {captured.GameSlug.ToUpperInvariant()} • {captured.Operations.Count} safe ops", FontFamily = Theme.MonoFont, FontSize = 11, Foreground = Theme.KineticCyan, Margin = new Thickness(0, 2, 0, 4) });
                container.Children.Add(new TextBlock { Text = captured.Description, FontSize = 11.8, Foreground = Theme.TextSilver, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });

                var applyBtn = new KineticActionBtn("Apply Validated Profile", ActionStyle.Ghost, 11.5) { HorizontalAlignment = HorizontalAlignment.Left };
                applyBtn.Clicked += delegate
                {
                    string msg;
                    // The engine decides what to do with the safe-preview flag and reports the
                    // outcome through msg, which is shown for 4 seconds.
                    CommunityProfilesEngine.ApplyValidatedProfile(captured, _hw, _safePreview, out msg);
                    _toast(msg, 4.0);
                };
                container.Children.Add(applyBtn);

                _listHost.Children.Add(new Border { Background = Theme.SurfaceRecess, BorderBrush = Theme.BorderDim, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 10), Child = container });
            }
        }

        private async void PublishAsync()
        {
            // IsChecked == true leaves out both unchecked and indeterminate boxes. The list may be
            // empty, because only the title is checked here.
            var safeOps = _opChecks.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToList();
            // A null title counts as empty, and trimming comes before the length check, so "  ab "
            // becomes "ab" and is rejected.
            var title = (_pubTitle.Text ?? "").Trim();
            if (title.Length < 3)
            {
                _toast("Enter a profile title (at least 3 characters).", 3.0);
                return;
            }

            // "all" is only a browse filter, so a profile published while it is selected is tagged
            // "general". The CPU and GPU names come from the local hardware profile.
            var res = await CommunityProfilesEngine.PublishProfileAsync(_getSession(), title, _pubDesc.Text ?? "", _gameBox.SelectedItem.ToString() == "all" ? "general" : _gameBox.SelectedItem.ToString(), _hw.CpuName, _hw.GpuName, safeOps);
            _toast(res.Success ? "Safety-verified community profile published!" : "Publish failed: " + res.Error, 4.0);
            // After a successful publish the list is reloaded so the new profile can appear; it
            // goes through the same sequence guard.
            if (res.Success) RefreshBrowseAsync();
        }
    }
}
