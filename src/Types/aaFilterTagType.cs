namespace ElleLix.AFCommonTypes
{
    /// <summary>Tag type of a tag filter; the names are the REST service's tag types.</summary>
    public enum aaFilterTagType
    {
        All,
        Analog,
        Discrete,
        String,
        Event
    }
}
