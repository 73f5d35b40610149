/*
 * Applies Light, Dark or, for anything else, System to the WPF application and remembers the mode
 * it applied.
 */
using System.Windows;

namespace FreeVideoConverter.Services;

public sealed class ThemeService
{
    public static ThemeService Current { get; } = new();
    public string Mode { get; private set; } = "System";

    public void Apply(string mode)
    {
        Mode = mode is "Light" or "Dark" ? mode : "System";
#pragma warning disable WPF0001
        Application.Current.ThemeMode = new ThemeMode(Mode);
    }
}
