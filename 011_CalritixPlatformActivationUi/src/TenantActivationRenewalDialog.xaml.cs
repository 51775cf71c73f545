/*
 * Chromeless window that hosts the injected renewal control and applies dialog options: the title
 * bar brush follows a resource key, and the icon and its visibility come from the options. The
 * close button handler simply closes the window.
 */
using System.Windows;
using System.Windows.Media;
using Syncfusion.Windows.Shared;

namespace Calritix.Platform.Activation.Ui;

public partial class TenantActivationRenewalDialog : ChromelessWindow
{
	public static readonly DependencyProperty TitleBarBrushProperty = DependencyProperty.Register(nameof(TitleBarBrush), typeof(Brush), typeof(TenantActivationRenewalDialog), new PropertyMetadata(null));

	public Brush? TitleBarBrush
	{
		get
		{
			return (Brush)GetValue(TitleBarBrushProperty);
		}
		set
		{
			SetValue(TitleBarBrushProperty, value);
		}
	}

	public TenantActivationRenewalDialog(TenantActivationRenewalControl renewalControl, TenantActivationRenewalDialogOptions options)
	{
		InitializeComponent();
		RenewalHost.Content = renewalControl;
		// A resource reference rather than a one-time lookup, so the brush follows later changes
		// to that resource.
		SetResourceReference(TitleBarBrushProperty, options.TitleBarBrushResourceKey);
		// A null icon leaves the window's default icon in place.
		if (options.Icon is not null)
		{
			base.Icon = options.Icon;
		}
		base.ShowIcon = options.ShowIcon;
	}

	private void OnCloseClick(object sender, RoutedEventArgs e)
	{
		Close();
	}
}
