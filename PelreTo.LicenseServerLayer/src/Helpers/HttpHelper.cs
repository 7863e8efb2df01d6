/*
 * Supplies one process-wide IHttpClientFactory, built on first access from a private service
 * collection; Lazy's default mode makes that creation thread-safe.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net.Http;

namespace PelreTo.LicenseServerLayer.Helpers;

public static class HttpHelper
{
    private static readonly Lazy<IHttpClientFactory> _httpClientFactory = new(() =>
        new ServiceCollection()
            .AddHttpClient()
            .BuildServiceProvider()
            .GetRequiredService<IHttpClientFactory>());

    public static IHttpClientFactory HttpClientFactory => _httpClientFactory.Value;
}
