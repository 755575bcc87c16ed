/*
 * Tells WPF that the default styles keyed to this assembly's own controls live in
 * Themes/Generic.xaml here.
 */
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
