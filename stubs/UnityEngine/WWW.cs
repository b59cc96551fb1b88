// Stand-in for the engine (UnityEngine): HTTP requests, forms and ping, through .NET's own clients.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    // An HTTP POST of the form's bytes with the headers
    public class WWW
    {
        private static readonly HttpClient client = new HttpClient();

        private readonly Task <string> response;

        public WWW(string url, byte[] postData, Dictionary <string, string> headers)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(postData) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
            foreach (KeyValuePair <string, string> header in headers)
            {
                // A Content-Type given in headers is not applied here: request headers refuse
                // content headers, so TryAddWithoutValidation returns false and the type stays
                // form-urlencoded. In Unity's WWW, a Content-Type in headers replaces the default.
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            response = Task.Run(async () => await (await client.SendAsync(request)).Content.ReadAsStringAsync());
        }

        public bool isDone
        {
            get { return response.IsCompleted; }
        }

        public string text
        {
            get { return response.IsCompletedSuccessfully ? response.Result : string.Empty; }
        }
    }

    // Form fields, url-encoded; a repeated name is kept
    public class WWWForm
    {
        private readonly List <string> fields = new List <string>();

        public void AddField(string fieldName, string value)
        {
            fields.Add(Uri.EscapeDataString(fieldName) + "=" + Uri.EscapeDataString(value));
        }

        public byte[] data
        {
            get { return Encoding.UTF8.GetBytes(string.Join("&", fields)); }
        }
    }

    public sealed class Ping
    {
        private readonly Task <PingReply> reply;

        public Ping(string address)
        {
            reply = Task.Run(() => new System.Net.NetworkInformation.Ping().SendPingAsync(address, 5000));
        }

        // Done once a reply came
        public bool isDone
        {
            get { return reply.IsCompletedSuccessfully && reply.Result.Status == IPStatus.Success; }
        }
    }
}
