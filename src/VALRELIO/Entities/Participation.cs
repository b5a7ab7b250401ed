using System.ComponentModel.DataAnnotations.Schema;

namespace VALRELIO.Entities;

public class Participation : BaseEntity
{

    /// <summary>
    /// Offering this participation refers to
    /// </summary>
    public int OfferingId { get; set; }

    /// <summary>
    /// Offering (nav)
    /// </summary>
    public virtual Offering Offering { get; set; }

    /// <summary>
    /// Student 
    /// </summary>
    [Column("Student_Id")]
    public int StudentId { get; set; }

    /// <summary>
    /// Student (nav)
    /// </summary>
    public virtual Student Student { get; set; }
}
