using System.Collections.Generic;
using System.Linq;

namespace VALRELIO.Config
{
    /// <summary>
    /// Zentrale Definition aller Themes mit ihren Farben
    /// </summary>
    public static class ThemeDefinitions
    {
        /// <summary>
        /// Alle verfügbaren Themes mit ihren Farben
        /// </summary>
        public static readonly Dictionary<AppTheme, ThemePalette> Themes = new()
        {
            [AppTheme.OceanBlue] = new ThemePalette(
                "Ocean Blue",
                "Professionelles Ozean-Blau - Das bewährte GTP Design",
                "#2E9DE6", // Primary - Hellblau
                "#42A5F5", // Light
                "#1976D2", // Dark
                "#2ACACD", // SupportColor - Türkis
                "#7370E3", // InformationColor - Lila
                "Solid_Water" // DefaultIcon
            ),

            [AppTheme.VibrantPurple] = new ThemePalette(
                "Vibrant Purple",
                "Kreatives Lila - Für Inspiration und Kreativität",
                "#8E44AD", // Primary - Lila
                "#A569BD", // Light
                "#6C3483", // Dark
                "#1ABC9C", // SupportColor - Türkis
                "#3498DB", // InformationColor - Blau
                "Solid_Crown" // DefaultIcon
            ),

            [AppTheme.FreshGreen] = new ThemePalette(
                "Fresh Green",
                "Natürliches Grün - Beruhigend und erfrischend",
                "#27AE60", // Primary - Grün
                "#52C785", // Light
                "#1E8B4D", // Dark
                "#F39C12", // SupportColor - Orange
                "#3498DB", // InformationColor - Blau
                "Solid_Leaf" // DefaultIcon
            ),

            [AppTheme.SunsetOrange] = new ThemePalette(
                "Sunset Orange",
                "Sonniges Orange - Energetisch und warm",
                "#E67E22", // Primary - Orange
                "#EB984E", // Light
                "#CA6F1E", // Dark
                "#1ABC9C", // SupportColor - Türkis
                "#8E44AD", // InformationColor - Lila
                "Solid_Sun" // DefaultIcon
            ),

            [AppTheme.RosePink] = new ThemePalette(
                "Rose Pink",
                "Elegantes Rosa - Sanft und freundlich",
                "#E91E63", // Primary - Rosa
                "#F06292", // Light
                "#C2185B", // Dark
                "#FF9800", // SupportColor - Orange
                "#9C27B0", // InformationColor - Lila
                "Solid_Heart" // DefaultIcon
            ),

            [AppTheme.SoftRose] = new ThemePalette(
                "Soft Rose",
                "Sanftes Rosa - Elegant und zurückhaltend",
                "#FF8A9A", // Primary - Soft Rosa
                "#FFA5B2", // Light
                "#E67A8A", // Dark
                "#FFB74D", // SupportColor - Orange
                "#BA68C8", // InformationColor - Helles Lila
                "Solid_Flower" // DefaultIcon
            ),

            [AppTheme.DeepOcean] = new ThemePalette(
                "Deep Ocean",
                "Tiefes Ozean-Blau - Mystisch und beruhigend",
                "#006064", // Primary
                "#00838F", // Light
                "#004D40", // Dark
                "#00BCD4", // SupportColor
                "#4DD0E1", // InformationColor
                "Solid_Water" // DefaultIcon
            ),

            [AppTheme.RadiantYellow] = new ThemePalette(
                "Radiant Yellow",
                "Strahlendes Gelb - Fröhlich und lebhaft",
                "#F1C40F", // Primary
                "#F7DC6F", // Light
                "#B7950B", // Dark
                "#E67E22", // SupportColor
                "#2E9DE6", // InformationColor
                "Solid_Star" // DefaultIcon
            ),

            [AppTheme.MysticIndigo] = new ThemePalette(
                "Mystic Indigo",
                "Tiefes Indigo - Geheimnisvoll und elegant",
                "#4B0082", // Primary
                "#7F00FF", // Light
                "#2E0854", // Dark
                "#00FFFF", // SupportColor
                "#FFD700", // InformationColor
                "Solid_Gem" // DefaultIcon
            )
        };

        /// <summary>
        /// Holt eine Palette für ein bestimmtes Theme
        /// </summary>
        public static ThemePalette GetPalette(AppTheme theme)
        {
            return Themes.TryGetValue(theme, out var palette) ? palette : Themes[AppTheme.OceanBlue];
        }

        /// <summary>
        /// Holt alle verfügbaren Themes mit ihren Beschreibungen
        /// </summary>
        public static List<(AppTheme Theme, ThemePalette Palette)> GetAllThemes()
        {
            return Themes.Select(kvp => (kvp.Key, kvp.Value)).ToList();
        }
    }
}
