using System;
using System.Linq;
using System.Reflection;

namespace Calritix.Platform.Common.Localization;

/// <summary>Helpers for displaying an enum value via the same <see cref="System.ComponentModel.DataAnnotations.DisplayAttribute"/>
/// convention used by XAML bindings.</summary>
public static class DisplayNameExtensions
{
    /// <summary>
    /// Falls back to the member name when the value has no DisplayAttribute or no name; combined
    /// flag values match no member and fall back too.
    /// </summary>
    public static string GetDisplayName(this Enum value)
        => value.GetType()
                .GetMember(value.ToString())
                .FirstOrDefault()
                ?.GetCustomAttribute<System.ComponentModel.DataAnnotations.DisplayAttribute>()
                ?.GetName() ?? value.ToString();
}
