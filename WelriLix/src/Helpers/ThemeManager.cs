/*
 * Switches the application between a dark and a light palette by replacing named brushes in the
 * application-wide resource dictionary, along with six system color keys and a logo image. It also
 * records which mode is active. GetCssColors reads only that recorded flag, so the CSS reflects a
 * switch only after ApplyTheme has run. XAML that reads these keys through dynamic resource lookup
 * sees the new values, while static lookups keep the objects they first resolved.
 */
using System.Windows;
using System.Windows.Media;

namespace WelriLix.Helpers;

/// <summary>
/// Swaps WPF resource brushes at runtime for dark/light theme.
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// Starts as true, so before any ApplyTheme call GetCssColors returns the dark palette even
    /// though this class has not yet set any brushes.
    /// </summary>
    public static bool IsDarkMode { get; private set; } = true;

    public static void ApplyTheme(bool dark)
    {
        // Set before any resources are written, so the flag already names the new mode while the
        // dictionary is being filled.
        IsDarkMode = dark;
        // Needs a running WPF Application; with no current application, Application.Current is
        // null and reading Resources would throw.
        var r = Application.Current.Resources;

        if (dark)
        {
            // Each entry gets a new brush rather than a change to the existing one, which makes
            // the dictionary raise a change for dynamic consumers. Keys not yet present are added.
            // Both branches write the same 27 keys, so switching either way leaves no entry from
            // the other mode.
            r["ThemeBg"]          = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            r["ThemeBgPanel"]     = new SolidColorBrush(Color.FromRgb(10, 10, 10));
            r["ThemeBgCard"]      = new SolidColorBrush(Color.FromRgb(20, 20, 20));
            r["ThemeBgSidebar"]   = new SolidColorBrush(Color.FromRgb(10, 10, 10));
            r["ThemeBgTopBar"]    = new SolidColorBrush(Color.FromRgb(16, 16, 16));
            r["ThemeBgInput"]     = new SolidColorBrush(Color.FromRgb(26, 26, 26));
            r["ThemeBgButton"]    = new SolidColorBrush(Color.FromRgb(34, 34, 34));
            r["ThemeBgButtonHover"] = new SolidColorBrush(Color.FromRgb(51, 51, 51));
            // The selection tint (26,42,26) is reused for HighlightBrushKey below, so system-drawn
            // selection matches the app's own selected rows.
            r["ThemeBgSelected"]  = new SolidColorBrush(Color.FromRgb(26, 42, 26));
            r["ThemeBorder"]      = new SolidColorBrush(Color.FromRgb(51, 51, 51));
            r["ThemeBorderLight"] = new SolidColorBrush(Color.FromRgb(34, 34, 34));
            r["ThemeFg"]          = new SolidColorBrush(Color.FromRgb(204, 204, 204));
            r["ThemeFgSecondary"] = new SolidColorBrush(Color.FromRgb(170, 170, 187));
            r["ThemeFgDim"]       = new SolidColorBrush(Color.FromRgb(85, 85, 102));
            r["ThemeFgAccent"]    = new SolidColorBrush(Color.FromRgb(204, 204, 0));
            r["ThemeFgValue"]     = new SolidColorBrush(Color.FromRgb(0, 255, 0));
            r["ThemeFgSpeed"]     = new SolidColorBrush(Color.FromRgb(136, 204, 136));
            r["ThemeFgLeft"]      = new SolidColorBrush(Color.FromRgb(68, 136, 255));
            r["ThemeFgRight"]     = new SolidColorBrush(Color.FromRgb(255, 102, 68));
            r["ThemeFgLink"]      = new SolidColorBrush(Color.FromRgb(102, 136, 204));

            // Override system colors so ComboBox dropdown (which escapes parent theme) also switches
            r[SystemColors.WindowBrushKey]      = new SolidColorBrush(Color.FromRgb(26, 26, 26));
            r[SystemColors.WindowTextBrushKey]  = new SolidColorBrush(Color.FromRgb(204, 204, 204));
            r[SystemColors.HighlightBrushKey]   = new SolidColorBrush(Color.FromRgb(26, 42, 26));
            r[SystemColors.HighlightTextBrushKey] = new SolidColorBrush(Color.FromRgb(204, 204, 204));
            r[SystemColors.ControlBrushKey]     = new SolidColorBrush(Color.FromRgb(26, 26, 26));
            r[SystemColors.ControlTextBrushKey] = new SolidColorBrush(Color.FromRgb(204, 204, 204));

            // Swap theme-dependent images
            r["ThemeLogo"] = BrandLogos.White;
        }
        else
        {
            r["ThemeBg"]          = new SolidColorBrush(Color.FromRgb(240, 240, 240));
            r["ThemeBgPanel"]     = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            r["ThemeBgCard"]      = new SolidColorBrush(Color.FromRgb(248, 248, 248));
            r["ThemeBgSidebar"]   = new SolidColorBrush(Color.FromRgb(224, 224, 230));
            // Unlike the other light-mode backgrounds, the top bar keeps a dark value (45,45,68).
            r["ThemeBgTopBar"]    = new SolidColorBrush(Color.FromRgb(45, 45, 68));
            r["ThemeBgInput"]     = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            r["ThemeBgButton"]    = new SolidColorBrush(Color.FromRgb(224, 224, 224));
            r["ThemeBgButtonHover"] = new SolidColorBrush(Color.FromRgb(208, 208, 208));
            r["ThemeBgSelected"]  = new SolidColorBrush(Color.FromRgb(216, 232, 216));
            r["ThemeBorder"]      = new SolidColorBrush(Color.FromRgb(187, 187, 192));
            r["ThemeBorderLight"] = new SolidColorBrush(Color.FromRgb(212, 212, 218));
            r["ThemeFg"]          = new SolidColorBrush(Color.FromRgb(26, 26, 34));
            r["ThemeFgSecondary"] = new SolidColorBrush(Color.FromRgb(68, 68, 85));
            r["ThemeFgDim"]       = new SolidColorBrush(Color.FromRgb(102, 102, 119));
            r["ThemeFgAccent"]    = new SolidColorBrush(Color.FromRgb(119, 102, 0));
            r["ThemeFgValue"]     = new SolidColorBrush(Color.FromRgb(0, 119, 0));
            r["ThemeFgSpeed"]     = new SolidColorBrush(Color.FromRgb(51, 119, 51));
            r["ThemeFgLeft"]      = new SolidColorBrush(Color.FromRgb(34, 85, 204));
            r["ThemeFgRight"]     = new SolidColorBrush(Color.FromRgb(204, 68, 34));
            r["ThemeFgLink"]      = new SolidColorBrush(Color.FromRgb(34, 68, 136));

            r[SystemColors.WindowBrushKey]        = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            r[SystemColors.WindowTextBrushKey]    = new SolidColorBrush(Color.FromRgb(34, 34, 34));
            r[SystemColors.HighlightBrushKey]     = new SolidColorBrush(Color.FromRgb(216, 232, 216));
            r[SystemColors.HighlightTextBrushKey] = new SolidColorBrush(Color.FromRgb(34, 34, 34));
            r[SystemColors.ControlBrushKey]       = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            r[SystemColors.ControlTextBrushKey]   = new SolidColorBrush(Color.FromRgb(34, 34, 34));

            // This is the light-mode counterpart of the dark branch's BrandLogos.White assignment.
            r["ThemeLogo"] = BrandLogos.Black;
        }
    }

    /// <summary>
    /// Returns CSS color variables for the current theme.
    /// </summary>
    public static string GetCssColors()
    {
        // The hex values here are a separate copy and are not read from the brushes above, so
        // changing a brush does not change the CSS. Some values match, for example dark --bg-card
        // #141414 equals ThemeBgCard (20,20,20). Others differ, for example light --fg #222222
        // versus ThemeFg (26,26,34).
        if (IsDarkMode)
        {
            // The result is a bare list of custom-property declarations joined by CRLF, with no
            // selector or braces, so the caller must place it inside a rule.
            return "--bg: #000000; --bg-panel: #0a0a0a; --bg-card: #141414;\r\n" +
                   "--border: #333333; --fg: #cccccc; --fg-sec: #aaaabb; --fg-dim: #555566;\r\n" +
                   "--fg-accent: #cccc00; --fg-value: #00ff00; --fg-speed: #88cc88;\r\n" +
                   "--fg-left: #4488ff; --fg-right: #ff6644;";
        }
        // The light list has the same eleven variables as the dark one. Neither list has variables
        // for sidebar, top bar, input, button or link colors.
        return "--bg: #f0f0f0; --bg-panel: #ffffff; --bg-card: #f8f8f8;\r\n" +
               "--border: #cccccc; --fg: #222222; --fg-sec: #666677; --fg-dim: #9999aa;\r\n" +
               "--fg-accent: #888800; --fg-value: #008800; --fg-speed: #448844;\r\n" +
               "--fg-left: #2255cc; --fg-right: #cc4422;";
    }
}
