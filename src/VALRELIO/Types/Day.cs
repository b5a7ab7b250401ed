/*
 * Lists weekdays Monday to Friday, each labeled in German via a Description attribute.
 */
using System.ComponentModel;

namespace VALRELIO.Types;

public enum Day
{
    [Description("Montag")]
    MONDAY,
    [Description("Dienstag")]
    TUESDAY,
    [Description("Mittwoch")]
    WEDNESDAY,
    [Description("Donnerstag")]
    THURSDAY,
    [Description("Freitag")]
    FRIDAY,
}
