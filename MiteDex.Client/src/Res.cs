using System.Windows;
using System.Windows.Media;

namespace MiteDex.Client;

/// <summary>Zugriff auf Theme-Farben aus ViewModels (Code-Behind) heraus.</summary>
internal static class Res
{
    /// <summary>
    /// Returns null for a missing key and throws if the resource is not a Brush.
    /// </summary>
    public static Brush B(string key) => (Brush)Application.Current.Resources[key];
}
