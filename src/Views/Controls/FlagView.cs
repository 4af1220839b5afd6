/*
 * Renders a country flag as a small rounded rectangle with a hairline border, using a WPF element
 * that does its own measuring and drawing. OnRender clips to the rounded box and asks FlagArt for
 * a spec matching Code. If it gets one, it paints that spec; if not, it paints a text badge
 * showing the code. A spec is painted on a fixed 30x20 design plane: DrawFlag scales the plane to
 * cover the element and lays down the base stripes, then DrawOverlay adds the emblem chosen by the
 * spec's overlay kind. Brushes and pens come from colour strings through shared, lock-guarded
 * static caches, and every fixed shape is a frozen static geometry built once when the type
 * initializes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using LiteVpn.Services;

namespace LiteVpn.Views.Controls;

/// <summary>
/// Country flag drawn from the vector description supplied by <see cref="FlagArt"/>; codes
/// without a description render as a text badge instead.
/// </summary>
public sealed class FlagView : FrameworkElement
{
    /// <summary>Design plane of the artwork, aspect 3:2.</summary>
    private const double ViewW = 30d, ViewH = 20d;
    /// <summary>
    /// Used by the badge when no "F.Ui" font resource is found; the comma-separated family list
    /// lets WPF fall back to the second family when the first is not installed.
    /// </summary>
    private static readonly FontFamily FallbackFont = new("Segoe UI Variable Text, Segoe UI");

    /// <summary>
    /// Keyed by colour string, case-insensitively, so "#ff0000" and "#FF0000" share one frozen
    /// brush. Entries are never removed. Every access locks on the dictionary itself, because the
    /// cache is static and shared by all instances.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> BrushCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The key upper-cases the colour string because tuple equality compares strings
    /// case-sensitively; this makes pen lookups agree with the case-insensitive brush cache.
    /// </summary>
    private static readonly Dictionary<(string Hex, double Width), Pen> PenCache = new();

    /// <summary>
    /// A mostly transparent grey (alpha 40 of 255), used only when neither BorderBrush nor a
    /// "B.Border" resource yields a brush.
    /// </summary>
    private static readonly SolidColorBrush FallbackBorderBrush =
        FreezeBrush(Color.FromArgb(40, 128, 128, 128));

    /// <summary>
    /// Trigram bars always use this fixed dark colour, whatever colours the spec carries.
    /// </summary>
    private static readonly SolidColorBrush TrigramBrush = FreezeBrush(Color.FromRgb(36, 36, 39));

    /// <summary>
    /// Filled triangle from the two left corners to the plane's centre (15,10).
    /// </summary>
    private static readonly StreamGeometry CzechTriangleGeo = Poly(0, 0, 15, 10, 0, 20);

    /// <summary>
    /// Diamond with its vertices on the plane's centre lines, inset from every edge.
    /// </summary>
    private static readonly StreamGeometry BrazilDiamondGeo = Poly(15, 2.4, 25.8, 10, 15, 17.6, 4.2, 10);

    /// <summary>
    /// Star centred at (16.6,10) with its first tip at 180 degrees, so it points left toward the
    /// crescent discs drawn at x 10.5 and 11.8.
    /// </summary>
    private static readonly StreamGeometry TurkeyStarGeo = StarGeo(16.6, 10, 2.2, 0.9, 180);

    /// <summary>
    /// Leaf outline as x,y pairs on the 30x20 plane; like every Poly result it can be filled but
    /// has no stroked segments.
    /// </summary>
    private static readonly StreamGeometry MapleLeafGeo = Poly(
        15, 4.5, 16.2, 6.8, 17.6, 6.3, 17.1, 9.2, 19.3, 7.9, 19.8, 9.2, 21.2, 8.9, 20.4, 11.1,
        21.3, 11.6, 17.6, 14.2, 17.9, 15.2, 15.4, 14.9, 15.4, 17, 14.6, 17, 14.6, 14.9, 12.1, 15.2,
        12.4, 14.2, 8.7, 11.6, 9.6, 11.1, 8.8, 8.9, 10.2, 9.2, 10.7, 7.9, 12.9, 9.2, 12.4, 6.3,
        13.8, 6.8);

    /// <summary>
    /// These four builders run once during static initialization; because the results are frozen,
    /// every FlagView instance can share them.
    /// </summary>
    private static readonly StreamGeometry StarOfDavidGeo = BuildStarOfDavidGeo();
    private static readonly StreamGeometry TaegeukLowerGeo = BuildTaegeukLowerGeo();
    private static readonly StreamGeometry BelarusDiamondsGeo = BuildBelarusDiamondsGeo();
    private static readonly StreamGeometry SaltireGeo = BuildSaltireGeo();

    /// <summary>Country code, upper or lower case.</summary>
    public static readonly DependencyProperty CodeProperty = DependencyProperty.Register(
        nameof(Code), typeof(string), typeof(FlagView),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Badge fill for codes without flag artwork; when null, reads "B.Field".</summary>
    public static readonly DependencyProperty BadgeBrushProperty = DependencyProperty.Register(
        nameof(BadgeBrush), typeof(Brush), typeof(FlagView),
        new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Badge text colour; when null, reads "B.TextFaint" or "B.TextMuted".</summary>
    public static readonly DependencyProperty BadgeForegroundProperty = DependencyProperty.Register(
        nameof(BadgeForeground), typeof(Brush), typeof(FlagView),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Hairline around the flag, so a white flag laid on a white app background stays readable; unset reads "B.Border".</summary>
    public static readonly DependencyProperty BorderBrushProperty = DependencyProperty.Register(
        nameof(BorderBrush), typeof(Brush), typeof(FlagView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Corner radius of the rounded box the flag is clipped to.</summary>
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        nameof(CornerRadius), typeof(double), typeof(FlagView),
        new FrameworkPropertyMetadata(4.0d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// OnRender reads Code on each pass. The AffectsRender option on every property here makes any
    /// change schedule a new render without a new measure.
    /// </summary>
    public string Code
    {
        get => (string)GetValue(CodeProperty);
        set => SetValue(CodeProperty, value);
    }
    /// <summary>
    /// The registered default is Gray, not null, so DrawBadge falls back to the "B.Field" resource
    /// only when this property is explicitly set to null.
    /// </summary>
    public Brush? BadgeBrush
    {
        get => (Brush?)GetValue(BadgeBrushProperty);
        set => SetValue(BadgeBrushProperty, value);
    }
    /// <summary>
    /// The registered default is White, so the "B.TextFaint" and "B.TextMuted" lookups happen only
    /// after this property is explicitly set to null.
    /// </summary>
    public Brush? BadgeForeground
    {
        get => (Brush?)GetValue(BadgeForegroundProperty);
        set => SetValue(BadgeForegroundProperty, value);
    }
    /// <summary>
    /// Defaults to null, so a plain instance takes its border from the "B.Border" resource and,
    /// failing that, from FallbackBorderBrush.
    /// </summary>
    public Brush? BorderBrush
    {
        get => (Brush?)GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
    }
    /// <summary>
    /// OnRender clamps this value to the range from 0 to half the shorter side, so oversized or
    /// negative values do not distort the clip.
    /// </summary>
    public double CornerRadius
    {
        get => (double)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    /// <summary>
    /// Turns a colour string into a shared frozen brush. The first request parses it with
    /// ColorConverter; later requests for the same string in any letter case return the cached
    /// instance.
    /// </summary>
    private static SolidColorBrush BrushFor(string hex)
    {
        lock (BrushCache)
        {
            if (BrushCache.TryGetValue(hex, out SolidColorBrush? cached)) return cached;
            SolidColorBrush brush = new(
                (Color)ColorConverter.ConvertFromString(hex));
            // Freezing makes the brush immutable, so a single instance can sit in a static cache
            // and be used by every element and thread.
            brush.Freeze();
            return BrushCache[hex] = brush;
        }
    }

    /// <summary>
    /// Returns a frozen pen for a colour and width, cached per (upper-cased colour, width) pair;
    /// widths must match exactly to share an entry.
    /// </summary>
    private static Pen PenFor(string hex, double width)
    {
        var key = (hex.ToUpperInvariant(), width);
        lock (PenCache)
        {
            if (PenCache.TryGetValue(key, out Pen? cached)) return cached;
            // BrushFor takes the BrushCache lock while the PenCache lock is held. BrushFor never
            // takes the PenCache lock, so the two locks are always acquired in that one order.
            Pen pen = new(BrushFor(hex), width);
            pen.Freeze();
            return PenCache[key] = pen;
        }
    }

    /// <summary>
    /// Helper for the static brushes above, which are built before any instance exists and are
    /// never changed.
    /// </summary>
    private static SolidColorBrush FreezeBrush(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// With unbounded width the element asks for 36 wide, since 30 * 36 / 30 is 36. Otherwise it
    /// takes the available width up to 36, and the height follows the 3:2 aspect.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        double w = double.IsInfinity(availableSize.Width) ? ViewW * 36d / 30d
            : Math.Min(availableSize.Width, 36d);
        double h = w * ViewH / ViewW;
        // If the aspect height does not fit, height wins and width shrinks to keep 3:2. For
        // example, an available 100x12 gives w 36 and h 24; 24 exceeds 12, so the result is 18x12.
        if (!double.IsInfinity(availableSize.Height) && h > availableSize.Height)
        {
            h = availableSize.Height;
            w = h * (ViewW / ViewH);
        }
        return new Size(w, h);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Nothing is drawn before layout gives the element a positive size.
        if (w <= 0 || h <= 0) return;
        // For example, CornerRadius 20 on a 36x24 element clamps to 12, which rounds the short
        // sides into full semicircles.
        double r = Math.Clamp(CornerRadius, 0, Math.Min(w, h) / 2);
        var bounds = new Rect(0, 0, w, h);

        // Both the flag and the badge are drawn inside this rounded clip, so square-cornered art
        // and the covering scale's overflow are cut off at the box edge.
        var clip = new RectangleGeometry(bounds, r, r);
        clip.Freeze();
        dc.PushClip(clip);

        // A null spec means FlagArt has no artwork for this code, including an empty code, and the
        // badge is drawn instead.
        FlagSpec? spec = FlagArt.Get(Code);
        if (spec is null) DrawBadge(dc, bounds);
        else DrawFlag(dc, bounds, spec);
        // The clip is removed before the ring is drawn; the ring is inset so it stays inside the
        // box anyway.
        dc.Pop();

        // Fallback order: the explicit BorderBrush, then the "B.Border" resource if it is a Brush,
        // then the translucent grey.
        Brush border = BorderBrush ?? TryFindResource("B.Border") as Brush ?? FallbackBorderBrush;
        var ring = new Pen(border, 1);
        ring.Freeze();
        // Inset by half the pen width so the stroke stays inside the clip and the layout box.
        double r2 = Math.Max(0, r - 0.5);
        dc.DrawRoundedRectangle(null, ring,
            new Rect(0.5, 0.5, Math.Max(0, w - 1), Math.Max(0, h - 1)), r2, r2);
    }

    private void DrawBadge(DrawingContext dc, Rect bounds)
    {
        Brush badge = BadgeBrush ?? TryFindResource("B.Field") as Brush ?? Brushes.Gray;
        dc.DrawRectangle(badge, null, bounds);
        // A blank or whitespace code shows "?". Any other code is shown trimmed and upper-cased,
        // at whatever length it has.
        bool unknown = string.IsNullOrWhiteSpace(Code);
        string text = unknown ? "?" : Code.Trim().ToUpperInvariant();
        var ui = TryFindResource("F.Ui") as FontFamily ?? FallbackFont;
        // Font size follows the box height within fixed limits. At height 24, "?" gets 24 * 0.58 =
        // 13.92 (inside 10 to 14), and a code gets 24 * 0.46 = 11.04, which clamps to 11.
        double size = unknown
            ? ClampedSize(bounds, 0.58, 10, 14)
            : ClampedSize(bounds, 0.46, 8, 11);
        FontWeight weight = unknown ? FontWeights.Medium : FontWeights.SemiBold;
        Brush fg = BadgeForeground
            ?? TryFindResource(unknown ? "B.TextFaint" : "B.TextMuted") as Brush
            ?? Brushes.White;
        var face = new Typeface(ui, FontStyles.Normal, weight, FontStretches.Normal);
        // PixelsPerDip from the element's current DPI keeps glyph rendering sharp on scaled
        // displays.
        var ft = new FormattedText(text, CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, face, size, fg, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Centres the measured text box in the bounds. Text wider than the bounds gets a negative
        // x and is cut by the clip.
        dc.DrawText(ft, new Point((bounds.Width - ft.Width) / 2, (bounds.Height - ft.Height) / 2));

        // Scales a font size from the box height and clamps it between lo and hi.
        static double ClampedSize(Rect b, double k, double lo, double hi) => Math.Clamp(b.Height * k, lo, hi);
    }

    /// <summary>
    /// The artwork is authored on a 30x20 unit plane that is scaled uniformly to cover the
    /// rectangle and centred in it.
    /// </summary>
    private static void DrawFlag(DrawingContext dc, Rect b, FlagSpec spec)
    {
        // Max of the two ratios gives cover scaling. A 36x20 box yields k = max(1.2, 1.0) = 1.2,
        // so the plane becomes 36x24 with oy = -2, and one unit-row is cropped at the top and
        // bottom.
        double k = Math.Max(b.Width / ViewW, b.Height / ViewH);
        double ox = (b.Width - ViewW * k) / 2, oy = (b.Height - ViewH * k) / 2;
        // The translate is pushed first so the scale applies inside it; the offsets stay in device
        // units while all later drawing uses plane units.
        dc.PushTransform(new TranslateTransform(ox, oy));
        dc.PushTransform(new ScaleTransform(k, k));

        // Stripe sizes are each weight's share of this sum; Weights needs at least as many entries
        // as Colors, since the loops index it by colour.
        double total = spec.Weights.Sum();
        switch (spec.Layout)
        {
            case FlagLayout.Horizontal:
            {
                double y = 0;
                for (int i = 0; i < spec.Colors.Length; i++)
                {
                    // Each stripe runs from its start down to the bottom edge, and later stripes
                    // paint over the earlier ones, so no hairline gaps appear between bands.
                    // Weights 1,2,1 start the stripes at y = 0, 5 and 15.
                    dc.DrawRectangle(BrushFor(spec.Colors[i]), null, new Rect(0, y, ViewW, ViewH - y));
                    y += ViewH * spec.Weights[i] / total;
                }
                break;
            }

            case FlagLayout.Vertical:
            {
                double x = 0;
                for (int i = 0; i < spec.Colors.Length; i++)
                {
                    // Same overpainting scheme along x; with equal weights of three colours, the
                    // stripes start at x = 0, 10 and 20.
                    dc.DrawRectangle(BrushFor(spec.Colors[i]), null, new Rect(x, 0, ViewW - x, ViewH));
                    x += ViewW * spec.Weights[i] / total;
                }
                break;
            }

            default:
                // Any other layout is a single solid field in the first colour.
                dc.DrawRectangle(BrushFor(spec.Colors[0]), null, new Rect(0, 0, ViewW, ViewH));
                break;
        }

        // An overlay is drawn only when both its kind and its primary colour are set.
        if (spec.Overlay != FlagOverlay.None && spec.OverlayColor is not null)
            DrawOverlay(dc, spec);

        // Pops the scale and then the translate, in reverse push order, so the context is back to
        // device space for the caller.
        dc.Pop();
        dc.Pop();
    }

    private static void DrawOverlay(DrawingContext dc, FlagSpec spec)
    {
        var overlay = BrushFor(spec.OverlayColor!);
        // The second colour is optional. Cases that need it either skip their extra shapes or fall
        // back to a base colour or a fixed one.
        SolidColorBrush? overlay2 = spec.OverlayColor2 is { } h2 ? BrushFor(h2) : null;
        switch (spec.Overlay)
        {
            // Off-centre cross, 5 units thick, with its upright spanning x 8.3 to 13.3.
            case FlagOverlay.FinlandCross:
                dc.DrawRectangle(overlay, null, new Rect(8.3, 0, 5, ViewH));
                dc.DrawRectangle(overlay, null, new Rect(0, 7.5, ViewW, 5));
                break;

            case FlagOverlay.NordicCross:
                // When a second colour is present, wider bars go down first so the narrower
                // primary bars leave a fringe of that colour: the upright fringe is 1.2 wide on
                // the left and 1.2 on the right, spanning 8.2 to 14.4.
                if (overlay2 is not null)
                {
                    dc.DrawRectangle(overlay2, null, new Rect(8.2, 0, 6.2, ViewH));
                    dc.DrawRectangle(overlay2, null, new Rect(0, 6.8, ViewW, 6.4));
                }
                dc.DrawRectangle(overlay, null, new Rect(9.4, 0, 3.8, ViewH));
                dc.DrawRectangle(overlay, null, new Rect(0, 8, ViewW, 4));
                break;

            case FlagOverlay.Cross:
                if (overlay2 is not null)
                {
                    // Centred version: the fringe bars are 6.4 wide around primary bars 4 wide,
                    // both centred on x 15 and y 10.
                    dc.DrawRectangle(overlay2, null, new Rect(11.8, 0, 6.4, ViewH));
                    dc.DrawRectangle(overlay2, null, new Rect(0, 6.8, ViewW, 6.4));
                }
                dc.DrawRectangle(overlay, null, new Rect(13, 0, 4, ViewH));
                dc.DrawRectangle(overlay, null, new Rect(0, 8, ViewW, 4));
                break;

            case FlagOverlay.UnionJack:
            {
                // The edge colour defaults to a fixed off-white when the spec gives no second
                // colour.
                string edge = spec.OverlayColor2 ?? "#E9E5DF";
                var edgeBrush = BrushFor(edge);
                // Paint order matters: the wide edge-coloured diagonals, then the thin primary
                // diagonals on top, then the edge-coloured upright cross, and finally the primary
                // cross, which covers the centre of everything under it.
                dc.DrawGeometry(null, PenFor(edge, 4), SaltireGeo);
                dc.DrawGeometry(null, PenFor(spec.OverlayColor, 1.4), SaltireGeo);
                dc.DrawRectangle(edgeBrush, null, new Rect(0, 7, ViewW, 6));
                dc.DrawRectangle(edgeBrush, null, new Rect(12, 0, 6, ViewH));
                dc.DrawRectangle(overlay, null, new Rect(0, 8.2, ViewW, 3.6));
                dc.DrawRectangle(overlay, null, new Rect(13.2, 0, 3.6, ViewH));
                break;
            }

            case FlagOverlay.SwissCross:
                // Free-standing cross, 12 long and 3.6 thick, centred on (15,10) and clear of
                // every edge.
                dc.DrawRectangle(overlay, null, new Rect(13.2, 4, 3.6, 12));
                dc.DrawRectangle(overlay, null, new Rect(9, 8.2, 12, 3.6));
                break;

            case FlagOverlay.BolnisiCross:
                dc.DrawRectangle(overlay, null, new Rect(0, 8, ViewW, 4));
                dc.DrawRectangle(overlay, null, new Rect(13, 0, 4, ViewH));
                (double X, double Y)[] crosslets = { (6.5, 4), (23.5, 4), (6.5, 16), (23.5, 16) };
                foreach (var (cx, cy) in crosslets)
                {
                    dc.DrawRectangle(overlay, null, new Rect(cx - 1.6, cy - 0.5, 3.2, 1));
                    dc.DrawRectangle(overlay, null, new Rect(cx - 0.5, cy - 1.6, 1, 3.2));
                }
                break;

            case FlagOverlay.Disc:
                dc.DrawEllipse(overlay, null, new Point(15, 10), 6, 6);
                break;

            case FlagOverlay.SmallDisc:
                dc.DrawEllipse(overlay, null, new Point(15, 10), 3.2, 3.2);
                break;

            case FlagOverlay.SplitDisc:
            {
                // Only the lower half of the disc is repainted in the second colour: intersecting
                // the disc with the rectangle from y 10 to 20 gives exactly that half.
                var disc = new EllipseGeometry(new Point(15, 10), 5.5, 5.5);
                dc.DrawGeometry(overlay, null, disc);
                if (overlay2 is not null)
                {
                    var clip = Geometry.Combine(disc,
                        new RectangleGeometry(new Rect(0, 10, ViewW, 10)),
                        GeometryCombineMode.Intersect, null);
                    dc.DrawGeometry(overlay2, null, clip);
                }
                break;
            }

            case FlagOverlay.Canton:
                // Solid block in the top-left corner, 12 units wide and just over half the plane's
                // height.
                dc.DrawRectangle(overlay, null, new Rect(0, 0, 12, 10.76923076923077));
                break;

            case FlagOverlay.Triangle:
                dc.DrawGeometry(overlay, null, CzechTriangleGeo);
                break;

            case FlagOverlay.BarLeft:
                dc.DrawRectangle(overlay, null, new Rect(0, 0, 7.5, ViewH));
                break;

            case FlagOverlay.Crescent:
                dc.DrawEllipse(overlay, null, new Point(10.5, 10), 5, 5);
                // The crescent is made by overpainting a smaller disc in the first base colour,
                // offset to the right; it reads as a crescent only where that base colour lies
                // behind it.
                dc.DrawEllipse(BrushFor(spec.Colors[0]), null, new Point(11.8, 10), 4, 4);
                break;

            case FlagOverlay.CrescentStar:
                dc.DrawEllipse(overlay, null, new Point(10.5, 10), 5, 5);
                dc.DrawEllipse(BrushFor(spec.Colors[0]), null, new Point(11.8, 10), 4, 4);
                dc.DrawGeometry(overlay, null, TurkeyStarGeo);
                break;

            case FlagOverlay.KazakhSun:
                // Six small marks down the left side, at y = 1, 4, 7, 10, 13 and 16.
                for (double my = 1; my <= 16; my += 3)
                    dc.DrawRectangle(overlay, null, new Rect(1.4, my, 1.8, 1.4));
                dc.DrawEllipse(overlay, null, new Point(15.6, 9), 3.6, 3.6);
                break;

            case FlagOverlay.SingaporeCrescent:
            {
                // The inner disc that carves the crescent uses the second colour if given, and
                // otherwise the first base colour.
                var inner = overlay2 ?? BrushFor(spec.Colors[0]);
                dc.DrawEllipse(overlay, null, new Point(7, 5), 3.4, 3.4);
                dc.DrawEllipse(inner, null, new Point(8.3, 5), 3, 3);
                for (int i = 0; i < 5; i++)
                {
                    // Five dots spaced 72 degrees apart, starting straight up. For i = 0 the angle
                    // is -90 degrees, which places the dot at (10.9, 3.3).
                    double a = (-90 + i * 72) * Math.PI / 180;
                    dc.DrawEllipse(overlay, null, new Point(10.9 + 1.7 * Math.Cos(a), 5 + 1.7 * Math.Sin(a)),
                        0.55, 0.55);
                }
                break;
            }

            case FlagOverlay.Bauhinia:
            {
                // Five overlapping petal discs sit 3.4 units from the centre, starting at the top,
                // and a small centre dot in the second colour, or the first base colour, is
                // painted over them.
                var gold = overlay2 ?? BrushFor(spec.Colors[0]);
                for (int i = 0; i < 5; i++)
                {
                    double a = (-90 + i * 72) * Math.PI / 180;
                    dc.DrawEllipse(overlay, null, new Point(15 + 3.4 * Math.Cos(a), 10 + 3.4 * Math.Sin(a)),
                        2.3, 2.3);
                }
                dc.DrawEllipse(gold, null, new Point(15, 10), 1.1, 1.1);
                break;
            }

            case FlagOverlay.Taegeuk:
            {
                var blue = overlay2 ?? BrushFor("#576183");
                // Rotates only the central emblem, about the plane centre. Order is full disc,
                // lower half in blue, then two half-radius discs that swap colours on each side to
                // form the S-shaped divide.
                dc.PushTransform(new RotateTransform(-34, 15, 10));
                dc.DrawEllipse(overlay, null, new Point(15, 10), 5, 5);
                dc.DrawGeometry(blue, null, TaegeukLowerGeo);
                dc.DrawEllipse(overlay, null, new Point(12.5, 10), 2.5, 2.5);
                dc.DrawEllipse(blue, null, new Point(17.5, 10), 2.5, 2.5);
                dc.Pop();

                // Each corner group is rotated so that diagonally opposite corners share an angle.
                DrawTrigram(dc, 6, 4, -56.3);
                DrawTrigram(dc, 24, 16, -56.3);
                DrawTrigram(dc, 24, 4, 56.3);
                DrawTrigram(dc, 6, 16, 56.3);
                break;
            }

            case FlagOverlay.MapleLeaf:
                dc.DrawGeometry(overlay, null, MapleLeafGeo);
                break;

            case FlagOverlay.StarOfDavid:
            {
                // The only overlay drawn with a pen, not a fill; the shape has no filled figures.
                dc.DrawGeometry(null, PenFor(spec.OverlayColor, 0.9), StarOfDavidGeo);
                break;
            }

            case FlagOverlay.BelarusOrnament:
                dc.DrawRectangle(overlay, null, new Rect(0, 0, 4, ViewH));
                // The diamonds sit within x 0.6 to 3.4, inside the 4-unit band just painted, and
                // use the second colour or the first base colour.
                dc.DrawGeometry(overlay2 ?? BrushFor(spec.Colors[0]), null, BelarusDiamondsGeo);
                break;

            case FlagOverlay.Diamond:
                dc.DrawGeometry(overlay, null, BrazilDiamondGeo);
                break;
        }
    }

    /// <summary>Three bars centred on (<paramref name="cx"/>, <paramref name="cy"/>), rotated by <paramref name="angle"/> degrees.</summary>
    private static void DrawTrigram(DrawingContext dc, double cx, double cy, double angle)
    {
        // Translate then rotate, so the bars turn about the given centre; the two pops restore the
        // caller's transform.
        dc.PushTransform(new TranslateTransform(cx, cy));
        dc.PushTransform(new RotateTransform(angle));
        // Three bars 0.8 thick with 0.5 gaps between them, spanning y -1.5 to 1.9 in the rotated
        // frame.
        dc.DrawRectangle(TrigramBrush, null, new Rect(-2.1, -1.5, 4.2, 0.8));
        dc.DrawRectangle(TrigramBrush, null, new Rect(-2.1, -0.2, 4.2, 0.8));
        dc.DrawRectangle(TrigramBrush, null, new Rect(-2.1, 1.1, 4.2, 0.8));
        dc.Pop();
        dc.Pop();
    }

    /// <summary>Filled, unstroked polygon, frozen; the xy pairs are authored on the 30x20 plane.</summary>
    private static StreamGeometry Poly(params double[] xy)
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
        {
            // Expects an even number of values, at least two: the first pair starts the figure and
            // each later pair adds a segment. An odd count would read past the end of the array.
            ctx.BeginFigure(new Point(xy[0], xy[1]), isFilled: true, isClosed: true);
            for (int i = 2; i < xy.Length; i += 2)
                ctx.LineTo(new Point(xy[i], xy[i + 1]), isStroked: false, isSmoothJoin: false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Five outer and five inner points alternating, the first outer point at <paramref name="turnDeg"/>
    /// degrees from the positive x axis.
    /// </summary>
    private static StreamGeometry StarGeo(double cx, double cy, double outer, double inner,
        double turnDeg)
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
        {
            for (int i = 0; i < 10; i++)
            {
                // Even indices are tips and odd indices are notches, with 36 degrees between
                // consecutive points. With turnDeg 180, the tips fall at 180, 252, 324, 36 and 108
                // degrees.
                double r = i % 2 == 1 ? inner : outer;
                double a = (turnDeg + i * 36) * Math.PI / 180;
                var pt = new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
                if (i == 0) ctx.BeginFigure(pt, isFilled: true, isClosed: true);
                else ctx.LineTo(pt, isStroked: false, isSmoothJoin: false);
            }
        }
        g.Freeze();
        return g;
    }

    private static StreamGeometry BuildSaltireGeo()
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
        {
            // Two separate open figures, one per diagonal, with no fill, so the shape is meant to
            // be drawn with a pen whose width sets the band thickness.
            ctx.BeginFigure(new Point(0, 0), isFilled: false, isClosed: false);
            ctx.LineTo(new Point(ViewW, ViewH), isStroked: true, isSmoothJoin: false);
            ctx.BeginFigure(new Point(ViewW, 0), isFilled: false, isClosed: false);
            ctx.LineTo(new Point(0, ViewH), isStroked: true, isSmoothJoin: false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>Two interlaced outline triangles centred on the plane.</summary>
    private static StreamGeometry BuildStarOfDavidGeo()
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
        {
            // An upward triangle from (15,6.4), and a second, downward one from (15,13.6),
            // mirrored about y 10; both are closed outlines for stroking.
            ctx.BeginFigure(new Point(15, 6.4), isFilled: false, isClosed: true);
            ctx.LineTo(new Point(18.1, 11.8), true, false);
            ctx.LineTo(new Point(11.9, 11.8), true, false);
            ctx.BeginFigure(new Point(15, 13.6), false, true);
            ctx.LineTo(new Point(18.1, 8.2), true, false);
            ctx.LineTo(new Point(11.9, 8.2), true, false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>Half disc of the taegeuk.</summary>
    private static StreamGeometry BuildTaegeukLowerGeo()
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
        {
            ctx.BeginFigure(new Point(10, 10), isFilled: true, isClosed: true);
            // Counterclockwise on WPF's y-down plane runs from the left point down through the
            // bottom to the right point, so the closed figure is the lower half of the radius-5
            // disc centred at (15,10).
            ctx.ArcTo(new Point(20, 10), new Size(5, 5), 0, false, SweepDirection.Counterclockwise,
                isStroked: false, isSmoothJoin: false);
        }
        g.Freeze();
        return g;
    }

    private static StreamGeometry BuildBelarusDiamondsGeo()
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
        {
            // One diamond per quarter of the height, each 2.8 wide and 3.6 tall, all as figures of
            // a single geometry so one fill call draws them.
            foreach (double my in new[] { 2.5, 7.5, 12.5, 17.5 })
            {
                ctx.BeginFigure(new Point(0.6, my), isFilled: true, isClosed: true);
                ctx.LineTo(new Point(2, my - 1.8), isStroked: false, isSmoothJoin: false);
                ctx.LineTo(new Point(3.4, my), isStroked: false, isSmoothJoin: false);
                ctx.LineTo(new Point(2, my + 1.8), isStroked: false, isSmoothJoin: false);
            }
        }
        g.Freeze();
        return g;
    }
}
