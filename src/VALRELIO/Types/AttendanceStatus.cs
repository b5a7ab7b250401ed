/*
 * Attendance states, serialized to JSON as member names, with German labels in Description
 * attributes.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace VALRELIO.Types;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AttendanceStatus
{
    [Description("Anwesend")]
    PRESENT,
    [Description("Abwesend")]
    ABSENT,
    [Description("Abgeholt")]
    PICKED_UP,
}
