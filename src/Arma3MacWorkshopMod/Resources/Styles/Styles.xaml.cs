namespace Arma3MacWorkshopManager.Resources.Styles
{
    [XamlFilePath("Resources/Styles/Styles.xaml")]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Styles : ResourceDictionary
    {
        public Styles()
        {
            this.InitializeComponent();
        }
    }
}
