/*
 * Shell page whose constructor only loads its layout from XAML.
 */
namespace Arma3MacWorkshopManager;

public partial class AppShell : Shell
{
	public AppShell()
	{
		InitializeComponent();
	}
}
