using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VALRELIO.Entities;

/// <summary>
/// Enthält die anpassbaren Labels für die verschiedenen OfferingTypes.
/// </summary>
[Serializable]
[Table("OfferingTypeLabels")]
public class OfferingTypeLabels : BaseEntity
{
    /// <summary>
    /// Label für GroupUntil13 (Betreuung)
    /// </summary>
    [MaxLength(100)]
    [Required]
    public string GroupUntil13Label { get; set; }
    
    /// <summary>
    /// Label für Lunch (Mittagessen)
    /// </summary>
    [MaxLength(100)]
    [Required]
    public string LunchLabel { get; set; }
    
    /// <summary>
    /// Label für LearnTime (Lernzeiten)
    /// </summary>
    [MaxLength(100)]
    [Required]
    public string LearnTimeLabel { get; set; }
    
    /// <summary>
    /// Label für AG (AG-Angebot)
    /// </summary>
    [MaxLength(100)]
    [Required]
    public string AgLabel { get; set; }
    
    /// <summary>
    /// Zeitstempel der letzten Änderung
    /// </summary>
    public DateTime LastUpdated { get; set; }
    
    /// <summary>
    /// Markiert diese Konfiguration als die primäre
    /// </summary>
    public bool IsPrimary { get; set; }
    
    /// <summary>
    /// Konstruktor mit Standard-Werten
    /// </summary>
    public OfferingTypeLabels() : base()
    {
        GroupUntil13Label = "Betreuung";
        LunchLabel = "Mittagessen";
        LearnTimeLabel = "Lernzeit";
        AgLabel = "AG-Angebot";
        LastUpdated = DateTime.Now;
        IsPrimary = true;
    }
}
