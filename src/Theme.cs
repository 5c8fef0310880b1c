/*
 * Central look-and-feel toolkit: it holds path strings for icons, a palette of frozen brushes,
 * three font families read from fonts embedded in the assembly, and factory methods that build
 * icons, badges, tags and XAML styles. Initializing the font fields runs EnsureFontsExtracted,
 * which copies the embedded .ttf resources to disk once and caches the folder; LoadCustomFont then
 * points WPF at that folder or falls back to a system font. MakeIconBadge and MakeTag combine the
 * stroke-icon builder, the palette and the fonts into ready-made elements. The two XAML methods
 * parse styles at run time.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace KineticApp
{
    /// <summary>
    /// Static class, so every member is shared by the whole app; the brushes are frozen and can be
    /// handed to any number of elements at once.
    /// </summary>
    public static class Theme
    {
        /// <summary>
        /// Window-control glyphs made only of closed figures, so they show up when filled, as
        /// MakeIcon does; a stroke-only path would draw just their outlines.
        /// </summary>
        public const string IconMin =
            "M 4,11.5 H 20 V 13 H 4 Z";
        public const string IconMax =
            "M 5.5,5.5 H 18.5 V 18.5 H 5.5 Z M 7,7 V 17 H 17 V 7 Z";
        public const string IconClose =
            "M 18.3,5.71 L 12,12 L 18.3,18.29 L 16.88,19.71 L 10.59,13.41 L 4.3,19.71 L 2.88,18.29 L 9.17,12 L 2.88,5.71 L 4.3,4.29 L 10.59,10.59 L 16.88,4.29 Z";

        /// <summary>
        /// The Ico* strings use coordinates between 0 and 24 and mix open and closed segments; open
        /// lines like those in IcoHome draw nothing when only filled, so they render fully only
        /// when stroked, as MakeStrokeIcon does on its 24×24 canvas.
        /// </summary>
        public const string IcoHome =
            "M 3,10.5 L 12,3 L 21,10.5 M 5,9 V 20 H 19 V 9 M 9.5,20 V 14 H 14.5 V 20";
        public const string IcoApps =
            "M 4,4 H 10 V 10 H 4 Z M 14,4 H 20 V 10 H 14 Z M 4,14 H 10 V 20 H 4 Z M 14,14 H 20 V 20 H 14 Z";
        public const string IcoBolt =
            "M 13,2 L 4,14 H 12 L 11,22 L 20,10 H 12 Z";
        public const string IcoWrench =
            "M 14.7,6.3 A 4.5,4.5 0 0,0 8.5,12.5 L 3.8,17.2 A 1.7,1.7 0 0,0 6.2,19.6 L 10.9,14.9 A 4.5,4.5 0 0,0 17.1,8.7 L 14.3,11.5 L 12,9.2 Z";
        public const string IcoClean =
            "M 4,7 H 20 M 10,11 V 17 M 14,11 V 17 M 6,7 L 7,20 H 17 L 18,7 M 9,7 V 4 H 15 V 7";
        public const string IcoBackup =
            "M 12,3 L 5,6 V 11.5 C 5,16.2 8,19.8 12,21 C 16,19.8 19,16.2 19,11.5 V 6 Z M 9.2,12.2 L 11.2,14.2 L 15.2,9.8";
        public const string IcoSettings =
            "M 4,6 H 20 M 4,12 H 20 M 4,18 H 20 M 8,4 V 8 M 16,10 V 14 M 10,16 V 20";
        public const string IcoCpu =
            "M 7,7 H 17 V 17 H 7 Z M 9.5,9.5 H 14.5 V 14.5 H 9.5 Z M 9,3 V 7 M 15,3 V 7 M 9,17 V 21 M 15,17 V 21 M 3,9 H 7 M 3,15 H 7 M 17,9 H 21 M 17,15 H 21";
        public const string IcoGpu =
            "M 3,7 H 21 V 17 H 3 Z M 8,12 A 2.5,2.5 0 1,0 13,12 A 2.5,2.5 0 1,0 8,12 M 16,10 H 18 M 16,14 H 18 M 6,17 V 20 M 10,17 V 20";
        public const string IcoRam =
            "M 3,8 H 21 V 16 H 3 Z M 7,11 V 13 M 11,11 V 13 M 15,11 V 13 M 6,16 V 19 M 10,16 V 19 M 14,16 V 19 M 18,16 V 19";
        public const string IcoBoard =
            "M 4,4 H 20 V 20 H 4 Z M 8,8 H 13 V 13 H 8 Z M 16,8 V 16 M 8,16 H 13";
        public const string IcoMonitor =
            "M 3,4 H 21 V 16 H 3 Z M 8,20 H 16 M 12,16 V 20";
        /// <summary>
        /// The outer circle ends its arc at 12.01 rather than at its start point 12, because an arc
        /// whose end point equals its start is not drawn at all; the same applies to IcoSearch.
        /// </summary>
        public const string IcoNetwork =
            "M 12,3 A 9,9 0 1,0 12.01,3 M 3.5,12 H 20.5 M 12,3 C 14.8,6 14.8,18 12,21 C 9.2,18 9.2,6 12,3";
        public const string IcoDrive =
            "M 4,6 H 20 V 18 H 4 Z M 4,13 H 20 M 16,15.5 H 17.5";
        public const string IcoGauge =
            "M 4,16 A 8,8 0 1,1 20,16 M 12,15 L 16.5,10.5 M 11,16 A 1,1 0 1,0 13,16 A 1,1 0 1,0 11,16";
        public const string IcoWifi =
            "M 3,9 A 13,13 0 0,1 21,9 M 6.5,12.5 A 8,8 0 0,1 17.5,12.5 M 10,16 A 3.5,3.5 0 0,1 14,16 M 12,19.2 V 19.5";
        public const string IcoBluetooth =
            "M 7,7 L 17,17 L 12,21 V 3 L 17,7 L 7,17";
        public const string IcoPrinter =
            "M 7,8 V 4 H 17 V 8 M 5,8 H 19 V 16 H 17 M 7,16 H 5 V 8 M 7,13 H 17 V 20 H 7 Z";
        public const string IcoCamera =
            "M 4,7 H 15 V 17 H 4 Z M 15,10 L 20,7.5 V 16.5 L 15,14 Z";
        public const string IcoGamepad =
            "M 5,9 H 19 C 20.5,9 21.5,10.5 21,13 L 20,17 C 19.5,18.5 18,19 16.5,17.8 L 14.5,16 H 9.5 L 7.5,17.8 C 6,19 4.5,18.5 4,17 L 3,13 C 2.5,10.5 3.5,9 5,9 Z M 7.5,12.5 H 10.5 M 9,11 V 14 M 15.5,12 H 15.6 M 17.5,13.5 H 17.6";
        public const string IcoUpdate =
            "M 20,12 A 8,8 0 1,1 17.5,6.2 M 20,4 V 9 H 15";
        public const string IcoFingerprint =
            "M 7,10 A 5,5 0 0,1 17,10 V 14 M 10,10 A 2,2 0 0,1 14,10 V 16 M 12,12 V 19 M 5,13 V 11 A 7,7 0 0,1 19,11";
        public const string IcoLock =
            "M 6,11 H 18 V 20 H 6 Z M 8.5,11 V 7.5 A 3.5,3.5 0 0,1 15.5,7.5 V 11";
        public const string IcoFolder =
            "M 3,6 H 10 L 12,8.5 H 21 V 19 H 3 Z";
        public const string IcoSearch =
            "M 11,4 A 7,7 0 1,0 11.01,4 M 16.5,16.5 L 20.5,20.5";
        public const string IcoActivity =
            "M 3,12 H 7 L 10,5 L 14,19 L 17,12 H 21";

        // ---------------------------------------------------------------
        // EMBEDDED FONT EXTRACTION & LOADER
        // ---------------------------------------------------------------
        private static string _extractedFontsDir = null;

        /// <summary>
        /// Copies the embedded font files into a fonts folder under BackupStore.DataDir and returns
        /// that folder, or an empty string if anything throws; the result is cached in
        /// _extractedFontsDir, so the disk work runs at most once per process.
        /// </summary>
        private static string EnsureFontsExtracted()
        {
            // Both a good path and the empty failure result count as cached, so a failed first
            // attempt is never retried.
            if (_extractedFontsDir != null) return _extractedFontsDir;
            try
            {
                string fontsDir = System.IO.Path.Combine(BackupStore.DataDir, "fonts");
                System.IO.Directory.CreateDirectory(fontsDir);
                // Each name must match a manifest resource name exactly, since the lookup below
                // passes the bare file name; the Space Grotesk, Inter and JetBrains Mono families
                // requested in LoadCustomFont are looked up among these files.
                string[] fonts = {
                    "SpaceGrotesk-500.ttf", "SpaceGrotesk-700.ttf",
                    "Inter-400.ttf", "Inter-500.ttf", "Inter-600.ttf", "Inter-700.ttf",
                    "JetBrainsMono-500.ttf", "JetBrainsMono-700.ttf"
                };
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                foreach (string f in fonts)
                {
                    string dest = System.IO.Path.Combine(fontsDir, f);
                    // Only extract if missing or too small
                    bool needsExtract = !System.IO.File.Exists(dest) || new System.IO.FileInfo(dest).Length <= 10000;
                    if (!needsExtract) continue;
                    using (System.IO.Stream s = asm.GetManifestResourceStream(f))
                    {
                        // A font that is not embedded is skipped without error; WPF then falls
                        // back for that family when it renders.
                        if (s == null) continue;
                        // FileMode.Create truncates any short file already there before the
                        // resource bytes are copied in.
                        using (System.IO.FileStream fs = new System.IO.FileStream(dest, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                        { s.CopyTo(fs); }
                    }
                }
                // Assigned only after the loop, so an exception midway leaves the cache set to the
                // empty string by the catch block.
                _extractedFontsDir = fontsDir;
            }
            catch
            {
                _extractedFontsDir = "";
            }
            return _extractedFontsDir;
        }

        /// <summary>
        /// Returns a family that WPF resolves from the extracted font folder, or the named system
        /// fallback when extraction failed or the folder is gone.
        /// </summary>
        private static FontFamily LoadCustomFont(string familyName, string fallback)
        {
            try
            {
                string fontsDir = EnsureFontsExtracted();
                if (!string.IsNullOrEmpty(fontsDir) && System.IO.Directory.Exists(fontsDir))
                {
                    // Use file:///C:/ path in WPF URI format
                    string uriBase = new Uri(fontsDir.TrimEnd('\\') + "\\").AbsoluteUri;
                    // The "./#Name" form tells WPF to scan the files in the base folder and select
                    // the family whose name follows the hash sign.
                    return new FontFamily(new Uri(uriBase), "./#" + familyName);
                }
            }
            catch { }
            return new FontFamily(fallback);
        }

        // ---------------------------------------------------------------
        // FROZEN CINEMATIC PALETTE & BRUSHES
        // ---------------------------------------------------------------
        public static readonly SolidColorBrush VoidBlack = Freeze(Color.FromRgb(8, 9, 14));
        /// <summary>
        /// Alpha values below 255 make these brushes translucent, e.g. 215/255 is about 84% opaque,
        /// so content behind the chrome and panels shows through.
        /// </summary>
        public static readonly SolidColorBrush ChromeDark = Freeze(Color.FromArgb(215, 11, 12, 19));
        public static readonly SolidColorBrush PanelDark = Freeze(Color.FromArgb(204, 15, 17, 25));
        public static readonly SolidColorBrush PanelHover = Freeze(Color.FromArgb(224, 22, 25, 38));
        public static readonly SolidColorBrush RowHover = Freeze(Color.FromArgb(190, 22, 25, 38));
        public static readonly SolidColorBrush SurfaceRecess = Freeze(Color.FromArgb(185, 10, 12, 19));
        public static readonly SolidColorBrush BorderDim = Freeze(Color.FromArgb(175, 42, 46, 66));
        public static readonly SolidColorBrush RowDivider = Freeze(Color.FromArgb(130, 36, 40, 58));
        public static readonly SolidColorBrush BorderLit = Freeze(Color.FromArgb(220, 99, 102, 241));
        public static readonly SolidColorBrush TextPure = Freeze(Color.FromRgb(250, 251, 255));
        public static readonly SolidColorBrush TextSilver = Freeze(Color.FromRgb(198, 204, 222));
        public static readonly SolidColorBrush TextMuted = Freeze(Color.FromRgb(136, 144, 168));
        public static readonly SolidColorBrush VibViolet = Freeze(Color.FromRgb(129, 140, 248));
        public static readonly SolidColorBrush VibCore = Freeze(Color.FromRgb(99, 102, 241));
        public static readonly SolidColorBrush VibBright = Freeze(Color.FromRgb(165, 180, 252));
        public static readonly SolidColorBrush PlasmaMagenta = Freeze(Color.FromRgb(168, 85, 247));
        public static readonly SolidColorBrush KineticMint = Freeze(Color.FromRgb(34, 197, 94));
        public static readonly SolidColorBrush KineticCyan = Freeze(Color.FromRgb(56, 189, 248));
        public static readonly SolidColorBrush KineticAmber = Freeze(Color.FromRgb(251, 191, 36));
        public static readonly SolidColorBrush KineticCrimson = Freeze(Color.FromRgb(244, 63, 94));
        /// <summary>
        /// The glow fills keep the accent hues at low alpha, about 12 to 16%, for tinted
        /// backgrounds behind accent-colored content.
        /// </summary>
        public static readonly SolidColorBrush VibGlowFill = Freeze(Color.FromArgb(40, 99, 102, 241));
        public static readonly SolidColorBrush MintGlowFill = Freeze(Color.FromArgb(32, 34, 197, 94));
        public static readonly SolidColorBrush AmberGlowFill = Freeze(Color.FromArgb(30, 251, 191, 36));
        public static readonly SolidColorBrush RedGlowFill = Freeze(Color.FromArgb(34, 244, 63, 94));
        /// <summary>
        /// The third argument is the gradient angle in degrees, so 0 runs left to right and 145
        /// runs diagonally from top-left downward.
        /// </summary>
        public static readonly LinearGradientBrush PanelGrad = FreezeGrad(Color.FromArgb(212, 18, 20, 30), Color.FromArgb(198, 13, 15, 23), 145);
        public static readonly LinearGradientBrush HeroReactorGrad = FreezeGrad(Color.FromArgb(224, 22, 24, 40), Color.FromArgb(204, 14, 16, 26), 135);
        public static readonly LinearGradientBrush EnergyBtnGrad = FreezeGrad(Color.FromRgb(99, 102, 241), Color.FromRgb(139, 92, 246), 15);
        public static readonly LinearGradientBrush EnergyBtnHover = FreezeGrad(Color.FromRgb(124, 127, 250), Color.FromRgb(167, 139, 250), 15);
        public static readonly LinearGradientBrush RimGrad = FreezeGrad(Color.FromArgb(180, 99, 102, 241), Color.FromArgb(120, 56, 189, 248), 0);

        /// <summary>
        /// Static initializers run in textual order; these fields must stay below
        /// _extractedFontsDir, because its explicit null initializer would otherwise run after
        /// extraction and clear the cached folder.
        /// </summary>
        public static readonly FontFamily DisplayFont = LoadCustomFont("Space Grotesk", "Segoe UI");
        public static readonly FontFamily BodyFont = LoadCustomFont("Inter", "Segoe UI");
        public static readonly FontFamily MonoFont = LoadCustomFont("JetBrains Mono", "Consolas");

        /// <summary>
        /// Frozen brushes are immutable, so they can be shared across elements and threads; setting
        /// a property on one later throws InvalidOperationException.
        /// </summary>
        private static SolidColorBrush Freeze(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Same as Freeze but for a two-stop linear gradient at the given angle.
        /// </summary>
        private static LinearGradientBrush FreezeGrad(Color c1, Color c2, double angle)
        {
            var b = new LinearGradientBrush(c1, c2, angle);
            b.Freeze();
            return b;
        }

        // ---------------------------------------------------------------
        // OVERRIDES & UTILS
        // ---------------------------------------------------------------
        public static Effect MakeBloom(Color c, double blur = 12, double opacity = 0.35)
        {
            return null;
        }

        public static Brush CreateWakandaHexGrid()
        {
            return Brushes.Transparent;
        }

        /// <summary>
        /// Fills the path and stretches its geometry's own bounds uniformly to size×size, so shapes
        /// of different extents all end up filling the box; Geometry.Parse throws on malformed path
        /// data.
        /// </summary>
        public static Path MakeIcon(string data, double size, Brush fill)
        {
            return new Path
            {
                Data = Geometry.Parse(data),
                Fill = fill,
                Stretch = Stretch.Uniform,
                Width = size,
                Height = size,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        /// <summary>
        /// Builds a round-capped outline icon; the result's structure (Viewbox, then Canvas, then
        /// one Path) is what SetStrokeIconBrush relies on to recolor it later.
        /// </summary>
        public static Viewbox MakeStrokeIcon(string data, double size,
            Brush stroke, double thickness = 1.85)
        {
            // A fixed 24×24 canvas keeps each path at its original coordinates, so all icons share
            // one scale: with size 15 the Viewbox scales by 0.625 and a 1.85 stroke renders about
            // 1.16 units wide.
            Canvas canvas = new Canvas { Width = 24, Height = 24 };
            Path pth = new Path
            {
                Data = Geometry.Parse(data),
                Stroke = stroke,
                StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent
            };
            // The Path must stay the first child, since SetStrokeIconBrush only inspects
            // Children[0].
            canvas.Children.Add(pth);
            // IsHitTestVisible is false, so mouse input passes through the icon to the element
            // that contains it.
            return new Viewbox
            {
                Width = size, Height = size,
                Stretch = Stretch.Uniform,
                Child = canvas,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// Restrokes an icon made by MakeStrokeIcon, e.g. on hover; for null or any other element
        /// structure it changes nothing.
        /// </summary>
        public static void SetStrokeIconBrush(Viewbox vb, Brush brush)
        {
            if (vb == null) return;
            Canvas c = vb.Child as Canvas;
            if (c != null && c.Children.Count > 0)
            {
                Path pth = c.Children[0] as Path;
                if (pth != null) pth.Stroke = brush;
            }
        }

        // ---------------------------------------------------------------
        // CUSTOM DARK DROPDOWN THEME
        // ---------------------------------------------------------------
        public static void RegisterDarkDropdownTheme(ResourceDictionary resources)
        {
            if (resources == null) return;
            try
            {
                // Implicit styles without x:Key apply to every ComboBox and ComboBoxItem inside
                // the scope of the given resources; colors use #AARRGGBB, so #286366F1 is the
                // indigo accent at low alpha.
                string xaml = @"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                    xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Style TargetType='{x:Type ComboBoxItem}'>
    <Setter Property='Foreground' Value='#E5E7F0'/>
    <Setter Property='Background' Value='Transparent'/>
    <Setter Property='Padding' Value='10,6,10,6'/>
    <Setter Property='FontSize' Value='12'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='{x:Type ComboBoxItem}'>
          <Border x:Name='Bd' Background='{TemplateBinding Background}' CornerRadius='5' Padding='{TemplateBinding Padding}' Margin='3,1,3,1'>
            <ContentPresenter VerticalAlignment='Center' HorizontalAlignment='Left'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsHighlighted' Value='True'>
              <Setter TargetName='Bd' Property='Background' Value='#286366F1'/>
              <Setter Property='Foreground' Value='#FFFFFF'/>
            </Trigger>
            <Trigger Property='IsSelected' Value='True'>
              <Setter TargetName='Bd' Property='Background' Value='#3838BDF8'/>
              <Setter Property='Foreground' Value='#FFFFFF'/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <Style TargetType='{x:Type ComboBox}'>
    <Setter Property='Foreground' Value='#FAFBFF'/>
    <Setter Property='Background' Value='#11131E'/>
    <Setter Property='BorderBrush' Value='#2A2E44'/>
    <Setter Property='BorderThickness' Value='1'/>
    <Setter Property='Padding' Value='10,0,26,0'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='SnapsToDevicePixels' Value='True'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='{x:Type ComboBox}'>
          <Grid>
            <ToggleButton x:Name='ToggleButton' Focusable='False' ClickMode='Press'
                          IsChecked='{Binding Path=IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'>
              <ToggleButton.Template>
                <ControlTemplate TargetType='{x:Type ToggleButton}'>
                  <Border x:Name='Box' Background='#11131E' BorderBrush='#2A2E44' BorderThickness='1' CornerRadius='7'>
                    <Grid>
                      <Path x:Name='Arrow' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,9,0'
                            Fill='Transparent' Stroke='#9CA3AF' StrokeThickness='1.7' StrokeStartLineCap='Round' StrokeEndLineCap='Round'
                            Data='M 0,0 L 4,4 L 8,0'/>
                    </Grid>
                  </Border>
                  <ControlTemplate.Triggers>
                    <Trigger Property='IsMouseOver' Value='True'>
                      <Setter TargetName='Box' Property='BorderBrush' Value='#6366F1'/>
                      <Setter TargetName='Box' Property='Background' Value='#161928'/>
                      <Setter TargetName='Arrow' Property='Stroke' Value='#38BDF8'/>
                    </Trigger>
                    <Trigger Property='IsChecked' Value='True'>
                      <Setter TargetName='Box' Property='BorderBrush' Value='#38BDF8'/>
                      <Setter TargetName='Arrow' Property='Stroke' Value='#38BDF8'/>
                    </Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </ToggleButton.Template>
            </ToggleButton>

            <ContentPresenter x:Name='ContentSite' IsHitTestVisible='False'
                              Content='{TemplateBinding SelectionBoxItem}'
                              ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'
                              Margin='10,0,26,0' VerticalAlignment='Center' HorizontalAlignment='Left'/>

            <TextBox x:Name='PART_EditableTextBox' Visibility='Hidden' Background='Transparent' Foreground='#FAFBFF'
                     CaretBrush='#38BDF8' BorderThickness='0' Margin='8,0,26,0' VerticalAlignment='Center'
                     IsReadOnly='{TemplateBinding IsReadOnly}'/>

            <Popup x:Name='Popup' Placement='Bottom' IsOpen='{TemplateBinding IsDropDownOpen}'
                   AllowsTransparency='True' Focusable='False' PopupAnimation='Fade' VerticalOffset='4'>
              <Border MinWidth='{TemplateBinding ActualWidth}' MaxHeight='260'
                      Background='#F60E101A' BorderBrush='#3A3F5C' BorderThickness='1' CornerRadius='8' Padding='0,3,0,3'>
                <ScrollViewer VerticalScrollBarVisibility='Auto' SnapsToDevicePixels='True'>
                  <StackPanel IsItemsHost='True' KeyboardNavigation.DirectionalNavigation='Contained'/>
                </ScrollViewer>
              </Border>
            </Popup>
          </Grid>
          <ControlTemplate.Triggers>
            <Trigger Property='IsEditable' Value='True'>
              <Setter TargetName='PART_EditableTextBox' Property='Visibility' Value='Visible'/>
              <Setter TargetName='ContentSite' Property='Visibility' Value='Hidden'/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
</ResourceDictionary>";
                // Merging instead of replacing keeps existing resources; if parsing throws, the
                // dictionary is left unchanged and the default look is kept.
                resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse(xaml));
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // ICON BADGE WRAPPER
        // ---------------------------------------------------------------
        public static Border MakeIconBadge(string data, Brush accent,
            double boxSize = 30, double iconSize = 15)
        {
            // Only a SolidColorBrush exposes a single color to derive the tints from; for
            // gradients or other brushes the badge tint falls back to VibViolet while the icon
            // stroke still uses the accent itself.
            Color a = VibViolet.Color;
            SolidColorBrush sb = accent as SolidColorBrush;
            if (sb != null) a = sb.Color;

            // The tints reuse the accent's RGB at alpha 28 and 72; for KineticMint (34,197,94)
            // that gives background #1C22C55E and border #4822C55E. These new brushes are not
            // frozen.
            return new Border
            {
                Width = boxSize,
                Height = boxSize,
                CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(Color.FromArgb(28, a.R, a.G, a.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(72, a.R, a.G, a.B)),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = MakeStrokeIcon(data, iconSize, accent, 1.85)
            };
        }

        /// <summary>
        /// Wraps text in a small rounded, bordered label using BodyFont at size 11; all three
        /// brushes are used as given, so null leaves that part unpainted.
        /// </summary>
        public static Border MakeTag(string text, Brush fg, Brush bg, Brush border)
        {
            return new Border
            {
                Background = bg,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(7, 2, 7, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = text,
                    FontFamily = BodyFont,
                    FontSize = 11,
                    FontWeight = FontWeights.Medium,
                    Foreground = fg
                }
            };
        }

        // ---------------------------------------------------------------
        // SLEEK ULTRA-THIN SCROLLBAR
        // ---------------------------------------------------------------
        public static Style CreateSleekScrollBarStyle()
        {
            // Returns a new Style on each call; it has no key, so it applies to scrollbars only
            // where the caller adds it. Only a thumb is drawn, with no arrow or page buttons, and
            // IsDirectionReversed makes larger values sit lower in a vertical bar.
            string xaml = @"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
       TargetType='ScrollBar'>
  <Setter Property='Width' Value='6'/>
  <Setter Property='Background' Value='Transparent'/>
  <Setter Property='Template'>
    <Setter.Value>
      <ControlTemplate TargetType='ScrollBar'>
        <Grid Background='Transparent'>
          <Track x:Name='PART_Track' IsDirectionReversed='True'>
            <Track.Thumb>
              <Thumb>
                <Thumb.Template>
                  <ControlTemplate TargetType='Thumb'>
                    <Border Background='#2E2E38' CornerRadius='3' Margin='1,2'/>
                  </ControlTemplate>
                </Thumb.Template>
              </Thumb>
            </Track.Thumb>
          </Track>
        </Grid>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>";
            // Unlike RegisterDarkDropdownTheme this has no try block, so a parse failure reaches
            // the caller.
            return (Style)XamlReader.Parse(xaml);
        }
    }
}
