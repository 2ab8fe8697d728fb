/*
 * Names the aggregate the histogram uses; default(HistogramMode) is Average.
 */
namespace BelteRio.Models
{
    public enum HistogramMode
    {
        Average,
        Minimum,
        Maximum,
        HitCount
    }
}
