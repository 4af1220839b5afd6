/*
 * Draws a perspective scene of four glass pillars that a light beam crosses from left to right, as
 * a progress display for four connection stages. Apply takes a ConnectionStages snapshot, stores a
 * status and detail per pillar, animates the Progress dependency property toward the first pillar
 * that has not passed, and starts or stops the looping Pulse animation. Both properties are
 * registered with AffectsRender, so every animation tick calls OnRender again. OnRender gets a
 * SceneProfile (uniform scale, offsets and a 0–1 tall factor taken from the control's aspect) from
 * ComputeScene. It rebuilds the cached pillar meshes when that factor moves, then paints floor,
 * reflections, pillar bodies, beam segments, labels and the beam head in that order. HitTestPillar
 * and GetPillarCenterX use the same ComputeScene mapping to turn design coordinates back into
 * control coordinates.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using LiteVpn.Services;

namespace LiteVpn.Views.Controls;

/// <summary>
/// A childless FrameworkElement: every visual comes from OnRender, and MeasureOverride only reports
/// a size with the preferred aspect ratio.
/// </summary>
public sealed class BeamStage : FrameworkElement
{
    // ── Scene layout (design units, 494x248 standing area) ────────────────
    private const double ViewW = 494;
    // Minimum aspect height keeps pillar foot vertices (Y=362) on-canvas.
    private const double MinViewH = 196;
    // Preferred pressed-card geometry; expanded card grows the standing plane.
    private const double PreferredViewH = 248;
    /// <summary>
    /// Design Y that ComputeScene pins to the control's bottom edge, so whatever lies below it is
    /// cut off.
    /// </summary>
    private const double ViewBottom = 362;
    /// <summary>
    /// Horizon line on which both vanishing points sit. Every receding pillar edge converges toward
    /// a point on this Y.
    /// </summary>
    private const double HorizonY = 104;
    /// <summary>
    /// Left vanishing point, far outside the 0–494 span, so front-face edges converge only gently.
    /// </summary>
    private const double VpLeftX = -430;
    /// <summary>
    /// Right vanishing point that the side faces converge toward. Together with VpLeftX it sets up
    /// a two-point perspective.
    /// </summary>
    private const double VpRightX = 790;
    /// <summary>
    /// Shared baseline Y for all pillar labels, below the standing plane in both the collapsed and
    /// the expanded layout.
    /// </summary>
    private const double LabelY = 352;

    /// <summary>
    /// Centre X of each pillar in design units, indexed by stage ordinal. Apply also uses these
    /// values as beam targets.
    /// </summary>
    private static readonly double[] PillarX = { 82, 192, 302, 412 };
    // Collapsed/expanded top-ridge endpoints. Even the collapsed pressed card
    // now gets a real plane; only receded detail dials back, never reserved area.
    private static readonly double[] CompactTopY = { 248, 226, 206, 188 };
    /// <summary>
    /// Interpolated against CompactTopY by SceneProfile.TopY. For pillar 0 at TallFactor 0.5 the
    /// top ridge sits at 248 + (218 − 248) × 0.5 = 233.
    /// </summary>
    private static readonly double[] TallTopY    = { 218, 184, 154, 128 };
    /// <summary>
    /// Base ridge Y per pillar in the collapsed layout. TallBaseY gives the expanded values, and
    /// both are blended by TallFactor the same way as the tops.
    /// </summary>
    private static readonly double[] CompactBaseY = { 322, 319.5, 317, 314.5 };
    private static readonly double[] TallBaseY    = { 325, 320.5, 316, 311.5 };
    /// <summary>
    /// Front-face widths, shrinking by 1.3 per pillar so that farther pillars look smaller.
    /// </summary>
    private static readonly double[] FrontWidths = { 27.5, 26.2, 24.9, 23.6 };
    /// <summary>
    /// Side-face widths, shrinking with depth like the fronts. Front plus side width gives the
    /// footprint that BuildPillarGeometry centres on PillarX.
    /// </summary>
    private static readonly double[] SideWidths = { 7.4, 6.7, 6.0, 5.3 };
    /// <summary>
    /// Per-pillar depth fade. Floor effects scale by 1 − DepthAtmo × 0.55 and monolith effects by 1
    /// − DepthAtmo × 0.42, so pillar 3 gets 0.868 and 0.899.
    /// </summary>
    private static readonly double[] DepthAtmo = { 0, 0.08, 0.16, 0.24 };

    // ── Palette: low-chroma glass ─────────────────────────────────────────
    private static readonly Color RubyDeep = Color.FromRgb(0xC4, 0x16, 0x38);
    private static readonly Color BeamColor = Color.FromRgb(0xFF, 0x3B, 0x5C);
    private static readonly Color BeamCoral = Color.FromRgb(0xFF, 0x7E, 0x95);
    private static readonly Color BeamCoreColor = Color.FromRgb(0xFF, 0xF7, 0xF9);
    /// <summary>
    /// Amber pair used for Failed and Need everywhere, and for Retry wherever the control is not
    /// off.
    /// </summary>
    private static readonly Color AlertColor = Color.FromRgb(0xF3, 0xA9, 0x3C);
    private static readonly Color AlertBright = Color.FromRgb(0xFF, 0xE2, 0xA4);
    /// <summary>
    /// Muted pair for Unknown and Think stages, drawn as a calm state instead of an alert.
    /// </summary>
    private static readonly Color CalmColor = Color.FromRgb(0xC8, 0xBC, 0xC2);
    private static readonly Color CalmBright = Color.FromRgb(0xF4, 0xEC, 0xF0);
    /// <summary>
    /// Stroke colour of the badge glyphs drawn over the light badge discs.
    /// </summary>
    private static readonly Color BadgeInkColor = Color.FromRgb(0x18, 0x10, 0x06);

    /// <summary>
    /// Label colours picked by the status switch in DrawPillarLabel.
    /// </summary>
    private static readonly Color LabelDimColor = Color.FromRgb(0x9E, 0x94, 0xA0);
    private static readonly Color LabelLitColor = Color.FromRgb(0xF6, 0xEE, 0xF1);
    private static readonly Color LabelCalmColor = Color.FromRgb(0xE4, 0xD8, 0xDD);
    private static readonly Color LabelFaintColor = Color.FromRgb(0x68, 0x60, 0x6B);
    /// <summary>
    /// Used when the "F.Ui" resource is missing or is not a FontFamily. The comma-separated list
    /// lets WPF fall back to the second family.
    /// </summary>
    private static readonly FontFamily FallbackFont = new("Segoe UI Variable Text, Segoe UI");

    // ── Dependency properties ─────────────────────────────────────────────
    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        nameof(Progress), typeof(double), typeof(BeamStage),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Oscillates between 0 and 1 while Apply keeps the pulse animation running. Each glow
    /// multiplies it into its alpha or radius.
    /// </summary>
    public static readonly DependencyProperty PulseProperty = DependencyProperty.Register(
        nameof(Pulse), typeof(double), typeof(BeamStage),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// When set to a non-whitespace string, replaces the stage title on the third pillar (index 2).
    /// </summary>
    public static readonly DependencyProperty ThirdPillarLabelProperty = DependencyProperty.Register(
        nameof(ThirdPillarLabel), typeof(string), typeof(BeamStage),
        new FrameworkPropertyMetadata("Сервер", FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// While an animation holds this property, its animated value takes precedence over a local
    /// value set through this setter.
    /// </summary>
    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public double Pulse
    {
        get => (double)GetValue(PulseProperty);
        set => SetValue(PulseProperty, value);
    }

    public string ThirdPillarLabel
    {
        get => (string)GetValue(ThirdPillarLabelProperty);
        set => SetValue(ThirdPillarLabelProperty, value);
    }

    /// <summary>
    /// Display status per pillar, indexed by stage ordinal. Entries hold the enum's default value
    /// until the first Apply.
    /// </summary>
    private readonly StageStatus[] _status = new StageStatus[4];
    /// <summary>
    /// One title per ConnectStage value, in enum order, from ConnectionStages.Title. Rendering
    /// reads indexes 0 to 3.
    /// </summary>
    private readonly string[] _labels =
        Enum.GetValues<ConnectStage>().Select(ConnectionStages.Title).ToArray();

    /// <summary>Per-stage detail text taken from the last <see cref="Apply"/>.</summary>
    public string[] Details { get; } = new string[4];

    /// <summary>Cached per-pillar decorative polygons for the current aspect ratio.</summary>
    private readonly PillarGeometry[] _meshes = new PillarGeometry[4];

    /// <summary>
    /// The −1 sentinel forces a mesh build on the first render, because TallFactor is clamped to
    /// 0–1 and always differs from −1 by more than the 0.002 threshold.
    /// </summary>
    private double _cachedTall = -1;
    /// <summary>
    /// Starts true, so no beam or live glow is drawn before the first Apply.
    /// </summary>
    private bool _off = true;

    // ────────────────────────────────────────────────────────────────────────
    public void Apply(ConnectionStages stages, bool off)
    {
        // Rendering reads _off to suppress every beam effect and the Running/Retry/Ok highlights.
        _off = off;
        for (var i = 0; i < 4; i++)
        {
            var info = stages[(ConnectStage)i];
            // When off, every status except Need is shown as Pending, so only Need badges and
            // alerts remain visible.
            _status[i] = off && info.Status != StageStatus.Need ? StageStatus.Pending : info.Status;
            // Detail strings are copied as they are, even when off. Details exists for callers;
            // rendering never reads it.
            Details[i] = info.Detail;
        }

        // Number of leading Ok stages. It picks both the beam target and which pillar carries the
        // head.
        var passed = ConsecutivePassed();
        double target;
        if (off)
        {
            target = 0;
        }
        else if (passed >= 4)
        {
            // All four stages passed. ViewW makes OnRender move the head to the control's right
            // edge.
            target = ViewW;
        }
        else if (HeadKindFor(_status[passed]) == HeadKind.None && passed == 0)
        {
            // Nothing started yet on the first stage: keep the beam at the ingress ledge.
            target = 0;
        }
        else
        {
            // The beam glides to the centre X of the first unpassed pillar, e.g. passed = 2
            // targets 302. This includes passed > 0 with no head kind; only passed == 0 with no
            // head kind stays at 0.
            target = PillarX[passed];
        }

        // Called on every Apply. AnimateProgress restarts from the currently rendered X, so
        // repeated calls with the same target only restart the glide.
        AnimateProgress(target);

        // The pulse runs only when not off and either all stages passed or some stage is Running,
        // Failed or Retry.
        var shouldPulse = !off && (passed >= 4 || _status.Any(s =>
            s is StageStatus.Running or StageStatus.Failed or StageStatus.Retry));
        // Switching only on a change keeps a running pulse from restarting on every Apply.
        if (shouldPulse != _pulsing)
        {
            _pulsing = shouldPulse;
            if (shouldPulse)
            {
                // 0→1 over 1.35 s with AutoReverse and Forever, so one full breath takes 2.7 s.
                BeginAnimation(PulseProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(1.35))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                    AutoReverse = true,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                });
            }
            else
            {
                // Removing the animation and then setting 0 makes every pulse-driven glow rest at
                // its base value instead of freezing mid-breath.
                BeginAnimation(PulseProperty, null);
                Pulse = 0;
            }
        }

        // Needed because _status and _off are plain fields: no dependency property change would
        // schedule a redraw.
        InvalidateVisual();
    }

    /// <summary>
    /// True while the Pulse animation is installed. Apply compares against it so the animation is
    /// started or removed only once per change.
    /// </summary>
    private bool _pulsing;

    /// <summary>
    /// Glides Progress to target with a cubic ease-out, starting from the exact value on screen.
    /// </summary>
    private void AnimateProgress(double target)
    {
        var current = Progress;
        BeginAnimation(ProgressProperty, null);  // drop any completed animation’s local value first
        Progress = current;  // resume from the exact rendered x, never jump
        // Backward moves always take 340 ms. Forward moves take delta × 1.85 ms clamped to
        // 260–780: 0→192 gives 355.2 ms, and 0→494 gives 913.9 ms, clamped to 780.
        var delta = Math.Abs(target - current);
        // Shorter glides feel lighter and more "CLI-like" than neon laser.
        var ms = target < current ? 340.0 : Math.Clamp(delta * 1.85, 260, 780);
        // The animation has only a To value, so it starts from the local value set just above.
        BeginAnimation(ProgressProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(ms))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }

    /// <summary>
    /// Counts Ok statuses from pillar 0 and stops at the first other status. For Ok, Ok, Failed, Ok
    /// it returns 2.
    /// </summary>
    private int ConsecutivePassed()
    {
        var i = 0;
        while (i < 4 && _status[i] == StageStatus.Ok) i++;
        return i;
    }

    // ── Geometry helpers ──────────────────────────────────────────────────
    private readonly record struct PillarGeometry(
        StreamGeometry Front,
        StreamGeometry Side,
        StreamGeometry TopBevel,
        StreamGeometry ReflectFront,
        StreamGeometry ReflectSide,
        Point TopLeft,
        Point TopRidge,
        Point BackRightTop,
        Point BackLeftTop,
        Point BaseLeft,
        Point BaseRidge,
        Point BackRightBase,
        double FaceLeftX,
        double RidgeX,
        double SideRightX,
        double TopY,
        double BaseY);

    /// <summary>
    /// Builds one pillar's polygons with X relative to the pillar centre and Y in absolute design
    /// units. The ridge is the vertical edge where the front face meets the side face.
    /// </summary>
    private static PillarGeometry BuildPillarGeometry(int index, double topRidgeY, double baseRidgeY)
    {
        var x = PillarX[index];
        var fw = FrontWidths[index];
        var sw = SideWidths[index];
        // The footprint is centred on the pillar. For pillar 0 (27.5 + 7.4) the face left is
        // −17.45, the ridge 10.05 and the side right 17.45.
        var faceLeft = -(fw + sw) * 0.5;
        var ridge = faceLeft + fw;
        var sideRight = ridge + sw;
        var faceLeftWorld = x + faceLeft;
        var ridgeWorld = x + ridge;
        var sideRightWorld = x + sideRight;

        // Tall rendered heights change the projected side length. Solve the
        // second VP from the same top/base ridge points as the front face so
        // the ruby edge and lit surface cannot drift apart.
        var leftT = (faceLeftWorld - VpLeftX) / (ridgeWorld - VpLeftX);
        // leftT is the fraction of the way from the left vanishing point to the ridge at the
        // face's left X, by similar triangles. Pillar 0 collapsed gives 494.55 / 522.05 ≈ 0.9473,
        // so the top-left Y is 104 + 144 × 0.9473 ≈ 240.4.
        var tL = HorizonY + (topRidgeY - HorizonY) * leftT;
        var bL = HorizonY + (baseRidgeY - HorizonY) * leftT;
        // Same construction toward the right vanishing point, giving the far edge of the side
        // face.
        var rightT = (VpRightX - sideRightWorld) / (VpRightX - ridgeWorld);
        var tR = HorizonY + (topRidgeY - HorizonY) * rightT;
        var bR = HorizonY + (baseRidgeY - HorizonY) * rightT;

        // The hidden back corner of the top face: the line from the top-left toward the right
        // vanishing point meets the line from the back-right top toward the left vanishing point.
        var topRidge = IntersectLines(
            new Point(faceLeftWorld, tL), new Point(VpRightX, HorizonY),
            new Point(sideRightWorld, tR), new Point(VpLeftX, HorizonY));
        // Made local in X like the other points. Y stays absolute.
        var backLeftTop = new Point(topRidge.X - x, topRidge.Y);

        // These six vertices, plus the back corner, are returned for the edge lines and the badge
        // placement drawn later.
        var topLeft = new Point(faceLeft, tL);
        var ridgeTop = new Point(ridge, topRidgeY);
        var ridgeBase = new Point(ridge, baseRidgeY);
        var baseLeft = new Point(faceLeft, bL);
        var backRightTop = new Point(sideRight, tR);
        var backRightBase = new Point(sideRight, bR);

        // Vertex order is top-left, ridge top, ridge base, base-left, which closes the quad
        // clockwise on screen.
        var front = Poly([
            topLeft.X, topLeft.Y, ridgeTop.X, ridgeTop.Y,
            ridgeBase.X, ridgeBase.Y, baseLeft.X, baseLeft.Y
        ]);
        // The side face shares the ridge edge with the front, so both faces meet exactly at the
        // ridge.
        var side = Poly([
            ridgeTop.X, ridgeTop.Y, backRightTop.X, backRightTop.Y,
            backRightBase.X, backRightBase.Y, ridgeBase.X, ridgeBase.Y
        ]);
        // The top bevel joins the two front corners to the two back corners.
        var topBevel = Poly([
            topLeft.X, topLeft.Y, ridgeTop.X, ridgeTop.Y,
            backRightTop.X, backRightTop.Y, backLeftTop.X, backLeftTop.Y
        ]);

        // Depth cue: a short lit plane under the front face.
        var refl = 19.0 - index * 1.2;
        // The reflection hangs refl units below the base (19 for pillar 0 down to 15.4 for pillar
        // 3). Its left drop is 0.92 of that, so the lower edge slants.
        var reflectFront = Poly([
            baseLeft.X, baseLeft.Y, ridgeBase.X, ridgeBase.Y,
            ridgeBase.X, ridgeBase.Y + refl, baseLeft.X, baseLeft.Y + refl * 0.92
        ]);
        // The side reflection is shortened to 0.85 at the far edge.
        var reflectSide = Poly([
            ridgeBase.X, ridgeBase.Y, backRightBase.X, backRightBase.Y,
            backRightBase.X, backRightBase.Y + refl * 0.85, ridgeBase.X, ridgeBase.Y + refl
        ]);

        return new PillarGeometry(
            Front: front,
            Side: side,
            TopBevel: topBevel,
            ReflectFront: reflectFront,
            ReflectSide: reflectSide,
            TopLeft: topLeft,
            TopRidge: ridgeTop,
            BackRightTop: backRightTop,
            BackLeftTop: backLeftTop,
            BaseLeft: baseLeft,
            BaseRidge: ridgeBase,
            BackRightBase: backRightBase,
            FaceLeftX: faceLeft,
            RidgeX: ridge,
            SideRightX: sideRight,
            TopY: topRidgeY,
            BaseY: baseRidgeY);
    }

    /// <summary>
    /// Intersects the two infinite lines a1–a2 and b1–b2 with the 2×2 determinant formula.
    /// </summary>
    private static Point IntersectLines(Point a1, Point a2, Point b1, Point b2)
    {
        var x1 = a1.X; var y1 = a1.Y; var x2 = a2.X; var y2 = a2.Y;
        var x3 = b1.X; var y3 = b1.Y; var x4 = b2.X; var y4 = b2.Y;
        var d = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
        // Nearly parallel lines cannot be solved, so the midpoint of a1 and b1 is returned.
        if (Math.Abs(d) < 1e-6) return new Point((x1 + x3) * 0.5, (y1 + y3) * 0.5);
        // t is the position along a1→a2 where the lines cross: 0 gives a1, 1 gives a2.
        var t = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / d;
        return new Point(x1 + t * (x2 - x1), y1 + t * (y2 - y1));
    }

    /// <summary>
    /// Frozen solid brushes shared by all instances and keyed by colour, including alpha. Static
    /// fields initialise in textual order, so this field must stay above every static pen or brush
    /// built through Solid.
    /// </summary>
    private static readonly Dictionary<Color, SolidColorBrush> BrushCache = new();

    private static SolidColorBrush Solid(Color c)
    {
        // The dictionary is static and shared by every instance, so access goes through the lock.
        lock (BrushCache)
        {
            if (BrushCache.TryGetValue(c, out var b)) return b;
            b = new SolidColorBrush(c);
            // Frozen before caching, so one brush can be handed out again and again and is never
            // modified later.
            b.Freeze();
            BrushCache[c] = b;
            return b;
        }
    }

    private static Color WithAlpha(Color c, double opacity)
    {
        // Turns an opacity from 0 to 1 into an alpha byte, rounding and clamping: 0.27 × 0.55 =
        // 0.1485 → 37.87 → 38.
        return Color.FromArgb((byte)Math.Clamp(Math.Round(opacity * 255), 0, 255), c.R, c.G, c.B);
    }

    /// <summary>
    /// Badge glyph shapes are built once and reused by every badge drawn in DrawMonolith.
    /// </summary>
    private static readonly StreamGeometry BadgeCrossGeo = BuildCrossGeo();
    private static readonly StreamGeometry BadgeNeedGeo = BuildNeedGeo();
    private static readonly StreamGeometry BadgeQuestionGeo = BuildQuestionGeo();
    /// <summary>
    /// A 0.9-wide rim at alpha 110 around each badge disc.
    /// </summary>
    private static readonly Pen BadgeRimPen = MakePen(Color.FromArgb(110, 255, 255, 255), 0.9);
    private static readonly Pen BadgeGlyphPen = MakePen(BadgeInkColor, 1.85, roundCap: true);

    /// <summary>
    /// These colours must stay declared above AlertBadgeFill and CalmBadgeFill, which read them
    /// during static initialisation.
    /// </summary>
    private static readonly Color BadgeFillLitTop = Color.FromRgb(255, 204, 117);
    private static readonly Color BadgeFillLitBottom = Color.FromRgb(238, 154, 38);
    private static readonly Color BadgeFillCalmTop = Color.FromRgb(224, 214, 219);
    private static readonly Color BadgeFillCalmBottom = Color.FromRgb(172, 160, 167);

    /// <summary>
    /// The beam is drawn as five stacked strokes: widths 27, 13, 6.8, 3.2 and 1.5 with alphas 26 to
    /// 255, so the beam is brightest along its centre line.
    /// </summary>
    private static readonly Pen BeamBloomOuterPen = StrokePen(RubyDeep, 26, 27);
    private static readonly Pen BeamBloomMidPen = StrokePen(BeamColor, 46, 13);
    private static readonly Pen BeamEnvelopePen = StrokePen(BeamColor, 118, 6.8);
    private static readonly Pen BeamHaloPen = StrokePen(BeamCoral, 230, 3.2);
    private static readonly Pen BeamCorePen = StrokePen(BeamCoreColor, 255, 1.5);

    // Neutral obsidian + milk-glass stack (no colored glass).
    private static readonly LinearGradientBrush SideShadowBrush = MakeLinear(
        new Point(0, 0), new Point(1, 1),
        (Color.FromRgb(19, 17, 24), 0.0), (Color.FromRgb(11, 10, 14), 0.5),
        (Color.FromRgb(6, 5, 8), 1.0));
    /// <summary>
    /// Alpha 136 brushes make pillars with the Later status look recessed.
    /// </summary>
    private static readonly LinearGradientBrush SideLaterBrush = MakeLinear(
        new Point(0, 0), new Point(1, 1),
        (Color.FromArgb(136, 17, 16, 21), 0.0), (Color.FromArgb(136, 6, 5, 8), 1.0));
    private static readonly LinearGradientBrush FrontLaterBrush = MakeLinear(
        new Point(0, 0), new Point(1, 1),
        (Color.FromArgb(136, 42, 39, 49), 0.0), (Color.FromArgb(136, 18, 16, 22), 1.0));
    /// <summary>
    /// Sheen starting at the top-left corner and gone by offset 0.82. Drawn over every front face
    /// that is not Later.
    /// </summary>
    private static readonly LinearGradientBrush FrontSheenBrush = MakeLinear(
        new Point(0, 0), new Point(0.95, 0.8),
        (Color.FromArgb(34, 255, 255, 255), 0.0),
        (Color.FromArgb(10, 232, 223, 236), 0.42),
        (Color.FromArgb(0, 255, 255, 255), 0.82));
    /// <summary>
    /// The four top brushes run horizontally across the bevel's bounds. DrawMonolith picks Later
    /// first, then alert, then lit, then idle.
    /// </summary>
    private static readonly LinearGradientBrush TopIdleBrush = MakeLinear(
        new Point(0, .5), new Point(1, .5),
        (Color.FromRgb(82, 77, 93), 0.0),
        (Color.FromRgb(61, 57, 70), 0.62),
        (Color.FromRgb(37, 34, 44), 1.0));
    private static readonly LinearGradientBrush TopLitBrush = MakeLinear(
        new Point(0, .5), new Point(1, .5),
        (Color.FromRgb(130, 82, 98), 0.0),
        (Color.FromRgb(86, 61, 73), 0.58),
        (Color.FromRgb(45, 34, 42), 1.0));
    private static readonly LinearGradientBrush TopAlertBrush = MakeLinear(
        new Point(0, .5), new Point(1, .5),
        (Color.FromRgb(136, 101, 56), 0.0),
        (Color.FromRgb(88, 68, 44), 0.58),
        (Color.FromRgb(46, 36, 26), 1.0));
    private static readonly LinearGradientBrush TopLaterBrush = MakeLinear(
        new Point(0, .5), new Point(1, .5),
        (Color.FromArgb(128, 56, 53, 64), 0.0), (Color.FromArgb(128, 34, 31, 39), 1.0));
    /// <summary>
    /// Floor reflections fade to transparent downward. The idle, lit and alert variants are chosen
    /// in DrawPillarFloorPresence.
    /// </summary>
    private static readonly LinearGradientBrush ReflectIdleFrontBrush = MakeLinear(
        new Point(0.3, 0), new Point(0.5, 1),
        (Color.FromArgb(52, 46, 42, 56), 0.0),
        (Color.FromArgb(16, 28, 25, 34), 0.52),
        (Color.FromArgb(0, 16, 14, 20), 1.0));
    private static readonly LinearGradientBrush ReflectLitFrontBrush = MakeLinear(
        new Point(0.15, 0), new Point(0.55, 1),
        (Color.FromArgb(82, 152, 40, 66), 0.0),
        (Color.FromArgb(24, 72, 22, 36), 0.52),
        (Color.FromArgb(0, 20, 14, 18), 1.0));
    private static readonly LinearGradientBrush ReflectAlertFrontBrush = MakeLinear(
        new Point(0.2, 0), new Point(0.5, 1),
        (Color.FromArgb(74, 152, 98, 32), 0.0),
        (Color.FromArgb(21, 74, 48, 18), 0.52),
        (Color.FromArgb(0, 20, 16, 12), 1.0));
    private static readonly LinearGradientBrush ReflectSideBrush = MakeLinear(
        new Point(0.5, 0), new Point(0.5, 1),
        (Color.FromArgb(56, 8, 7, 11), 0.0), (Color.FromArgb(0, 8, 7, 11), 1.0));
    /// <summary>
    /// Soft dark contact shadow drawn under every pillar base.
    /// </summary>
    private static readonly RadialGradientBrush OcclusionShadowBrush = MakeRadialStops(
        (Color.FromArgb(190, 4, 3, 6), 0.0),
        (Color.FromArgb(84, 6, 5, 8), 0.54),
        (Color.FromArgb(0, 6, 5, 8), 1.0));
    /// <summary>
    /// Hot centre streak shared by the entry breakthrough, the exit aperture and the waiting beam
    /// head.
    /// </summary>
    private static readonly RadialGradientBrush EntryStreakBrush = MakeRadialStops(
        (Color.FromArgb(255, 255, 251, 252), 0.0),
        (Color.FromArgb(224, 255, 192, 206), 0.30),
        (Color.FromArgb(90, 255, 59, 92), 0.68),
        (Color.FromArgb(0, 255, 59, 92), 1.0));
    /// <summary>
    /// Used by the tall narrow ellipse where the beam pierces a passed pillar's left face.
    /// </summary>
    private static readonly RadialGradientBrush EntrySlitBrush = MakeRadialStops(
        (Color.FromArgb(242, 255, 226, 232), 0.0),
        (Color.FromArgb(158, 255, 78, 108), 0.35),
        (Color.FromArgb(54, 196, 22, 56), 0.72),
        (Color.FromArgb(0, 196, 22, 56), 1.0));
    /// <summary>
    /// Thin bright streak placed on the floor under each passed pillar.
    /// </summary>
    private static readonly RadialGradientBrush FloorSpecularStreakBrush = MakeRadialStops(
        (Color.FromArgb(152, 255, 156, 176), 0.0),
        (Color.FromArgb(72, 255, 59, 92), 0.45),
        (Color.FromArgb(0, 196, 22, 56), 1.0));
    /// <summary>
    /// Badge fills are diagonal gradients across the disc, amber for alerts and grey for calm
    /// states.
    /// </summary>
    private static readonly LinearGradientBrush AlertBadgeFill = MakeLinear(
        new Point(0.2, 0), new Point(0.8, 1),
        (BadgeFillLitTop, 0.0), (BadgeFillLitBottom, 1.0));
    private static readonly LinearGradientBrush CalmBadgeFill = MakeLinear(
        new Point(0.2, 0), new Point(0.8, 1),
        (BadgeFillCalmTop, 0.0), (BadgeFillCalmBottom, 1.0));

    /// <summary>
    /// Pen with the given alpha over the colour's RGB. Round caps soften the ends of the beam
    /// layers.
    /// </summary>
    private static Pen StrokePen(Color c, byte alpha, double width)
        => MakePen(Color.FromArgb(alpha, c.R, c.G, c.B), width, roundCap: true);

    /// <summary>
    /// Round caps and joins are set only on request. The pen and its cached brush are frozen.
    /// </summary>
    private static Pen MakePen(Color c, double width, bool roundCap = false)
    {
        var p = new Pen(Solid(c), width);
        if (roundCap)
        {
            p.StartLineCap = PenLineCap.Round;
            p.EndLineCap = PenLineCap.Round;
            p.LineJoin = PenLineJoin.Round;
        }
        p.Freeze();
        return p;
    }

    /// <summary>
    /// Stops are (colour, offset) pairs. Start and end use the brush's default box-relative
    /// mapping, so 0–1 spans the bounds of whatever shape is filled.
    /// </summary>
    private static LinearGradientBrush MakeLinear(Point start, Point end, params (Color C, double O)[] stops)
    {
        var coll = new GradientStopCollection(stops.Length);
        foreach (var (c, o) in stops) coll.Add(new GradientStop(c, o));
        var b = new LinearGradientBrush(coll, start, end);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Two-stop radial fade from the given centre opacity to fully transparent in the same RGB.
    /// </summary>
    private static RadialGradientBrush MakeRadial(Color c, double centerOpacity)
    {
        return MakeRadialStops(
            (Color.FromArgb((byte)Math.Clamp(Math.Round(centerOpacity * 255), 0, 255), c.R, c.G, c.B), 0.0),
            (Color.FromArgb(0, c.R, c.G, c.B), 1.0));
    }

    /// <summary>
    /// With the default centre (0.5, 0.5) and radii of 0.5, the gradient exactly fills the bounds
    /// of the ellipse or geometry it paints.
    /// </summary>
    private static RadialGradientBrush MakeRadialStops(params (Color C, double O)[] stops)
    {
        var coll = new GradientStopCollection(stops.Length);
        foreach (var (c, o) in stops) coll.Add(new GradientStop(c, o));
        var b = new RadialGradientBrush(coll);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Takes flat x,y pairs; the first pair starts a filled, closed figure and each later pair adds
    /// a line.
    /// </summary>
    private static StreamGeometry Poly(params double[] xy)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(xy[0], xy[1]), isFilled: true, isClosed: true);
            for (var i = 2; i < xy.Length; i += 2)
                ctx.LineTo(new Point(xy[i], xy[i + 1]), isStroked: true, isSmoothJoin: false);
        }

        g.Freeze();
        return g;
    }

    /// <summary>
    /// Two separate open strokes crossing at the origin, drawn with the badge glyph pen at the
    /// badge centre.
    /// </summary>
    private static StreamGeometry BuildCrossGeo()
    {
        const double s = 2.9;  // 5.8 × 5.8 — heavier inside the 17 px disc
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(-s, -s), isFilled: false, isClosed: false);
            ctx.LineTo(new Point(s, s), isStroked: true, isSmoothJoin: false);
            ctx.BeginFigure(new Point(s, -s), isFilled: false, isClosed: false);
            ctx.LineTo(new Point(-s, s), isStroked: true, isSmoothJoin: false);
        }

        g.Freeze();
        return g;
    }

    /// <summary>
    /// A vertical bar plus a 0.15-long segment that the pen's round caps turn into a dot below it.
    /// </summary>
    private static StreamGeometry BuildNeedGeo()
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(0, -4.1), isFilled: false, isClosed: false);
            ctx.LineTo(new Point(0, 0.7), isStroked: true, isSmoothJoin: false);
            ctx.BeginFigure(new Point(0, 3.6), isFilled: false, isClosed: false);
            ctx.LineTo(new Point(0, 3.75), isStroked: true, isSmoothJoin: false);
        }

        g.Freeze();
        return g;
    }

    /// <summary>
    /// An arc with a bezier tail forms the hook of the question mark, and a near-zero segment with
    /// round caps forms its dot.
    /// </summary>
    private static StreamGeometry BuildQuestionGeo()
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(-2.3, -2.0), isFilled: false, isClosed: false);
            ctx.ArcTo(new Point(1.0, 0.2), new Size(2.4, 2.4), 0, true, SweepDirection.Clockwise, true, false);
            ctx.BezierTo(new Point(0.2, 0.6), new Point(0, 1.1), new Point(0, 1.6), isStroked: true, isSmoothJoin: false);
            ctx.BeginFigure(new Point(0, 3.8), isFilled: false, isClosed: false);
            ctx.LineTo(new Point(0, 3.95), isStroked: true, isSmoothJoin: false);
        }

        g.Freeze();
        return g;
    }

    // ── Layout ────────────────────────────────────────────────────────────
    protected override Size MeasureOverride(Size availableSize)
    {
        // Under unbounded width the control takes ViewW. Height follows the 494:248 ratio, e.g.
        // width 360 → 180.7, and is capped by the available height.
        var width = double.IsInfinity(availableSize.Width) ? ViewW : availableSize.Width;
        var natural = width * (PreferredViewH / ViewW);
        var height = double.IsInfinity(availableSize.Height) ? natural : Math.Min(availableSize.Height, natural);
        return new Size(width, height);
    }

    /// <summary>Horizontal centre of a pillar in control coordinates.</summary>
    public double GetPillarCenterX(int index)
    {
        // Out-of-range indexes are clamped, so −1 returns pillar 0 and 9 returns pillar 3.
        var i = Math.Clamp(index, 0, PillarX.Length - 1);
        var scene = ComputeScene();
        // Example: a 988-wide, 248-tall control gets scale min(2, 1.265) = 1.265 and offset 181.5,
        // so pillar 1 sits at 181.5 + 192 × 1.265 ≈ 424.4.
        return scene.OffsetX + PillarX[i] * scene.Scale;
    }

    // ── Precise toggle hit testing (not whole-card) ───────────────────────
    /// <summary>
    /// Returns a pillar index when the pointer is over a standing prism,
    /// otherwise -1.
    /// </summary>
    public int HitTestPillar(Point p)
    {
        // Hit boxes are checked in control coordinates, mapped through the same profile that
        // OnRender uses.
        var scene = ComputeScene();
        // Points below design Y 360 never hit, just above the 362 bottom edge.
        var bottomY = scene.OffsetY + 360 * scene.Scale;
        if (p.Y > bottomY) return -1;

        // Each box is 80 design units wide. The centres are 110 apart, so boxes never overlap and
        // the first match is the only one.
        var halfW = 40 * scene.Scale;
        for (var i = 0; i < 4; i++)
        {
            var cx = scene.OffsetX + PillarX[i] * scene.Scale;
            if (Math.Abs(p.X - cx) > halfW) continue;
            // The box top is 30 design units above the pillar's interpolated top ridge.
            var top = scene.OffsetY + (scene.TopY(i) - 30) * scene.Scale;
            if (p.Y < top) continue;
            return i;
        }

        return -1;
    }

    /// <summary>Nullable convenience wrapper for callers that prefer null over -1.</summary>
    public int? PillarAt(Point p)
    {
        // Maps the −1 miss value to null and passes any other index through.
        var idx = HitTestPillar(p);
        return idx >= 0 ? idx : null;
    }

    private SceneProfile ComputeScene()
    {
        // ComputeScene works from the current ActualWidth and ActualHeight.
        var availW = ActualWidth;
        var availH = ActualHeight;
        // Before layout has run there is no width. The fixed profile equals the TallFactor 1
        // formulas at scale 1 with a 248-high canvas: offsetY = 248 − 362 = −114, and the angle is
        // atan2(−95, 494).
        if (availW <= 0)
        {
            return new SceneProfile(
                Scale: 1, OffsetX: 0, OffsetY: -114,
                TallFactor: 1, BeamY0: 285, BeamY1: 190, BeamAngleDeg: -10.88);
        }

        // Uniform scale: never stretch (keeps crisp vector integrity at any DPI).
        var scale = availH > 0 ? Math.Min(availW / ViewW, availH / MinViewH) : availW / ViewW;
        // The scale is the smaller of the width fit and the MinViewH fit. A 494×248 control gets
        // min(1, 1.265) = 1; 988×200 gets min(2, 1.02) = 1.02. Any bad result falls back to 1.
        if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale)) scale = 1;

        // Tall factor: 0 collapsed → 1 at expanded card height.
        var effectiveH = availH > 0 ? availH / scale : PreferredViewH;
        // The effective design height maps 198 to 0 and 262 to 1. For 494×248, (248 − 198) / 64 =
        // 0.78125.
        var tallFactor = Math.Clamp((effectiveH - 198) / 64, 0, 1);
        // The beam's left end drops 3 units and its right end rises 34 units as the card grows, so
        // a taller card gets a steeper beam.
        var beamY0 = 288 - 3 * tallFactor;
        var beamY1 = 224 - 34 * tallFactor;
        // Y grows downward and the beam rises to the right, so the angle is negative, about −7.4°
        // collapsed and −10.9° fully tall.
        var beamAngleDeg = Math.Atan2(beamY1 - beamY0, ViewW) * 180 / Math.PI;

        // The scene is centred horizontally. offsetY then puts design Y 362 on the bottom edge:
        // for 494×248 at scale 1 it is −114, so design rows 114–362 are visible.
        var offsetX = (availW - ViewW * scale) * 0.5;
        // Anchor the standing-plane bottom (Y=362) to the bottom edge.
        var offsetY = (availH > 0 ? availH : PreferredViewH * scale) - ViewBottom * scale;

        return new SceneProfile(scale, offsetX, offsetY, tallFactor, beamY0, beamY1, beamAngleDeg);
    }

    private readonly record struct SceneProfile(
        double Scale,
        double OffsetX,
        double OffsetY,
        double TallFactor,
        double BeamY0,
        double BeamY1,
        double BeamAngleDeg)
    {
        /// <summary>
        /// Linear blend between the collapsed and the tall ridge heights by TallFactor.
        /// </summary>
        public double TopY(int i) => CompactTopY[i] + (TallTopY[i] - CompactTopY[i]) * TallFactor;
        public double BaseY(int i) => CompactBaseY[i] + (TallBaseY[i] - CompactBaseY[i]) * TallFactor;
        /// <summary>
        /// The beam's Y along a straight line from BeamY0 at x = 0 to BeamY1 at x = ViewW. It
        /// extrapolates outside that range, for the scene edges.
        /// </summary>
        public double BeamYAt(double x) => BeamY0 + (BeamY1 - BeamY0) * x / ViewW;
    }

    // ── Render ────────────────────────────────────────────────────────────
    protected override void OnRender(DrawingContext dc)
    {
        // A control of zero size draws nothing, so the fallback profile in ComputeScene never
        // reaches rendering.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;

        var scene = ComputeScene();
        var scale = scene.Scale;
        var offsetX = scene.OffsetX;
        var offsetY = scene.OffsetY;

        // Translate is pushed before scale, so a design point p lands at offset + p × scale. Both
        // are popped at the end.
        dc.PushTransform(new TranslateTransform(offsetX, offsetY));
        dc.PushTransform(new ScaleTransform(scale, scale));

        // Any overshoot is clamped before it reaches geometry.
        var progress = Math.Clamp(Progress, 0, ViewW);
        var passed = ConsecutivePassed();
        var pulse = Pulse;
        // Design X of the control's left and right edges. They lie outside 0–494 when the control
        // is wider than the scaled scene.
        var xLeftEdge = -offsetX / scale;
        var xRightEdge = (ActualWidth - offsetX) / scale;
        var fullSpanW = ActualWidth / scale;
        // The beam is drawn only when the control is not off and the head has left X = 0.
        var beamActive = !_off && progress > 0;
        // Passed to FormattedText so labels are shaped for the current monitor DPI.
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The label font is looked up in resources on every render and falls back to FallbackFont.
        var fontFamily = TryFindResource("F.Ui") as FontFamily ?? FallbackFont;
        // A finished beam extends to the control's right edge instead of stopping at 494.
        var beamHeadX = progress >= ViewW ? xRightEdge : progress;

        // Recompute perspective mesh only when aspect changes.
        if (Math.Abs(scene.TallFactor - _cachedTall) > 0.002)
        {
            // Meshes hold absolute Y values, so a change in aspect forces a rebuild. Changes of
            // 0.002 or less reuse the old meshes.
            for (var i = 0; i < 4; i++)
                _meshes[i] = BuildPillarGeometry(i, scene.TopY(i), scene.BaseY(i));
            _cachedTall = scene.TallFactor;
        }


        // The floor is painted first, so everything else covers it.
        DrawFloorAndAtmosphere(dc, scene, xLeftEdge, xRightEdge, fullSpanW,
            progress, passed, pulse, beamActive);

        // All floor reflections and shadows are drawn before any pillar body, so later bodies
        // cover earlier reflections.
        for (var i = 0; i < 4; i++)
            DrawPillarFloorPresence(dc, i, _meshes[i], _status[i], passed, progress, pulse);

        // Left end of the next air-beam segment. It starts at the control's left edge and moves to
        // each passed pillar's exit.
        var segmentStartX = xLeftEdge;
        // Whitespace or null falls back to the third stage title.
        var thirdLabel = string.IsNullOrWhiteSpace(ThirdPillarLabel)
            ? _labels[2] : ThirdPillarLabel;

        for (var i = 0; i < 4; i++)
        {
            var x = PillarX[i];
            var status = _status[i];
            var mesh = _meshes[i];
            var faceLeftWorld = x + mesh.FaceLeftX;
            var ridgeWorld = x + mesh.RidgeX;
            // The exit point sits 1.1 inside the side face's far edge. DrawMonolith uses the same
            // offset for its interior glow.
            var sideRightWorld = x + mesh.SideRightX - 1.1;

            // Passed planes are crossed by the beam; the head may sit on the first unfinished one.
            var isThrough = beamActive && i < passed && beamHeadX >= ridgeWorld;
            // A pillar counts as crossed only once the animated head reaches its ridge. After
            // pillar 0 turns Ok, the glide toward 192 crosses it once Progress passes 92.05. The
            // head pillar is the first unpassed pillar whose status has a head kind.
            var isHead = beamActive && i == passed && HeadKindFor(status) != HeadKind.None;
            // The 2-unit tolerance lets the head pillar's ingress edge light up as the head
            // arrives at its face.
            var struckFromLeft = isThrough || (isHead && beamHeadX >= faceLeftWorld - 2);

            // Each body is drawn before its incoming beam segment, so the segment's end sits on
            // top of the face edge.
            DrawMonolith(dc, scene, i, mesh, status, isThrough, struckFromLeft, pulse);

            // Air beam to the left ingress of this plane (and from previous exit).
            if (beamActive && beamHeadX > segmentStartX && segmentStartX < faceLeftWorld + 1)
            {
                // A crossed pillar takes the segment 0.8 into its face and the head pillar up to
                // 1.2 in. Other pillars stop the segment at the head or at the face.
                var segEnd = isThrough ? faceLeftWorld + 0.8
                    : isHead ? Math.Min(beamHeadX, faceLeftWorld + 1.2)
                    : Math.Min(beamHeadX, faceLeftWorld);
                if (segEnd > segmentStartX)
                    DrawAirBeamSegment(dc, scene, segmentStartX, segEnd, xLeftEdge, xRightEdge, pulse);
            }

            // A crossed pillar gets entry flare, inner passage and exit flare, and the next
            // segment starts at its exit.
            if (isThrough)
            {
                DrawLeftEntryBreakthrough(dc, scene, faceLeftWorld,
                    scene.BeamYAt(faceLeftWorld), pulse);
                DrawSubsurfacePassage(dc, scene, faceLeftWorld + 0.5, sideRightWorld);
                DrawRightExitAperture(dc, scene, sideRightWorld,
                    scene.BeamYAt(sideRightWorld), pulse);
                // The next segment starts at this pillar's exit point.
                segmentStartX = sideRightWorld;
            }
            else if (beamActive && beamHeadX <= x + mesh.SideRightX)
            {
                // Once the head is inside or before this pillar, segmentStartX equals beamHeadX.
                // The segment tests that follow (beamHeadX > segmentStartX) then fail, so nothing
                // is drawn past the head.
                segmentStartX = beamHeadX;
            }

            // Labels are drawn inside the loop, after this pillar's beam work, so later pillars
            // and beam segments can cover earlier labels.
            var labelText = i == 2 ? thirdLabel : _labels[i];
            DrawPillarLabel(dc, x, labelText, status, fontFamily, pixelsPerDip);
        }

        // Final-pillar exit light when all stages passed off the right face.
        if (beamActive && passed >= 4 && beamHeadX > segmentStartX)
            DrawAirBeamSegment(dc, scene, segmentStartX, beamHeadX, xLeftEdge, xRightEdge, pulse);

        // Beam head on the first unfinished stage (waiting, failed or calm).
        if (beamActive && passed < 4)
        {
            // Only the first unpassed stage can carry a head. Pending or Later there means no
            // head.
            var headKind = HeadKindFor(_status[passed]);
            if (headKind != HeadKind.None)
            {
                // The head rests 0.8 inside the face's left edge.
                var hx = PillarX[passed] + _meshes[passed].FaceLeftX + 0.8;
                // The head follows Progress until it reaches the face, then stays there. With
                // passed = 1, Progress glides to 192 while the head stops at 175.55 + 0.8 =
                // 176.35.
                var headClampX = progress >= hx ? hx : progress;
                DrawBeamImpactHead(dc, scene, headClampX,
                    scene.BeamYAt(headClampX), headKind, pulse);
            }
        }

        // Pops the scale, then the translate pushed at the start.
        dc.Pop();
        dc.Pop();
    }

    private void DrawFloorAndAtmosphere(DrawingContext dc, in SceneProfile scene,
        double xLeftEdge, double xRightEdge, double fullSpanW,
        double progress, int passed, double pulse, bool beamActive)
    {
        // Obsidian floor pool.
        var floorCenter = new Point(247, 324);
        // The floor's horizontal radius follows the full control width in design units, so wide
        // cards get a wider pool.
        var floorRx = fullSpanW * 0.65;
        var floorBrush = MakeRadialStops(
            (Color.FromArgb(70, 6, 5, 9), 0.0),
            (Color.FromArgb(40, 8, 7, 11), 0.52),
            (Color.FromArgb(14, 8, 7, 11), 0.8),
            (Color.FromArgb(0, 8, 7, 11), 1.0));
        // Pool centred at (247, 324), 38 units tall.
        dc.DrawEllipse(floorBrush, null, floorCenter, floorRx, 38);

        // The dark pool is always drawn. The beam glows below are drawn only while the beam is
        // active.
        if (!beamActive) return;

        var anyFailed = _status.Any(s => s == StageStatus.Failed);
        // Strength of the red floor glow: 0.9–1.0 breathing when all stages passed, 0.4 when any
        // stage failed, 0.55 otherwise.
        var floorPulse = passed >= 4
            ? 0.9 + 0.1 * pulse
            : anyFailed ? 0.4 : 0.55;

        // Beam glow trails the actual path to the current head, restricted to
        // the span behind it so it does not bleed across planes ahead.
        var headX = progress >= ViewW ? xRightEdge : progress;
        // The glow covers the span from the left edge to the head, at least 42 wide. With the head
        // at 192 and the edge at 0, it is 192 wide and centred at 99.84.
        var atmosphereW = Math.Max(42, headX - xLeftEdge);
        var trailCenterX = xLeftEdge + atmosphereW * 0.52;
        // The centre is clamped into the beam's own range, so its Y never extrapolates past BeamY0
        // or BeamY1.
        var trailY0 = scene.BeamYAt(Math.Clamp(trailCenterX, 0, ViewW));

        // Rotated about its own centre, the ellipse lies along the beam.
        dc.PushTransform(new RotateTransform(scene.BeamAngleDeg, trailCenterX, trailY0));
        var trailBrush = MakeRadialStops(
            (WithAlpha(RubyDeep, 0.27 * floorPulse), 0.0),
            (WithAlpha(RubyDeep, 0.14 * floorPulse), 0.44),
            (WithAlpha(RubyDeep, 0.05 * floorPulse), 0.74),
            (Color.FromArgb(0, RubyDeep.R, RubyDeep.G, RubyDeep.B), 1.0));
        // The vertical radius grows from 68 to 82 with TallFactor.
        dc.DrawEllipse(trailBrush, null,
            new Point(trailCenterX, trailY0), atmosphereW * 0.64, 68 + 14 * scene.TallFactor);
        dc.Pop();

        // Head bloom (tight, alongside the lit section of the beam).
        var headBrush = MakeRadialStops(
            (WithAlpha(BeamColor, 0.23 * floorPulse), 0.0),
            (WithAlpha(RubyDeep, 0.13 * floorPulse), 0.38),
            (WithAlpha(RubyDeep, 0.05 * floorPulse), 0.72),
            (Color.FromArgb(0, RubyDeep.R, RubyDeep.G, RubyDeep.B), 1.0));
        // When complete, the head bloom spans most of the width around the scene centre. Before
        // that it is at least 60 wide and stays behind the head.
        var headRx = progress >= ViewW ? Math.Max(275, fullSpanW * 0.56) : Math.Max(60, atmosphereW * 0.58);
        var headCx = progress >= ViewW ? 247 : xLeftEdge + atmosphereW * 0.48;
        // Bloom centred at Y 323, just above the floor pool.
        dc.DrawEllipse(headBrush, null, new Point(headCx, 323), headRx, 28);
    }

    /// <summary>
    /// Draws one pillar's floor effects (reflection, contact shadow, state glow) in a pillar-local
    /// X frame.
    /// </summary>
    private void DrawPillarFloorPresence(DrawingContext dc, int index,
        in PillarGeometry mesh, StageStatus status, int passed, double progress, double pulse)
    {
        var x = PillarX[index];
        var y = mesh.BaseY;
        var faceLeftWorld = x + mesh.FaceLeftX;
        // Passed here means counted as passed and already reached by the head at the ridge, like
        // isThrough in OnRender.
        var isPassed = !_off && index < passed && progress >= x + mesh.RidgeX;
        // && binds tighter than ||, so isPassed alone is enough. Otherwise the control must be on
        // and the stage Running or Ok.
        var isLit = isPassed || !_off && status is StageStatus.Running or StageStatus.Ok;
        // Failed and Need count as alerts even when off. Retry counts only when on.
        var isAlert = status is StageStatus.Failed or StageStatus.Need || !_off && status == StageStatus.Retry;

        var depthAtmo = DepthAtmo[index];
        // The floor fade is 1 − DepthAtmo × 0.55: 1, 0.956, 0.912, 0.868.
        var depthScale = 1.0 - depthAtmo * 0.55;

        // Mesh X values are local to the pillar centre, so a translate by the centre X places
        // them. Y is already absolute.
        dc.PushTransform(new TranslateTransform(x, 0));

        // Mirror reflection of the lower part of the body (floor-only).
        if (status != StageStatus.Later)
        {
            // Alert outranks lit, which outranks idle, for the front reflection. Later pillars
            // draw no reflection at all.
            var reflectFrontBrush = isAlert ? ReflectAlertFrontBrush : isLit ? ReflectLitFrontBrush : ReflectIdleFrontBrush;
            dc.DrawGeometry(ReflectSideBrush, null, mesh.ReflectSide);
            dc.DrawGeometry(reflectFrontBrush, null, mesh.ReflectFront);
        }

        // Base occlusion contact.
        var bw = mesh.SideRightX - mesh.FaceLeftX;
        // The shadow ellipse is tilted 6° about the base point, slanting along the perspective.
        dc.PushTransform(new RotateTransform(6, 0, y));
        dc.DrawEllipse(OcclusionShadowBrush, null,
            new Point(-1, y - 0.5), bw * 0.82, 4.6);
        dc.Pop();

        // The three floor glows are exclusive, checked in order: passed, then failed with the head
        // near, then probing.
        if (isPassed)
        {
            // Lit slit on the ground under the front face.
            var frontLeftX = mesh.FaceLeftX + 4;
            // The glow sits 3 below the base-left corner, 4 inside the face.
            var frontBaseY = mesh.BaseLeft.Y + 3;
            var floorLit = MakeRadialStops(
                (WithAlpha(BeamColor, (0.44 + 0.08 * pulse) * depthScale), 0.0),
                (WithAlpha(RubyDeep, (0.21) * depthScale), 0.38),
                (WithAlpha(RubyDeep, 0.06 * depthScale), 0.72),
                (Color.FromArgb(0, RubyDeep.R, RubyDeep.G, RubyDeep.B), 1.0));
            // The red glow pulses only at its centre stop, from 0.44 to 0.52 before depth scaling.
            dc.DrawEllipse(floorLit, null, new Point(frontLeftX, frontBaseY), 42, 11.5);
            dc.DrawEllipse(FloorSpecularStreakBrush, null,
                new Point(frontLeftX - 1, frontBaseY - 0.5), 18.5, 2.2);
        }
        else if (status == StageStatus.Failed && progress >= faceLeftWorld - 4)
        {
            // The failed glow appears only once Progress is within 4 units of the face's left
            // edge.
            var frontLeftX = mesh.FaceLeftX + 2;
            var frontBaseY = mesh.BaseLeft.Y + 3;
            var floorAlert = MakeRadialStops(
                (WithAlpha(AlertColor, (0.38 + 0.14 * pulse) * depthScale), 0.0),
                (WithAlpha(AlertColor, 0.13 * depthScale), 0.55),
                (Color.FromArgb(0, AlertColor.R, AlertColor.G, AlertColor.B), 1.0));
            dc.DrawEllipse(floorAlert, null, new Point(frontLeftX, frontBaseY), 36, 9.5);
        }
        else if (status is StageStatus.Running or StageStatus.Retry && !_off)
        {
            // Low probe presence at the body, not a strip on the word plane.
            var frontLeftX = mesh.FaceLeftX + 4;
            // The pattern binds as status is (Running or Retry), and !_off also applies. Retry
            // uses amber, Running the beam red, both breathing from 0.18 to 0.38.
            var frontBaseY = mesh.BaseLeft.Y + 3;
            var color = status == StageStatus.Retry ? AlertColor : BeamColor;
            var probe = MakeRadialStops(
                (WithAlpha(color, (0.18 + 0.20 * pulse) * depthScale), 0.0),
                (Color.FromArgb(0, color.R, color.G, color.B), 1.0));
            dc.DrawEllipse(probe, null, new Point(frontLeftX, frontBaseY), 30, 8);
        }

        // Pops the pillar translate.
        dc.Pop();
    }

    /// <summary>
    /// Crossing light only: never paint plane fill, edges, bloom, or core.
    /// Those belong to the later impact that actually strikes this pillar.
    /// </summary>
    private static void DrawAirBeamSegment(DrawingContext dc, in SceneProfile scene,
        double x0, double x1, double sceneLeft, double sceneRight, double pulse)
    {
        // The segment's ends follow the beam line at both X values, so consecutive segments line
        // up.
        var a = new Point(x0, scene.BeamYAt(x0));
        var b = new Point(x1, scene.BeamYAt(x1));

        // The span is at least 1, so a degenerate scene never divides by zero.
        var span = Math.Max(1, sceneRight - sceneLeft);
        var tStart = Math.Clamp((x0 - sceneLeft) / span, 0, 1);
        var tEnd = Math.Clamp((x1 - sceneLeft) / span, 0, 1);
        // The fill's half-width grows from 5.2 at the left edge to 12 at the right edge, which
        // gives a perspective taper. A segment ending mid-span is 8.6 there.
        var wStart = 5.2 + (6.8) * tStart;
        var wEnd = 5.2 + (6.8) * tEnd;

        var fill = new StreamGeometry();
        using (var ctx = fill.Open())
        {
            // A quad whose upper and lower edges follow the beam at the two half-widths.
            ctx.BeginFigure(new Point(a.X, a.Y - wStart), isFilled: true, isClosed: true);
            ctx.LineTo(new Point(b.X, b.Y - wEnd), false, false);
            ctx.LineTo(new Point(b.X, b.Y + wEnd), false, false);
            ctx.LineTo(new Point(a.X, a.Y + wStart), false, false);
        }

        fill.Freeze();
        // The fill peaks at the beam line (offset 0.5) and fades to transparent at both edges,
        // with alpha 0.16–0.21 following pulse.
        var fillBrush = MakeLinear(new Point(0.5, 0), new Point(0.5, 1),
            (Color.FromArgb(0, BeamColor.R, BeamColor.G, BeamColor.B), 0.0),
            (WithAlpha(BeamColor, 0.16 + 0.05 * pulse), 0.5),
            (Color.FromArgb(0, BeamColor.R, BeamColor.G, BeamColor.B), 1.0));
        dc.DrawGeometry(fillBrush, null, fill);

        // Widest, faintest layer first, so each brighter layer sits on top.
        dc.DrawLine(BeamBloomOuterPen, a, b);
        dc.DrawLine(BeamBloomMidPen, a, b);
        dc.DrawLine(BeamEnvelopePen, a, b);
        dc.DrawLine(BeamHaloPen, a, b);
        dc.DrawLine(BeamCorePen, a, b);
    }

    /// <summary>
    /// Draws one pillar body: aura, side, front with state glow, top bevel, edge lines and an
    /// optional badge, all in a pillar-local X frame.
    /// </summary>
    private void DrawMonolith(DrawingContext dc, in SceneProfile scene, int index,
        in PillarGeometry mesh, StageStatus status, bool isThrough, bool struckFromLeft, double pulse)
    {
        var x = PillarX[index];
        var topY = mesh.TopY;
        var baseY = mesh.BaseY;
        // Beam heights at the face's left edge and just inside the side's far edge. Glows are
        // anchored on these so they stay on the beam as TallFactor changes.
        var ingressBeamY = scene.BeamYAt(x + mesh.FaceLeftX);
        var transitBeamY = scene.BeamYAt(x + mesh.SideRightX - 1.1);
        var isLater = status == StageStatus.Later;
        var depthAtmo = DepthAtmo[index];
        // The monolith fade is 1 − DepthAtmo × 0.42, milder than on the floor.
        var depthScale = 1.0 - depthAtmo * 0.42;

        // Local X frame, popped at the end of the method.
        dc.PushTransform(new TranslateTransform(x, 0));

        // Per-state outer aura.
        var auraY = (topY + baseY) * 0.5;
        // The aura height is 56% of the pillar height; auraY is the pillar's vertical middle.
        var auraH = (baseY - topY) * 0.56;
        // Failed outranks Need, then Running/Retry when on, then crossed. Later,
        // Ok-but-not-crossed and Pending get no aura.
        if (status == StageStatus.Failed)
        {
            // The failed aura breathes from 0.58 to 1.0 of its 0.42 centre opacity.
            var alertPulse = 0.58 + 0.42 * pulse;
            var aura = MakeRadial(AlertColor, 0.42 * alertPulse);
            dc.DrawEllipse(aura, null, new Point(mesh.FaceLeftX + 3, ingressBeamY), 44, auraH);
        }
        else if (status == StageStatus.Need)
        {
            // Need has a steady aura at mid-height instead of at the beam, since no beam reaches
            // it.
            var aura = MakeRadial(AlertColor, 0.24);
            dc.DrawEllipse(aura, null, new Point(-2, auraY), 40, auraH);
        }
        else if (!_off && status is StageStatus.Running or StageStatus.Retry)
        {
            // The running aura breathes from 0.35 to 1.0 of its 0.36 centre opacity.
            var color = status == StageStatus.Retry ? AlertColor : BeamColor;
            var activePulse = 0.35 + 0.65 * pulse;
            var aura = MakeRadial(color, 0.36 * activePulse);
            dc.DrawEllipse(aura, null, new Point(mesh.FaceLeftX + 4, ingressBeamY), 42, auraH);
        }
        else if (isThrough)
        {
            // The crossed aura is fixed in size, 34×50, and fades with depth.
            var aura = MakeRadial(RubyDeep, 0.24 * depthScale);
            dc.DrawEllipse(aura, null, new Point(mesh.FaceLeftX + 2, ingressBeamY), 34, 50);
        }

        // Receding side wall (cool dark smoked material; no saturated glow).
        dc.DrawGeometry(isLater ? SideLaterBrush : SideShadowBrush, null, mesh.Side);
        // The interior glow is clipped to the side polygon, so it shows only through the side
        // wall.
        if (isThrough)
        {
            // Interior throughfare luminance behind the frost, dim over the side plane.
            dc.PushClip(mesh.Side);
            var glow = MakeRadialStops(
                (WithAlpha(BeamColor, 0.48 * depthScale), 0.0),
                (WithAlpha(RubyDeep, 0.18 * depthScale), 0.5),
                (Color.FromArgb(0, 6, 5, 8), 1.0));
            // The glow is centred 1.5 inside the side's far edge, at the exit beam height.
            dc.DrawEllipse(glow, null, new Point(mesh.SideRightX - 1.5, transitBeamY), 6.5, 13.5);
            // Removes the side clip.
            dc.Pop();
        }

        // Main front face (dark neutral body). Light must come from the beam path itself.
        var frontBrush = isLater
            ? FrontLaterBrush
            : BuildFrontObsidianBrush(depthAtmo, isThrough || status == StageStatus.Ok);
        // The front of a non-Later pillar is lit when crossed or Ok, even while off.
        dc.DrawGeometry(frontBrush, null, mesh.Front);

        // Later pillars skip the sheen and all state glows.
        if (!isLater)
        {
            // The state rectangles below extend past the face, and the clip cuts them to the face
            // polygon.
            dc.PushClip(mesh.Front);

            // Single milk-lite sheen (identity: frost, not saturated paint).
            dc.DrawGeometry(FrontSheenBrush, null, mesh.Front);

            // Directional impact: entry glow on crossed faces, state glow otherwise.
            if (isThrough)
            {
                // Absolute mapping puts the centre, origin and radii in pillar-local design units
                // instead of rectangle-relative ones.
                var through = new RadialGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop(WithAlpha(BeamCoral, 0.62 * depthScale), 0.0),
                        new GradientStop(WithAlpha(BeamColor, 0.4 * depthScale), 0.30),
                        new GradientStop(WithAlpha(RubyDeep, 0.15 * depthScale), 0.66),
                        new GradientStop(Color.FromArgb(0, 16, 13, 19), 1.0)
                    })
                {
                    // The origin sits 0.5 left of the face edge, so the bright spot leans toward
                    // the side the beam enters from.
                    MappingMode = BrushMappingMode.Absolute,
                    Center = new Point(mesh.FaceLeftX + 5.5, ingressBeamY),  // spark strikes ingress body
                    GradientOrigin = new Point(mesh.FaceLeftX - 0.5, ingressBeamY),
                    RadiusX = (mesh.RidgeX - mesh.FaceLeftX) * 0.98,
                    RadiusY = 48 + 10 * scene.TallFactor
                };
                // Built fresh each frame, since its alpha depends on depth, and frozen before
                // drawing.
                through.Freeze();
                // The rectangle is 2 wider on each side and 16 taller at each end than the face,
                // so the gradient never shows a hard bounds edge before clipping.
                dc.DrawRectangle(through, null,
                    new Rect(mesh.FaceLeftX - 2, topY - 16, mesh.RidgeX - mesh.FaceLeftX + 4, baseY - topY + 32));
            }
            else if (!_off && status == StageStatus.Ok)
            {
                // Passed planes — neutral optics, not neon.
                var okGlow = MakeRadialStops(
                    (WithAlpha(BeamColor, 0.18 * depthScale), 0.0),
                    (Color.FromArgb(0, 22, 18, 24), 1.0));
                // A crossed pillar takes the branch above, so this one covers an Ok stage the head
                // has not yet reached.
                dc.DrawEllipse(okGlow, null, new Point(mesh.FaceLeftX + 6, ingressBeamY), 22, 40);
            }
            else if (!_off && status is StageStatus.Running or StageStatus.Retry)
            {
                var color = status == StageStatus.Retry ? AlertColor : BeamColor;
                // The hit glow's centre and mid stops breathe with pulse, in amber for Retry and
                // red for Running.
                var hitB = new RadialGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop(WithAlpha(color, 0.26 + 0.28 * pulse), 0.0),
                        new GradientStop(WithAlpha(color, 0.10 + 0.12 * pulse), 0.48),
                        new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1.0)
                    })
                {
                    // The origin sits on the face edge, 4.5 left of the centre, so the glow leans
                    // toward the incoming beam.
                    MappingMode = BrushMappingMode.Absolute,
                    Center = new Point(mesh.FaceLeftX + 4.5, ingressBeamY),
                    GradientOrigin = new Point(mesh.FaceLeftX, ingressBeamY),
                    RadiusX = 24, RadiusY = 44
                };
                hitB.Freeze();
                dc.DrawRectangle(hitB, null,
                    new Rect(mesh.FaceLeftX - 2, topY - 14, mesh.RidgeX - mesh.FaceLeftX + 4, baseY - topY + 28));
            }
            else if (status is StageStatus.Failed or StageStatus.Need)
            {
                // Failed breathes from 0.44 to 0.60; Need is a fixed 0.26.
                var intensity = status == StageStatus.Failed ? 0.44 + 0.16 * pulse : 0.26;
                // Failed glows at the beam's entry point. Need glows at the pillar's mid-height
                // near its centre.
                var entryX = status == StageStatus.Failed ? mesh.FaceLeftX + 4 : -2;
                var entryY = status == StageStatus.Failed ? ingressBeamY : auraY;
                var alertBrush = new RadialGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop(WithAlpha(AlertBright, intensity * 0.75), 0.0),
                        new GradientStop(WithAlpha(AlertColor, intensity * 0.65), 0.34),
                        new GradientStop(Color.FromArgb(0, AlertColor.R, AlertColor.G, AlertColor.B), 1.0)
                    })
                {
                    // For Need, origin and centre coincide, giving a symmetric glow.
                    MappingMode = BrushMappingMode.Absolute,
                    Center = new Point(entryX, entryY),
                    GradientOrigin = new Point(status == StageStatus.Failed ? mesh.FaceLeftX : entryX, entryY),
                    RadiusX = 24,
                    RadiusY = 48
                };
                alertBrush.Freeze();
                dc.DrawRectangle(alertBrush, null,
                    new Rect(mesh.FaceLeftX - 2, topY - 14, mesh.RidgeX - mesh.FaceLeftX + 4, baseY - topY + 28));
            }
            else if (status is StageStatus.Unknown or StageStatus.Think)
            {
                // Calm ingress — not an orange hazard.
                var calm = MakeRadialStops(
                    (WithAlpha(CalmBright, 0.28), 0.0),
                    (WithAlpha(CalmColor, 0.12), 0.48),
                    (Color.FromArgb(0, CalmColor.R, CalmColor.G, CalmColor.B), 1.0));
                // Calm glow for Unknown and Think, steady and not pulsing.
                dc.DrawEllipse(calm, null, new Point(mesh.FaceLeftX + 4, ingressBeamY), 22, 42);
            }

            // Pops the front clip pushed for non-Later pillars.
            dc.Pop();  // front clip
        }

        // Top-lit bevel.
        var topBrush = isLater
            ? TopLaterBrush
            : status is StageStatus.Failed or StageStatus.Need
                ? TopAlertBrush
                : status == StageStatus.Ok || isThrough ? TopLitBrush : TopIdleBrush;
        // Later outranks everything, then Failed/Need, then Ok or crossed, else idle.
        dc.DrawGeometry(topBrush, null, mesh.TopBevel);
        // Edge highlights come after the bevel, so the lines lie over the filled faces.
        DrawDirectionalEdgeHighlights(dc, mesh, ingressBeamY, status, isThrough,
            struckFromLeft, depthScale, pulse);

        // Alert / calm badge, centered above the top bevel so it reads as
        // attached to the prism and stays clear of the label.
        if (status is StageStatus.Failed or StageStatus.Need or StageStatus.Unknown or StageStatus.Think)
        {
            // Calm badges (Unknown, Think) use grey fills and the question glyph; Failed gets the
            // cross and Need the bar.
            var isCalm = status is StageStatus.Unknown or StageStatus.Think;
            var geom = status switch
            {
                StageStatus.Failed => BadgeCrossGeo,
                StageStatus.Need => BadgeNeedGeo,
                _ => BadgeQuestionGeo,
            };

            // The badge is centred horizontally between the front-left and back-right top corners.
            var badgeCx = (mesh.TopLeft.X + mesh.BackRightTop.X) * 0.5;
            // The badge sits 14.5 above the highest top vertex (smallest Y), so it clears the
            // bevel at any TallFactor.
            var badgeCy = Math.Min(mesh.TopLeft.Y, Math.Min(mesh.TopRidge.Y,
                Math.Min(mesh.BackLeftTop.Y, mesh.BackRightTop.Y))) - 14.5;
            // Badge parts are drawn around a local origin at the badge centre.
            dc.PushTransform(new TranslateTransform(badgeCx, badgeCy));
            // A 13.5-radius halo behind an 8.5-radius disc, the 17 px disc that the cross size is
            // tuned to.
            dc.DrawEllipse(MakeRadial(isCalm ? CalmColor : AlertColor, 0.28), null,
                new Point(0, 0), 13.5, 13.5);
            dc.DrawEllipse(
                isCalm ? CalmBadgeFill : AlertBadgeFill,
                BadgeRimPen, new Point(0, 0), 8.5, 8.5);
            // Glyphs are stroke-only, in the dark badge ink with round caps.
            dc.DrawGeometry(null, BadgeGlyphPen, geom);
            dc.Pop();
        }

        // Pops the pillar translate.
        dc.Pop();
    }

    /// <summary>
    /// Four-stop diagonal gradient for a pillar front, slightly lifted for farther pillars.
    /// </summary>
    private static LinearGradientBrush BuildFrontObsidianBrush(double atmo, bool lit)
    {
        // Graphite neutral body: cool black with restrained depth lift.
        // Never half-white glass — light is injected by the beam path.
        var lift = (int)Math.Round(atmo * 10);
        // Adds the lift to a channel and clamps it to a byte.
        byte Lift(byte baseVal, int delta) => (byte)Math.Clamp(baseVal + delta, 0, 255);

        // A lit front raises red and lowers green at the top and mid stops; unlit ones stay
        // neutral.
        var top = lit
            ? Color.FromRgb(Lift(62, lift), Lift(51, lift), Lift(66, lift))
            : Color.FromRgb(Lift(56, lift), Lift(52, lift), Lift(66, lift));
        var mid = lit
            ? Color.FromRgb(Lift(40, lift / 2), Lift(32, lift / 2), Lift(44, lift / 2))
            : Color.FromRgb(Lift(37, lift / 2), Lift(34, lift / 2), Lift(44, lift / 2));
        var lower = Color.FromRgb(Lift(23, lift / 3), Lift(20, lift / 3), Lift(28, lift / 3));
        // The bottom stop has no depth lift.
        var bottom = Color.FromRgb(14, 12, 18);

        // The diagonal runs from near the top-left to near the bottom-right of the face bounds.
        return MakeLinear(new Point(0, 0.05), new Point(1, 0.95),
            (top, 0.0), (mid, 0.36), (lower, 0.74), (bottom, 1.0));
    }

    /// <summary>
    /// Strokes the left edge, the top edges and the ridge, each with a vertical or horizontal
    /// gradient keyed to where the beam meets the face.
    /// </summary>
    private void DrawDirectionalEdgeHighlights(DrawingContext dc, in PillarGeometry mesh,
        double entryBeamY, StageStatus status, bool isThrough, bool struckFromLeft,
        double depthScale, double pulse)
    {
        // Later pillars get 45% strength, on top of the depth fade.
        var intensity = (status == StageStatus.Later ? 0.45 : 1.0) * depthScale;

        var tlY = mesh.TopLeft.Y;
        var blY = mesh.BaseLeft.Y;
        // At least 1, so a degenerate edge never divides by zero.
        var denom = Math.Max(1, blY - tlY);
        // Fraction of the left edge where the beam crosses, clamped to 0.10–0.9. Pillar 0
        // collapsed has its top at 240.41, base 310.52 and beam 279.64, giving about 0.56.
        var entryT = Math.Clamp((entryBeamY - tlY) / denom, 0.10, 0.9);

        // Main active edge: ingress contact on the left edge of every live plane.
        var leftBrush = isThrough
            ? MakeLinear(new Point(0.5, 0), new Point(0.5, 1),
                (WithAlpha(BeamCoral, 0.34 * depthScale), 0.0),
                (WithAlpha(BeamColor, 0.86 * depthScale), Math.Max(0.03, entryT - 0.22)),
                (WithAlpha(Colors.White, 0.98 * depthScale), entryT),
                (WithAlpha(BeamColor, 0.86 * depthScale), Math.Min(0.97, entryT + 0.22)),
                (WithAlpha(BeamColor, 0.26 * depthScale), 1.0))
            : !_off && status is StageStatus.Running or StageStatus.Retry
                ? MakeLinear(new Point(0.5, 0), new Point(0.5, 1),
                    (WithAlpha(status == StageStatus.Retry ? AlertColor : BeamColor,
                        0.28 * (0.42 + 0.56 * pulse) * depthScale), 0.0),
                    (WithAlpha(status == StageStatus.Retry ? AlertBright : Colors.White,
                        (0.42 + 0.56 * pulse) * depthScale), entryT),
                    (WithAlpha(status == StageStatus.Retry ? AlertColor : BeamColor,
                        0.28 * (0.42 + 0.56 * pulse) * depthScale), 1.0))
                : status is StageStatus.Failed or StageStatus.Need
                    ? MakeLinear(new Point(0.5, 0), new Point(0.5, 1),
                        (WithAlpha(AlertColor,
                            0.36 * (status == StageStatus.Failed ? 0.72 + 0.28 * pulse : 0.72) * depthScale), 0.0),
                        (WithAlpha(AlertBright,
                            (status == StageStatus.Failed ? 0.72 + 0.28 * pulse : 0.72) * depthScale), entryT),
                        (WithAlpha(AlertColor,
                            0.30 * (status == StageStatus.Failed ? 0.72 + 0.28 * pulse : 0.72) * depthScale), 1.0))
                    : status is StageStatus.Unknown or StageStatus.Think
                        ? MakeLinear(new Point(0.5, 0), new Point(0.5, 1),
                            (WithAlpha(CalmColor, 0.32 * depthScale), 0.0),
                            (WithAlpha(CalmBright, 0.85 * depthScale), entryT),
                            (WithAlpha(CalmColor, 0.24 * depthScale), 1.0))
                        : status == StageStatus.Ok && !_off
                            ? MakeLinear(new Point(0.5, 0), new Point(0.5, 1),
                                (WithAlpha(BeamCoral, 0.26 * depthScale), 0.0),
                                (WithAlpha(BeamColor, 0.55 * depthScale), 0.5),
                                (WithAlpha(BeamColor, 0.16 * depthScale), 1.0))
                            : MakeLinear(new Point(0.5, 0), new Point(0.5, 1),
                                (WithAlpha(Colors.White, 0.28 * intensity), 0.0),
                                (WithAlpha(Colors.White, 0.12 * intensity), 0.55),
                                (WithAlpha(Colors.White, 0.04 * intensity), 1.0));

        // The width chain tests the same conditions in the same order as the leftBrush chain
        // above: crossed, Running/Retry when on, Failed/Need, Unknown/Think, Ok when on, then
        // neutral. For crossed pillars the bright stops sit at entryT ± 0.22, e.g. 0.34 and 0.78
        // around 0.56.
        var leftWidth = isThrough ? 1.85
            : (!_off && status is StageStatus.Running or StageStatus.Retry) ? 1.6
            : (status is StageStatus.Failed or StageStatus.Need) ? 1.65
            : (status is StageStatus.Unknown or StageStatus.Think) ? 1.45
            : status == StageStatus.Ok && !_off ? 1.3
            : 1.05;

        // Built per call because its gradient depends on status and pulse, then frozen.
        var leftPen = new Pen(leftBrush, leftWidth)
        {
            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
        };
        leftPen.Freeze();
        // The left edge runs from the top-left vertex to the base-left vertex.
        dc.DrawLine(leftPen, mesh.TopLeft, mesh.BaseLeft);

        // Top-left boundary: luminous when entered; otherwise a secondary edge.
        var topGlow = (status is StageStatus.Failed or StageStatus.Need) ? AlertBright
            : isThrough || struckFromLeft ? Color.FromRgb(255, 226, 232) : Colors.White;
        // Top-edge strength is 0.54 for alerts, 0.5 for crossed pillars and 0.28 otherwise, before
        // the Later and depth fade.
        var topIntensity = ((status is StageStatus.Failed or StageStatus.Need) ? 0.54 : isThrough ? 0.5 : 0.28) * intensity;
        // The front top edge fades to 42% toward the ridge.
        dc.DrawLine(new Pen(
            MakeLinear(new Point(0, 0), new Point(1, 0),
                (WithAlpha(topGlow, topIntensity), 0.0),
                (WithAlpha(topGlow, topIntensity * 0.42), 1.0)),
            0.95) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
            mesh.TopLeft, mesh.TopRidge);
        // The left top edge toward the back corner is drawn at 65% of the front top edge's
        // strength.
        dc.DrawLine(MakePen(WithAlpha(topGlow, topIntensity * 0.65), 0.85, roundCap: true),
            mesh.TopLeft, mesh.BackLeftTop);
        // Secondary ridge: always dim neutral.
        dc.DrawLine(MakePen(WithAlpha(Colors.White, 0.13 * intensity), 0.75, roundCap: true),
            mesh.TopRidge, mesh.BackRightTop);

        // Ridge: coral/milk ingress tint, then neutral milk transit glow.
        var ridgeCore = isThrough
            ? Color.FromRgb(216, 142, 158)
            : Colors.White;
        // The ridge brightens at the beam height, in red for crossed pillars and faint white
        // otherwise, and fades to 0.03 at the base.
        var ridgeBrush = MakeLinear(new Point(0.5, 0), new Point(0.5, 1),
            (WithAlpha(ridgeCore, (isThrough ? 0.24 : 0.16) * intensity), 0.0),
            (WithAlpha(isThrough ? BeamColor : Colors.White,
                (isThrough ? 0.30 : 0.07) * intensity), entryT),
            (WithAlpha(Colors.White, 0.03 * intensity), 1.0));
        // The ridge line runs from the top ridge to the base ridge.
        dc.DrawLine(new Pen(ridgeBrush, 0.9), mesh.TopRidge, mesh.BaseRidge);
    }

    /// <summary>
    /// Marks where the beam enters a crossed pillar: a vertical slit, a streak along the beam and a
    /// hot dot, drawn largest first.
    /// </summary>
    private static void DrawLeftEntryBreakthrough(DrawingContext dc, in SceneProfile scene,
        double ex, double ey, double pulse)
    {
        // The slit's height breathes from 25 to 28 with pulse.
        dc.DrawEllipse(EntrySlitBrush, null, new Point(ex, ey), 3.8, 25 + 3 * pulse);

        // The streak is rotated to the beam angle about the entry point so it lies along the beam.
        dc.PushTransform(new RotateTransform(scene.BeamAngleDeg, ex, ey));
        dc.DrawEllipse(EntryStreakBrush, null, new Point(ex, ey), 15 + 2.5 * pulse, 2.5);
        dc.Pop();

        // A coral glow under a 2-radius white core.
        dc.DrawEllipse(MakeRadial(BeamCoral, 0.82), null, new Point(ex, ey), 5.6, 5.6);
        dc.DrawEllipse(Solid(Colors.White), null, new Point(ex, ey), 2, 2);
    }

    /// <summary>
    /// The beam's path inside a crossed pillar, from just inside the face to the exit point, both
    /// on the beam line.
    /// </summary>
    private static void DrawSubsurfacePassage(DrawingContext dc, in SceneProfile scene,
        double xEntry, double xExit)
    {
        var a = new Point(xEntry, scene.BeamYAt(xEntry));
        var b = new Point(xExit, scene.BeamYAt(xExit));

        // BeamColor-led thin sub-core (glow color is beam, not RubyDeep).
        var sub = new Pen(
            MakeLinear(new Point(0, 0.5), new Point(1, 0.5),
                (Color.FromArgb(104, BeamColor.R, BeamColor.G, BeamColor.B), 0.0),
                (Color.FromArgb(44, RubyDeep.R, RubyDeep.G, RubyDeep.B), 0.62),
                (Color.FromArgb(64, BeamColor.R, BeamColor.G, BeamColor.B), 1.0)),
            5.2)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // The 5.2-wide sub-core fades in the middle (offset 0.62) and brightens again toward the
        // exit.
        sub.Freeze();

        var thin = new Pen(
            MakeLinear(new Point(0, 0.5), new Point(1, 0.5),
                (Color.FromArgb(184, 255, 220, 228), 0.0),
                (Color.FromArgb(56, BeamCoral.R, BeamCoral.G, BeamCoral.B), 0.6),
                (Color.FromArgb(120, 255, 196, 210), 1.0)),
            1.15)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // A 1.15-wide bright thread drawn over the sub-core.
        thin.Freeze();

        // The wide stroke goes first, so the thin thread stays visible on top.
        dc.DrawLine(sub, a, b);
        dc.DrawLine(thin, a, b);
    }

    /// <summary>
    /// The exit flare on a crossed pillar's far side: a smaller streak, glow and core than at the
    /// entry.
    /// </summary>
    private static void DrawRightExitAperture(DrawingContext dc, in SceneProfile scene,
        double ox, double oy, double pulse)
    {
        dc.PushTransform(new RotateTransform(scene.BeamAngleDeg, ox, oy));
        // The streak is shifted 1.5 right along the rotated beam, so it trails out of the pillar.
        dc.DrawEllipse(EntryStreakBrush, null, new Point(ox + 1.5, oy), 8.5 + 1.5 * pulse, 1.7);
        dc.Pop();

        // A 3.6-radius red glow under a 1.25-radius pale core.
        dc.DrawEllipse(MakeRadial(BeamColor, 0.62), null, new Point(ox, oy), 3.6, 3.6);
        dc.DrawEllipse(Solid(Color.FromArgb(255, 255, 228, 234)), null, new Point(ox, oy), 1.25, 1.25);
    }

    /// <summary>
    /// Centres a stage title under its pillar in a colour chosen by status.
    /// </summary>
    private static void DrawPillarLabel(DrawingContext dc, double x, string text,
        StageStatus status, FontFamily fontFamily, double pixelsPerDip)
    {
        // Ingress hierarchy: focused word is clearly brighter than neighbor/later.
        var color = status switch
        {
            StageStatus.Failed or StageStatus.Need => AlertColor,
            StageStatus.Running or StageStatus.Ok or StageStatus.Retry => LabelLitColor,
            StageStatus.Unknown or StageStatus.Think => LabelCalmColor,
            StageStatus.Later or StageStatus.Skip => LabelFaintColor,
            _ => LabelDimColor,
        };

        // A medium weight for all labels; only the colour shows the state.
        var typeface = new Typeface(fontFamily, FontStyles.Normal, FontWeights.Medium,
            FontStretches.Normal);
        // 12 design units, scaled with the scene. The text is then placed with x − width / 2 and
        // LabelY − baseline, so it is centred and every label shares one baseline.
        var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            typeface, 12, Solid(color), pixelsPerDip);

        // Baseline below every pillar face (both collapsed & expanded).
        dc.DrawText(ft, new Point(x - ft.Width / 2, LabelY - ft.Baseline));
    }

    /// <summary>
    /// Visual kind of the beam head. None means no head is drawn and, with passed = 0, keeps
    /// Apply's target at 0.
    /// </summary>
    private enum HeadKind { None, Wait, Fail, Calm }

    /// <summary>
    /// Head drawn where the beam stops: waiting on running/retrying stages,
    /// failure on failed ones, calm on unknown/thinking ones, none otherwise.
    /// </summary>
    private static HeadKind HeadKindFor(StageStatus status) => status switch
    {
        StageStatus.Running or StageStatus.Retry => HeadKind.Wait,
        StageStatus.Failed => HeadKind.Fail,
        StageStatus.Unknown or StageStatus.Think => HeadKind.Calm,
        _ => HeadKind.None,
    };

    /// <summary>
    /// Draws the head at the given point. None has no case, so it draws nothing.
    /// </summary>
    private static void DrawBeamImpactHead(DrawingContext dc, in SceneProfile scene,
        double hx, double hy, HeadKind kind, double pulse)
    {
        // Each head kind builds its own layered glow; Calm is the only one that ignores pulse.
        switch (kind)
        {
            // Wait: the bloom radius breathes from 11.5 to 14, and the opacity factor runs from
            // 0.66 to 1.
            case HeadKind.Wait:
            {
                // Probing: breathing bloom + white core + motion layer.
                var a = 0.66 + 0.34 * pulse;
                // The bloom's centre opacity is 0.72 × a.
                dc.DrawEllipse(MakeRadial(BeamColor, 0.72 * a), null, new Point(hx, hy),
                    11.5 + 2.5 * pulse, 11.5 + 2.5 * pulse);
                // The streak is rotated to the beam angle so it reads as motion along the beam.
                dc.PushTransform(new RotateTransform(scene.BeamAngleDeg, hx, hy));
                dc.DrawEllipse(EntryStreakBrush, null, new Point(hx, hy),
                    15 + 3 * pulse, 2.3);
                dc.Pop();
                // The white core's alpha follows the same breathing factor as the bloom.
                dc.DrawEllipse(Solid(WithAlpha(Colors.White, a)), null, new Point(hx, hy), 2.4, 2.4);
                break;
            }
            // Fail: a fixed 14.5 glow, a tall 3.2×22 flare across the beam and a short spark along
            // it.
            case HeadKind.Fail:
            {
                // Hard prismatic break: hot core + angular spark train.
                var a = 0.76 + 0.24 * pulse;
                // The opacity factor runs from 0.76 to 1 with pulse, so a failure stays brighter
                // than a waiting head.
                dc.DrawEllipse(MakeRadial(AlertColor, 0.78 * a), null, new Point(hx, hy),
                    14.5, 14.5);
                // The tall narrow ellipse crosses the beam vertically.
                dc.DrawEllipse(MakeRadial(AlertBright, 0.72 * a), null, new Point(hx, hy), 3.2, 22);
                dc.PushTransform(new RotateTransform(scene.BeamAngleDeg, hx, hy));
                // The spark is rotated with the beam angle, then popped.
                dc.DrawEllipse(MakeRadial(AlertBright, 0.62 * a), null, new Point(hx, hy), 10.5, 2.1);
                dc.Pop();
                // A solid 2.6-radius core on top.
                dc.DrawEllipse(Solid(AlertBright), null, new Point(hx, hy), 2.6, 2.6);
                break;
            }
            // Calm: a steady grey glow and core that do not react to pulse.
            case HeadKind.Calm:
            {
                // Muted grey-graphite ingress — not a miss.
                dc.DrawEllipse(MakeRadial(CalmColor, 0.52), null, new Point(hx, hy), 11.5, 11.5);
                // A 2.4-radius core, the same size as the waiting head's core.
                dc.DrawEllipse(Solid(CalmBright), null, new Point(hx, hy), 2.4, 2.4);
                break;
            }
        }
    }
}
