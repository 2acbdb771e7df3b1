/*
 * Button subclass with a ShowActivityIndicator flag that has no logic attached.
 */
namespace Arma3MacWorkshopManager;

public class ButtonVM2 : Button
{
	public bool ShowActivityIndicator { get; set; }
}
