/*
 * Mac Catalyst entry point that starts UIKit with AppDelegate as delegate.
 */
using UIKit;

namespace Arma3MacWorkshopManager;

public class Program
{
	static void Main(string[] args)
	{
		UIApplication.Main(args, null, typeof(AppDelegate));
	}
}
