using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using ElleLix.AFCommonTypes;

namespace ElleLix.HistClient.Database
{
    /// <summary>
    /// Options of a process history retrieval.
    /// </summary>
    public class aaRetrievalOptions
    {
        private DateTime m_requestedStart = DateTime.MinValue;

        /// <summary>The retrieval mode.</summary>
        public aaRetrievalMode RetrievalMode { get; set; } = aaRetrievalMode.Cyclic;

        /// <summary>The cycle interval in milliseconds (0: use CycleCount).</summary>
        public double Resolution { get; set; }

        /// <summary>The number of cycles over the period (used when Resolution is 0).</summary>
        public int CycleCount { get; set; } = 100; // 100 cycles by default, so default options give a usable cyclic query

        /// <summary>The time deadband of delta retrieval in milliseconds (0: use ValueDeadband).</summary>
        public int TimeDeadband { get; set; }

        /// <summary>The value deadband of delta retrieval.</summary>
        public double ValueDeadband { get; set; }

        /// <summary>The version of the stored history.</summary>
        public aaHistoryVersion HistoryVersion { get; set; } = aaHistoryVersion.Latest;

        /// <summary>The most rows to return per tag (0: no limit).</summary>
        public int RowLimit { get; set; }

        /// <summary>Tag name to engineering unit to convert its values into.</summary>
        public Dictionary<string, string> UomMap { get; set; } = new Dictionary<string, string>();

        /// <summary>The number of values of each moving average (0: none).</summary>
        public int MovingAverageValues { get; set; }

        /// <summary>The start that the moving averages of the last query need (earlier than the requested start).</summary>
        public DateTime MovingAvgStartTime { get; private set; }

        /// <summary>The cycle count that the moving averages of the last query need.</summary>
        public int MovingAvgRowCount { get; private set; }

        /// <summary>
        /// Builds the process history query for these options (the tag name is the parameter @expression at its end)
        /// and gives the tag names whose moving averages are wanted (empty when none are).
        /// </summary>
        public string GetProcessDataQueryString(IServerInterface server, ArrayList tags, DateTime startTime, DateTime endTime, out ArrayList movingAverageColumnOrder)
        {
            m_requestedStart = startTime;
            int extra = Math.Max(MovingAverageValues - 1, 0);
            double interval = Resolution != 0 ? Resolution
                : CycleCount > 1 ? (endTime - startTime).TotalMilliseconds / (CycleCount - 1) : 0;
            MovingAvgStartTime = startTime.AddMilliseconds(-extra * interval);
            MovingAvgRowCount = CycleCount + extra;
            movingAverageColumnOrder = new ArrayList();
            if (MovingAverageValues > 0)
            {
                movingAverageColumnOrder.AddRange(tags.Cast<aaTag>().Select(t => t.Name).ToList());
            }

            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder query = new StringBuilder("SELECT ");
            if (RowLimit > 0)
            {
                // The lead-in rows of the moving averages are fetched too and dropped afterwards.
                query.Append("TOP ").Append((RowLimit + (interval > 0 ? extra : 0)).ToString(inv)).Append(' ');
            }
            query.Append("aaT=DateTime, aaN=TagName, aaDV=Value, aaSV=vValue, aaQ=OPCQuality, aaQD=QualityDetail, aaIQ=Quality, aaS=0, aaUnit=Unit FROM History")
                .Append(" WHERE DateTime >= ").Append(aaSqlTools.SingleQuote(aaSqlTools.DateTimeToString(MovingAvgStartTime)))
                .Append(" AND DateTime <= ").Append(aaSqlTools.SingleQuote(aaSqlTools.DateTimeToString(endTime)))
                .Append(" AND wwTimeZone = 'UTC' AND wwRetrievalMode = ").Append(aaSqlTools.SingleQuote(RetrievalMode.ToString()));
            if (RetrievalMode == aaRetrievalMode.Delta)
            {
                query.Append(TimeDeadband != 0 ? " AND wwTimeDeadband = " + TimeDeadband.ToString(inv) : " AND wwValueDeadband = " + ValueDeadband.ToString(inv));
            }
            else if (Resolution != 0)
            {
                query.Append(" AND wwResolution = ").Append(Resolution.ToString(inv));
            }
            else if (CycleCount != 0)
            {
                query.Append(" AND wwCycleCount = ").Append(MovingAvgRowCount.ToString(inv));
            }
            query.Append(" AND wwVersion = ").Append(aaSqlTools.SingleQuote(HistoryVersion.ToString()))
                .Append(" AND TagName = @expression");
            return query.ToString();
        }

        /// <summary>
        /// Reads the process history of the tags from the server, one query per tag on its worker connection,
        /// sorted by time, with the moving averages applied.
        /// </summary>
        public DataView GetProcessData(aaServer server, ArrayList tags, DateTime startTime, DateTime endTime)
        {
            string query = GetProcessDataQueryString(server, tags, startTime, endTime, out ArrayList columnOrder);
            DataTable table = new DataTable();
            table.Columns.Add("aaT", typeof(DateTime));
            table.Columns.Add("aaN", typeof(string));
            table.Columns.Add("aaDV", typeof(double));
            table.Columns.Add("aaSV", typeof(string));
            table.Columns.Add("aaQ", typeof(int));
            table.Columns.Add("aaQD", typeof(int));
            table.Columns.Add("aaIQ", typeof(int));
            table.Columns.Add("aaS", typeof(int));
            table.Columns.Add("aaUnit", typeof(string));
            foreach (aaTag tag in tags)
            {
                DataView part = server.CreateDataViewForWorker(query, new List<SqlParameter> { new SqlParameter("@expression", tag.Name) });
                foreach (DataRowView row in part)
                {
                    table.Rows.Add(table.Columns.Cast<DataColumn>()
                        .Select(c => part.Table.Columns.Contains(c.ColumnName) ? row[c.ColumnName] : DBNull.Value).ToArray());
                }
            }
            DataView view = table.DefaultView;
            view.Sort = "aaT asc";
            view = view.ToTable().DefaultView;
            if (columnOrder.Count > 0)
            {
                ComputeMovingAverages(view, columnOrder);
            }
            return view;
        }

        /// <summary>
        /// Replaces each value by the mean of the last MovingAverageValues values of its tag (fewer at the
        /// beginning), then drops the rows earlier than the requested start.
        /// </summary>
        public void ComputeMovingAverages(DataView data, ArrayList movingAverageColumnOrder)
        {
            DataTable table = data.Table;
            int count = Math.Max(MovingAverageValues, 1);
            foreach (var tagRows in table.Rows.Cast<DataRow>().GroupBy(r => r["aaN"]))
            {
                Queue<double> window = new Queue<double>();
                foreach (DataRow row in tagRows.OrderBy(r => (DateTime)r["aaT"]).ToList())
                {
                    if (row["aaDV"] is DBNull)
                    {
                        continue;
                    }
                    window.Enqueue(Convert.ToDouble(row["aaDV"], CultureInfo.InvariantCulture));
                    if (window.Count > count)
                    {
                        window.Dequeue();
                    }
                    row["aaDV"] = window.Average();
                }
            }
            foreach (DataRow row in table.Rows.Cast<DataRow>().Where(r => (DateTime)r["aaT"] < m_requestedStart).ToList())
            {
                table.Rows.Remove(row);
            }
        }
    }
}
