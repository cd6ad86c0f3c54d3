namespace ElleLix.HistClient.Database
{
    /// <summary>Interpolation type of a tag (the historian's codes).</summary>
    public enum aaInterpolationType
    {
        Stepped = 0,
        Stairstep = 0,
        Linear = 1,
        ApplicationSetting = 2,
        ServerDefault = 3
    }
}
