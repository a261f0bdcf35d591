namespace EdgeBrokerNMHostInProc
{
    /// <summary>
    /// The part of App that the XAML compiler generates from App.xaml.
    /// </summary>
    public sealed partial class App
    {
        public void InitializeComponent()
        {
            // App.xaml declares no resources, so there is nothing to load.
        }
    }
}
