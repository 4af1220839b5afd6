/*
 * Pairs a tag string with its display text for one fallback option.
 */
using System.Windows;
using LiteVpn.Models;
using LiteVpn.Services;

namespace LiteVpn.Views;

public partial class MainWindow
{
    private sealed record FallbackChoice(string Tag, string Text);
}
