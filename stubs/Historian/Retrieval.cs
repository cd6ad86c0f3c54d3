// Stand-in for the historian's servers (its SQL Server database Runtime and its HTTP services), for tests
// and the example; not part of the library. This file: process-history retrieval, shared by SQL and REST.
// Retrieval modes other than Cyclic and Delta are answered as Cyclic.
namespace Historian;

/// <summary>What a process-history request asks for (besides tag and period).</summary>
public sealed class RetrievalRequest
{
    /// <summary>The mode name (Cyclic, Delta, ...); any mode other than Delta is answered as Cyclic.</summary>
    public string Mode { get; set; } = "Cyclic";
    /// <summary>Cyclic: milliseconds between rows (used when above 0).</summary>
    public double Resolution { get; set; }
    /// <summary>Cyclic: number of rows from start to end inclusive (used when Resolution is 0; 0 = 100).</summary>
    public int CycleCount { get; set; }
    /// <summary>Delta: minimum milliseconds between kept rows (used when above 0).</summary>
    public double TimeDeadband { get; set; }
    /// <summary>Delta: minimum change, in percent of the tag's engineering range MinEU..MaxEU.</summary>
    public double ValueDeadband { get; set; }
    /// <summary>"Latest" or "Original" (the data has one version, so both give the same rows).</summary>
    public string Version { get; set; } = "Latest";
    /// <summary>Maximum number of rows, 0 = no limit.</summary>
    public int RowLimit { get; set; }
}

/// <summary>One row of process history. Value is null for string tags and where no value is in force.</summary>
public sealed class HistoryRow
{
    public DateTime Time { get; set; }
    public string TagName { get; set; }
    public double? Value { get; set; }
    public string Text { get; set; }
    public int OpcQuality { get; set; }
    public int QualityDetail { get; set; }
    public int Quality { get; set; }
    public string Unit { get; set; }
}

/// <summary>Process-history retrieval from the stored samples. A row where no sample is in force (before the
/// first one) has a NULL value and text, OpcQuality 0, QualityDetail 0 and Quality 1; stored values have
/// OpcQuality 192, QualityDetail 192 and Quality 0.</summary>
public static class Retrieval
{
    public const int DefaultCycleCount = 100;

    /// <summary>The rows of one tag in [startUtc, endUtc].</summary>
    public static List<HistoryRow> GetProcessData(HistorianData data, Tag tag, DateTime startUtc, DateTime endUtc, RetrievalRequest request)
    {
        data.History.TryGetValue(tag.TagName, out List<Sample> samples);
        samples ??= new List<Sample>();
        var rows = new List<HistoryRow>();
        if (string.Equals(request.Mode, "Delta", StringComparison.OrdinalIgnoreCase))
        {
            double deadband = request.ValueDeadband * (tag.MaxEU - tag.MinEU) / 100.0;
            Sample last = null;
            foreach (Sample s in samples.Where(s => s.Time >= startUtc && s.Time <= endUtc))
            {
                bool keep = last == null
                    || (request.TimeDeadband > 0 ? (s.Time - last.Time).TotalMilliseconds >= request.TimeDeadband
                        : s.Value.HasValue && last.Value.HasValue ? Math.Abs(s.Value.Value - last.Value.Value) > deadband : s.Text != last.Text);
                if (keep)
                {
                    rows.Add(ToRow(tag, s.Time, s));
                    last = s;
                }
            }
        }
        else
        {
            foreach (DateTime time in CycleTimes(startUtc, endUtc, request))
            {
                rows.Add(ToRow(tag, time, ValueInForce(samples, time)));
            }
        }
        if (request.RowLimit > 0 && rows.Count > request.RowLimit)
        {
            rows.RemoveRange(request.RowLimit, rows.Count - request.RowLimit);
        }
        return rows;
    }

    private static IEnumerable<DateTime> CycleTimes(DateTime start, DateTime end, RetrievalRequest request)
    {
        if (request.Resolution > 0)
        {
            for (DateTime t = start; t <= end; t = t.AddMilliseconds(request.Resolution))
            {
                yield return t;
            }
            yield break;
        }
        int n = request.CycleCount > 0 ? request.CycleCount : DefaultCycleCount;
        for (int i = 0; i < n; i++)
        {
            yield return n == 1 ? start : start.AddTicks((end - start).Ticks * i / (n - 1));
        }
    }

    /// <summary>The last stored sample at or before the time, null when there is none.</summary>
    public static Sample ValueInForce(List<Sample> samples, DateTime time)
    {
        int lo = 0, hi = samples.Count - 1, found = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (samples[mid].Time <= time)
            {
                found = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }
        return found < 0 ? null : samples[found];
    }

    private static HistoryRow ToRow(Tag tag, DateTime time, Sample sample) => new HistoryRow
    {
        Time = time,
        TagName = tag.TagName,
        Value = sample?.Value,
        Text = sample?.Text,
        OpcQuality = sample == null ? 0 : 192,
        QualityDetail = sample == null ? 0 : 192,
        Quality = sample == null ? 1 : 0,
        Unit = tag.Unit ?? string.Empty
    };
}
