/*
 * Encodes a wish rank: None is 0, then FirstWish to ThirdWish as 1–3.
 */
namespace VALRELIO.Helpers
{
    public enum OfferingWishRelation
    {
        None = 0,
        FirstWish,
        SecondWish,
        ThirdWish
    }
}
