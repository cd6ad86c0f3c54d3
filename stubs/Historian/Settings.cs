// Stand-in for the historian's servers (its SQL Server database Runtime and its HTTP services), for tests
// and the example; not part of the library. This file: the command-line options.
namespace Historian;

/// <summary>The stand-in's options, from its command line.</summary>
public sealed class Settings
{
    /// <summary>--tds-port N: the TDS (SQL Server) port on 127.0.0.1.</summary>
    public int TdsPort { get; set; } = 14330;
    /// <summary>--http-port N: the HTTP port on 127.0.0.1.</summary>
    public int HttpPort { get; set; } = 8580;
    /// <summary>--data PATH: the data file.</summary>
    public string DataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "runtime-data.json");
    /// <summary>--cert-dir PATH: where the localhost certificate is kept.</summary>
    public string CertDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".histclient-standin");
    /// <summary>--system-version 17,1,0,0: overrides the SystemVersion and HistorianVersion parameters.</summary>
    public string SystemVersion { get; set; }
    /// <summary>--without-objects a,b: these database objects start missing.</summary>
    public List<string> WithoutObjects { get; set; } = new List<string>();
    /// <summary>--without-parameter NAME: this system parameter starts missing.</summary>
    public string WithoutParameter { get; set; }
    /// <summary>--partner NAME: what aaGetHistorianPartners returns (default none).</summary>
    public string Partner { get; set; }
    /// <summary>--page-size N: the REST page size.</summary>
    public int PageSize { get; set; } = 100;
    /// <summary>--unavailable: the REST service answers 503.</summary>
    public bool Unavailable { get; set; }
    /// <summary>--redirect-settings: the cloud settings answer 301 once.</summary>
    public bool RedirectSettings { get; set; }
    /// <summary>--settings-without-value: the cloud settings answer has no "Value".</summary>
    public bool SettingsWithoutValue { get; set; }

    public static Settings Parse(string[] args)
    {
        var settings = new Settings();
        for (int i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("Missing value of " + args[i]);
            switch (args[i])
            {
                case "--tds-port": settings.TdsPort = int.Parse(Next()); break;
                case "--http-port": settings.HttpPort = int.Parse(Next()); break;
                case "--data": settings.DataPath = Next(); break;
                case "--cert-dir": settings.CertDir = Next(); break;
                case "--system-version": settings.SystemVersion = Next(); break;
                case "--without-objects": settings.WithoutObjects.AddRange(Next().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)); break;
                case "--without-parameter": settings.WithoutParameter = Next(); break;
                case "--partner": settings.Partner = Next(); break;
                case "--page-size": settings.PageSize = int.Parse(Next()); break;
                case "--unavailable": settings.Unavailable = true; break;
                case "--redirect-settings": settings.RedirectSettings = true; break;
                case "--settings-without-value": settings.SettingsWithoutValue = true; break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }
        return settings;
    }

    /// <summary>Applies the options that change the data.</summary>
    public void ApplyTo(HistorianData data)
    {
        if (!string.IsNullOrEmpty(SystemVersion))
        {
            data.SystemParameters["SystemVersion"] = SystemVersion;
            data.SystemParameters["HistorianVersion"] = SystemVersion;
        }
        foreach (string name in WithoutObjects)
        {
            data.RemoveObject(name);
        }
        data.SystemParameters.Remove(WithoutParameter ?? string.Empty);
        if (!string.IsNullOrEmpty(Partner))
        {
            data.SystemParameters["HistorianPartner"] = Partner;
        }
    }
}
