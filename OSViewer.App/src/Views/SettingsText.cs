/*
 * Turns settings values and live-subtitle failures into display strings, mostly by looking up keys
 * through Loc.Get. The helpers keep no state, so they can be called in any order.
 */
using System;
using OSViewer.App.Services;
using OSViewer.Ai;
using OSViewer.Core.Domain;

namespace OSViewer.App.Views;

public static class SettingsText
{
    /// <summary>
    /// Only the self-hosted vendor uses a looked-up string; other listed vendors keep fixed names,
    /// and unlisted values fall back to their enum name.
    /// </summary>
    public static string Vendor(AiVendor vendor) => vendor switch
    {
        AiVendor.SelfHosted => Loc.Get("live_vendor_self_hosted"),
        AiVendor.OpenAi => "OpenAI",
        AiVendor.Claude => "Claude",
        AiVendor.Gemini => "Gemini",
        AiVendor.Grok => "Grok",
        _ => vendor.ToString()
    };

    public static string LiveError(Exception error)
    {
        // Checked before classification, and one level deep, so an insecure-connection error
        // wrapped once still gets its own message.
        if (error is AiInsecureConnectionException
            || error.InnerException is AiInsecureConnectionException)
            return Loc.Get("pc_settings_live_error_insecure");
        var classified = LiveSubtitleError.Classify(error);
        // The Http kind shows the raw status, so 503 reads "HTTP 503"; unlisted kinds show the
        // exception's type name.
        return classified.Kind switch
        {
            LiveSubtitleErrorKind.AudioNotSupported => Loc.Get("live_subtitles_error_no_audio"),
            LiveSubtitleErrorKind.Unauthorized => Loc.Get("live_subtitles_error_key"),
            LiveSubtitleErrorKind.NotFound => Loc.Get("live_subtitles_error_not_found"),
            LiveSubtitleErrorKind.RateLimited => Loc.Get("live_subtitles_error_limit"),
            LiveSubtitleErrorKind.Http => $"HTTP {classified.Status}",
            LiveSubtitleErrorKind.Timeout => Loc.Get("live_subtitles_error_timeout"),
            LiveSubtitleErrorKind.Network => Loc.Get("live_subtitles_error_network"),
            _ => error.GetType().Name
        };
    }

    /// <summary>
    /// Any mode other than OneStep gets the two-step text.
    /// </summary>
    public static string Mode(LiveSubtitleMode mode) =>
        Loc.Get(mode == LiveSubtitleMode.OneStep ? "live_mode_one_step" : "live_mode_two_step");

    public static string OnOff(bool value) => Loc.Get(value ? "on" : "off");
}
