// Stand-in for the historian's servers (its SQL Server database Runtime and its HTTP services), for tests
// and the example; not part of the library. This file: the data model and its loader (runtime-data.json).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Historian;

/// <summary>The stand-in's data, loaded from runtime-data.json; history and summaries are generated at load.
/// Times: samples, events and summaries are UTC; annotations are server local time (TimeZone).
/// Readers and writers lock SyncRoot.</summary>
public sealed class HistorianData
{
    private readonly Dictionary<string, int> m_objectIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    private int m_nextObjectId = 1000;

    /// <summary>@@SERVERNAME.</summary>
    public string ServerName { get; set; }
    /// <summary>SERVERPROPERTY('MachineName'); also the events' Provider_NodeName.</summary>
    public string MachineName { get; set; }
    public Dictionary<string, string> SystemParameters { get; set; }
    public Dictionary<string, string> RuntimeParameters { get; set; }
    public List<SqlLanguage> Languages { get; set; }
    public List<string> Databases { get; set; }
    /// <summary>The database objects (tables, views, procedures, functions) of Runtime that exist.</summary>
    public List<string> DatabaseObjects { get; set; }
    public TimeZoneSetting TimeZone { get; set; }
    public List<HistorianUser> Users { get; set; }
    public List<Dimension> Dimensions { get; set; }
    public List<EngineeringUnit> EngineeringUnits { get; set; }
    public List<UnitConversion> UnitConversions { get; set; }
    public List<Tag> Tags { get; set; }
    public List<SnapshotTag> SnapshotTags { get; set; }
    public List<LimitContext> Contexts { get; set; }
    public List<Limit> Limits { get; set; }
    public List<ServerComputer> IOServers { get; set; }
    public List<ServerComputer> StorageNodes { get; set; }
    public List<NamespaceEntry> PublicNamespace { get; set; }
    /// <summary>Private namespace entries; each belongs to the user of its UserKey.</summary>
    public List<NamespaceEntry> PrivateNamespace { get; set; }
    public List<HistoryRule> HistoryRules { get; set; }
    public List<HistorianEvent> Events { get; set; }
    public List<Annotation> Annotations { get; set; }
    public List<SummaryRule> SummaryRules { get; set; }

    /// <summary>Stored samples per tag name, ascending by time (generated from HistoryRules).</summary>
    [JsonIgnore] public Dictionary<string, List<Sample>> History { get; } = new Dictionary<string, List<Sample>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Summary rows (generated from SummaryRules).</summary>
    [JsonIgnore] public List<SummaryRow> Summaries { get; } = new List<SummaryRow>();
    [JsonIgnore] public object SyncRoot { get; } = new object();
    /// <summary>The server's time zone (TimeZone.RegistryName).</summary>
    [JsonIgnore] public TimeZoneInfo Zone { get; private set; }
    /// <summary>The server's local time now.</summary>
    [JsonIgnore] public DateTime LocalNow => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Zone);

    public static HistorianData Load(string path)
    {
        var options = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        HistorianData data = JsonSerializer.Deserialize<HistorianData>(File.ReadAllText(path), options);
        data.SystemParameters = new Dictionary<string, string>(data.SystemParameters, StringComparer.OrdinalIgnoreCase);
        data.RuntimeParameters = new Dictionary<string, string>(data.RuntimeParameters, StringComparer.OrdinalIgnoreCase);
        data.Zone = TimeZoneInfo.FindSystemTimeZoneById(data.TimeZone.RegistryName);
        foreach (string name in data.DatabaseObjects)
        {
            data.AddObject(name);
        }
        foreach (HistorianEvent e in data.Events)
        {
            e.Alarm_OriginationTime ??= e.EventTimeUtc;
            e.Provider_NodeName ??= data.MachineName;
        }
        foreach (HistoryRule rule in data.HistoryRules)
        {
            data.History[rule.TagName] = rule.Generate();
        }
        foreach (SummaryRule rule in data.SummaryRules)
        {
            for (int i = 0; i < rule.Count; i++)
            {
                data.Summaries.Add(new SummaryRow
                {
                    TagName = rule.TagName, CalcType = rule.CalcType, Frequency = rule.Frequency, SourceType = rule.SourceType,
                    Duration = rule.DurationSeconds, SummaryDate = rule.Start.AddSeconds((double)i * rule.DurationSeconds),
                    Value = rule.Value + i * rule.Step
                });
            }
        }
        return data;
    }

    public Tag FindTag(string name) => Tags.Find(t => string.Equals(t.TagName, name, StringComparison.OrdinalIgnoreCase));

    public EngineeringUnit FindUnit(string unit) => EngineeringUnits.Find(u => string.Equals(u.Unit, unit, StringComparison.OrdinalIgnoreCase));

    public HistorianUser FindUser(int userKey) => Users.Find(u => u.UserKey == userKey);

    public HistorianUser FindLogin(string login) => Users.Find(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase));

    /// <summary>The user key of a SQL login, 0 when the login is no user of the data.</summary>
    public int UserKeyOf(string login) => FindLogin(login)?.UserKey ?? 0;

    /// <summary>OBJECT_ID: null when the object does not exist.</summary>
    public int? ObjectId(string name) => m_objectIds.TryGetValue(name, out int id) ? id : null;

    public void AddObject(string name)
    {
        if (!m_objectIds.ContainsKey(name))
        {
            m_objectIds[name] = m_nextObjectId++;
        }
    }

    public void RemoveObject(string name) => m_objectIds.Remove(name);

    /// <summary>The UTC offset of the server's local time at the given UTC time, in minutes.</summary>
    public int UtcOffsetMinutes(DateTime utc) => (int)Zone.GetUtcOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).TotalMinutes;
}

/// <summary>A row of syslanguages.</summary>
public sealed class SqlLanguage
{
    public int LangId { get; set; }
    public int Lcid { get; set; }
    public string Name { get; set; }
    public string Alias { get; set; }
}

/// <summary>The server's time zone: RegistryName is what the TimeZone table and the library's xp_regread batch give
/// (a zone id of this machine); StandardName is the zone's standard name, the registry's StandardName value.</summary>
public sealed class TimeZoneSetting
{
    public string RegistryName { get; set; }
    public string StandardName { get; set; }
}

public sealed class HistorianUser
{
    public int UserKey { get; set; }
    public string Login { get; set; }
    public string UserName { get; set; }
    /// <summary>The password of its SQL login; null when it has none.</summary>
    public string Password { get; set; }
    /// <summary>Whether it may create, change and drop objects and change SystemParameter.</summary>
    public bool CanChangeSchema { get; set; }
}

/// <summary>An engineering-unit dimension and its colour as a COLORREF (0x00BBGGRR, decimal in the data).</summary>
public sealed class Dimension
{
    public string Name { get; set; }
    public int Color { get; set; }
    /// <summary>The colour as "#RRGGBB".</summary>
    [JsonIgnore] public string ColorHex => string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", Color & 0xFF, (Color >> 8) & 0xFF, (Color >> 16) & 0xFF);
}

public sealed class EngineeringUnit
{
    public int EUKey { get; set; }
    public string Unit { get; set; }
    /// <summary>The name of its Dimension.</summary>
    public string Dimension { get; set; }
}

/// <summary>to = from * Factor + Offset.</summary>
public sealed class UnitConversion
{
    public string From { get; set; }
    public string To { get; set; }
    public double Factor { get; set; }
    public double Offset { get; set; }
}

/// <summary>A tag. TagType: 1 analog, 2 discrete, 3 string, 5 event, 7 analog summary.</summary>
public sealed class Tag
{
    public string TagName { get; set; }
    public int TagType { get; set; }
    public string Description { get; set; }
    /// <summary>The engineering unit (analog tags), else null.</summary>
    public string Unit { get; set; }
    public double MinEU { get; set; }
    public double MaxEU { get; set; }
    /// <summary>"Stairstep", "Linear" or "ApplicationSetting".</summary>
    public string InterpolationType { get; set; }
    public string IOServer { get; set; }
    public string StorageNode { get; set; }
    /// <summary>The hierarchical (attribute) name, null when the tag has none.</summary>
    public string HierarchicalName { get; set; }
}

/// <summary>A tag whose value the event tag EventTagName snapshots.</summary>
public sealed class SnapshotTag
{
    public string TagName { get; set; }
    public string EventTagName { get; set; }
}

public sealed class LimitContext
{
    public int ContextKey { get; set; }
    public string Description { get; set; }
}

/// <summary>An alarm limit of an analog tag; LimitName is the limit's name (Hi, HiHi, ...).</summary>
public sealed class Limit
{
    public string TagName { get; set; }
    public string LimitName { get; set; }
    public double Value { get; set; }
    public int LimitType { get; set; }
    public bool Checked { get; set; }
    public int ContextKey { get; set; }
}

/// <summary>An IO server or storage node and the computer it runs on.</summary>
public sealed class ServerComputer
{
    public string Name { get; set; }
    public string ComputerName { get; set; }
}

/// <summary>A namespace (group) entry: roots have ParentKey 0; Tags are the tags in the group.</summary>
public sealed class NamespaceEntry
{
    public int Type { get; set; }
    public string Name { get; set; }
    public int PKey { get; set; }
    public int ParentKey { get; set; }
    /// <summary>The owner of a private entry (0 in the public namespace).</summary>
    public int UserKey { get; set; }
    public List<string> Tags { get; set; } = new List<string>();
}

/// <summary>A stored sample (UTC). Value is null for string tags, Text is the value as text.</summary>
public sealed class Sample
{
    public DateTime Time { get; set; }
    public double? Value { get; set; }
    public string Text { get; set; }
}

/// <summary>Generates a tag's samples: Count samples from Start every IntervalSeconds. Kind "Sine":
/// Base + Amplitude * sin(2 pi t / PeriodSeconds), rounded to 3 decimals; Kind "Cycle": Values (or, for a string
/// tag, Texts) in turn.</summary>
public sealed class HistoryRule
{
    public string TagName { get; set; }
    public DateTime Start { get; set; }
    public double IntervalSeconds { get; set; }
    public int Count { get; set; }
    public string Kind { get; set; }
    public double Base { get; set; }
    public double Amplitude { get; set; }
    public double PeriodSeconds { get; set; }
    public List<double> Values { get; set; }
    public List<string> Texts { get; set; }

    public List<Sample> Generate()
    {
        var samples = new List<Sample>(Count);
        for (int i = 0; i < Count; i++)
        {
            double seconds = i * IntervalSeconds;
            var sample = new Sample { Time = DateTime.SpecifyKind(Start.AddSeconds(seconds), DateTimeKind.Utc) };
            if (Texts != null)
            {
                sample.Text = Texts[i % Texts.Count];
            }
            else
            {
                sample.Value = Kind == "Sine" ? Math.Round(Base + Amplitude * Math.Sin(2 * Math.PI * seconds / PeriodSeconds), 3) : Values[i % Values.Count];
                sample.Text = sample.Value.Value.ToString(CultureInfo.InvariantCulture);
            }
            samples.Add(sample);
        }
        return samples;
    }
}

/// <summary>A row of the Events view (alarms and events); property names are its column names.</summary>
public sealed class HistorianEvent
{
    public string User_Name { get; set; }
    public string User_Account { get; set; }
    public string Verifier_Name { get; set; }
    public string Verifier_Account { get; set; }
    public int? Alarm_DurationMs { get; set; }
    public int? Alarm_UnAckDurationMs { get; set; }
    public DateTime? Alarm_OriginationTime { get; set; }
    public bool? Alarm_InAlarm { get; set; }
    public string Alarm_Condition { get; set; }
    public string Alarm_LimitString { get; set; }
    public string Comment { get; set; }
    public string Type { get; set; }
    public int? Severity { get; set; }
    public bool? IsAlarm { get; set; }
    public string Alarm_Type { get; set; }
    public int? Priority { get; set; }
    public string Alarm_ID { get; set; }
    public DateTime EventTimeUtc { get; set; }
    public string Source_ProcessVariable { get; set; }
    public string Provider_NodeName { get; set; }
    public string ValueString { get; set; }
    public string PreviousValueString { get; set; }
    public string Namespace { get; set; }
}

/// <summary>An annotation; DateTime and DateCreated are server local time. UserKey 0 = public.</summary>
public sealed class Annotation
{
    public int AnnotationKey { get; set; }
    public int UserKey { get; set; }
    public string UserName { get; set; }
    public string TagName { get; set; }
    public DateTime DateCreated { get; set; }
    public string Content { get; set; }
    public DateTime DateTime { get; set; }
    public double Value { get; set; }
}

/// <summary>Generates Count summary rows from Start (UTC) every DurationSeconds, values Value, Value+Step, ...</summary>
public sealed class SummaryRule
{
    public string TagName { get; set; }
    public string CalcType { get; set; }
    public string Frequency { get; set; }
    public string SourceType { get; set; }
    public int DurationSeconds { get; set; }
    public DateTime Start { get; set; }
    public int Count { get; set; }
    public double Value { get; set; }
    public double Step { get; set; }
}

/// <summary>A summary value (SummaryData with its history, operation and tag list joined); SummaryDate is UTC.</summary>
public sealed class SummaryRow
{
    public string TagName { get; set; }
    public string CalcType { get; set; }
    public string Frequency { get; set; }
    public string SourceType { get; set; }
    public int Duration { get; set; }
    public DateTime SummaryDate { get; set; }
    public double Value { get; set; }
}
