/*
 * Applies the Windows 11 skin that matches the app's current theme to a checkout dialog.
 * AppTheme.Dark maps to the dark skin, and every other value maps to the light skin.
 */
using System.Windows;

using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.Theme;
using Calritix.Platform.Membership.Ui;

using Syncfusion.SfSkinManager;

namespace Calritix.Bvas.Ui.Activation;

public sealed class BvasCheckoutDialogThemeApplier : ICheckoutDialogThemeApplier
{
	private readonly IThemeManager themeManager;

	public BvasCheckoutDialogThemeApplier(IThemeManager themeManager)
	{
		this.themeManager = themeManager;
	}

	public void Apply(Window dialog)
	{
		var themeName = themeManager.CurrentTheme == AppTheme.Dark ? "Windows11Dark" : "Windows11Light";
		SfSkinManager.SetTheme(dialog, new Theme(themeName));
	}
}
