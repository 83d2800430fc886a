// App's generated half: what the XAML compiler writes for App.xaml (App.g.i.cs, XamlTypeInfo.g.cs and
// the generated Main). App.xaml ships as content and is loaded at start.
namespace BrilaVan.Windows
{
    partial class App : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private bool _contentLoaded;
        private readonly global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider _controlsMetadata = new();

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider.Initialize();
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///App.xaml"));
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type) => _controlsMetadata.GetXamlType(type);
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName) => _controlsMetadata.GetXamlType(fullName);
        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions() => _controlsMetadata.GetXmlnsDefinitions();

        [global::System.STAThread]
        static void Main(string[] args)
        {
            global::WinRT.ComWrappersSupport.InitializeComWrappers();
            global::Microsoft.UI.Xaml.Application.Start(_ =>
            {
                var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                    global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
                global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
                new App();
            });
        }
    }
}
