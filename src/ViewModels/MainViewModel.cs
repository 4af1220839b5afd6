namespace LiteVpn.ViewModels;

/// <summary>
/// Контекст данных главного окна. Привязок к нему нет: окно заполняет свои элементы само.
/// </summary>
public sealed class MainViewModel
{
}
