namespace LiteVpn.Services;

/// <summary>
/// ISO‑код страны (RU, NL, DE…) ↔ русское название.
/// Нужен, чтобы на ленточках «Ваши серверы» показывать не «FI-Helsinki-…», а флаг + слово.
/// </summary>
public static partial class ServerCountry
{
    /// <summary>
    /// Keys ignore case. Every value in Words must also be a key here, because Detect returns Words
    /// values without checking them against this table.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> Names =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["RU"] = "Россия",          ["NL"] = "Нидерланды",     ["DE"] = "Германия",
            ["FI"] = "Финляндия",       ["FR"] = "Франция",        ["US"] = "США",
            ["GB"] = "Великобритания",  ["SE"] = "Швеция",         ["PL"] = "Польша",
            ["TR"] = "Турция",          ["KZ"] = "Казахстан",      ["AM"] = "Армения",
            ["GE"] = "Грузия",          ["LV"] = "Латвия",         ["LT"] = "Литва",
            ["EE"] = "Эстония",         ["CZ"] = "Чехия",          ["AT"] = "Австрия",
            ["CH"] = "Швейцария",       ["IT"] = "Италия",         ["ES"] = "Испания",
            ["JP"] = "Япония",          ["SG"] = "Сингапур",       ["HK"] = "Гонконг",
            ["KR"] = "Корея",           ["CA"] = "Канада",         ["AE"] = "ОАЭ",
            ["IL"] = "Израиль",          ["UA"] = "Украина",        ["BY"] = "Беларусь",
            ["NO"] = "Норвегия",         ["DK"] = "Дания",          ["BE"] = "Бельгия",
            ["IE"] = "Ирландия",         ["PT"] = "Португалия",     ["RO"] = "Румыния",
            ["BG"] = "Болгария",         ["RS"] = "Сербия",         ["HU"] = "Венгрия",
            ["MD"] = "Молдова",         ["UZ"] = "Узбекистан",     ["KG"] = "Киргизия",
            ["IN"] = "Индия",           ["AU"] = "Австралия",      ["BR"] = "Бразилия",
            ["AR"] = "Аргентина",        ["MX"] = "Мексика",        ["ZA"] = "ЮАР",
            ["TH"] = "Таиланд",          ["VN"] = "Вьетнам",        ["TW"] = "Тайвань",
            ["CN"] = "Китай",           ["CY"] = "Кипр",           ["GR"] = "Греция",
            ["LU"] = "Люксембург",       ["IS"] = "Исландия"
        };

    /// <summary>Слова страны (город или английское/русское название) → ISO‑код. Для распознавания по тексту.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> Words =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            // RU
            ["russia"] = "RU", ["россия"] = "RU", ["russian"] = "RU", ["moscow"] = "RU", ["москва"] = "RU",
            // NL
            ["netherlands"] = "NL", ["нидерланды"] = "NL", ["holland"] = "NL", ["голландия"] = "NL",
            ["amsterdam"] = "NL", ["амстердам"] = "NL", ["dutch"] = "NL",
            // DE
            ["germany"] = "DE", ["германия"] = "DE", ["german"] = "DE", ["deutschland"] = "DE",
            ["frankfurt"] = "DE", ["франкфурт"] = "DE", ["berlin"] = "DE", ["берлин"] = "DE",
            // FI
            ["finland"] = "FI", ["финляндия"] = "FI", ["helsinki"] = "FI", ["хельсинки"] = "FI",
            // FR
            ["france"] = "FR", ["франция"] = "FR", ["paris"] = "FR", ["париж"] = "FR",
            // US
            ["usa"] = "US", ["сша"] = "US", ["america"] = "US", ["америка"] = "US", ["united states"] = "US",
            ["new york"] = "US", ["нью-йорк"] = "US",
            // GB
            ["uk"] = "GB", ["britain"] = "GB", ["британия"] = "GB", ["england"] = "GB", ["англия"] = "GB",
            ["london"] = "GB", ["лондон"] = "GB", ["великобритания"] = "GB", ["нью йорк"] = "US",
            // SE
            ["sweden"] = "SE", ["швеция"] = "SE", ["stockholm"] = "SE", ["стокгольм"] = "SE",
            // PL
            ["poland"] = "PL", ["польша"] = "PL", ["warsaw"] = "PL", ["варшава"] = "PL",
            // TR
            ["turkey"] = "TR", ["турция"] = "TR", ["istanbul"] = "TR", ["стамбул"] = "TR",
            // KZ
            ["kazakhstan"] = "KZ", ["казахстан"] = "KZ", ["almaty"] = "KZ", ["алматы"] = "KZ",
            // AM
            ["armenia"] = "AM", ["армения"] = "AM", ["yerevan"] = "AM", ["ереван"] = "AM",
            // GE
            ["georgia"] = "GE", ["грузия"] = "GE", ["tbilisi"] = "GE", ["тбилиси"] = "GE",
            // LV
            ["latvia"] = "LV", ["латвия"] = "LV", ["riga"] = "LV", ["рига"] = "LV",
            // LT
            ["lithuania"] = "LT", ["литва"] = "LT", ["vilnius"] = "LT", ["вильнюс"] = "LT",
            // EE
            ["estonia"] = "EE", ["эстония"] = "EE", ["tallinn"] = "EE", ["таллин"] = "EE",
            // CZ
            ["czech"] = "CZ", ["czechia"] = "CZ", ["чехия"] = "CZ", ["prague"] = "CZ", ["прага"] = "CZ",
            // AT
            ["austria"] = "AT", ["австрия"] = "AT", ["vienna"] = "AT", ["вена"] = "AT",
            // CH
            ["switzerland"] = "CH", ["швейцария"] = "CH", ["zurich"] = "CH", ["цюрих"] = "CH",
            // IT
            ["italy"] = "IT", ["италия"] = "IT", ["milan"] = "IT", ["милан"] = "IT",
            // ES
            ["spain"] = "ES", ["испания"] = "ES", ["madrid"] = "ES", ["мадрид"] = "ES",
            // JP
            ["japan"] = "JP", ["япония"] = "JP", ["tokyo"] = "JP", ["токио"] = "JP",
            // SG
            ["singapore"] = "SG", ["сингапур"] = "SG",
            // HK
            ["hong kong"] = "HK", ["hongkong"] = "HK", ["гонконг"] = "HK",
            // KR
            ["korea"] = "KR", ["корея"] = "KR", ["seoul"] = "KR", ["сеул"] = "KR",
            // CA
            ["canada"] = "CA", ["канада"] = "CA", ["toronto"] = "CA", ["торонто"] = "CA",
            // AE
            ["uae"] = "AE", ["оаэ"] = "AE", ["dubai"] = "AE", ["дубай"] = "AE", ["emirates"] = "AE",
            // IL
            ["israel"] = "IL", ["израиль"] = "IL",
            // UA
            ["ukraine"] = "UA", ["украина"] = "UA",
            // BY
            ["belarus"] = "BY", ["беларусь"] = "BY", ["белоруссия"] = "BY",
            // NO
            ["norway"] = "NO", ["норвегия"] = "NO",
            // DK
            ["denmark"] = "DK", ["дания"] = "DK",
            // BE
            ["belgium"] = "BE", ["бельгия"] = "BE",
            // IE
            ["ireland"] = "IE", ["ирландия"] = "IE",
            // PT
            ["portugal"] = "PT", ["португалия"] = "PT",
            // RO
            ["romania"] = "RO", ["румыния"] = "RO",
            // BG
            ["bulgaria"] = "BG", ["болгария"] = "BG",
            // RS
            ["serbia"] = "RS", ["сербия"] = "RS",
            // HU
            ["hungary"] = "HU", ["венгрия"] = "HU",
            // MD
            ["moldova"] = "MD", ["молдова"] = "MD",
            // UZ
            ["uzbekistan"] = "UZ", ["узбекистан"] = "UZ",
            // KG
            ["kyrgyzstan"] = "KG", ["киргизия"] = "KG",
            // IN
            ["india"] = "IN", ["индия"] = "IN",
            // AU
            ["australia"] = "AU", ["австралия"] = "AU",
            // BR
            ["brazil"] = "BR", ["бразилия"] = "BR",
            // AR
            ["argentina"] = "AR", ["аргентина"] = "AR",
            // MX
            ["mexico"] = "MX", ["мексика"] = "MX",
            // TH
            ["thailand"] = "TH", ["таиланд"] = "TH",
            // VN
            ["vietnam"] = "VN", ["вьетнам"] = "VN",
            // TW
            ["taiwan"] = "TW", ["тайвань"] = "TW",
            // CN
            ["china"] = "CN", ["китай"] = "CN",
            // CY
            ["cyprus"] = "CY", ["кипр"] = "CY",
            // GR
            ["greece"] = "GR", ["греция"] = "GR",
            // LU
            ["luxembourg"] = "LU", ["люксембург"] = "LU",
            // IS
            ["iceland"] = "IS", ["исландия"] = "IS",
        };

    /// <summary>
    /// Returns an empty string, never null, for a null or unknown code. Lookup ignores case, so
    /// "ru" also gives Россия.
    /// </summary>
    public static string Name(string? iso) =>
        iso != null && Names.TryGetValue(iso, out var n) ? n : "";

    public static bool IsKnown(string? iso) => iso != null && Names.ContainsKey(iso);

    /// <summary>Все страны для меню выпадающего списка: (код, название), по названию.</summary>
    public static System.Collections.Generic.IEnumerable<(string Iso, string Name)> All() =>
        Names.Select(kv => (kv.Key, kv.Value)).OrderBy(x => x.Value, System.StringComparer.CurrentCulture);

    /// <summary>
    /// Убирает префиксный флаг‑эмодзи и пробелы вокруг из имени сервера
    /// («🇷🇺 Россия · Хабаровск» → «Россия · Хабаровск»), чтобы ленточка не дублировала
    /// флаг и название, которые она и так показывает.
    /// </summary>
    public static string DisplayName(string? rawName)
    {
        // Null and empty both give an empty string.
        if (string.IsNullOrEmpty(rawName)) return "";

        int index = 0;
        int length = rawName.Length;
        // Spaces and FE0E, FE0F or ZWJ before the first flag are skipped as well.
        SkipFlagIgnorable(rawName, ref index);

        // Доверяем только ведущим парам региональных индикаторов: обычный текст
        // рядом с ними не считается флагом и остаётся без изменений.
        bool removedFlag = false;
        // A flag is two regional indicators of two UTF-16 chars each, so four chars must remain.
        // Several leading flags are all removed, along with ignorable chars between them.
        while (index + 3 < length
               && IsRegionalIndicator(rawName, index)
               && IsRegionalIndicator(rawName, index + 2))
        {
            index += 4;
            removedFlag = true;
            SkipFlagIgnorable(rawName, ref index);
        }

        // Без ведущего флага-пары нечего убирать → имя возвращается как было.
        if (!removedFlag) return rawName;
        // Trimming happens only when a flag was removed. A name without a flag comes back
        // unchanged, surrounding spaces included. Example: "🇷🇺 Россия" gives "Россия".
        string rest = rawName[index..].Trim();
        // Имя из одного флага не оставляем пустым.
        return rest.Length > 0 ? rest : rawName.Trim();
    }

    /// <summary>True для символа‑половины пары регионального индикатора (U+1F1E6…U+1F1FF).</summary>
    private static bool IsRegionalIndicator(string s, int i) =>
        s[i] == 0xD83C && s[i + 1] is >= '\uDDE6' and <= '\uDDFF';

    /// <summary>Пропускает пробелы и нулевой ширины варианты делимых эмодзи (FE0E, FE0F, ZWJ).</summary>
    private static void SkipFlagIgnorable(string s, ref int index)
    {
        while (index < s.Length)
        {
            char c = s[index];
            if (!char.IsWhiteSpace(c) && c != '\uFE0E' && c != '\uFE0F' && c != '\u200D') break;
            index++;
        }
    }

    /// <summary>
    /// Распознаёт страну по тексту имени (или комментария): флаг‑эмодзи, маркер
    /// страны («NL‑…», «DE-FRANKFURT-…», «[RU] …»), английские/русские названия
    /// или города. Возвращает 2‑буквенный код или null.
    /// </summary>
    public static string? Detect(string? remarks)
    {
        if (string.IsNullOrWhiteSpace(remarks)) return null;
        // A flag anywhere in the text wins over all words, even words naming another country.
        string? fromFlag = FlagEmoji(remarks);
        if (fromFlag != null) return fromFlag;
        string trimmed = remarks.Trim();
        // Hyphens become spaces only for the phrase pass, so "New-York" and "Hong-Kong" match the
        // spaced keys. The later passes use trimmed as it is.
        string spaced = trimmed.Replace('-', ' ');
        // One set collects codes for all three passes. Each pass starts with it empty, because any
        // non-empty result has already returned. Repeats of one country count once.
        var hits = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        // Сначала — выражения из двух слов («New York», «Hong Kong»); дефисы считаются пробелами.
        foreach (var pair in Words)
            if (pair.Key.Contains(' ') && spaced.Contains(pair.Key, System.StringComparison.OrdinalIgnoreCase))
                hits.Add(pair.Value);
        // Phrases are matched as plain substrings, not whole words. Two phrases naming different
        // countries give null instead of a guess.
        if (hits.Count == 1) return hits.First();
        if (hits.Count > 1) return null;
        // Затем — страна/город целым словом; если ничего не нашлось — отдельный токен
        // имени с ISO-кодом («NL», «RU-01»).
        foreach (string word in WordPattern().Matches(trimmed).Select(m => m.Value))
            if (Words.TryGetValue(word, out string? code))
                hits.Add(code);
        // Words are runs of letters only, so digits and hyphens split them: "DE-FRANKFURT-01"
        // gives "DE" and "FRANKFURT", and the city gives DE. Apart from "uk", two-letter codes are
        // not in Words and are caught only by the last pass.
        if (hits.Count == 1) return hits.First();
        if (hits.Count > 1) return null; // несколько разных стран — не угадываем
        int position = 0;
        foreach (string token in SeparatorPattern().Split(trimmed))
        {
            // Finds the token in the text so the GB check can look at the character before it.
            // Searching from the end of the previous token keeps a repeated token from matching
            // its earlier place. Empty tokens leave the position unchanged.
            int index = trimmed.IndexOf(token, position, System.StringComparison.Ordinal);
            if (index >= 0) position = index + token.Length;

            // Trimming turns "-NL-" into "NL" but keeps inner separators, so "RU-01" goes on to
            // the pattern below.
            string t = token.Trim('-', '_', '/');
            if (t.Length == 0)
                continue;

            string? key = null;
            // Only all-capital two-letter tokens count as codes, so lowercase words like "in",
            // "is" or "no" are not read as India, Iceland or Norway.
            if (t.Length == 2 && t.All(char.IsUpper))
            {
                key = t;
            }
            else
            {
                System.Text.RegularExpressions.Match m = TokenCodePattern().Match(t);
                if (m != null && m.Success)
                    key = m.Groups["code"].Value.ToUpperInvariant();
            }

            if (key != null && Names.ContainsKey(key))
            {
                // «GB» сразу после числа («Socks 001-GB», «VPN-2 GB») — гигабайты, а не страна.
                if (key == "GB" && index >= 0 && DigitBefore(trimmed, index))
                    continue;
                hits.Add(key);
            }
        }
        // Tokens naming two different countries give null, as in the earlier passes.
        return hits.Count == 1 ? hits.First() : null;
    }

    /// <summary>Предыдущий символ, пропуская пробелы, — цифра: значит код «GB» стоит после номера.</summary>
    private static bool DigitBefore(string text, int index)
    {
        // index is where the whole token starts, so for "VPN-2 GB" the scan goes back past the
        // space to '2'.
        int i = index - 1;
        while (i >= 0 && char.IsWhiteSpace(text[i])) i--;
        return i >= 0 && char.IsDigit(text[i]);
    }

    /// <summary>Явный флаг из эмодзи (по его ISO‑коду), если есть.</summary>
    private static string? FlagEmoji(string s)
    {
        // Steps one char at a time, and low surrogates are passed over by the high-surrogate
        // check. Only a pair whose code is in Names is returned, so an unknown flag does not stop
        // the scan.
        for (int i = 0; i + 1 < s.Length; i++)
        {
            if (!char.IsHighSurrogate(s[i])) continue;
            int cp = char.ConvertToUtf32(s, i);
            if (cp < 0x1F1E6 || cp > 0x1F1FF) continue;
            // The second indicator must start right after the first, at i + 2, and needs two
            // chars, hence i + 3 must be inside the string.
            if (i + 3 >= s.Length || !char.IsHighSurrogate(s[i + 2])) continue;
            int cp2 = char.ConvertToUtf32(s, i + 2);
            if (cp2 < 0x1F1E6 || cp2 > 0x1F1FF) continue;
            // Each indicator maps to a letter by its offset from U+1F1E6: U+1F1F7 and U+1F1FA give
            // 'R' and 'U', so "RU".
            string iso = new([(char)('A' + cp - 0x1F1E6), (char)('A' + cp2 - 0x1F1E6)]);
            if (Names.ContainsKey(iso))
                return iso;
            // An unknown flag is passed whole, so its second indicator is not paired with the
            // next flag's first.
            i += 3;
        }

        return null;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"\p{L}+", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex WordPattern();

    [System.Text.RegularExpressions.GeneratedRegex(@"[\s\[\]\(\)\|·,:;#]+", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex SeparatorPattern();

    /// <summary>
    /// Matches two letters at the token start or after -, _ or /, then an optional separator and
    /// digits up to the end: "RU-01" gives RU, "srv_nl3" gives NL. Either case matches, and the
    /// caller upper-cases the result.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?:^|[-_/])(?<code>[A-Za-z]{2})[-_/]?\d+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex TokenCodePattern();
}
