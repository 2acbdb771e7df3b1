/*
 * Mac Catalyst app delegate that builds the app through MauiProgram.CreateMauiApp.
 */
using Foundation;

namespace Arma3MacWorkshopManager;

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
