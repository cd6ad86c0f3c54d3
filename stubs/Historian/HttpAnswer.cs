// Part of the historian stand-in (stubs/Historian): one answer of its HTTP side (status, type, body, headers).
using System.Net;
using System.Text;

namespace Historian;

public sealed class HttpAnswer
{
    public int Status { get; set; } = 200;
    public string ContentType { get; set; }
    public byte[] Body { get; set; } = Array.Empty<byte>();
    public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

    public static HttpAnswer Text(int status, string text) => new HttpAnswer
    {
        Status = status,
        ContentType = "text/plain; charset=utf-8",
        Body = Encoding.UTF8.GetBytes(text ?? string.Empty)
    };

    public void Write(HttpListenerResponse response)
    {
        response.StatusCode = Status;
        foreach (KeyValuePair<string, string> header in Headers)
        {
            response.Headers[header.Key] = header.Value;
        }
        if (ContentType != null)
        {
            response.ContentType = ContentType;
        }
        response.ContentLength64 = Body.Length;
        response.OutputStream.Write(Body, 0, Body.Length);
        response.Close();
    }
}
