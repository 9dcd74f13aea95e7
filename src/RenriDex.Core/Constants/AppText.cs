/*
 * Looks up launcher texts by key in a fixed table with ordinal key matching, and fills numbered
 * placeholders using invariant-culture formatting.
 */
using System.Globalization;

namespace RenriDex.Core.Constants;

/// <summary>The launcher's user texts by key; <see cref="Format"/> fills a text's numbered placeholders.</summary>
public static class AppText
{
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        ["runtime.must_be_online_to_install_new_mods"] = "برای نصب ماد تازه باید آنلاین باشید.",
        ["runtime.mod_was_not_found"] = "این ماد دیگر برای این محصول در دسترس نیست.",
        ["runtime.selected_mod_is_locked"] = "این ماد قفل است؛ ابتدا آن را تهیه کنید.",
        ["runtime.install_base_before_mods"] = "ابتدا خود بازی را نصب کنید، سپس ماد را.",
        ["runtime.install"] = "نصب ماد",
        ["runtime.download_dir"] = "_internal",
        ["runtime.permanent_mod_ready"] = "ماد دائمی {0} نسخهٔ {1} با {2} فایل در {3} جای گرفت.",
        ["storage.installed"] = "نصب‌شده",
    };

    /// <summary>
    /// An unknown key comes back as itself: Get("missing.key") returns "missing.key". A missing
    /// text therefore shows its key instead of failing.
    /// </summary>
    public static string Get(string key) => Texts.TryGetValue(key, out var text) ? text : key;

    /// <summary>
    /// Numbers format the same on every machine. runtime.permanent_mod_ready needs four arguments
    /// for {0} to {3}; with fewer, string.Format throws FormatException.
    /// </summary>
    public static string Format(string key, params object[] args) => string.Format(CultureInfo.InvariantCulture, Get(key), args);
}
