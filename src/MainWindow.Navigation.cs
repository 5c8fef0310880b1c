/*
 * Switches the window between pages, marking the chosen entry in the navigation list and account
 * pill, building the page on demand, and either swapping it in at once or cross-fading it with the
 * old one. `_currentPage`, the children of `_pageHost` and the `_pages` array are shared with the
 * callbacks this method schedules. `_transitionSeq` is bumped on every call so delayed callbacks
 * can tell whether a newer switch has started since they were queued.
 */
namespace KineticApp
{
    public partial class MainWindow : System.Windows.Window
    {
        private void SwitchPage(int idx, bool animate)
        {
            // An animated re-selection of the current page is ignored only when something is
            // already on screen. A call without animation, or with an empty host, falls through so
            // the page can be forced in.
            if (animate && idx == _currentPage && _pageHost.Children.Count > 0)
                return;

            int prevIdx = _currentPage;
            _currentPage = idx;
            // `seq` captures this call's number for the closures below. A mismatch later means the
            // user has switched again.
            _transitionSeq++;
            int seq = _transitionSeq;

            // Indexes `_navLabels`, `_navIcons` and `_navLasers` by the same `i`, so each needs at
            // least `_navItems.Count` entries.
            for (int i = 0; i < _navItems.Count; i++)
            {
                bool active = i == idx;
                _navLabels[i].Foreground = active ? Theme.TextPure : Theme.TextMuted;
                _navLabels[i].FontWeight = active ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Medium;
                Theme.SetStrokeIconBrush(_navIcons[i], active ? Theme.VibBright : Theme.TextMuted);
                _navLasers[i].Background = active ? Theme.VibGlowFill : System.Windows.Media.Brushes.Transparent;
                _navLasers[i].BorderBrush = active ? Theme.VibViolet : System.Windows.Media.Brushes.Transparent;
            }

            if (_accountPill != null)
            {
                bool acct = idx == ProfilePageIndex;
                _accountPill.Background = acct ? Theme.VibGlowFill : Theme.PanelDark;
                _accountPill.BorderBrush = acct ? Theme.VibViolet : Theme.BorderDim;
                if (_accountPillText != null)
                    _accountPillText.Foreground = acct ? Theme.TextPure : Theme.TextSilver;
            }

            System.Windows.UIElement next = EnsurePageBuilt(idx);
            // This runs on every switch, so the lab view receives false whenever any other page is
            // chosen.
            if (_perfLabView != null)
                _perfLabView.SetActive(idx == LabPageIndex);

            // `prev` is kept only for an animated move between two different valid indices. A
            // previous index of -1, or one out of range, yields null and sends the switch down the
            // instant path.
            System.Windows.UIElement prev = (animate && prevIdx >= 0 && prevIdx < _pages.Length && prevIdx != idx) ? _pages[prevIdx] : null;

            // Walks backwards so `RemoveAt` doesn't shift entries not yet visited. This drops
            // pages left over from interrupted transitions, so at most `prev` and `next` remain.
            for (int i = _pageHost.Children.Count - 1; i >= 0; i--)
            {
                System.Windows.UIElement el = _pageHost.Children[i];
                if (el != prev && el != next) _pageHost.Children.RemoveAt(i);
            }
            if (!_pageHost.Children.Contains(next)) _pageHost.Children.Add(next);

            if (!animate || prev == null)
            {
                if (prev != null && _pageHost.Children.Contains(prev))
                    _pageHost.Children.Remove(prev);
                // Passing null removes any running opacity animation. Without that, its held value
                // would override the local `Opacity = 1`, and a half-finished entry transform
                // would stay on screen.
                next.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                next.Opacity = 1;
                next.RenderTransform = System.Windows.Media.Transform.Identity;
                next.IsHitTestVisible = true;
            }
            else
            {
                // `dir` is 1 when moving to a higher index and -1 otherwise. For example, from
                // page 1 to page 3, `dir` = 1: the old page drifts to x = -24 while the new one
                // slides in from x = +28.
                double dir = idx > prevIdx ? 1 : -1;
                System.Windows.Media.Animation.CubicEase easeOut = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
                System.Windows.Media.Animation.QuinticEase easeOutSoft = new System.Windows.Media.Animation.QuinticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };

                // The outgoing page stops taking input while it fades, so clicks reach only the
                // incoming page.
                prev.IsHitTestVisible = false;
                System.Windows.Media.TranslateTransform prevShift = new System.Windows.Media.TranslateTransform(0, 0);
                prev.RenderTransform = prevShift;

                var prevFade = new System.Windows.Media.Animation.DoubleAnimation(prev.Opacity, 0, System.TimeSpan.FromMilliseconds(180))
                {
                    EasingFunction = easeOut
                };
                var prevDrift = new System.Windows.Media.Animation.DoubleAnimation(0, -dir * 24, System.TimeSpan.FromMilliseconds(190))
                {
                    EasingFunction = easeOut
                };
                System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(prevFade, 120);
                System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(prevDrift, 120);
                prevFade.Completed += delegate
                {
                    // Removes the old page only if the user hasn't switched back to it meanwhile.
                    // It then restores opacity, transform and hit testing, because the same
                    // element is reused from `_pages` next time.
                    if (_pageHost.Children.Contains(prev) && _currentPage != prevIdx)
                    {
                        _pageHost.Children.Remove(prev);
                        prev.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                        prev.Opacity = 1;
                        prev.RenderTransform = System.Windows.Media.Transform.Identity;
                        prev.IsHitTestVisible = true;
                    }
                };
                prev.BeginAnimation(System.Windows.UIElement.OpacityProperty, prevFade);
                prevShift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, prevDrift);
                next.IsHitTestVisible = true;
                // The origin (0.5, 0.5) makes the 0.986 scale shrink about the page's centre. The
                // group applies scale first, then the offset of 28·dir px across and 5 px down.
                next.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                System.Windows.Media.ScaleTransform nextScale = new System.Windows.Media.ScaleTransform(0.986, 0.986);
                System.Windows.Media.TranslateTransform nextShift = new System.Windows.Media.TranslateTransform(dir * 28, 5);
                System.Windows.Media.TransformGroup nextGroup = new System.Windows.Media.TransformGroup();
                nextGroup.Children.Add(nextScale);
                nextGroup.Children.Add(nextShift);
                next.RenderTransform = nextGroup;
                next.Opacity = 0;

                // Fade and vertical settle take 260 ms, while the horizontal slide and scale take
                // 280 ms, so the horizontal slide is the last to end.
                System.Windows.Media.Animation.DoubleAnimation nextFade = new System.Windows.Media.Animation.DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(260))
                {
                    EasingFunction = easeOutSoft
                };
                System.Windows.Media.Animation.DoubleAnimation nextSlideX = new System.Windows.Media.Animation.DoubleAnimation(dir * 28, 0, System.TimeSpan.FromMilliseconds(280))
                {
                    EasingFunction = easeOutSoft
                };
                System.Windows.Media.Animation.DoubleAnimation nextSlideY = new System.Windows.Media.Animation.DoubleAnimation(5, 0, System.TimeSpan.FromMilliseconds(260))
                {
                    EasingFunction = easeOutSoft
                };
                System.Windows.Media.Animation.DoubleAnimation nextScaleX = new System.Windows.Media.Animation.DoubleAnimation(0.986, 1, System.TimeSpan.FromMilliseconds(280))
                {
                    EasingFunction = easeOutSoft
                };
                System.Windows.Media.Animation.DoubleAnimation nextScaleY = new System.Windows.Media.Animation.DoubleAnimation(0.986, 1, System.TimeSpan.FromMilliseconds(280))
                {
                    EasingFunction = easeOutSoft
                };
                System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(nextFade, 120);
                System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(nextSlideX, 120);
                System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(nextSlideY, 120);
                System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(nextScaleX, 120);
                System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(nextScaleY, 120);
                // Once the slide ends, the animated group is swapped for `Identity`, but only if
                // no later switch has happened. A later switch may have given this same page a
                // fresh transform group that must not be cleared.
                nextSlideX.Completed += delegate
                {
                    if (_transitionSeq == seq)
                        next.RenderTransform = System.Windows.Media.Transform.Identity;
                };
                next.BeginAnimation(System.Windows.UIElement.OpacityProperty, nextFade);
                nextShift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, nextSlideX);
                nextShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, nextSlideY);
                nextScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, nextScaleX);
                nextScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, nextScaleY);
            }

            // Queued at Background priority, so the Tools refresh runs after the dispatcher's
            // higher-priority work. It is skipped if another switch has happened since.
            this.Dispatcher.BeginInvoke(
                (System.Action)(() =>
                {
                    if (_transitionSeq != seq) return;
                    // The cleaner and the backups both live on the Tools page.
                    if (idx == ToolsPageIndex) { RebuildCleanerList(); RefreshBackups(); }
                }),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
