/*
 * Names the selectable color themes, each mapped to a palette, and a light-or-dark mode.
 */
namespace VALRELIO.Config
{
    public enum AppTheme
    {
        OceanBlue,
        VibrantPurple,
        FreshGreen,
        SunsetOrange,
        RosePink,
        SoftRose,
        DeepOcean,
        RadiantYellow,
        MysticIndigo
    }

    public enum ThemeMode
    {
        Light,
        Dark
    }
}
