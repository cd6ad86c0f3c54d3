namespace ElleLix.AFCommonTypes
{
    /// <summary>Retrieval mode; the names are sent to the REST service as they are.</summary>
    public enum aaRetrievalMode
    {
        Cyclic,
        Delta,
        Trend,
        Average,
        Minimum,
        Maximum,
        PlotAll,
        Range,
        Integral,
        BestFit,
        Slope,
        Minutes
    }
}
