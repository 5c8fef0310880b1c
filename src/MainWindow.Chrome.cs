/*
 * Builds, shows, keeps in front and dismisses a borderless full-screen progress window, and
 * redraws its circular progress arc. BuildFullScreenOptimiseWindow creates the visual tree and
 * stores its animated parts in the _optFs fields. ShowFullScreenOptimiseOverlay depends on those
 * fields, so it builds the window before starting the entrance, spin and wave animations. While
 * the window is shown, a 250 ms DispatcherTimer keeps re-applying the maximised and topmost state.
 * HideFullScreenOptimiseOverlay stops that timer, fades the overlay out and closes the window when
 * the fade completes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace KineticApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps a stage index to its status caption. Only 0 to 9 have stage text; any other value,
        /// negative or 10 and above, returns the completion message.
        /// </summary>
        private static string GetOptimiseStageCaption(int stageIdx)
        {
            switch(stageIdx)
            {
                case 0: return "Creating safety snapshot & scanning system...";
                case 1: return "Removing system bloat & background startup overhead...";
                case 2: return "Optimising background services & scheduled tasks...";
                case 3: return "Tuning hardware devices & interrupt handling...";
                case 4: return "Optimising boot timers, storage & memory...";
                case 5: return "Applying GPU & Kinetic Power profile...";
                case 6: return "Tuning network adapter & latency stack...";
                case 7: return "Applying Windows latency & system settings...";
                case 8: return "Configuring Explorer, Start menu & visual theme...";
                case 9: return "Finalising display & refreshing desktop...";
                default: return "Optimisation complete — restart your PC to apply all settings.";
            }
        }

        private Window BuildFullScreenOptimiseWindow()
        {
            // The window background uses the same colour as the overlay, so nothing different
            // shows through while the overlay is still at opacity 0.
            Window window=new Window{WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,ShowInTaskbar=false,Topmost=true,AllowsTransparency=false,Background=new SolidColorBrush(Color.FromRgb(5,4,11)),Left=0,Top=0,Width=SystemParameters.PrimaryScreenWidth,Height=SystemParameters.PrimaryScreenHeight,WindowState=WindowState.Maximized};

            // The overlay starts invisible and slightly shrunk, and is kept in fields so Show and
            // Hide can animate its opacity and scale.
            Grid overlay=new Grid{Background=new SolidColorBrush(Color.FromRgb(5,4,11)),Opacity=0,ClipToBounds=true};
            _optFsOverlay=overlay;
            _optFsScale=new ScaleTransform(.96,.96);overlay.RenderTransformOrigin=new Point(.5,.5);overlay.RenderTransform=_optFsScale;

            Canvas orbs=new Canvas{IsHitTestVisible=false,ClipToBounds=true};
            // The drawing area is clamped to at least 1280x720 so the orb positions stay spread
            // out on small screens. For example, a 1024-wide screen still uses 1280, which puts
            // the second orb at x = 704.
            double areaWidth=Math.Max(1280,SystemParameters.PrimaryScreenWidth),areaHeight=Math.Max(720,SystemParameters.PrimaryScreenHeight);
            AddDriftingAuroraOrb(orbs,920,Color.FromArgb(145,168,85,247),-180,-140,areaWidth*.35,areaHeight*.25,9.5);
            AddDriftingAuroraOrb(orbs,840,Color.FromArgb(120,232,121,249),areaWidth*.55,areaHeight*.3,areaWidth*.25,-80,11.5);
            AddDriftingAuroraOrb(orbs,780,Color.FromArgb(100,56,189,248),areaWidth*.15,areaHeight*.45,areaWidth*.6,areaHeight*.15,13);
            AddAmbientLightMotes(orbs);
            overlay.Children.Add(orbs);

            // The star row takes all the free height for the ring, and the auto row holds the
            // status panel at the bottom.
            Grid layout=new Grid{Margin=new Thickness(60,50,60,56)};
            layout.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});
            layout.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});

            // Every layer below is centred in this single Grid cell, so later children draw over
            // earlier ones: aura, waves, three rotating arcs, track, progress arc, then the core
            // circle.
            Grid ringWrap=new Grid{Width=400,Height=400,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};

            _optFsAura=new Ellipse{Width=380,Height=380,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,IsHitTestVisible=false};
            RadialGradientBrush auraBrush=new RadialGradientBrush();auraBrush.GradientStops.Add(new GradientStop(Color.FromArgb(155,232,121,249),0));auraBrush.GradientStops.Add(new GradientStop(Color.FromArgb(100,139,92,246),.45));auraBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0,5,4,11),1));_optFsAura.Fill=auraBrush;
            // Unlike the other animations, the aura's pulse starts at build time. It runs from .55
            // to 1 opacity over 1.6 s, reverses, and repeats forever.
            _optFsAura.BeginAnimation(OpacityProperty,new DoubleAnimation(.55,1,TimeSpan.FromSeconds(1.6)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new SineEase{EasingMode=EasingMode.EaseInOut}});
            ringWrap.Children.Add(_optFsAura);

            // The three wave rings start at opacity 0 and stay invisible until Show animates them.
            // Their stroke thicknesses are 2.2, 1.95 and 1.7.
            _optFsWaves=new Ellipse[3];_optFsWaveScales=new ScaleTransform[3];
            Color[] waveColors=new[]{Color.FromRgb(232,121,249),Color.FromRgb(168,85,247),Color.FromRgb(56,189,248)};
            for(int i=0;i<3;i++)
            {
                _optFsWaveScales[i]=new ScaleTransform(1,1);
                _optFsWaves[i]=new Ellipse{Width=216,Height=216,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,RenderTransformOrigin=new Point(.5,.5),RenderTransform=_optFsWaveScales[i],Stroke=new SolidColorBrush(waveColors[i]),StrokeThickness=2.2-i*.25,Opacity=0,IsHitTestVisible=false};
                ringWrap.Children.Add(_optFsWaves[i]);
            }

            // This brush is shared by the outer arc, the progress arc and the bar fill, so all
            // three show the same gradient.
            LinearGradientBrush ringBrush=new LinearGradientBrush{StartPoint=new Point(0,0),EndPoint=new Point(1,1)};ringBrush.GradientStops.Add(new GradientStop(Color.FromRgb(168,85,247),0));ringBrush.GradientStops.Add(new GradientStop(Color.FromRgb(232,121,249),.5));ringBrush.GradientStops.Add(new GradientStop(Color.FromRgb(56,189,248),1));
            _optFsRot1=new RotateTransform(0);
            // Each arc's RotateTransform is kept in a field so Show can spin it. An origin of
            // .5,.5 makes it turn about the centre of its 400x400 box.
            ringWrap.Children.Add(new Path{Width=400,Height=400,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,RenderTransformOrigin=new Point(.5,.5),RenderTransform=_optFsRot1,Stroke=ringBrush,StrokeThickness=2.8,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,Opacity=.94,Data=BuildArcGeometry(200,200,176,0,88,120,205,245,330),IsHitTestVisible=false});

            _optFsRot2=new RotateTransform(0);
            ringWrap.Children.Add(new Path{Width=400,Height=400,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,RenderTransformOrigin=new Point(.5,.5),RenderTransform=_optFsRot2,Stroke=new LinearGradientBrush(Color.FromRgb(232,121,249),Color.FromRgb(99,102,241),135),StrokeThickness=2.2,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,Opacity=.8,Data=BuildArcGeometry(200,200,156,25,130,205,310),IsHitTestVisible=false});
            _optFsRot3=new RotateTransform(0);
            ringWrap.Children.Add(new Path{Width=400,Height=400,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,RenderTransformOrigin=new Point(.5,.5),RenderTransform=_optFsRot3,Stroke=new LinearGradientBrush(Color.FromRgb(56,189,248),Color.FromRgb(192,132,252),45),StrokeThickness=1.8,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,Opacity=.75,Data=BuildArcGeometry(200,200,138,60,150,240,330),IsHitTestVisible=false});

            // This static ring has a diameter of 240, which matches the radius of 120 used by
            // UpdateFsProgressArc. It therefore acts as the track beneath the progress arc, with
            // the same stroke width.
            ringWrap.Children.Add(new Ellipse{Width=240,Height=240,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Stroke=new SolidColorBrush(Color.FromArgb(95,168,85,247)),StrokeThickness=7,IsHitTestVisible=false});
            // The progress arc has no geometry until UpdateFsProgressArc assigns Data. Its 400x400
            // size makes the point 200,200 the shared centre.
            _optFsProgressArc=new Path{Width=400,Height=400,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Stroke=ringBrush,StrokeThickness=7,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,IsHitTestVisible=false};
            ringWrap.Children.Add(_optFsProgressArc);

            // A CornerRadius of 106, half of the 212 width, turns the border into a circle that
            // sits inside the 240 track.
            _optFsCoreCircle=new Border{Width=212,Height=212,CornerRadius=new CornerRadius(106),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Background=new RadialGradientBrush(Color.FromRgb(34,18,56),Color.FromRgb(10,8,19)),BorderBrush=new SolidColorBrush(Color.FromRgb(192,132,252)),BorderThickness=new Thickness(1.8)};
            var txtPanel=new StackPanel{VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center};
            _optFsPctHero=new TextBlock{Text="0%",FontFamily=Theme.MonoFont,FontSize=46,FontWeight=FontWeights.Bold,Foreground=Theme.TextPure,HorizontalAlignment=HorizontalAlignment.Center};
            _optFsSubLabel=new TextBlock{Text="OPTIMISING",FontFamily=Theme.MonoFont,FontSize=11.5,FontWeight=FontWeights.Bold,Foreground=new SolidColorBrush(Color.FromRgb(232,121,249)),HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,4,0,0)};
            txtPanel.Children.Add(_optFsPctHero);txtPanel.Children.Add(_optFsSubLabel);_optFsCoreCircle.Child=txtPanel;
            ringWrap.Children.Add(_optFsCoreCircle);
            Grid.SetRow(ringWrap,0);layout.Children.Add(ringWrap);

            StackPanel statusPanel=new StackPanel{Width=640,HorizontalAlignment=HorizontalAlignment.Center};
            // The initial text matches stage 0's caption from GetOptimiseStageCaption.
            _optFsStatusText=new TextBlock{Text="Creating safety snapshot & scanning system...",FontFamily=Theme.BodyFont,FontSize=15,FontWeight=FontWeights.Medium,Foreground=Theme.TextPure,HorizontalAlignment=HorizontalAlignment.Center,TextAlignment=TextAlignment.Center,Margin=new Thickness(0,0,0,14)};
            statusPanel.Children.Add(_optFsStatusText);
            _optFsBarTrack=new Border{Height=6,CornerRadius=new CornerRadius(3),Background=new SolidColorBrush(Color.FromArgb(140,22,16,36)),BorderBrush=new SolidColorBrush(Color.FromArgb(90,168,85,247)),BorderThickness=new Thickness(1),ClipToBounds=true};
            // The fill starts at zero width and is left-aligned inside the clipped track. Nothing
            // in this file changes its width.
            _optFsBarFill=new Border{Height=6,Width=0,CornerRadius=new CornerRadius(3),HorizontalAlignment=HorizontalAlignment.Left,Background=ringBrush};
            _optFsBarTrack.Child=_optFsBarFill;statusPanel.Children.Add(_optFsBarTrack);Grid.SetRow(statusPanel,1);layout.Children.Add(statusPanel);
            overlay.Children.Add(layout);window.Content=overlay;return window;
        }

        private void ShowFullScreenOptimiseOverlay()
        {
            // Any earlier overlay window is closed first, so repeated calls never leave two
            // overlays open. Errors from Close are ignored.
            if(_optFsWindow!=null){try{_optFsWindow.Close();}catch{}_optFsWindow=null;}
            _optFsWindow=BuildFullScreenOptimiseWindow();
            // Topmost is set again after Show, and the window is activated, to bring it to the
            // front.
            _optFsWindow.Show();_optFsWindow.Topmost=true;_optFsWindow.Activate();

            // The previous timer is stopped before it is replaced, so only one timer keeps
            // re-asserting the window.
            if(_optFsTopTimer!=null){_optFsTopTimer.Stop();}
            _optFsTopTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(250)};
            _optFsTopTimer.Tick+=(s,e)=>KeepFullScreenOptimiseOnTop();
            _optFsTopTimer.Start();

            QuinticEase easeOut=new QuinticEase{EasingMode=EasingMode.EaseOut};
            // The overlay fades in from 0 over 320 ms and grows from .95 to full size over 360 ms.
            // The scale animation overrides the .96 set at build time.
            DoubleAnimation fadeIn=new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(320)){EasingFunction=easeOut};
            DoubleAnimation sx=new DoubleAnimation(.95,1,TimeSpan.FromMilliseconds(360)){EasingFunction=easeOut};
            DoubleAnimation sy=new DoubleAnimation(.95,1,TimeSpan.FromMilliseconds(360)){EasingFunction=easeOut};
            Timeline.SetDesiredFrameRate(fadeIn,120);Timeline.SetDesiredFrameRate(sx,120);Timeline.SetDesiredFrameRate(sy,120);
            _optFsOverlay.BeginAnimation(OpacityProperty,fadeIn);
            _optFsScale.BeginAnimation(ScaleTransform.ScaleXProperty,sx);
            _optFsScale.BeginAnimation(ScaleTransform.ScaleYProperty,sy);

            DoubleAnimation spin1=new DoubleAnimation(0,360,TimeSpan.FromSeconds(4.2)){RepeatBehavior=RepeatBehavior.Forever};
            // The middle ring animates from 360 down to 0, so it turns against the other two. The
            // periods of 4.2, 2.9 and 6 s keep the three rings out of step.
            DoubleAnimation spin2=new DoubleAnimation(360,0,TimeSpan.FromSeconds(2.9)){RepeatBehavior=RepeatBehavior.Forever};
            DoubleAnimation spin3=new DoubleAnimation(0,360,TimeSpan.FromSeconds(6.0)){RepeatBehavior=RepeatBehavior.Forever};
            Timeline.SetDesiredFrameRate(spin1,120);Timeline.SetDesiredFrameRate(spin2,120);Timeline.SetDesiredFrameRate(spin3,120);
            _optFsRot1.BeginAnimation(RotateTransform.AngleProperty,spin1);_optFsRot2.BeginAnimation(RotateTransform.AngleProperty,spin2);_optFsRot3.BeginAnimation(RotateTransform.AngleProperty,spin3);

            CubicEase ease=new CubicEase{EasingMode=EasingMode.EaseOut};
            for(int i=0;i<3;i++)
            {
                // The waves are staggered at 0, .72 and 1.44 s. Each one lasts 2.16 s, which is
                // exactly 3 x .72, so a new wave starts every .72 s without a gap. Each wave grows
                // from .96 to 1.98 scale (216 to about 428 wide) while fading from .84 to 0.
                TimeSpan begin=TimeSpan.FromSeconds(i*.72);
                DoubleAnimation wsx=new DoubleAnimation(.96,1.98,TimeSpan.FromSeconds(2.16)){BeginTime=begin,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=ease};
                DoubleAnimation wsy=new DoubleAnimation(.96,1.98,TimeSpan.FromSeconds(2.16)){BeginTime=begin,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=ease};
                DoubleAnimation wop=new DoubleAnimation(.84,0,TimeSpan.FromSeconds(2.16)){BeginTime=begin,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=ease};
                Timeline.SetDesiredFrameRate(wsx,120);Timeline.SetDesiredFrameRate(wsy,120);Timeline.SetDesiredFrameRate(wop,120);
                _optFsWaveScales[i].BeginAnimation(ScaleTransform.ScaleXProperty,wsx);
                _optFsWaveScales[i].BeginAnimation(ScaleTransform.ScaleYProperty,wsy);
                _optFsWaves[i].BeginAnimation(OpacityProperty,wop);
            }
        }

        /// <summary>
        /// This is the timer callback. Once Hide has cleared _optFsWindow it does nothing, and
        /// exceptions from a window that is closing are ignored.
        /// </summary>
        private void KeepFullScreenOptimiseOnTop()
        {
            if(_optFsWindow==null)return;
            try
            {
                if(_optFsWindow.WindowState!=WindowState.Maximized)_optFsWindow.WindowState=WindowState.Maximized;
                // Setting Topmost to true when it is already true changes nothing, so it is
                // toggled off and on to make the topmost setting apply again.
                _optFsWindow.Topmost=false;_optFsWindow.Topmost=true;
            }
            catch{}
        }

        private void HideFullScreenOptimiseOverlay()
        {
            // The timer is stopped first, so no tick re-maximises or re-raises the window during
            // the fade-out.
            if(_optFsTopTimer!=null){_optFsTopTimer.Stop();_optFsTopTimer=null;}
            // The field is cleared at once, while the local copy is closed later by the completion
            // callback. A Show call made during the fade therefore builds a fresh window instead
            // of reusing this one.
            var win=_optFsWindow;
            if(win==null)return;
            _optFsWindow=null;
            QuinticEase easeOut=new QuinticEase{EasingMode=EasingMode.EaseOut};
            // The fade starts from the current opacity, so hiding during the fade-in does not jump
            // to full opacity first.
            DoubleAnimation anim=new DoubleAnimation(_optFsOverlay.Opacity,0,TimeSpan.FromMilliseconds(360)){EasingFunction=easeOut};
            Timeline.SetDesiredFrameRate(anim,120);
            anim.Completed+=(s,e)=>
            {
                try{win.Close();}catch{}
                // After the overlay closes, this window is activated again.
                try{Activate();}catch{}
            };
            _optFsOverlay.BeginAnimation(OpacityProperty,anim);
        }

        /// <summary>
        /// Redraws the progress arc for frac, a completed fraction where 1 is a full circle.
        /// </summary>
        private void UpdateFsProgressArc(double frac)
        {
            if(_optFsProgressArc==null)return;
            // Values at or below .005 clear the arc entirely instead of drawing a dot.
            if(frac<=.005){_optFsProgressArc.Data=null;return;}
            // The fraction is clamped to .02 through .996 because an ArcSegment whose end point
            // equals its start point draws nothing. For example, 1.0 becomes .996, which is 358.56
            // degrees.
            frac=Math.Max(.02,Math.Min(.996,frac));
            // Subtracting 90 degrees puts zero at the top, where the figure starts (200,80). For
            // example, frac .25 gives angleDeg 90, arcAngle 0, and an end point of (320,200).
            double r=120,cx=200,cy=200,angleDeg=frac*360,arcAngle=(angleDeg-90)*Math.PI/180;
            PathFigure figure=new PathFigure{StartPoint=new Point(cx,cy-r)};
            // isLargeArc is true above 180 degrees so WPF takes the long way round, sweeping
            // clockwise from the top.
            figure.Segments.Add(new ArcSegment(new Point(cx+r*Math.Cos(arcAngle),cy+r*Math.Sin(arcAngle)),new Size(r,r),0,angleDeg>180,SweepDirection.Clockwise,true));
            PathGeometry geo=new PathGeometry();
            geo.Figures.Add(figure);
            _optFsProgressArc.Data=geo;
        }
    }
}
