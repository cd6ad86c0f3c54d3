// Replacement for Microsoft.OData.Client (no net48 version served here): the service context that sends OData GET requests
// with HttpWebRequest and reads OData JSON answers ({"value":[...], "@odata.nextLink":...}) into entity objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Microsoft.OData.Client
{
    /// <summary>
    /// Context of one OData service: root address, credentials and request hooks.
    /// </summary>
    public class DataServiceContext
    {
        /// <summary>
        /// Creates a context for the service at <paramref name="serviceRoot"/>.
        /// </summary>
        public DataServiceContext(Uri serviceRoot)
        {
            BaseUri = serviceRoot;
        }

        /// <summary>
        /// The service root.
        /// </summary>
        public Uri BaseUri { get; }

        /// <summary>
        /// Credentials given to every request.
        /// </summary>
        public ICredentials Credentials { get; set; }

        /// <summary>
        /// Raised before each request is sent, so handlers can set headers.
        /// </summary>
        public event EventHandler<SendingRequest2EventArgs> SendingRequest2;

        /// <summary>
        /// A query on the resource path (entity set, key or navigation segments) below the service root.
        /// </summary>
        public DataServiceQuery<T> CreateQuery<T>(string resourcePath)
        {
            return new DataServiceQuery<T>(this, resourcePath, new KeyValuePair<string, string>[0], null);
        }

        /// <summary>
        /// Sends a GET to <paramref name="requestUri"/> and returns the page as a <see cref="QueryOperationResponse{T}"/>.
        /// </summary>
        public IEnumerable<T> Execute<T>(Uri requestUri)
        {
            return ExecutePage<T>(requestUri);
        }

        /// <summary>
        /// Fetches the page that a continuation points to.
        /// </summary>
        public QueryOperationResponse<T> Execute<T>(DataServiceQueryContinuation<T> continuation)
        {
            return ExecutePage<T>(continuation.NextLinkUri);
        }

        internal Uri ResolvePath(string resourcePath)
        {
            return new Uri(BaseUri.AbsoluteUri.TrimEnd('/') + "/" + resourcePath);
        }

        internal QueryOperationResponse<T> ExecutePage<T>(Uri requestUri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUri);
            request.Method = "GET";
            request.Accept = "application/json";
            if (Credentials != null)
            {
                request.Credentials = Credentials;
            }
            SendingRequest2?.Invoke(this, new SendingRequest2EventArgs(new DataServiceClientRequestMessage(request)));
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return ReadPage<T>(requestUri, (int)response.StatusCode, ReadBody(response));
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse error = ex.Response as HttpWebResponse;
                if (error == null)
                {
                    // No answer at all (connection refused, TLS failure...): the message of the WebException is kept.
                    throw new DataServiceQueryException(ex.Message, ex, new QueryOperationResponse<T>(requestUri, 0, new T[0], null));
                }
                using (error)
                {
                    int status = (int)error.StatusCode;
                    string body = ReadBody(error);
                    var inner = new DataServiceClientException(string.IsNullOrWhiteSpace(body) ? error.StatusDescription : body, status);
                    throw new DataServiceQueryException(
                        string.Format(CultureInfo.InvariantCulture, "An error occurred while processing this request ({0} {1}).", status, error.StatusDescription),
                        inner, new QueryOperationResponse<T>(requestUri, status, new T[0], null));
                }
            }
        }

        private static string ReadBody(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static QueryOperationResponse<T> ReadPage<T>(Uri requestUri, int status, string body)
        {
            var items = new List<T>();
            Uri nextLink = null;
            if (!string.IsNullOrWhiteSpace(body))
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = serializer.DeserializeObject(body) as Dictionary<string, object>;
                if (root != null)
                {
                    object value;
                    IEnumerable entities = root.TryGetValue("value", out value) ? value as IEnumerable : new object[] { root };
                    foreach (object entity in entities ?? new object[0])
                    {
                        items.Add(Materialize<T>(entity as Dictionary<string, object>));
                    }
                    object next;
                    if (root.TryGetValue("@odata.nextLink", out next) && next is string)
                    {
                        nextLink = new Uri(requestUri, (string)next);
                    }
                }
            }
            return new QueryOperationResponse<T>(requestUri, status, items, nextLink);
        }

        private static T Materialize<T>(Dictionary<string, object> json)
        {
            T entity = Activator.CreateInstance<T>();
            if (json == null)
            {
                return entity;
            }
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                object value;
                if (json.TryGetValue(property.Name, out value) && value != null)
                {
                    property.SetValue(entity, ConvertValue(value, property.PropertyType));
                }
            }
            return entity;
        }

        private static object ConvertValue(object value, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            string text = value as string;
            if (target == typeof(DateTimeOffset))
            {
                return value is DateTime ? new DateTimeOffset((DateTime)value) : DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            }
            if (target == typeof(DateTime) && text != null)
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }
            if (target.IsEnum)
            {
                return text != null ? Enum.Parse(target, text, true) : Enum.ToObject(target, value);
            }
            if (target == typeof(Guid))
            {
                return Guid.Parse(text);
            }
            if (target == typeof(string))
            {
                return text ?? Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
