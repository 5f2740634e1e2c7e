namespace Scribe0_WinUI_App.Settings;

using System.Windows.Media;
using Scribe0.Models;

/// <summary>
/// The font family behind each <see cref="FontDesign"/>, with a Windows fallback after each
/// preferred face.
/// </summary>
public static class FontDesignResolver
{
    private static readonly FontFamily DefaultFamily = new("Segoe UI");
    private static readonly FontFamily RoundedFamily = new("Segoe UI Variable Display, Segoe UI");
    private static readonly FontFamily SerifFamily = new("Georgia, Cambria, Times New Roman");
    private static readonly FontFamily MonospacedFamily = new("Cascadia Mono, Consolas, Courier New");

    public static FontFamily Resolve(FontDesign design) => design switch
    {
        FontDesign.Rounded => RoundedFamily,
        FontDesign.Serif => SerifFamily,
        FontDesign.Monospaced => MonospacedFamily,
        _ => DefaultFamily
    };
}
