/*
 * Holds a named set of colour values and a preview icon key as a mutable object. The constructor
 * fills every property, and the colours are plain strings whose format nothing here checks.
 */
namespace VALRELIO.Config;

/// <summary>
/// Enthält eine vordefinierte Farbpalette für die gesamte Anwendung.
/// </summary>
public class ThemePalette
{
    public string Name { get; set; }
    public string Description { get; set; }

    public string PrimaryColor { get; set; }
    public string PrimaryLightColor { get; set; }
    public string PrimaryDarkColor { get; set; }
    public string AccentColor { get; set; }
    public string SecondaryColor { get; set; }

    /// <summary>Font-Awesome-solid-Schlüssel für die Palettenvorschau (z. B. Solid_Palette).</summary>
    public string IconPreview { get; set; }

    /// <summary>
    /// Assigns each argument to its property unchanged and accepts null. The public setters allow
    /// any value to be replaced after construction.
    /// </summary>
    public ThemePalette(
        string name,
        string description,
        string primary,
        string primaryLight,
        string primaryDark,
        string accent,
        string secondary,
        string iconPreview = "Solid_Palette")
    {
        Name = name;
        Description = description;
        PrimaryColor = primary;
        PrimaryLightColor = primaryLight;
        PrimaryDarkColor = primaryDark;
        AccentColor = accent;
        SecondaryColor = secondary;
        IconPreview = iconPreview;
    }
}
