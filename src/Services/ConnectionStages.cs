/*
 * Tracks the status of each connection stage (Core, Channel, Server, Windows) in a fixed array
 * indexed by the enum value, along with per-stage start times and last-update times. All the
 * transition methods, such as Begin, Ok, Fail, Retry and Need, go through Set. Set replaces the
 * stage's immutable record, stamps its update time and raises Changed only when something actually
 * differs. Query properties read that array in stage order to find the first failed, waiting or
 * active stage and to count the leading passed stages. Describe combines one stage's state with
 * the run mode to build Russian tooltip text, using the stored timings for the status line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LiteVpn.Models;

namespace LiteVpn.Services;

/// <summary>
/// Immutable snapshot of one stage; Ms holds a duration in milliseconds and stays 0 for statuses
/// that are not timed.
/// </summary>
public sealed record StageInfo(ConnectStage Stage, StageStatus Status, string Detail, int Ms)
{
	/// <summary>
	/// Both the initial array and Reset build stages through this, so every stage starts as Pending
	/// with empty detail and zero time.
	/// </summary>
	public static StageInfo Fresh(ConnectStage s)
	{
		return new StageInfo(s, StageStatus.Pending, "", 0);
	}
}

public sealed record StageTooltip(ConnectStage Stage, StageStatus Status, string Title, string Body, string StatusText);

/// <summary>Стадии подключения: ядро → канал → сервер → Windows. Пока луча нет — индикатор «последней попытки».</summary>
public sealed class ConnectionStages
{
	/// <summary>
	/// Used for capitalising detail text and for the decimal comma, so 1.5 seconds renders as "1,5
	/// с".
	/// </summary>
	private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

	/// <summary>
	/// Built in enum declaration order, so _stages[(int)s] is stage s; the indexer, Reset and
	/// SkipAfter all rely on ConnectStage values running 0..3 without gaps.
	/// </summary>
	private readonly StageInfo[] _stages = Enum.GetValues<ConnectStage>().Select(StageInfo.Fresh).ToArray();

	/// <summary>
	/// Only Begin and Retry write here, so Elapsed measures from whichever of them was called last
	/// for the stage.
	/// </summary>
	private readonly Dictionary<ConnectStage, DateTime> _started = new();

	/// <summary>
	/// Written on every effective change and also when an unchanged Ok is confirmed again.
	/// </summary>
	private readonly Dictionary<ConnectStage, DateTime> _updatedUtc = new();

	/// <summary>
	/// Carries no payload, so subscribers re-read All or the indexer; it is not raised when Set
	/// finds nothing new.
	/// </summary>
	public event Action? Changed;

	public IReadOnlyList<StageInfo> All => _stages;

	public StageInfo this[ConnectStage s] => _stages[(int)s];

	/// <summary>
	/// Like NeedAt and ActiveAt, this returns the earliest match in stage order, or null when there
	/// is none.
	/// </summary>
	public ConnectStage? FailedAt => _stages.FirstOrDefault(s => s.Status == StageStatus.Failed)?.Stage;

	public ConnectStage? NeedAt => _stages.FirstOrDefault(s => s.Status == StageStatus.Need)?.Stage;

	public ConnectStage? ActiveAt => _stages.FirstOrDefault(s => s.Status is StageStatus.Running or StageStatus.Retry)
		?.Stage;

	/// <summary>
	/// Precedence is failure, then waiting for the user, then running or retrying, then Later or
	/// Skip; it is null when every stage is Pending, Ok, Think or Unknown.
	/// </summary>
	public ConnectStage? AnchorStage =>
		FailedAt
		?? NeedAt
		?? ActiveAt
		?? _stages.FirstOrDefault(s => s.Status is StageStatus.Later or StageStatus.Skip)?.Stage;

	/// <summary>
	/// Counts only the unbroken run of Ok from Core onward: Ok, Ok, Failed, Ok gives 2.
	/// </summary>
	public int Passed => _stages.TakeWhile(s => s.Status == StageStatus.Ok).Count();

	public bool AllOk => _stages.All(s => s.Status == StageStatus.Ok);

	/// <summary>Когда стадия последний раз менялась или заново подтверждалась как пройденная.</summary>
	public DateTime? LastUpdatedUtc(ConnectStage stage)
	{
		// Null until the stage has been set at least once since construction or the last Reset.
		return _updatedUtc.TryGetValue(stage, out var updated) ? updated : null;
	}

	public void Reset()
	{
		for (var i = 0; i < _stages.Length; i++)
			_stages[i] = StageInfo.Fresh((ConnectStage)i);
		_started.Clear();
		_updatedUtc.Clear();
		// Raised even when every stage was already fresh.
		Changed?.Invoke();
	}

	public void Begin(ConnectStage stage, string detail = "")
	{
		// The timer is stamped before Set so that the Running status text and a later Ok measure
		// from this moment.
		_started[stage] = DateTime.UtcNow;
		Set(stage, StageStatus.Running, detail, 0);
	}

	public void Ok(ConnectStage stage, string detail = "", int ms = -1)
	{
		// An explicit ms wins; otherwise the time since the last Begin or Retry is used. For
		// example, Ok 1250 ms after Begin stores 1250, and with no Begin at all it stores 0.
		Set(stage, StageStatus.Ok, detail, ms >= 0 ? ms : Elapsed(stage));
	}

	public void Fail(ConnectStage stage, string detail, int ms = -1)
	{
		Set(stage, StageStatus.Failed, detail, ms >= 0 ? ms : Elapsed(stage));
	}

	/// <summary>Стадия встала и ждёт пользователя — запустить луч нельзя, пока не исправить.</summary>
	public void Need(ConnectStage stage, string detail = "")
	{
		// Stores Ms 0 and leaves _started alone, so a later Ok without ms still measures from the
		// earlier Begin.
		Set(stage, StageStatus.Need, detail, 0);
	}

	/// <summary>Стадия осмысленно не прогонялась: ядро в «Списках» ждёт входа в звонок.</summary>
	public void Later(ConnectStage stage, string detail = "")
	{
		Set(stage, StageStatus.Later, detail, 0);
	}

	/// <summary>«Думаю»: промежуточный сигнал, ещё не вердикт.</summary>
	public void Think(ConnectStage stage, string detail = "")
	{
		Set(stage, StageStatus.Think, detail, 0);
	}

	/// <summary>Проверка не дала ответа — это не ошибка, сама вернётся в следующем цикле.</summary>
	public void Unknown(ConnectStage stage, string detail = "")
	{
		Set(stage, StageStatus.Unknown, detail, 0);
	}

	/// <summary>Автоматический повтор стадии; таймер выполнения начинается заново.</summary>
	public void Retry(ConnectStage stage, string detail = "")
	{
		// Restarting the timer means a later Ok reports only the duration of the final attempt.
		_started[stage] = DateTime.UtcNow;
		Set(stage, StageStatus.Retry, detail, 0);
	}

	public void Skip(ConnectStage stage, string detail = "")
	{
		Set(stage, StageStatus.Skip, detail, 0);
	}

	/// <summary>Все стадии после <paramref name="stoppedAt"/>, так и не начавшиеся, — Skip.</summary>
	public void SkipAfter(ConnectStage stoppedAt)
	{
		var changed = false;
		// When stoppedAt is Windows, the loop body never runs.
		for (var i = (int)stoppedAt + 1; i < _stages.Length; i++)
		{
			var cur = _stages[i].Status;
			// Любая не отработанная ничем стадия после остановки: ждёт звонка («Ожидание») или даже
			// «Ещё не запускалось» — Skip.
			if (cur is StageStatus.Pending or StageStatus.Later)
			{
				// Only untouched stages are replaced; Ok, Failed, Need and the other results after
				// the stop point are kept.
				_stages[i] = new StageInfo((ConnectStage)i, StageStatus.Skip, "", 0);
				_updatedUtc[(ConnectStage)i] = DateTime.UtcNow;
				changed = true;
			}
		}

		// Raises a single event for the whole batch rather than one per stage.
		if (changed)
			Changed?.Invoke();
	}

	/// <summary>Обновить только текст причины, не трогая статус — напр. причину отказа проверки сервера по мере повторов.</summary>
	public void Note(ConnectStage stage, string detail)
	{
		var cur = _stages[(int)stage];
		// Keeps status and Ms; if the detail is unchanged too, Set treats the call as a no-op.
		Set(stage, cur.Status, detail, cur.Ms);
	}

	public void Pending(ConnectStage stage)
	{
		Set(stage, StageStatus.Pending, "", 0);
	}

	private int Elapsed(ConnectStage stage)
	{
		if (!_started.TryGetValue(stage, out var started)) return 0;
		// Truncated to whole milliseconds.
		return (int)(DateTime.UtcNow - started).TotalMilliseconds;
	}

	private void Set(ConnectStage stage, StageStatus status, string detail, int ms)
	{
		var cur = _stages[(int)stage];
		var now = DateTime.UtcNow;
		// An identical state produces no new record and no event; only a repeated Ok refreshes the
		// update stamp, which the Server status line shows as its age.
		if (cur.Status == status && cur.Detail == detail && cur.Ms == ms)
		{
			// Повторное подтверждение «Пройдено» освежает время проверки.
			if (status == StageStatus.Ok)
				_updatedUtc[stage] = now;
			return;
		}

		_stages[(int)stage] = new StageInfo(stage, status, detail, ms);
		_updatedUtc[stage] = now;
		Changed?.Invoke();
	}

	/// <summary>
	/// Any value outside the four named stages falls back to the enum name.
	/// </summary>
	public static string Title(ConnectStage s)
	{
		return s switch
		{
			ConnectStage.Core => "Ядро",
			ConnectStage.Channel => "Канал",
			ConnectStage.Server => "Сервер",
			ConnectStage.Windows => "Windows",
			_ => s.ToString()
		};
	}

	/// <summary>Подпись проверки: в «Списках» это не звонок с туннелем к серверу, а ответ внешней цели через звонок.</summary>
	public static string Title(ConnectStage s, bool whitelistMode)
	{
		if (s == ConnectStage.Server && whitelistMode) return "Ответ";
		return Title(s);
	}

	public static string Title(ConnectStage s, RunMode mode)
	{
		return Title(s, mode == RunMode.Whitelist);
	}

	/// <summary>Подсказка к стадии: заголовок, пояснение и строка статуса. При <paramref name="off"/> стадия показывается как не запускавшаяся.</summary>
	public StageTooltip Describe(ConnectStage stage, RunMode mode = RunMode.Tun, bool off = false)
	{
		var info = _stages[(int)stage];
		// When off, the stage is shown as not started, except Need, which stays visible because it
		// waits on the user.
		var status = off && info.Status != StageStatus.Need ? StageStatus.Pending : info.Status;
		var title = Title(stage, mode);
		var body = BuildBody(stage, status, info.Detail, mode, off);
		var statusText = BuildStatusText(stage, status, info, off);
		return new StageTooltip(stage, status, title, body, statusText);
	}

	/// <summary>
	/// The status cases shared by all stages (Skip, Need, Later, Pending with detail) are handled
	/// first, and per-stage wording comes after.
	/// </summary>
	private string BuildBody(ConnectStage stage, StageStatus status, string detail, RunMode mode, bool off)
	{
		var whitelist = mode == RunMode.Whitelist;
		var hasDetail = !string.IsNullOrWhiteSpace(detail);

		if (status == StageStatus.Skip)
			return "Не проверялось: луч остановился раньше.";
		if (status == StageStatus.Need)
			return hasDetail
				? FormatSentence(detail)
				: "Виртуальный адаптер может создать только программа, запущенная от имени администратора.";
		if (status == StageStatus.Later)
			return hasDetail
				? FormatSentence(detail)
				: "Ядро запустится после входа в звонок — иначе туннель перехватил бы само подключение к звонку.";
		// A detail on a Pending stage is shown only while the stage is not off.
		if (status == StageStatus.Pending && !off && hasDetail)
			return FormatSentence(detail);

		var via = whitelist ? "звонок" : "туннель";

		// Unlisted statuses fall to each stage's default description. In the Channel stage, a
		// Running detail is shown only if it mentions "VK". A Server failure appends the detail
		// after trimming its period, so "timeout." becomes "…не пришёл: timeout. Туннель…". A
		// Windows Ok changes its wording when Server has failed.
		return stage switch
		{
			ConnectStage.Core => status switch
			{
				StageStatus.Running => "Запускаем ядро и передаём ему конфигурацию.",
				StageStatus.Ok => "Ядро запущено, конфигурация принята.",
				StageStatus.Failed => hasDetail ? FormatSentence(detail) : "Запуск ядра Xray не удался.",
				StageStatus.Retry => hasDetail
					? FormatSentence(detail)
					: "Ядро завершилось. Луч поднимет его снова автоматически.",
				_ => "Запуск ядра Xray и приём конфигурации."
			},
			ConnectStage.Channel => status switch
			{
				StageStatus.Running => hasDetail && detail.Contains("VK", StringComparison.OrdinalIgnoreCase)
					? FormatSentence(detail)
					: mode switch
					{
						RunMode.SystemProxy => "Включаем системный прокси.",
						RunMode.Whitelist => "Входим в звонок по ссылке. Это может занять до минуты.",
						RunMode.Manual => "Открываем локальный порт.",
						_ => "Создаём виртуальный адаптер."
					},
				StageStatus.Ok => hasDetail
					? FormatSentence(detail)
					: mode switch
					{
						RunMode.SystemProxy => "Системный прокси включён.",
						RunMode.Whitelist => "Вход в звонок состоялся.",
						RunMode.Manual => "Локальный порт открыт.",
						_ => "Виртуальный адаптер поднят."
					},
				StageStatus.Failed => hasDetail
					? FormatSentence(detail)
					: whitelist
						? "Звонок завершился, войти снова не вышло: ссылка больше не действует."
						: "Не удалось поднять канал захвата трафика.",
				StageStatus.Retry => hasDetail
					? FormatSentence(detail)
					: "Звонок оборвался. Входим снова по той же ссылке — новая не нужна.",
				_ => mode switch
				{
					RunMode.SystemProxy => "Включение системного прокси (режим «Обычный»).",
					RunMode.Whitelist => "Вход в видеозвонок по ссылке (режим «Списки»).",
					RunMode.Manual => "Открытие локального порта (режим «Только порт»).",
					_ => "Создание виртуального адаптера (режим «Полный»)."
				}
			},
			ConnectStage.Server => status switch
			{
				StageStatus.Running => $"Проверочный запрос ушёл через {via}, ждём ответа.",
				StageStatus.Ok => $"Запрос ушёл через {via} и вернулся. Повторяется каждые 30 с.",
				StageStatus.Failed => $"Ответ через {via} не пришёл"
					+ (hasDetail ? ": " + TrimTrailingPeriod(detail) : "")
					+ ". Туннель не разорван, проверка повторится.",
				_ => whitelist
					? "Проверочный запрос через звонок. Сервер в «Списках» не используется."
					: "Проверочный запрос через туннель к серверу и обратно."
			},
			ConnectStage.Windows => status switch
			{
				StageStatus.Running => "Ждём, пока Windows подтвердит, что интернет есть.",
				StageStatus.Ok => this[ConnectStage.Server].Status == StageStatus.Failed
					? "Windows видит интернет. Этот этап проверяется сам по себе, даже когда «Сервер» не прошёл."
					: "Windows подтвердила, что интернет есть.",
				StageStatus.Failed => "Windows дважды ответила, что интернета нет. Яндекс.Диск и OneDrive могут остановиться.",
				StageStatus.Think => "Windows пока не подтвердила, что интернет есть. Первое «нет» сразу после подключения — ещё не вердикт.",
				StageStatus.Unknown => "Windows не сообщила, есть ли интернет. Это не ошибка — проверим снова через 30 с.",
				_ => "Система подтверждает, что интернет есть."
			},
			_ => ""
		};
	}

	private string BuildStatusText(ConnectStage stage, StageStatus status, StageInfo info, bool off)
	{
		switch (status)
		{
			case StageStatus.Ok:
			{
				// A zero or negative duration is shown without a time figure.
				if (info.Ms <= 0) return "Пройдено";
				var took = FormatDuration(info.Ms);
				// Only Server adds the age of its last confirmation; the other stages stop at the
				// duration.
				if (stage != ConnectStage.Server || !_updatedUtc.TryGetValue(stage, out var updated))
					return "Пройдено · " + took;
				// The age is clamped at zero, and zero reads as "только что"; a stamp from 42
				// seconds ago gives "42 с назад".
				var ago = (int)Math.Max(0d, (DateTime.UtcNow - updated).TotalSeconds);
				return ago <= 0 ? $"Пройдено · {took} · только что" : $"Пройдено · {took} · {ago} с назад";
			}
			case StageStatus.Running:
			{
				// Uses the live elapsed time, and under 100 ms no figure is shown.
				var elapsed = Elapsed(stage);
				return elapsed < 100 ? "Идёт…" : "Идёт · " + FormatSeconds(elapsed);
			}
			case StageStatus.Failed:
				return info.Ms <= 0 ? "Не пройдено" : "Не пройдено · " + FormatDuration(info.Ms);
			case StageStatus.Need:
				return "Не запускалось";
			case StageStatus.Later:
				return "Ещё не запускалось";
			case StageStatus.Skip:
				return "Не проверялось";
			case StageStatus.Think:
				return "Ждём вердикта Windows";
			case StageStatus.Unknown:
				return "Ответа нет · не ошибка";
			case StageStatus.Retry:
				return "Повторная попытка";
			default:
				// Reached by Pending, since every other status has its own case.
				return off ? "Не запускалось" : "Ещё не проверялось";
		}
	}

	private static string FormatDuration(int ms)
	{
		// 850 gives "850 мс", while 1250 goes to FormatSeconds and gives "1,3 с".
		return ms >= 1000 ? FormatSeconds(ms) : $"{ms} мс";
	}

	private static string FormatSeconds(int ms)
	{
		var seconds = ms / 1000d;
		// From 10 seconds up, the value is rounded to whole seconds: 12400 ms gives "12 с".
		if (seconds >= 10d) return $"{Math.Round(seconds):0} с";
		return seconds.ToString("0.0", Ru) + " с";
	}

	/// <summary>Заглавная буква в начале и знак препинания в конце.</summary>
	private static string FormatSentence(string text)
	{
		// "нет связи" becomes "Нет связи."; text that is empty or only whitespace returns "".
		var result = text.Trim();
		if (result.Length == 0) return "";
		if (char.IsLower(result[0]))
			result = char.ToUpper(result[0], Ru) + result.Substring(1);
		if (result[^1] is not ('.' or '!' or '?' or '…'))
			result += ".";
		return result;
	}

	private static string TrimTrailingPeriod(string text)
	{
		// Strips every trailing period, so "done..." becomes "done" before the caller appends its
		// own punctuation.
		return text.Trim().TrimEnd('.');
	}
}

/// <summary>Этапы подключения в порядке столбов луча.</summary>
public enum ConnectStage
{
	/// <summary>
	/// Declaration order fixes both the array index and the display order.
	/// </summary>
	Core,
	Channel,
	Server,
	Windows,
}

public enum StageStatus
{
	/// <summary>
	/// The first member is 0, which is the default status of every fresh stage.
	/// </summary>
	Pending,
	Running,
	Ok,
	Failed,
	Need,
	Later,
	Think,
	Unknown,
	Retry,
	Skip,
}
