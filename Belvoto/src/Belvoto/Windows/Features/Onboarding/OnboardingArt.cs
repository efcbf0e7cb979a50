/*
 * Builds the WPF pictures for the setup guide out of plain shapes, text and borders on fixed-size
 * canvases. Small helpers turn hex values into colours and brushes, make wrapped text blocks and
 * round-capped strokes, and place elements on a canvas. Scene builders compose these into rounded
 * wells, register their motion on Loop objects the caller supplies, and return the finished
 * element tree. Each keyframe pair starts with a position from 0 to 100 along its loop. Two
 * placements depend on measured layout, so they are set in Loaded handlers rather than when the
 * elements are created.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Belvoto.Windows.Features.Translation;
using Belvoto.Windows.Shared;

using Path = System.Windows.Shapes.Path;

namespace Belvoto.Windows.Features.Onboarding;

/// <summary>
/// Animated illustrations for the setup guide.
/// </summary>
internal static class OnboardingArt
{
    /// <summary>
    /// Shared by Hero and the tray scene's taskbar, so every well and bar lines up at this width.
    /// </summary>
    public const double HeroWidth = 584;

    /// <summary>
    /// The welcome demo stacks this German paragraph and its English counterpart in one grid cell
    /// and cross-fades between them.
    /// </summary>
    public const string GermanNews = "Ab dem Frühjahr fahren Busse alle zehn Minuten. Die Stadt plant außerdem neue Haltestellen am Markt.";
    public const string EnglishNews = "From spring, buses run every ten minutes. The city also plans new stops at the market.";

    public static readonly Color Ground = Rgb(0x0E1118);
    /// <summary>
    /// Mint and Amber only alias theme colours, so changing the theme changes the art too.
    /// </summary>
    public static readonly Color Mint = Theme.Done;
    public static readonly Color Amber = Theme.Attention;
    public static readonly Color Soft = Rgb(0xC9CFDB);
    public static readonly Color Muted = Rgb(0x8F98AB);

    private static readonly FontFamily Serif = new("Georgia, Cambria, Times New Roman");

    /// <summary>Four dishes in Spanish menu prose for the try-it card.</summary>
    public static readonly (string Name, string Detail, string Price)[] Dishes =
    [
        ("Sopa de ajo", " con huevo poché", "6,50 €"),
        ("Paella valenciana", " de pollo y conejo", "14,90 €"),
        ("Merluza a la plancha", " con verduras de temporada", "13,50 €"),
        ("Tarta de queso", " casera", "5,00 €"),
    ];

    /// <summary>
    /// Unpacks 0xRRGGBB by shifting; the shift binds tighter than the mask, so for 0x8F98AB the
    /// green byte is (0x8F98AB &gt;&gt; 8) &amp; 0xFF = 0x98. Alpha is scaled to 0–255 and rounded,
    /// so 0.16 gives 41.
    /// </summary>
    public static Color Rgb(uint rgb, double alpha = 1) =>
        Color.FromArgb((byte)Math.Round(alpha * 255), (byte)(rgb >> 16), (byte)(rgb >> 8 & 0xFF), (byte)(rgb & 0xFF));

    /// <summary>
    /// Goes through Theme.Brush, unlike Live below, so do not use it for any brush whose colour a
    /// loop animates.
    /// </summary>
    public static SolidColorBrush Brush(uint rgb, double alpha = 1) => Theme.Brush(Rgb(rgb, alpha));

    // Animated brushes cannot be frozen.
    private static SolidColorBrush Live(Color c) => new(c);

    /// <summary>
    /// Wraps by default; callers that need a single line, such as prices and keycaps, switch
    /// wrapping off afterwards.
    /// </summary>
    public static TextBlock Text(string text, double size, Color color, FontWeight? weight = null,
                                 FontFamily? family = null) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Theme.Brush(color),
        FontWeight = weight ?? FontWeights.Normal,
        FontFamily = family ?? Theme.Font,
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Path markup is parsed with Geometry.Parse, and round caps and joins keep thick strokes soft
    /// at their ends.
    /// </summary>
    private static Path Stroke(string data, Color color, double thickness) => new()
    {
        Data = Geometry.Parse(data),
        Stroke = Theme.Brush(color),
        StrokeThickness = thickness,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round
    };

    /// <summary>
    /// Returns the element so it can be placed inline inside Children.Add; the offsets only take
    /// effect when the parent is a Canvas.
    /// </summary>
    private static T At<T>(T element, double left, double top) where T : UIElement
    {
        Canvas.SetLeft(element, left);
        Canvas.SetTop(element, top);
        return element;
    }

    /// <summary>The Belvoto brand mark: an A with a switch arrow, in any color.</summary>
    public static FrameworkElement Logo(double size, Color stem, Color arrows,
                                        double stroke = 2.4, bool arrowsToo = true)
    {
        // Drawn in a 24-unit coordinate space; the Viewbox scales it to size, so the stroke width
        // scales with it.
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(Stroke("M5.4,20.5 L12,3.6 L18.6,20.5", stem, stroke));
        if (arrowsToo)
        {
            // Arrow strokes are three quarters of the stem width, 1.8 with the default 2.4.
            canvas.Children.Add(Stroke("M6.2,12.6 H17.2 M15.2,10.8 L17.2,12.6 M17.8,15.6 H6.8 M8.8,17.4 L6.8,15.6",
                                       arrows, stroke * 0.75));
        }
        return new Viewbox { Width = size, Height = size, Child = canvas, IsHitTestVisible = false };
    }

    /// <summary>A rounded well that clips its animated contents.
    /// <paramref name="border"/> turns an isolated demo into its own card.</summary>
    private static (Border Well, Canvas Canvas) Hero(double height, Brush background, Brush? border = null)
    {
        // ClipToBounds alone would clip to a square; the rounded clip with radius 8 matches the
        // border's corners, so content sliding past an edge is cut along the curve.
        var canvas = new Canvas { Width = HeroWidth, Height = height, ClipToBounds = true };
        canvas.Clip = new RectangleGeometry(new Rect(0, 0, HeroWidth, height), 8, 8);
        var well = new Border
        {
            Width = HeroWidth,
            Height = height,
            CornerRadius = new CornerRadius(8),
            Background = background,
            BorderBrush = border,
            BorderThickness = new Thickness(border is null ? 0 : 1),
            Child = canvas,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        return (well, canvas);
    }

    /// <summary>A spring settle for whichever panel is about to appear: a quick
    /// grow with a small overshoot, then rest. Fades in underneath so the scale
    /// is what the eye reads. Skipped under reduced motion.</summary>
    public static void Pop(UIElement element)
    {
        // Returning early leaves the element at full scale and opacity, so it simply appears.
        if (!Translation.Controls.Animate) return;

        var scale = new ScaleTransform(1, 1);
        element.RenderTransform = scale;
        element.RenderTransformOrigin = new Point(0.5, 0.5);

        // The overshoot peak falls at 60% of 550 ms, which is 330 ms, exactly when the 330 ms
        // fade-in ends. Shortening one without the other lets the fade finish before or after the
        // bounce.
        var grow = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(550) };
        grow.KeyFrames.Add(new LinearDoubleKeyFrame(0.4, KeyTime.FromPercent(0)));
        grow.KeyFrames.Add(new EasingDoubleKeyFrame(1.12, KeyTime.FromPercent(0.6), Loop.Ease));
        grow.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromPercent(1), Loop.Ease));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1,
            TimeSpan.FromMilliseconds(330)));
    }

    // ── Welcome demo ─────────────────────────────────────────────

    /// <summary>City news where one phrase rewrites itself into English.</summary>
    public static FrameworkElement WelcomeDemo(IReadOnlyList<string> keys, Loop loop)
    {
        // The well's background is reused on the English line's border so that the English text
        // covers the German one underneath.
        var (well, canvas) = Hero(222, Brush(0xF6F4EF));

        var ink = Rgb(0x1B1F27);
        var copy = new StackPanel { Width = 520 };
        copy.Children.Add(Text("STADTNACHRICHTEN", 11, Rgb(0x8A7F6A), FontWeights.SemiBold));
        copy.Children.Add(Text("Neue Buslinie zum Bahnhof", 21, ink, FontWeights.Bold, Serif)
            .Also(t => t.Margin = new Thickness(0, 10, 0, 0)));

        // German and English sit in the same grid cell; the fixed height of 66 keeps the layout
        // still while they swap.
        var paragraph = new Grid { Height = 66, Margin = new Thickness(0, 10, 0, 0) };
        // German starts hidden here, and its opacity track takes over once the loop runs.
        var germanLine = Text(GermanNews, 15, ink, family: Serif)
            .Also(t => { t.LineHeight = 21.75; t.Opacity = 0; });
        var englishLine = new Border
        {
            Margin = new Thickness(-8, -6, -8, -6),
            Padding = new Thickness(8, 6, 8, 6),
            CornerRadius = new CornerRadius(6),
            Background = Brush(0xF6F4EF),
            Child = Text(EnglishNews, 15, ink, family: Serif)
                .Also(t => t.LineHeight = 21.75),
            RenderTransform = new TranslateTransform()
        };
        paragraph.Children.Add(germanLine);
        paragraph.Children.Add(englishLine);
        copy.Children.Add(paragraph);
        canvas.Children.Add(At(copy, 32, 26));

        // The highlight behind the clause about to translate. Only its
        // vertical position needs measuring, so it lines up after layout.
        var selection = new Canvas { Width = 534, Height = 82, Opacity = 0,
                                     RenderTransform = new ScaleTransform() };
        // Excluding the rounded 534×82 box from a very large rectangle leaves a frame that dims
        // everything around the highlight. The hero clip cuts it back to the well.
        selection.Children.Add(new Path
        {
            Data = new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(-800, -600, 2400, 1600)),
                new RectangleGeometry(new Rect(0, 0, 534, 82), 6, 6)),
            Fill = Brush(0x080A10, 0.18)
        });
        var blueLight = Theme.BlueLight;
        // The glint starts 640.8 px left, which is 1.2 × 534, so the whole gradient band is off
        // the box before and after its sweep.
        var glint = new Rectangle { Width = 534, Height = 82, RenderTransform = new TranslateTransform(-640.8, 0) };
        glint.Fill = new LinearGradientBrush(new GradientStopCollection
        {
            new(Color.FromArgb(0, blueLight.R, blueLight.G, blueLight.B), 0.3),
            new(Color.FromArgb(89, blueLight.R, blueLight.G, blueLight.B), 0.5),
            new(Color.FromArgb(0, blueLight.R, blueLight.G, blueLight.B), 0.7)
        },
            new Point(0, 0.4), new Point(1, 0.6));
        // ClipToBounds on this border keeps the sweeping glint inside the highlight box.
        selection.Children.Add(new Border
        {
            Width = 534,
            Height = 82,
            BorderBrush = Theme.Brush(Theme.Blue),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            Effect = new DropShadowEffect { Color = Theme.Blue, BlurRadius = 18, ShadowDepth = 0, Opacity = 0.45 },
            Child = new Canvas { Children = { glint } }
        });
        // The top of 92 is only a first guess until the Loaded handler below corrects it.
        canvas.Children.Add(At(selection, 22, 92));
        copy.Loaded += (_, _) =>
        {
            // The paragraph's position is known only after layout. Moving the box 8 px above it
            // centres the 82-px box on the 66-px paragraph (66 + 2 × 8 = 82).
            var at = paragraph.TranslatePoint(new Point(0, 0), canvas);
            Canvas.SetTop(selection, at.Y - 8);
        };

        var keyRow = new StackPanel { Orientation = Orientation.Horizontal };
        // The last key is treated as the one that triggers the action: it is drawn narrower when
        // it is a single character, gets the blue glow and presses later and longer than the
        // others.
        for (var i = 0; i < keys.Count; i++)
        {
            var single = i == keys.Count - 1;
            var glow = new DropShadowEffect { Color = Theme.Blue, BlurRadius = 16, ShadowDepth = 0, Opacity = 0 };
            var badge = new Border
            {
                MinWidth = single ? 34 : 40,
                Height = 34,
                Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(i == 0 ? 0 : 6, 0, 0, 0),
                CornerRadius = new CornerRadius(8),
                Background = Live(Rgb(0x232937)),
                BorderBrush = Brush(0xFFFFFF, 0.16),
                BorderThickness = new Thickness(1),
                Child = Text(keys[i], single && keys[i].Length == 1 ? 15 : 13, Theme.Text, FontWeights.SemiBold)
                    .Also(t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.VerticalAlignment = VerticalAlignment.Center; }),
                RenderTransform = new TranslateTransform(),
                Effect = single ? glow : null
            };
            keyRow.Children.Add(badge);

            var idle = Rgb(0x232937);
            var accent = single ? Theme.Blue : Rgb(0x2C3547);
            // Earlier keys go down one after another, 1.15 apart. With three keys, the first goes
            // down at 4, the second at 5.15, and the last at 8. Each key drops 2 px and takes its
            // accent colour, then comes back up by 30–34, offset by the same step.
            var press = single ? 8.0 : 4.0 + 1.15 * i;
            loop.Y(badge, null, (0, 0), (press, 0), (press + 2, 2), (30 + (single ? 0 : 1.15 * i), 2), (34 + (single ? 0 : 1.15 * i), 0), (100, 0))
                .Colour(badge, "(Border.Background).(SolidColorBrush.Color)",
                    (0, idle), (press, idle), (press + 2, accent), (30 + (single ? 0 : 1.15 * i), accent), (34 + (single ? 0 : 1.15 * i), idle), (100, idle));
            if (single)
            {
                loop.Track(badge, "(UIElement.Effect).(DropShadowEffect.Opacity)", null,
                    (0, 0), (8, 0), (10, 0.6), (30, 0.6), (34, 0), (100, 0));
            }
        }
        // Right-aligns the row on x = 568, 16 px inside the 584 well, whatever the key labels
        // measure. The left of 438 below only holds until this runs.
        keyRow.Loaded += (_, _) => Canvas.SetLeft(keyRow, 568 - keyRow.ActualWidth);
        canvas.Children.Add(At(keyRow, 438, 14));

        // The phrase, slide, highlight, and key press all inside one clip
        // window so they read as one event.
        // German holds, the language switch lands cleanly within the window,
        // English holds, and the deck waits out the gap before replaying.
        loop.Opacity(selection, null,
                (0, 0), (16, 0), (17, 1), (88, 1), (94, 0), (100, 0))
            .Scale(selection, Loop.Ease, (0, 0), (16, 0), (34, 1), (100, 1))
            .X(glint, Loop.Ease, (0, -640.8), (36, -640.8), (50, 640.8), (100, 640.8))
            .Opacity(germanLine, null, (0, 1), (48, 1), (54, 0), (90, 0), (96, 1), (100, 1))
            .Opacity(englishLine, null, (0, 0), (50, 0), (56, 1), (88, 1), (94, 0), (100, 0))
            .Y(englishLine, Loop.Ease, (0, 3), (50, 3), (56, 0), (100, 0));
        return well;
    }

    // ── Local model download sketch ──────────────────────────────

    /// <summary>A download arrow over a tray, with a hidden layer of drops that
    /// fall from it. Returns the whole icon, the arrow and the drop layer.</summary>
    public static (FrameworkElement Icon, Path Arrow, FrameworkElement Drops) DownloadIcon(Loop[] dropLoops)
    {
        // Every drop comes from one loop in dropLoops, so their timing differs only through those
        // loops, and an empty array gives an empty layer.
        var icon = new Canvas { Width = 44, Height = 48 };
        var arrow = Stroke("M10,2 V15 M5,10 L10,15 L15,10", Theme.BlueLight, 2.4);
        icon.Children.Add(At(arrow, 12, 2));

        // Starts collapsed. The layer is returned so the caller can show it.
        var drops = new Canvas { Width = 44, Height = 48, Visibility = Visibility.Collapsed };
        for (var i = 0; i < dropLoops.Length; i++)
        {
            var drop = new Rectangle
            {
                Width = 4,
                Height = 8,
                RadiusX = 2,
                RadiusY = 2,
                Fill = Theme.Brush(Theme.BlueLight),
                Opacity = 0,
                RenderTransform = new TranslateTransform()
            };
            // All drops share one spot under the arrow shaft.
            drops.Children.Add(At(drop, 20, 2));
            // The ease-in makes each drop speed up as it falls, from −14 to 10 by 70% and then on
            // to 14. Its opacity fades in by 30 and out over the last 30.
            dropLoops[i].Y(drop, new QuadraticEase { EasingMode = EasingMode.EaseIn }, (0, -14), (70, 10), (100, 14))
                .Opacity(drop, null, (0, 0), (30, 1), (70, 1), (100, 0));
        }
        icon.Children.Add(drops);
        // The tray is an open-topped U placed at y 28, below the arrow.
        icon.Children.Add(At(Stroke("M3,3 V14 A3,3 0 0 0 6,17 H38 A3,3 0 0 0 41,14 V3", Theme.Text, 2.4), 0, 28));
        return (icon, arrow, drops);
    }

    /// <summary>A menu card ringed by a dashed outline that swells and fades, so
    /// anyone who has browsed a translated page recognises what they are looking at.</summary>
    public static FrameworkElement SampleMenu(Loop pulseLoop)
    {
        // The pulse outline and the card fill the same grid cell; adding the outline first draws
        // it beneath the card.
        var grid = new Grid { Height = 262, Margin = new Thickness(0, 16, 0, 0) };

        // The highlight outlines the whole card rather than a single dish, and
        // the whole outline swells and fades in a slow pulse.
        var pulse = new Rectangle
        {
            Margin = new Thickness(-8),
            RadiusX = 14,
            RadiusY = 14,
            Stroke = Brush(0x6EA0FF, 0.7),
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            RenderTransform = new ScaleTransform(1, 1),
            RenderTransformOrigin = new Point(0.5, 0.5),
            IsHitTestVisible = false
        };
        grid.Children.Add(pulse);

        var ink = Rgb(0x2B2118);
        var copy = new StackPanel();
        copy.Children.Add(Text("Casa Marisol · Menú del día", 20, ink, FontWeights.SemiBold, Serif)
            .Also(t => t.TextAlignment = TextAlignment.Center));
        copy.Children.Add(new Border { Width = 60, Height = 1, Background = Brush(0xC8B79A), Margin = new Thickness(0, 10, 0, 12) });
        // The price is docked right and added first, so the dish text takes the remaining width
        // and wraps before it reaches the price.
        foreach (var (name, detail, price) in Dishes)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 9) };
            var priceText = Text(price, 14, ink).Also(t =>
            {
                t.TextWrapping = TextWrapping.NoWrap;
                t.Margin = new Thickness(12, 0, 0, 0);
            });
            DockPanel.SetDock(priceText, Dock.Right);
            row.Children.Add(priceText);
            // An empty Text is used only for its styling, then filled with runs. Every detail
            // string in Dishes begins with a space so it joins the bold name.
            var body = Text("", 14, ink);
            body.Inlines.Add(new System.Windows.Documents.Run(name) { FontWeight = FontWeights.SemiBold });
            body.Inlines.Add(new System.Windows.Documents.Run(detail));
            row.Children.Add(body);
            copy.Children.Add(row);
        }
        copy.Children.Add(Text("Pan, bebida y postre incluidos", 12, Rgb(0x7A6A55), null)
            .Also(t => { t.TextAlignment = TextAlignment.Center; t.Margin = new Thickness(0, 4, 0, 0); }));

        var card = new PeerBorder
        {
            CornerRadius = new CornerRadius(10),
            Background = Brush(0xFBF6EC),
            Padding = new Thickness(26, 20, 26, 20),
            Child = copy
        };
        AutomationProperties.SetAutomationId(card, "TryItMenu");
        grid.Children.Add(card);

        // At 50 the outline reaches full opacity and a 1.5% larger scale, then settles back by
        // 100, so each cycle is one smooth swell.
        pulseLoop
            .Opacity(pulse, Loop.Ease, (0, 0.35), (50, 1), (100, 0.35))
            .Scale(pulse, Loop.Ease, (0, 1), (50, 1.015), (100, 1));
        return grid;
    }

    // ── Tray icon scene ──────────────────────────────────────────

    /// <summary>A caption over a miniature taskbar. The tray icon pulses, then
    /// moves from the overflow panel down to the taskbar and back.</summary>
    public static FrameworkElement TrayScene(string title, string hint, Loop ring, Loop lift)
    {
        // The 168-px well ends exactly where the 36-px bar placed at y 132 ends.
        var (well, canvas) = Hero(168, new LinearGradientBrush(Rgb(0x1F3B6E), Rgb(0x13213D), new Point(0.33, 0), new Point(0.67, 1)),
                                  Brush(0xFFFFFF, 0.08));

        var caption = new StackPanel { Width = 300 };
        caption.Children.Add(Text(title, 21, Theme.Text, FontWeights.SemiBold));
        caption.Children.Add(Text(hint, 13, Soft).Also(t =>
        {
            t.LineHeight = 19.5;
            t.Margin = new Thickness(0, 6, 0, 0);
        }));
        canvas.Children.Add(At(caption, 22, 22));

        // A miniature taskbar with the near-end system tray, the clock, the
        // network glyph and the chevron that opens the overflow.
        var bar = new Border
        {
            Width = HeroWidth,
            Height = 36,
            Background = Brush(0x14171F, 0.94),
            BorderBrush = Brush(0xFFFFFF, 0.08),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        // The tray is right-aligned with a 12-px margin, so its right edge is at 584 − 12 = 572.
        var tray = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 12, 0),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var overflow = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(5),
            Background = Brush(0xFFFFFF, 0.10), VerticalAlignment = VerticalAlignment.Center
        };
        overflow.Child = Text("^", 12, Theme.Text).Also(t =>
        {
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.VerticalAlignment = VerticalAlignment.Center;
        });
        tray.Children.Add(overflow);
        // This empty slot is where the lifted logo lands. Its centre x is 572 − 62 − 12 − 16 − 12
        // − 13 = 457, which matches the target used for dx below.
        tray.Children.Add(new Border { Width = 26, Height = 24, Margin = new Thickness(12, 0, 0, 0) });
        tray.Children.Add(new Path
        {
            Data = Geometry.Parse("M8,11.5 L1,4.4 A10,10 0 0 1 15,4.4 Z"),
            Fill = Theme.Brush(Theme.Text),
            Width = 16, Height = 12, Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.Uniform
        });
        // The time is read once when the scene is built, so the clock shows the time of creation
        // and does not tick.
        var now = DateTime.Now;
        var clock = new StackPanel { Width = 62, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        clock.Children.Add(Text(now.ToString("t", CultureInfo.CurrentCulture), 11, Theme.Text).Also(
            t => t.TextAlignment = TextAlignment.Right));
        clock.Children.Add(Text(now.ToString("d", CultureInfo.CurrentCulture), 11, Theme.Text).Also(
            t => t.TextAlignment = TextAlignment.Right));
        tray.Children.Add(clock);
        bar.Child = tray;
        canvas.Children.Add(At(bar, 0, 132));

        // Three equal columns form the overflow panel; only the third holds the logo.
        var icon = new Grid { Width = 112 };
        for (var i = 0; i < 3; i++) icon.ColumnDefinitions.Add(new ColumnDefinition());
        var logo = new Grid
        {
            Width = 28,
            Height = 28,
            RenderTransform = new TranslateTransform()
        };
        var pulseRing = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderBrush = Theme.Brush(Theme.BlueLight),
            BorderThickness = new Thickness(2),
            RenderTransform = new ScaleTransform(1, 1),
            RenderTransformOrigin = new Point(0.5, 0.5)
        };
        // Added in order, so the tinted backing is drawn first, then the ring, then the logo mark
        // on top.
        logo.Children.Add(new Border { CornerRadius = new CornerRadius(6), Background = Theme.Brush(Theme.Blue, 0.25) });
        logo.Children.Add(pulseRing);
        logo.Children.Add(Logo(16, Colors.White, Theme.BlueLight));
        AutomationProperties.SetName(logo, "Belvoto tray icon");
        for (var i = 0; i < 3; i++)
        {
            FrameworkElement cell = i < 2
                ? new Border { Height = 28, CornerRadius = new CornerRadius(6), Background = Brush(0x2C3240) }
                : logo;
            // Inner margins of 4 on either side give 8 px between cells and none at the outer
            // edges.
            cell.Margin = new Thickness(i == 0 ? 0 : 4, 0, i == 2 ? 0 : 4, 0);
            Grid.SetColumn(cell, i);
            icon.Children.Add(cell);
        }
        canvas.Children.Add(At(new Border { Padding = new Thickness(10), CornerRadius = new CornerRadius(8),
                                           Background = Brush(0x20242E, 0.96),
                                           BorderBrush = Brush(0xFFFFFF, 0.12), BorderThickness = new Thickness(1),
                                           Child = icon }, 372, 74));

        // The first two slots stand in for other tray icons.
        // Slot centre (481, 99) to backing centre (457, 150).
        const double dx = 457 - 481, dy = 150 - 99;
        // The ring grows from 0.8 to 2 while fading from 0.9 to 0. The ease-out makes both changes
        // fast at first.
        ring.Scale(pulseRing, new QuadraticEase { EasingMode = EasingMode.EaseOut }, (0, 0.8), (100, 2))
            .Opacity(pulseRing, new QuadraticEase { EasingMode = EasingMode.EaseOut }, (0, 0.9), (100, 0));
        // The logo rests in the overflow until 30, moves by (−24, 51) onto the taskbar slot by 55,
        // stays until 85, then returns by 100.
        lift.X(logo, Loop.Ease, (0, 0), (30, 0), (55, dx), (85, dx), (100, 0))
            .Y(logo, Loop.Ease, (0, 0), (30, 0), (55, dy), (85, dy), (100, 0));
        return well;
    }

    // ── Keycaps, app icon, done tick ─────────────────────────────

    /// <summary>A key label for inside a sentence. Sits inline and keeps its
    /// text on one line.</summary>
    public static Border Keycap(string keys) => new()
    {
        Height = 26,
        Padding = new Thickness(8, 0, 8, 0),
        CornerRadius = new CornerRadius(6),
        Background = Brush(0x1E2330),
        BorderBrush = Brush(0xFFFFFF, 0.14),
        BorderThickness = new Thickness(1),
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = Text(keys, 13, Theme.Text, FontWeights.SemiBold).Also(t =>
        {
            t.VerticalAlignment = VerticalAlignment.Center;
            t.TextWrapping = TextWrapping.NoWrap;
        })
    };

    /// <summary>
    /// A corner radius of half the 34-px size makes the border a circle.
    /// </summary>
    public static FrameworkElement DoneTick() => new Border
    {
        Width = 34,
        Height = 34,
        CornerRadius = new CornerRadius(17),
        Background = Theme.Brush(Mint),
        Child = Icons.Check(18, Ground)
    };
}
