namespace ElleLix.AFCommonTypes
{
    /// <summary>Raw type of an analog tag.</summary>
    public enum aaAnalogRawType
    {
        Float,
        Double,
        Integer
    }
}
