/*
 * Builds one shared IHttpClientFactory, created lazily on first use, and hands out HttpClient
 * instances carrying per-request tracking headers. The factory comes from a private
 * ServiceCollection that registers a single named client, "LisHttpClient", with gzip/deflate
 * decompression, a 30-second timeout, JSON Accept and no-cache headers, and a retry policy.
 * CreateClient is the usual entry point: each call gets a client from that factory and adds a
 * fresh request ID, a UTC timestamp and, optionally, an expected sample number.
 */
using PelreTo.LisHttpDriver.Models.Responses;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Polly;
using Polly.Extensions.Http;
using System;
using System.Net.Http;


namespace PelreTo.LisHttpDriver.Helpers
{
    public static class HttpHelper
    {
        /// <summary>
        /// Lazy defers building the service provider until HttpClientFactory is first read, and
        /// then builds it only once; every later call reuses the same factory and its pooled
        /// handlers.
        /// </summary>
        private static readonly Lazy<IHttpClientFactory> _httpClientFactory = new(() =>
        {
            var services = new ServiceCollection();

            services.AddHttpClient("LisHttpClient")
                .ConfigurePrimaryHttpMessageHandler(() =>
                {
                    return new HttpClientHandler
                    {
                        AutomaticDecompression = System.Net.DecompressionMethods.GZip |
                                               System.Net.DecompressionMethods.Deflate
                    };
                })
                .ConfigureHttpClient(client =>
                {
                    client.Timeout = TimeSpan.FromSeconds(30);
                    client.DefaultRequestHeaders.Accept.Add(
                        new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json")
                    );

                    client.DefaultRequestHeaders.CacheControl =
                            new System.Net.Http.Headers.CacheControlHeaderValue
                            {
                                NoCache = true,
                                NoStore = true,
                                MustRevalidate = true,
                            };
                    client.DefaultRequestHeaders.Pragma.ParseAdd("no-cache");

                })
                .AddPolicyHandler(GetRetryPolicy())
                .SetHandlerLifetime(TimeSpan.FromMinutes(5));

            var provider = services.BuildServiceProvider();
            return provider.GetRequiredService<IHttpClientFactory>();
        });

        private static IAsyncPolicy<HttpResponseMessage> GetRetryPolicy()
        {
            // Retries responses with 5xx or 408 status and HttpRequestException failures twice,
            // waiting 2^attempt seconds: 2 s before the second try and 4 s before the third. The
            // 30-second client timeout covers all tries and waits together.
            return HttpPolicyExtensions
                .HandleTransientHttpError()
                .OrResult(msg => msg.StatusCode == System.Net.HttpStatusCode.RequestTimeout)
                .WaitAndRetryAsync(2, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt))); // Exponential backoff
        }

        public static IHttpClientFactory HttpClientFactory => _httpClientFactory.Value;

        public static HttpClient CreateClient(string? expectedSampleNumber = null)
        {
            var client = HttpClientFactory.CreateClient("LisHttpClient");

            // Each call yields a new client instance, so these default headers apply only to
            // requests sent through the returned client.
            var requestId = Guid.NewGuid().ToString();
            client.DefaultRequestHeaders.Add("X-Request-ID", requestId);

            if (!string.IsNullOrEmpty(expectedSampleNumber))
            {
                client.DefaultRequestHeaders.Add("X-Expected-Sample", expectedSampleNumber);
            }

            // The "O" format gives a round-trip ISO 8601 UTC timestamp, taken when the client is
            // created rather than when a request is sent.
            client.DefaultRequestHeaders.Add("X-Request-Timestamp", DateTime.UtcNow.ToString("O"));

            return client;
        }
    }
}
