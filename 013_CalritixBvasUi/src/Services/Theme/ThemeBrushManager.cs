/*
 * Switches the application's shared colour brushes between a dark and a light palette by writing
 * new SolidColorBrush instances into Application.Current.Resources under fixed keys. Update takes
 * one of two branches that set the same keys, so each call fully replaces what the other branch
 * wrote. It then points four alias keys at brushes it has just written. Elements that look up
 * these keys through DynamicResource repaint when an entry is replaced, while lookups that
 * resolved once, such as StaticResource, keep the old brush. ThemeManager calls it after it
 * switches the Syncfusion skin.
 */
using System.Windows;
using System.Windows.Media;

namespace Calritix.Bvas.Ui.Services.Theme;

internal static class ThemeBrushManager
{
    /// <summary>
    /// Rebuilds every themed brush on each call: true selects the dark palette and false the light
    /// one. Application.Current must already exist, because its Resources are read without a null
    /// check. The new brushes are not frozen, so they stay tied to the thread that made this call.
    /// </summary>
    public static void Update(bool dark)
    {
        var resources = System.Windows.Application.Current.Resources;
        // Each assignment creates a new brush rather than changing the Color of the existing one,
        // so code that holds a reference to the old brush object keeps the old colour.
        if (dark)
        {
            // In the dark palette, text runs from near-white primary (250,250,250) down through
            // secondary, muted and disabled shades, so each lower emphasis sits closer to the dark
            // backgrounds.
            resources["PrimaryTextBrush"] = new SolidColorBrush(Color.FromRgb(250, 250, 250));
            resources["SecondaryTextBrush"] = new SolidColorBrush(Color.FromRgb(199, 199, 204));
            resources["MutedTextBrush"] = new SolidColorBrush(Color.FromRgb(138, 138, 145));
            resources["DisabledTextBrush"] = new SolidColorBrush(Color.FromRgb(102, 102, 108));
            resources["BorderBrush"] = new SolidColorBrush(Color.FromRgb(52, 52, 58));
            resources["DividerBrush"] = new SolidColorBrush(Color.FromRgb(44, 44, 50));
            // AccentBrush and AccentPressedBrush have the same values in both palettes. Only
            // AccentHoverBrush changes, and here it is a dark tint (30,58,95).
            resources["AccentBrush"] = new SolidColorBrush(Color.FromRgb(59, 130, 246));
            resources["AccentHoverBrush"] = new SolidColorBrush(Color.FromRgb(30, 58, 95));
            resources["AccentPressedBrush"] = new SolidColorBrush(Color.FromRgb(37, 108, 229));
            resources["ContentBackground"] = new SolidColorBrush(Color.FromRgb(33, 33, 38));
            resources["ContentForeground"] = new SolidColorBrush(Color.FromRgb(250, 250, 250));
            // Background layers go from the darkest app and window fill (13,13,15) up through the
            // sidebar (20), header (26), dialog (30), card (33) and popup (34) surfaces.
            resources["AppBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(13, 13, 15));
            resources["WindowBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(13, 13, 15));
            resources["SidebarBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(20, 20, 22));
            resources["HeaderBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(26, 26, 29));
            resources["DialogBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(30, 30, 34));
            resources["CardBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(33, 33, 38));
            resources["PopupBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(34, 34, 38));
            resources["ControlBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(24, 24, 28));
            resources["ControlBorderBrush"] = new SolidColorBrush(Color.FromRgb(57, 57, 64));
            // SurfaceBrush, SurfaceAltBrush and the disabled pair use greys with equal channels,
            // unlike the backgrounds above, which carry a slightly higher blue channel.
            resources["SurfaceBrush"] = new SolidColorBrush(Color.FromRgb(26, 26, 26));
            resources["SurfaceAltBrush"] = new SolidColorBrush(Color.FromRgb(36, 36, 36));
            resources["DisabledBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(42, 42, 42));
            resources["DisabledForegroundBrush"] = new SolidColorBrush(Color.FromRgb(119, 119, 119));
            resources["HoverBrush"] = new SolidColorBrush(Color.FromRgb(43, 43, 49));
            resources["PressedBrush"] = new SolidColorBrush(Color.FromRgb(56, 56, 64));
            resources["SelectedBrush"] = new SolidColorBrush(Color.FromRgb(48, 56, 74));
            resources["RowHoverBrush"] = new SolidColorBrush(Color.FromRgb(42, 42, 47));
            resources["RowSelectedBrush"] = new SolidColorBrush(Color.FromRgb(48, 56, 74));
            resources["GridLineBrush"] = new SolidColorBrush(Color.FromRgb(48, 48, 52));
            // The four status brushes (danger, success, warning and info) are identical in both
            // branches. Only their banner variants below depend on the theme.
            resources["DangerBrush"] = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            resources["SuccessBrush"] = new SolidColorBrush(Color.FromRgb(22, 163, 74));
            resources["WarningBrush"] = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            resources["InfoBrush"] = new SolidColorBrush(Color.FromRgb(56, 189, 248));
            resources["StepInactiveBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(43, 43, 49));
            resources["StepInactiveTextBrush"] = new SolidColorBrush(Color.FromRgb(156, 163, 175));
            resources["WizardHeaderTitleForeground"] = new SolidColorBrush(Color.FromRgb(250, 250, 250));
            resources["WizardHeaderDescriptionForeground"] = new SolidColorBrush(Color.FromRgb(156, 163, 175));
            // Each banner triple pairs a very dark tinted background with a mid-tone border and
            // bright text. For success these are 15,46,28, then 31,92,58, then 74,222,128.
            resources["SuccessBannerBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(15, 46, 28));
            resources["SuccessBannerBorderBrush"] = new SolidColorBrush(Color.FromRgb(31, 92, 58));
            resources["SuccessBannerTextBrush"] = new SolidColorBrush(Color.FromRgb(74, 222, 128));
            resources["DangerBannerBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(58, 22, 22));
            resources["DangerBannerBorderBrush"] = new SolidColorBrush(Color.FromRgb(122, 46, 46));
            resources["DangerBannerTextBrush"] = new SolidColorBrush(Color.FromRgb(248, 113, 113));
        }
        else
        {
            // The light palette sets the same keys as the dark one, one for one. Text now darkens
            // toward primary (30,30,30), and the backgrounds sit near white.
            resources["PrimaryTextBrush"] = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            resources["SecondaryTextBrush"] = new SolidColorBrush(Color.FromRgb(95, 99, 105));
            resources["MutedTextBrush"] = new SolidColorBrush(Color.FromRgb(151, 151, 157));
            resources["DisabledTextBrush"] = new SolidColorBrush(Color.FromRgb(176, 176, 176));
            resources["BorderBrush"] = new SolidColorBrush(Color.FromRgb(220, 223, 227));
            resources["DividerBrush"] = new SolidColorBrush(Color.FromRgb(234, 234, 236));
            resources["AccentBrush"] = new SolidColorBrush(Color.FromRgb(59, 130, 246));
            // Here AccentHoverBrush is a pale tint (235,243,251) rather than a shade of
            // AccentBrush, matching the dark tint the dark branch uses.
            resources["AccentHoverBrush"] = new SolidColorBrush(Color.FromRgb(235, 243, 251));
            resources["AccentPressedBrush"] = new SolidColorBrush(Color.FromRgb(37, 108, 229));
            // The content, dialog, card, popup and surface backgrounds are pure white, so the
            // off-white app and window fill (245,246,248) and the borders are what set panels
            // apart.
            resources["ContentBackground"] = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            resources["ContentForeground"] = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            resources["AppBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(245, 246, 248));
            resources["WindowBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(245, 246, 248));
            resources["SidebarBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(252, 252, 253));
            resources["HeaderBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(249, 249, 250));
            resources["DialogBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            resources["CardBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            resources["PopupBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            resources["ControlBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(243, 243, 243));
            resources["ControlBorderBrush"] = new SolidColorBrush(Color.FromRgb(214, 214, 214));
            resources["SurfaceBrush"] = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            resources["SurfaceAltBrush"] = new SolidColorBrush(Color.FromRgb(250, 250, 250));
            resources["DisabledBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(240, 240, 240));
            resources["DisabledForegroundBrush"] = new SolidColorBrush(Color.FromRgb(154, 154, 154));
            resources["HoverBrush"] = new SolidColorBrush(Color.FromRgb(240, 244, 250));
            resources["PressedBrush"] = new SolidColorBrush(Color.FromRgb(217, 233, 255));
            resources["SelectedBrush"] = new SolidColorBrush(Color.FromRgb(231, 241, 255));
            resources["RowHoverBrush"] = new SolidColorBrush(Color.FromRgb(247, 249, 252));
            resources["RowSelectedBrush"] = new SolidColorBrush(Color.FromRgb(231, 241, 255));
            resources["GridLineBrush"] = new SolidColorBrush(Color.FromRgb(234, 234, 234));
            resources["DangerBrush"] = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            resources["SuccessBrush"] = new SolidColorBrush(Color.FromRgb(22, 163, 74));
            resources["WarningBrush"] = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            resources["InfoBrush"] = new SolidColorBrush(Color.FromRgb(56, 189, 248));
            resources["StepInactiveBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(243, 244, 246));
            resources["StepInactiveTextBrush"] = new SolidColorBrush(Color.FromRgb(107, 114, 128));
            resources["WizardHeaderTitleForeground"] = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            resources["WizardHeaderDescriptionForeground"] = new SolidColorBrush(Color.FromRgb(95, 99, 105));
            // The banner colours reverse the dark scheme, with a pale background, a soft border
            // and dark saturated text. For danger these are 254,242,242, then 252,165,165, then
            // 153,27,27.
            resources["SuccessBannerBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(240, 253, 244));
            resources["SuccessBannerBorderBrush"] = new SolidColorBrush(Color.FromRgb(134, 239, 172));
            resources["SuccessBannerTextBrush"] = new SolidColorBrush(Color.FromRgb(22, 101, 52));
            resources["DangerBannerBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(254, 242, 242));
            resources["DangerBannerBorderBrush"] = new SolidColorBrush(Color.FromRgb(252, 165, 165));
            resources["DangerBannerTextBrush"] = new SolidColorBrush(Color.FromRgb(153, 27, 27));
        }

        // The aliases run after the branch so that they copy the brushes just written. They hold
        // the same object, not a copy: after Update(true), TextBrush and PrimaryTextBrush are one
        // 250,250,250 instance. Moving these lines earlier would alias the previous theme's
        // brushes, or null on the first call if the keys were not already defined.
        resources["TextBrush"] = resources["PrimaryTextBrush"];
        // RegionBrush and ContentBackgroundBrush both resolve to the card brush, and
        // ShellBackgroundBrush resolves to the header brush. A later write to only the source key
        // does not update them.
        resources["RegionBrush"] = resources["CardBackgroundBrush"];
        resources["ContentBackgroundBrush"] = resources["CardBackgroundBrush"];
        resources["ShellBackgroundBrush"] = resources["HeaderBackgroundBrush"];
    }
}
