using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using ElleLix.HistClient.Util;

namespace ElleLix.HistClient.Database
{
    /// <summary>
    /// SQL over HTTP: each statement is POSTed to BaseAddress/SQLServer with basic authentication, its parameters
    /// (if any) as name=value options of the query string; a result comes back as a DataTable's XML with its schema.
    /// </summary>
    public class aaSqlHttpConnection
    {
        /// <summary>The base URL of the endpoint.</summary>
        public string BaseAddress { get; set; }

        /// <summary>The virtual directory of the SQL endpoint under BaseAddress.</summary>
        public string SQLServer { get; set; }

        /// <summary>The SQL login.</summary>
        public string LoginID { get; set; }

        /// <summary>The password of the login.</summary>
        public SecureString Password { get; set; }

        /// <summary>The domain of the login (optional).</summary>
        public string Domain { get; set; }

        /// <summary>
        /// Proves the endpoint and the credentials with one request.
        /// </summary>
        public void Open()
        {
            Send("open", string.Empty);
        }

        /// <summary>
        /// Runs the SQL with its parameters and returns its first result set; throws when it has no rows, unless told not to.
        /// </summary>
        public DataView ExecuteSQL(string commandText, bool ignoreZeroRowCountException, List<SqlParameter> parameters = null)
        {
            string answer = Send("query", commandText, parameters);
            DataTable table = new DataTable();
            if (answer.Length > 0)
            {
                table.ReadXml(new StringReader(answer));
            }
            if (table.Rows.Count == 0 && !ignoreZeroRowCountException)
            {
                throw new ApplicationException("The query returned no rows: " + commandText);
            }
            return table.DefaultView;
        }

        /// <summary>
        /// Runs the SQL and returns the number of rows affected (-1 when none is reported).
        /// </summary>
        public int ExecuteNonQuery(string commandText)
        {
            return int.Parse(Send("nonquery", commandText).Trim(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs the SQL (a script) as it is.
        /// </summary>
        public void ExecuteRawSQL(string commandText)
        {
            Send("raw", commandText);
        }

        private string Send(string mode, string commandText, List<SqlParameter> parameters = null)
        {
            string url = (BaseAddress ?? string.Empty).TrimEnd('/') + "/" + (SQLServer ?? string.Empty).Trim('/') + "?mode=" + mode;
            foreach (SqlParameter parameter in parameters ?? new List<SqlParameter>())
            {
                url += "&" + Uri.EscapeDataString(parameter.ParameterName) + "=" + Uri.EscapeDataString(Convert.ToString(parameter.Value, CultureInfo.InvariantCulture));
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "text/plain; charset=utf-8";
            string login = string.IsNullOrEmpty(Domain) ? LoginID : Domain + "\\" + LoginID;
            string password = Password == null ? string.Empty : aaUtilities.SecureToStringConvt(Password);
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password));
            byte[] body = Encoding.UTF8.GetBytes(commandText ?? string.Empty);
            request.ContentLength = body.Length;
            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return ReadText(response);
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse errorResponse)
            {
                string message = ReadText(errorResponse);
                ElleLix.Diagnostics.Logger.LogWarning("aaSqlHttpConnection: " + (int)errorResponse.StatusCode + " " + message);
                throw new ApplicationException(string.IsNullOrEmpty(message) ? ex.Message : message, ex);
            }
        }

        private static string ReadText(HttpWebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
