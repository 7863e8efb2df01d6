/*
 * Turns a failed HTTP response into a SimpleHttpResponseException. It reads the body
 * synchronously, logs it, parses it as an ErrorResponse and throws. Successful responses return at
 * once, and their content is left untouched.
 */
using PelreTo.LicenseServerLayer.Exceptions;
using PelreTo.LicenseServerLayer.Helpers;
using PelreTo.LicenseServerLayer.Models.Responses;
using System;
using System.Net.Http;
using Newtonsoft.Json;

namespace PelreTo.LicenseServerLayer.Extensions;

public static class HttpResponseMessageExtensions
{
    public static void EnsureIsSuccessStatusCode(this HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The body is read while blocking, and it has to be read before the content is disposed
        // below.
        var _json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // Only the first 200 characters are logged, so a 500-character body appears as 200
        // characters followed by "...".
        LicenseLogger.LogError($"HTTP request failed - Status: {response.StatusCode}, Content: {_json.Substring(0, Math.Min(200, _json.Length))}...");
        response.Content?.Dispose();

        ErrorResponse _content = new ErrorResponse();
        try
        {
            _content = JsonConvert.DeserializeObject<Models.Responses.ErrorResponse>(_json)!;
            LicenseLogger.LogError($"Parsed error response - Message: {_content?.Message ?? "NULL"}");
        }
        catch (Exception ex)
        {
            LicenseLogger.LogError($"Failed to parse error response - Exception: {ex.Message}", "", ex.ToString());
        }

        // A parse exception leaves the default ErrorResponse in place. Only a null result, such as
        // from an empty body or the literal "null", reaches this fallback.
        if (_content is null)
        {
            _content = new ErrorResponse() { Message = "Unknown Error" };
        }

        throw new SimpleHttpResponseException(response.StatusCode, _content);
    }
}
