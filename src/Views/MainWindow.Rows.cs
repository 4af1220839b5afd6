/*
 * Holds the data shapes that MainWindow shows in its lists: rows for programs, log entries,
 * connections and routing rules, plus small records that pair a value with its display text. It
 * also holds fixed tables of reconnect and rejoin delays and a hint text for each run mode. Each
 * row copies what it needs in its constructor and then exposes read-only properties. AppRow loads
 * its icon only on first read, and RuleRow works out its number, label, warning and highlight kind
 * up front.
 */
using System.Windows;
using System.Windows.Media;
using LiteVpn.Models;
using LiteVpn.Services;

namespace LiteVpn.Views;

public partial class MainWindow
{
    /// <summary>
    /// The four waits rise from 3 to 45 seconds.
    /// </summary>
    private static readonly int[] ReconnectDelaysSeconds = { 3, 8, 20, 45 };
    /// <summary>
    /// Two hours, the same span the Whitelist hint gives for the life of a call link.
    /// </summary>
    private static readonly TimeSpan LinkLifetime = TimeSpan.FromHours(2);

    /// Сколько ждать восстановления сети перед повторными попытками.
    private static readonly int[] RejoinDelaysSeconds = { 3, 10, 25 };
    /// <summary>
    /// Sixty seconds, a separate value from the three rejoin delays above.
    /// </summary>
    private static readonly TimeSpan RejoinLadderResetsAfter = TimeSpan.FromSeconds(60);

    /// Подсказки по режимам.
    private static readonly Dictionary<RunMode, string> ModeHints = new()
    {
        [RunMode.SystemProxy] = "Браузеры, мессенджеры и большинство программ идут через VPN. " +
                                "Игры и программы, которые не читают настройки прокси Windows, — напрямую.",
        [RunMode.Tun] = "Виртуальный сетевой адаптер: через VPN идёт трафик всех программ без исключения, " +
                        "включая игры. Нужны права администратора.",
        [RunMode.Whitelist] = "Для сетей, где разрешён только список адресов. Трафик уходит внутрь видеозвонка — " +
                              "нужна ссылка на звонок, она живёт около двух часов.",
        [RunMode.Manual] = "Только локальный порт: в системе ничего не меняется, адрес нужно вписать вручную.",
    };

    #region Программы

    /// Одна строка списка «Программы».
    public sealed class AppRow
    {
        /// <summary>
        /// Stores the values as given; Dimmed later decides ControlsEnabled.
        /// </summary>
        public AppRow(AppPick pick, bool throughVpn, string stateText, bool dimmed)
        {
            Pick = pick;
            ThroughVpn = throughVpn;
            StateText = stateText;
            Dimmed = dimmed;
        }

        public AppPick Pick { get; }

        public bool ThroughVpn { get; }

        public string StateText { get; }
        public bool Dimmed { get; }

        /// <summary>
        /// Falls back to the file name when the title is empty, so Title "" with File "app.exe"
        /// shows "app.exe".
        /// </summary>
        public string Title => Pick.Title.Length > 0 ? Pick.Title : Pick.File;
        public string File => Pick.File;
        public bool Enabled => Pick.Enabled;

        public bool ControlsEnabled => !Dimmed;

        // Значок считаем лениво, один раз.
        private ImageSource? _icon;
        /// <summary>
        /// This flag is kept apart from _icon so that a null result from AppIcons.For is also
        /// remembered and not looked up again.
        /// </summary>
        private bool _iconLoaded;
        public ImageSource? Icon
        {
            get
            {
                if (_iconLoaded)
                {
                    return _icon;
                }
                // The flag is set before the lookup, so a failed lookup is not retried on later
                // reads.
                _iconLoaded = true;
                _icon = AppIcons.For(Pick.Path);
                return _icon;
            }
        }
        /// <summary>
        /// Reading this also triggers the lazy icon load.
        /// </summary>
        public bool HasIcon => Icon is not null;
    }

    #endregion

    #region Журнал

    /// Строка журнала: время, уровень и текст.
    public sealed class LogRow
    {
        /// <summary>
        /// Turns the level into a label and a style key; any other level gets an empty label and
        /// the "info" key.
        /// </summary>
        public LogRow(LogEntry e)
        {
            Time = e.TimeText;
            (Level, Kind) = e.Level switch
            {
                LogLevel.Error => ("ОШИБКА", "error"),
                LogLevel.Warning => ("ПРЕДУПРЕЖДЕНИЕ", "warn"),
                LogLevel.Info => ("ИНФО", "info"),
                LogLevel.Debug => ("ОТЛАДКА", "debug"),
                _ => ("", "info"),
            };
            Message = e.Message;
        }

        public string Time { get; }
        public string Level { get; }
        public string Kind { get; }
        public string Message { get; }
    }

    /// Сколько записей, предупреждений и ошибок.
    private sealed class LevelCounts
    {
        /// <summary>
        /// Total counts every entry, Debug included, so it can exceed Info + Warnings + Errors.
        /// </summary>
        public int Total;
        public int Info;
        public int Warnings;
        public int Errors;

        /// <summary>
        /// Debug and unknown levels raise only Total.
        /// </summary>
        public void Add(LogLevel level)
        {
            Total++;
            switch (level)
            {
                case LogLevel.Error: Errors++; break;
                case LogLevel.Warning: Warnings++; break;
                case LogLevel.Info: Info++; break;
            }
        }
    }
    /// Строка вкладки «Соединения»: когда, куда и итог.
    public sealed class ConnRow
    {
        /// <summary>
        /// Keeps the strings exactly as given, with no formatting or checks.
        /// </summary>
        public ConnRow(string timeText, string target, string routeText, string processText, string ruleText, string kind)
        {
            TimeText = timeText;
            Target = target;
            RouteText = routeText;
            ProcessText = processText;
            RuleText = ruleText;
            Kind = kind;
        }

        public string TimeText { get; }
        public string Target { get; }
        public string RouteText { get; }
        public string ProcessText { get; }
        public string RuleText { get; }
        public string Kind { get; }
    }

    /// Одно значение выпадающего списка процессов.
    private sealed record ProcOption(string? Name, string Text);

    /// Одно значение выпадающего списка уровня журнала.
    private sealed record LevelOption(LogLevel Level, string Text);
    #endregion

    #region Правила маршрутизации

    /// Строка списка правил с уже подготовленным кратким описанием.
    // Kind — для подсветки: pinned, direct, block или proxy.
    public sealed class RuleRow
    {
        /// <summary>
        /// Kept so that Matches can search the rule's domain, IP and process lists, which are not
        /// copied into properties; a null list counts as empty there.
        /// </summary>
        private readonly RoutingRuleItem _rule;

        public RuleRow(RoutingRuleItem rule, int index, bool canMoveUp, bool canMoveDown,
            bool listsMode, Func<string, string> tagLabel)
        {
            _rule = rule;
            Index = index;
            // Index is zero-based and Number one-based with at least two digits: 0 gives "01", 11
            // gives "12", 99 gives "100".
            Number = (index + 1).ToString("00");
            // An empty or whitespace-only name shows as a placeholder.
            Remarks = string.IsNullOrWhiteSpace(rule.Remarks) ? "(без названия)" : rule.Remarks;
            Summary = rule.Summary;
            Enabled = rule.Enabled;
            CanMoveUp = canMoveUp;
            CanMoveDown = canMoveDown;
            // The caller supplies tagLabel, which turns the outbound tag into display text.
            TagText = tagLabel(rule.OutboundTag);
            // The warning appears only when lists mode is on, the rule is enabled and the tag is a
            // server tag; otherwise it is empty, so HasPinnedWarning is false.
            PinnedWarning = listsMode && rule.Enabled && OutboundTags.IsServer(rule.OutboundTag)
                ? "в «Списках» сервер, скорее всего, недоступен"
                : "";
            // Server tags are checked first, then exact "direct" and "block"; any other tag counts
            // as "proxy".
            Kind = OutboundTags.IsServer(rule.OutboundTag) ? "pinned"
                   : rule.OutboundTag == "direct" ? "direct"
                   : rule.OutboundTag == "block" ? "block"
                   : "proxy";
        }

        public int Index { get; }
        public string Number { get; }
        public string Remarks { get; }
        public string Summary { get; }
        public bool Enabled { get; }
        public bool CanMoveUp { get; }
        public bool CanMoveDown { get; }
        public string TagText { get; }
        public string PinnedWarning { get; }
        public bool HasPinnedWarning => PinnedWarning.Length > 0;
        /// <summary>
        /// Matches compares Remarks, Summary and TagText with culture-aware case-insensitive
        /// search, and the raw lists with ordinal case-insensitive search.
        /// </summary>
        public string Kind { get; }

        /// Поиск идёт по названию, сводке, метке и спискам доменов, адресов и процессов.
        public bool Matches(string query)
            => Remarks.Contains(query, StringComparison.CurrentCultureIgnoreCase)
               || Summary.Contains(query, StringComparison.CurrentCultureIgnoreCase)
               || TagText.Contains(query, StringComparison.CurrentCultureIgnoreCase)
               || (_rule.Domain ?? []).Any(d => d.Contains(query, StringComparison.OrdinalIgnoreCase))
               || (_rule.Ip ?? []).Any(d => d.Contains(query, StringComparison.OrdinalIgnoreCase))
               || (_rule.Process ?? []).Any(d => d.Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Pairs a log level with the text shown for it.
    /// </summary>
    private sealed record LevelChoice(LogLevel Level, string Text);
    /// <summary>
    /// Pairs a number of days with the text shown for it.
    /// </summary>
    private sealed record DaysChoice(int Days, string Text);
    #endregion

    /// <summary>
    /// Pairs a theme with the text shown for it.
    /// </summary>
    private sealed record ThemeChoice(AppTheme Theme, string Text);
}
