/*
 * Four WPF controls built on Border, each creating its own child visuals in code and coloring them
 * from shared Theme brushes. The button and the switch mark the left mouse press as handled and
 * raise a plain event. The button repaints on hover through one look method, while the switch
 * flips its state and slides an orb by animating a translate transform. The meter keeps a clamped
 * fraction and recomputes its fill width whenever its own size changes. The input layers a
 * placeholder beneath a transparent text box in one grid cell.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace KineticApp {

    // ── Kinetic Action Button ──────────────────────────────────
    public class KineticActionBtn : Border {
        private readonly TextBlock _txt;
        private readonly ActionStyle _style;
        /// <summary>
        /// Raised on the mouse press itself, not on release, so a press that is dragged off the
        /// button still counts as a click.
        /// </summary>
        public event Action Clicked;

        public string ButtonText { get { return _txt.Text; } set { _txt.Text = value; } }

        public KineticActionBtn(string text, ActionStyle style = ActionStyle.Primary, double fontSize = 12.5) {
            _style = style;
            Cursor = Cursors.Hand;
            MinHeight = 34;
            CornerRadius = new CornerRadius(7);
            BorderThickness = new Thickness(1);
            SnapsToDevicePixels = true;
            _txt = new TextBlock {
                Text = text,
                FontFamily = Theme.BodyFont,
                FontSize = fontSize,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(15, 6, 15, 6)
            };
            Child = _txt;
            // Sets the resting brushes up front, since until the mouse first enters or leaves the
            // border would have no background and the text no foreground.
            ApplyLook(false);
            MouseEnter += delegate { ApplyLook(true); };
            MouseLeave += delegate { ApplyLook(false); };
            // Marking the press handled stops it from reaching parent elements as well.
            MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e) { e.Handled = true; if (Clicked != null) Clicked(); };
        }

        /// <summary>
        /// Hover only swaps brushes and never changes size. Any style other than Primary or Danger
        /// gets the neutral panel look.
        /// </summary>
        private void ApplyLook(bool hover) {
            if (_style == ActionStyle.Primary) {
                Background = hover ? Theme.EnergyBtnHover : Theme.EnergyBtnGrad;
                BorderBrush = hover ? Theme.VibBright : Theme.VibViolet;
                _txt.Foreground = Brushes.White;
            } else if (_style == ActionStyle.Danger) {
                Background = hover ? Theme.KineticCrimson : Theme.RedGlowFill;
                BorderBrush = Theme.KineticCrimson;
                _txt.Foreground = hover ? Brushes.White : Theme.KineticCrimson;
            } else {
                Background = hover ? Theme.PanelHover : Theme.PanelDark;
                BorderBrush = hover ? Theme.VibViolet : Theme.BorderDim;
                _txt.Foreground = hover ? Theme.TextPure : Theme.TextSilver;
            }
        }
    }

    // ── Toggle switch with sliding orb ─────────────────────────
    public class KineticSwitch : Border {
        private bool _checked;
        private readonly Border _orb;
        private readonly TranslateTransform _move;
        public event Action<bool> Toggled;

        public bool IsChecked { get { return _checked; } }
        /// <summary>
        /// Changes state without raising Toggled and without animating. SetChecked does exactly the
        /// same, so neither setter notifies listeners.
        /// </summary>
        public void SetSilent(bool val) { _checked = val; RefreshVisual(false); }
        public void SetChecked(bool val) { SetSilent(val); }

        public KineticSwitch(bool initial = false) {
            _checked = initial;
            Width = 40; Height = 22;
            CornerRadius = new CornerRadius(11);
            BorderThickness = new Thickness(1);
            Padding = new Thickness(2);
            Cursor = Cursors.Hand;
            VerticalAlignment = VerticalAlignment.Center;
            // 18 puts the orb at the right end: 40 width minus 2 for the border and 4 for the
            // padding leaves 34, and 34 minus the 16-wide orb is 18.
            _move = new TranslateTransform(_checked ? 18 : 0, 0);
            _orb = new Border {
                Width = 16, Height = 16,
                CornerRadius = new CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Left,
                RenderTransform = _move
            };
            Child = _orb;
            RefreshVisual(false);
            MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e) {
                e.Handled = true;
                // State flips before RefreshVisual so the colors and slide target match the new
                // value, and Toggled then receives that new value.
                _checked = !_checked;
                RefreshVisual(true);
                if (Toggled != null) Toggled(_checked);
            };
        }

        private void RefreshVisual(bool animate) {
            Background = _checked ? Theme.VibCore : Theme.SurfaceRecess;
            BorderBrush = _checked ? Theme.VibViolet : Theme.BorderLit;
            _orb.Background = _checked ? Brushes.White : Theme.TextMuted;
            double target = _checked ? 18 : 0;
            if (animate) {
                var slide = new DoubleAnimation(target, TimeSpan.FromMilliseconds(130)) {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                _move.BeginAnimation(TranslateTransform.XProperty, slide);
            } else {
                // Removing the animation first is required, because a finished animation keeps
                // holding its end value and would override a direct X assignment, leaving the orb
                // stuck after a later silent set.
                _move.BeginAnimation(TranslateTransform.XProperty, null);
                _move.X = target;
            }
        }
    }

    // ── Power Cell Bar (fill meter) ────────────────────────────
    public class PowerCellBar : Border {
        private readonly Border _fill;
        private double _frac;

        public PowerCellBar(int segments = 16, double height = 5) {
            Height = height;
            CornerRadius = new CornerRadius(height / 2);
            Background = Theme.SurfaceRecess;
            BorderBrush = Theme.BorderDim;
            BorderThickness = new Thickness(0.8);
            ClipToBounds = true;
            _fill = new Border {
                Height = height,
                CornerRadius = new CornerRadius(height / 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 0,
                Background = Theme.VibViolet
            };
            Child = _fill;
            // Before layout ActualWidth is 0, so ApplyWidth returns early; this handler applies
            // the stored fraction once a real width exists and again on every resize.
            SizeChanged += delegate { ApplyWidth(); };
        }

        public void SetFraction(double frac, bool mintPeak = false) {
            // Clamps to the range 0 to 1, e.g. 1.4 becomes 1 and -0.2 becomes 0.
            _frac = Math.Max(0, Math.Min(1, frac));
            // The mint color appears only when the caller asks for it and the fraction is at least
            // 0.99; otherwise the fill stays violet.
            _fill.Background = (mintPeak && _frac >= 0.99) ? Theme.KineticMint : Theme.VibViolet;
            ApplyWidth();
        }

        private void ApplyWidth() {
            if (ActualWidth <= 0) return;
            // Near-zero values hide the fill, while small ones get a minimum 4 pixels so they stay
            // visible. At width 200, a fraction of 0.01 gives 2, raised to 4, and 0.0005 gives 0.
            _fill.Width = _frac <= 0.001 ? 0 : Math.Max(4, ActualWidth * _frac);
        }
    }

    // ── Text input with placeholder ────────────────────────────
    public class KineticInput : Border {
        private readonly TextBox _box;
        private readonly TextBlock _ph;
        /// <summary>
        /// Null is stored as an empty string, which also brings the placeholder back through
        /// TextChanged.
        /// </summary>
        public string Text { get { return _box.Text; } set { _box.Text = value ?? ""; } }

        public KineticInput(string placeholder) {
            Background = Theme.SurfaceRecess;
            BorderBrush = Theme.BorderDim;
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(7);
            Padding = new Thickness(12, 0, 12, 0);
            Height = 36;
            var grid = new Grid();
            _ph = new TextBlock {
                Text = placeholder,
                FontFamily = Theme.BodyFont,
                FontSize = 13,
                Foreground = Theme.TextMuted,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            _box = new TextBox {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = Theme.TextPure,
                CaretBrush = Theme.TextPure,
                FontFamily = Theme.MonoFont,
                FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // The placeholder starts visible because the box starts empty, and after that this
            // handler alone decides whether it shows.
            _box.TextChanged += delegate {
                _ph.Visibility = string.IsNullOrEmpty(_box.Text) ? Visibility.Visible : Visibility.Collapsed;
            };
            // The focus highlight reuses the accent border color and is restored to the dim border
            // on focus loss.
            _box.GotFocus += delegate { BorderBrush = Theme.VibViolet; };
            _box.LostFocus += delegate { BorderBrush = Theme.BorderDim; };
            // The placeholder is added first, so it draws beneath the transparent box, and with
            // hit-testing off it never takes clicks meant for the box.
            grid.Children.Add(_ph);
            grid.Children.Add(_box);
            Child = grid;
        }
    }
}
