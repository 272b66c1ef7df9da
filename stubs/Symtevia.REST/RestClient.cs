// Replaces the maker's Symtevia.REST library (not available): a small HTTP client with the members this program calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Symtevia.REST.Deserialize;

namespace Symtevia.REST.Http
{
    /// <summary>
    /// Sends a GET request to the base address with Parameters as its query string. When the
    /// environment variable REST_STANDIN_URL is set (for example http://127.0.0.1:5380), every
    /// request goes to that address instead of the host the caller names, with the same path and
    /// query.
    /// </summary>
    public class RestClient : IDisposable
    {
        public const string StandInSetting = "REST_STANDIN_URL";

        private readonly HttpClient client = new HttpClient();
        private readonly Uri baseUri;

        public RestClient(Uri baseUri, string userAgent)
        {
            this.baseUri = baseUri;
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
        }

        public Dictionary<string, string> Parameters { get; } = new Dictionary<string, string>();

        public bool HeaderAcceptJson { get; set; }

        /// <summary>
        /// The deserializer Execute uses, whatever the response's content type.
        /// </summary>
        public Type DeserializerTypeForced { get; set; }

        public string SendReceiveResponseString(out HttpStatusCode statusCode, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, RequestUri());
            if (HeaderAcceptJson)
                request.Headers.Accept.ParseAdd("application/json");
            using (HttpResponseMessage response = client.SendAsync(request, cancellationToken).Result)
            {
                statusCode = response.StatusCode;
                return response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
            }
        }

        public RestResponse<T> Execute<T>(CancellationToken cancellationToken)
        {
            var response = new RestResponse<T>();
            response.Content = SendReceiveResponseString(out var _, cancellationToken);
            var deserializer = (JsonDeserializer)Activator.CreateInstance(DeserializerTypeForced ?? typeof(JsonDeserializer));
            response.Data = deserializer.Deserialize<T>(response.Content);
            return response;
        }

        private Uri RequestUri()
        {
            var builder = new UriBuilder(baseUri);
            builder.Query = string.Join("&", Parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
            string standIn = Environment.GetEnvironmentVariable(StandInSetting);
            if (!string.IsNullOrEmpty(standIn))
            {
                var target = new Uri(standIn);
                builder.Scheme = target.Scheme;
                builder.Host = target.Host;
                builder.Port = target.Port;
            }
            return builder.Uri;
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }

    public class RestResponse<T>
    {
        public string Content { get; set; }
        public T Data { get; set; }
    }
}
