using System.Windows;

// Стиль окон (DefaultStyleKey = typeof(MainWindow)) берется из Themes/Generic.xaml этой сборки
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
