/*
 * Describes country flags as data rather than images: each two-letter code maps to a FlagSpec
 * built from a layout, a list of band colours, a matching list of band weights, an overlay figure
 * and up to two overlay colours. The private builders H, V, Solid and Solid2 fill those six
 * constructor arguments for the common shapes, and irregular flags call the constructor directly.
 * Get is the single lookup path, and Has and Known are read-only views over the same
 * case-insensitive table, which the static initializer builds once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LiteVpn.Services;

/// <summary>
/// Флаги стран без растровых файлов: каждый флаг описан полосами и, при необходимости,
/// фигурой поверх фона. Цвета заданы строками палитры.
/// </summary>
public static class FlagArt
{
    /// <summary>Основные цвета флагов.</summary>
    private const string W = "#E9E5DF";
    /// <summary>
    /// Together with W above, this is the base palette shared by most entries. Each value is a '#'
    /// followed by six hex digits and reaches FlagSpec as a plain string, so a typo here is not
    /// caught at compile time.
    /// </summary>
    private const string R = "#B24550";
    private const string B = "#576183";
    private const string K = "#242427";
    private const string Y = "#D1B471";
    private const string G = "#5F8A6A";

    /// <summary>Оттенки для отдельных флагов.</summary>
    private const string NlWhite = "#E7E3DF";
    /// <summary>
    /// The shades named after a code serve only that code's entry, so changing one affects a single
    /// flag.
    /// </summary>
    private const string DeRed = "#B63B49";
    private const string FiWhite = "#EEECE4";
    private const string FiBlue = "#647087";
    private const string FrBlue = "#5A6588";
    private const string FrRed = "#B54351";
    private const string UsWhite = "#E4DFD5";
    private const string UsRed = "#AE4856";
    private const string UsBlue = "#545B74";
    private const string KzBlue = "#5E94A8";
    /// <summary>
    /// These four are not tied to one code. Orange, SkyBlue and Navy are shared by several entries,
    /// for example Navy by NO, IN, AU, TH and TW, while DarkRed is used only by LV.
    /// </summary>
    private const string Orange = "#C98A4B";
    private const string DarkRed = "#8E3A44";
    private const string JpRed = "#B74053";
    private const string SkyBlue = "#5E86B0";
    private const string Navy = "#454E6B";

    /// <summary>Горизонтальные полосы равной высоты.</summary>
    private static FlagSpec H(params string[] colors)
    {
        // Every band gets weight 1.0, so the colour and weight arrays always have equal length;
        // H(W, B, R) for RU yields weights {1, 1, 1}. Weights read as relative sizes: all-ones
        // gives the equal stripes of the summary, and LV's explicit {2, 1, 2} gives its middle
        // band one part of five.
        return new FlagSpec(FlagLayout.Horizontal, colors, Enumerable.Repeat(1.0, colors.Length).ToArray(),
            FlagOverlay.None, null, null);
    }

    /// <summary>Вертикальные полосы равной ширины.</summary>
    private static FlagSpec V(params string[] colors)
    {
        // Same as H but with the Vertical layout. FR, IT, BE, IE, RO, MD and MX use it.
        return new FlagSpec(FlagLayout.Vertical, colors, Enumerable.Repeat(1.0, colors.Length).ToArray(),
            FlagOverlay.None, null, null);
    }

    /// <summary>Монолитный флаг с фигурой поверх фона.</summary>
    private static FlagSpec Solid(string field, FlagOverlay overlay, string color, string color2 = null)
    {
        // A single band of weight 1 under the Solid layout. color2 defaults to null and is passed
        // only by GB, HK, KR, NO and IS.
        return new FlagSpec(FlagLayout.Solid, new[] { field }, new[] { 1.0 }, overlay, color, color2);
    }

    /// <summary>Два цвета поровну и фигура поверх.</summary>
    private static FlagSpec Solid2(string top, string bottom, FlagOverlay overlay, string color)
    {
        // Unlike Solid, this keeps the Horizontal layout with two equal bands under the figure,
        // and it always passes null as the second overlay colour. Only CZ uses it.
        return new FlagSpec(FlagLayout.Horizontal, new[] { top, bottom }, new[] { 1.0, 1.0 },
            overlay, color, null);
    }

    /// <summary>Флаг по ISO-коду; неизвестный код — без рисунка.</summary>
    public static FlagSpec Get(string iso)
    {
        // Null, empty or three-letter input such as "RUS" returns null before the table is
        // touched. The OrdinalIgnoreCase comparer makes "ru" and "RU" the same entry, and the same
        // FlagSpec instance comes back on every call for a code. Because the table uses indexer
        // syntax, a repeated key would silently replace the earlier entry instead of throwing.
        return iso != null && iso.Length == 2 && Specs.TryGetValue(iso, out var spec) ? spec : null;
    }

    /// <summary>
    /// True exactly when Get finds an entry, so the same two-character and letter-case rules apply.
    /// </summary>
    public static bool Has(string iso)
    {
        return Get(iso) != null;
    }

    /// <summary>Все коды, под которые у нас есть флаг.</summary>
    public static IEnumerable<string> Known => Specs.Keys;

    /// <summary>Флаги по ISO-коду страны.</summary>
    private static readonly Dictionary<string, FlagSpec> Specs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RU"] = H(W, B, R),
        ["NL"] = H(R, NlWhite, B),
        ["DE"] = H(K, DeRed, Y),
        ["FI"] = Solid(FiWhite, FlagOverlay.FinlandCross, FiBlue),
        ["FR"] = V(FrBlue, W, FrRed),
        ["US"] = new FlagSpec(FlagLayout.Horizontal, new[] { UsRed, UsWhite, UsRed, UsWhite, UsRed, UsWhite, UsRed, UsWhite, UsRed, UsWhite, UsRed, UsWhite, UsRed }, new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 }, FlagOverlay.Canton, UsBlue, null),
        ["GB"] = Solid(B, FlagOverlay.UnionJack, R, W),
        ["SE"] = Solid(B, FlagOverlay.NordicCross, Y),
        ["PL"] = H(W, R),
        ["TR"] = Solid(R, FlagOverlay.CrescentStar, W),
        ["KZ"] = Solid(KzBlue, FlagOverlay.KazakhSun, Y),
        ["AM"] = H(R, B, Orange),
        ["GE"] = Solid(W, FlagOverlay.BolnisiCross, R),
        ["LV"] = new FlagSpec(FlagLayout.Horizontal, new[] { DarkRed, W, DarkRed }, new double[] { 2, 1, 2 }, FlagOverlay.None, null, null),
        ["LT"] = H(Y, G, R),
        ["EE"] = H(B, K, W),
        ["CZ"] = Solid2(W, R, FlagOverlay.Triangle, B),
        ["AT"] = H(R, W, R),
        ["CH"] = Solid(R, FlagOverlay.SwissCross, W),
        ["IT"] = V(G, W, R),
        ["ES"] = new FlagSpec(FlagLayout.Horizontal, new[] { R, Y, R }, new double[] { 1, 2, 1 }, FlagOverlay.None, null, null),
        ["JP"] = Solid(W, FlagOverlay.Disc, JpRed),
        ["SG"] = new FlagSpec(FlagLayout.Horizontal, new[] { R, W }, new double[] { 1, 1 }, FlagOverlay.SingaporeCrescent, W, R),
        ["HK"] = Solid(R, FlagOverlay.Bauhinia, W, R),
        ["KR"] = Solid(W, FlagOverlay.Taegeuk, R, B),
        ["CA"] = new FlagSpec(FlagLayout.Vertical, new[] { R, W, R }, new double[] { 1, 2, 1 }, FlagOverlay.MapleLeaf, R, null),
        ["AE"] = new FlagSpec(FlagLayout.Horizontal, new[] { G, W, K }, new double[] { 1, 1, 1 }, FlagOverlay.BarLeft, R, null),
        ["IL"] = new FlagSpec(FlagLayout.Horizontal, new[] { W, B, W, B, W }, new double[] { 2.5, 3, 9, 3, 2.5 }, FlagOverlay.StarOfDavid, B, null),
        ["UA"] = H(SkyBlue, Y),
        ["BY"] = new FlagSpec(FlagLayout.Horizontal, new[] { R, G }, new double[] { 2, 1 }, FlagOverlay.BelarusOrnament, W, R),
        ["NO"] = Solid(R, FlagOverlay.NordicCross, Navy, W),
        ["DK"] = Solid(R, FlagOverlay.NordicCross, W),
        ["BE"] = V(K, Y, R),
        ["IE"] = V(G, W, Orange),
        ["PT"] = new FlagSpec(FlagLayout.Vertical, new[] { G, R }, new double[] { 2, 3 }, FlagOverlay.None, null, null),
        ["RO"] = V(B, Y, R),
        ["BG"] = H(W, G, R),
        ["RS"] = H(R, B, W),
        ["HU"] = H(R, W, G),
        ["MD"] = V(B, Y, R),
        ["UZ"] = H(SkyBlue, W, G),
        ["KG"] = Solid(R, FlagOverlay.SmallDisc, Y),
        ["IN"] = new FlagSpec(FlagLayout.Horizontal, new[] { Orange, W, G }, new double[] { 1, 1, 1 }, FlagOverlay.SmallDisc, Navy, null),
        ["AU"] = Solid(Navy, FlagOverlay.Canton, R),
        ["BR"] = Solid(G, FlagOverlay.Diamond, Y),
        ["AR"] = new FlagSpec(FlagLayout.Horizontal, new[] { SkyBlue, W, SkyBlue }, new double[] { 1, 1, 1 }, FlagOverlay.SmallDisc, Y, null),
        ["MX"] = V(G, W, R),
        ["ZA"] = new FlagSpec(FlagLayout.Horizontal, new[] { R, W, G, W, B }, new double[] { 2, 0.5, 2, 0.5, 2 }, FlagOverlay.None, null, null),
        ["TH"] = new FlagSpec(FlagLayout.Horizontal, new[] { R, W, Navy, W, R }, new double[] { 1, 1, 2, 1, 1 }, FlagOverlay.None, null, null),
        ["VN"] = Solid(R, FlagOverlay.SmallDisc, Y),
        ["TW"] = Solid(R, FlagOverlay.Canton, Navy),
        ["CN"] = Solid(R, FlagOverlay.Canton, Y),
        ["CY"] = Solid(W, FlagOverlay.SmallDisc, Orange),
        ["GR"] = new FlagSpec(FlagLayout.Horizontal, new[] { B, W, B, W, B }, new double[] { 1, 1, 1, 1, 1 }, FlagOverlay.Canton, B, null),
        ["LU"] = H(R, W, SkyBlue),
        ["IS"] = Solid(B, FlagOverlay.NordicCross, R, W)
    };
}
