/*
 * A rounded, themed Border that shows one content element inside a padded ContentPresenter and can
 * switch to a highlighted hero look; when constructed as interactive, mouse enter and leave swap
 * brushes according to the hero flag at event time.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace KineticApp
{
    public class WakandaPanel : Border
    {
        private readonly ContentPresenter _host;
        private bool _isHero;
        
        public UIElement PanelContent
        {
            get { return _host.Content as UIElement; }
            set { _host.Content = value; }
        }

        public Thickness InnerPadding
        {
            get { return _host.Margin; }
            set { _host.Margin = value; }
        }

        public WakandaPanel(double cutSize = 10.0, bool interactive = false)
        {
            // Clamps the corner radius to the range 7 to 12, e.g. 20 gives 12 and 3 gives 7.
            double cutClamped = Math.Max(7.0, Math.Min(12.0, cutSize));
            CornerRadius = new CornerRadius(cutClamped);
            Background = Theme.PanelDark;
            BorderBrush = Theme.BorderDim;
            BorderThickness = new Thickness(1.0);
            SnapsToDevicePixels = true;

            _host = new ContentPresenter();
            _host.Margin = new Thickness(16, 14, 16, 14);
            Child = _host;

            if (interactive)
            {
                // The handlers read _isHero when they fire, so calling SetHeroMode after
                // construction still changes how hover restores the look.
                MouseEnter += (s, e) =>
                {
                    Background = Theme.PanelHover;
                    BorderBrush = _isHero ? Theme.VibViolet : Theme.BorderLit;
                };
                MouseLeave += (s, e) =>
                {
                    Background = _isHero ? Theme.HeroReactorGrad : Theme.PanelDark;
                    BorderBrush = _isHero ? Theme.BorderLit : Theme.BorderDim;
                };
            }
        }

        public void SetHeroMode()
        {
            _isHero = true;
            Background = Theme.HeroReactorGrad;
            BorderBrush = Theme.BorderLit;
            BorderThickness = new Thickness(1.0);
        }
    }
}
