/*
 * Offering kinds with German Description labels; JSON stores member names, so renaming one changes
 * serialized text.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace VALRELIO.Types;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OfferingType
{
    [Description("Betreuung")]
    GROUP_UNTIL_13,
    [Description("Mittagessen")]
    LUNCH,
    [Description("Lernzeit")]
    LEARN_TIME,
    [Description("AG-Angebot")]
    AG
}
