using System.Collections.Generic;
using LiteVpn.Models;

namespace LiteVpn.Net;

// Результат парсинга подписки: профили + ошибки.
public sealed record ParseResult(List<ProfileItem> Profiles, List<string> Errors);
