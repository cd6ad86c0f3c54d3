namespace ElleLix.HistClient.Database
{
    /// <summary>Server type; the numbers are the SERVER_TYPE values of servers.xml.</summary>
    public enum aaServerType
    {
        AppServer = 0,
        ServerTypeInprocInstance = 0,
        Default = 1,
        ServerTypeHTTPS = 1,
        Unknown = 2,
        ServerTypeLTS = 2,
        DasLGHSWS = 3,
        ServerTypeSOFE = 3,
        LogicLGH = 3
    }
}
