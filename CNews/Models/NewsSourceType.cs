/*
 * Defines a two-member enum; with no explicit values, SixPark is 0 and WenxueCity is 1.
 */
namespace CNews.Models
{
    public enum NewsSourceType
    {
        SixPark,
        WenxueCity
    }
}
