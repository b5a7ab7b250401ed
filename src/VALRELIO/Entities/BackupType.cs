/*
 * Marks a backup as manual or automatic; Manual equals zero, the enum default.
 */
namespace VALRELIO.Entities
{
    public enum BackupType
    {
        Manual,
        Automatic
    }
}
