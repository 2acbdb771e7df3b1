/*
 * Sets the shell as the main page and, on each system theme change, copies the new theme into the
 * user theme so the app follows it.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;

namespace Arma3MacWorkshopManager;

public partial class App : Application
{
	public App()
	{
		InitializeComponent();

		if (Application.Current is not null)
		{
			Application.Current.RequestedThemeChanged += App_RequestedThemeChanged;
		}

		MainPage = new AppShell();
	}

	private void App_RequestedThemeChanged(object s, AppThemeChangedEventArgs e)
	{
		// A null event argument leaves the current theme unchanged.
		if (e is null) return;
		var theme = e.RequestedTheme;
		if (Application.Current is not null)
		{
			Application.Current.UserAppTheme = theme;
		}
	}
}
