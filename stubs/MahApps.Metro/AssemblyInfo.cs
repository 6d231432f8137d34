// Stand-in for MahApps.Metro (not served by NuGet here): only what Britetec uses.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
