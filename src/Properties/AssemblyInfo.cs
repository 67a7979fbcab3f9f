using System.Windows;

// The default styles of CircularProgressBar and EllipsizingTextBlock are in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
