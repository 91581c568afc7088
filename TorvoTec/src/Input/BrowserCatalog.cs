namespace TorvoTec.Input;

/// <summary>
/// Windows browser primitives used by <see cref="RecentApplicationWindowTracker"/> and
/// tests. The tracker applies retry/join policy on top — this class owns only the static
/// catalog of known browser exe names plus the title-suffix suffix list used to strip the
/// browser-name tail.
/// </summary>
internal static class BrowserCatalog
{
    // Broad exe allowlist so the UI Automation tree walk fires on common browsers the user might
    // have open; unknown browsers won't trigger the tab-aware / URL branch. Keep this in sync with
    // the BrowserTitleSuffixes list below — every browser we can read URLs from should also be
    // reachable by title-suffix trimming.
    private static readonly System.Collections.Generic.HashSet<string> BrowserExes = new(
        System.StringComparer.OrdinalIgnoreCase)
    {
        "arc.exe",                 // The Browser Company Arc
        "atlas.exe",               // OpenAI Atlas AI-first browser
        "avastbrowser.exe",
        "avgbrowser.exe",
        "basilisk.exe",            // Mozilla Basilisk (Firefox-based dev/UXP browser)
        "baidubrowser.exe",
        "brave.exe",
        "browser.exe",             // 360 Secure Browser
        "ccleanerbrowser.exe",
        "centbrowser.exe",
        "citrio.exe",
        "chrome.exe",
        "chrome_proxy.exe",
        "chromium.exe",
        "coccoc.exe",
        "comet.exe",               // Independent Chromium browser family
        "comodo_dragon.exe",
        "dooble.exe",              // Qt WebKit browser
        "dragon.exe",
        "duckduckgo.exe",          // DuckDuckGo desktop app (plain binary name)
        "duckduckgobrowser.exe",
        "epic.exe",
        "falkon.exe",              // KDE QtWebEngine browser
        "firefox.exe",
        "floorp.exe",
        "icedragon.exe",
        "iexplore.exe",            // legacy IE-mode Edge (Enterprise Mode SiteList targets)
        "iridium.exe",             // Iridium Browser (chromium.exe redistributed w/ Iridium flags)
        "iron.exe",
        "k-meleon.exe",            // Gecko browser; title = page title
        "librewolf.exe",           // Firefox hardening fork
        "maxthon.exe",
        "mercury.exe",             // Goanna / Pale Moon-derived
        "midori.exe",              // Lightweight GTK+ engine browser (many Linux/ESR builds)
        "msedge.exe",
        "msedge_proxy.exe",
        "opera.exe",
        "opera_gx.exe",
        "palemoon.exe",
        "qqbrowser.exe",
        "qutebrowser.exe",         // Keyboard/CLI-driven Qt WebEngine browser
        "safari.exe",
        "seamonkey.exe",
        "sidekick.exe",
        "slimbrowser.exe",
        "slimjet.exe",
        "sogouexplorer.exe",
        "srware iron.exe",          // SRWare Iron lacks the attached .exe icon; process name still includes spaces
        "sputnik.exe",
        "thebrowser.exe",          // Arc's longer executable name
        "thorium.exe",             // Hardened Chromium build; distinct launcher like Helium
        "torch.exe",
        "tor.exe",
        "torbrowser.exe",
        "ucbrowser.exe",
        "vivaldi.exe",
        "waterfox.exe",
        "wavebox.exe",             // Wavebox / Wavebox Mail
        "whale.exe",
        "yandexbrowser.exe",
        "zen.exe"                  // Zen Browser release channel
    };

    // Title suffixes windows append to the active page title, in display-name form. Mirror the list
    // that Windows UIA exposes in the real-machine title payloads. Longer names precede their
    // shorter forms so matching will trim "- Google Chrome" before "- Chrome".
    private static readonly string[] BrowserTitleSuffixes =
    {
        "Google Chrome", "Chrome",
        "Microsoft Edge", "Edge",
        "Mozilla Firefox", "Firefox Developer Edition", "Firefox Nightly", "Firefox",
        "Brave",
        "Opera GX", "Opera",
        "Vivaldi",
        "Arc",
        "Zen Browser", "Zen",
        "Chromium",
        "DuckDuckGo Browser", "DuckDuckGo",
        "Tor Browser",
        "Waterfox",
        "Comet",
        "Atlas",
        "Baidu Browser",
        "LibreWolf",
        "Floorp",
        "Mercury",
        "Pale Moon",
        "Basilisk",
        "SeaMonkey",
        "Maxthon",
        "Yandex Browser",
        "360 Secure Browser", "360 Browser",
        "QQ Browser",
        "Sogou Explorer",
        "Wavebox",
        "Sidekick",
        "Avast Secure Browser",
        "AVG Secure Browser",
        "CCleaner Browser",
        "Epic Privacy Browser",
        "SRWare Iron", "Iron",
        "Iridium",
        "Thorium",
        "Slimjet",
        "Cent Browser",
        "CocCoc",
        "Whale",
        "UC Browser",
        "Falkon",
        "qutebrowser",
        "Dooble",
        "Midori",
        "Internet Explorer",
        "Safari",
        "Comodo Dragon", "Comodo IceDragon",
        "Torch",
        "Sputnik"
    };

    // Separator glyphs windows emits in real browser window titles — em-dash and en-dash show up in
    // page-titled tabs in the same way regular hyphens do. `" - "` up front is the dominant shape; the
    // last two variants keep the matcher robust against customers who paste their own unicode dash.
    private static readonly string[] TitleSeparators = { " - ", " — ", " – " };

    /// <summary>
    /// The exe name must include ".exe"; matching ignores case.
    /// </summary>
    public static bool IsBrowserExe(string exeName) =>
        !string.IsNullOrWhiteSpace(exeName) && BrowserExes.Contains(exeName);

    /// <summary>
    /// Given a full window title such as "Pull requests - example-project - Google Chrome" (or "- Firefox", "- Brave"), return
    /// the current tab title ("Pull requests - example-project"). Anything else is returned unchanged.
    /// </summary>
    public static string CleanPageTitle(string rawTitle)
    {
        var cleaned = rawTitle.Trim();
        if (cleaned.Length == 0) return "";

        // The suffix loop is outer, so list order decides the match: a longer name must stay
        // before its shorter form.
        foreach (var suffix in BrowserTitleSuffixes)
        {
            foreach (var separator in TitleSeparators)
            {
                var needle = separator + suffix;
                // Only a suffix preceded by one of the separators counts, so a title that merely
                // ends in "Arc" or "Edge" inside a word is kept.
                if (cleaned.EndsWith(needle, System.StringComparison.OrdinalIgnoreCase))
                {
                    // Strips only the first matching tail; a title such as "X - Chrome - Google
                    // Chrome" keeps its inner part.
                    return cleaned[..^needle.Length].Trim();
                }
            }
        }
        return cleaned;
    }
}
