/*
 * Backs a XAML-compiled resource dictionary whose constructor loads the styles from its markup.
 */
namespace Arma3MacWorkshopManager.Resources.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Styles : ResourceDictionary
    {
        public Styles()
        {
            // Without this call, the dictionary holds none of the markup's resources.
            this.InitializeComponent();
        }
    }
}
