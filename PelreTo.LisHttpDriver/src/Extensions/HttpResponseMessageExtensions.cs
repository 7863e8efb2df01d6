using PelreTo.LisHttpDriver.Helpers;
using PelreTo.LisHttpDriver.Models.Responses;
using PelreTo.LisLayer.Exceptions;
using Newtonsoft.Json;

namespace PelreTo.LisHttpDriver.Extensions
{
    public static class HttpResponseMessageExtensions
    {
        /// <summary>
        /// On failure, this blocks synchronously on the body, then throws LISHttpException carrying
        /// only a message. A success status returns without reading or disposing the content.
        /// </summary>
        public static void EnsureIsSuccessStatusCode(this HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return;

            string content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            response.Content?.Dispose();

            // If parsing throws, the message stays "Unknown Error". If the body parses to null,
            // such as an empty body, the message includes the status and raw content.
            var errorResponse = new ErrorResponse() { message = "Unknown Error" };
            try
            {
                errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(content)
                                    ?? new ErrorResponse
                                    { message = $"Server Error: Status {response.StatusCode}. Failed to read error response content: {content}. " };
            }
            catch
            {
            }

            throw new LISHttpException(errorResponse.message);
        }

        /// <summary>
        /// Ensures the HTTP response indicates success, throwing LISHttpException with detailed context if not.
        /// Captures request details for proper error reporting and logging.
        /// </summary>
        /// <param name="response">The HTTP response message</param>
        /// <param name="requestBody">The original request body that was sent</param>
        /// <param name="requestHeaders">The request headers that were sent</param>
        /// <param name="url">The request URL</param>
        /// <param name="requestId">The request ID for tracking</param>
        /// <param name="attemptNumber">The request attempt number</param>
        public static void EnsureIsSuccessStatusCode(this HttpResponseMessage response, string requestBody, Dictionary<string, string> requestHeaders, string url, string requestId, int attemptNumber)
        {
            // This overload carries the full request and response context into the exception. The
            // method is always reported as POST, whatever was actually sent.
            if (response.IsSuccessStatusCode)
                return;

            // Read the response content for error details
            string responseContent = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            // Capture response headers
            var responseHeaders = new Dictionary<string, string>();
            foreach (var header in response.Headers)
            {
                responseHeaders[header.Key] = string.Join(", ", header.Value);
            }
            // Content headers are merged after response headers, so a name present in both takes
            // the content header's value. Multiple values are joined with ", ".
            foreach (var header in response.Content.Headers)
            {
                responseHeaders[header.Key] = string.Join(", ", header.Value);
            }

            // Try to extract meaningful error message from response
            string errorMessage = "Unknown Error";
            try
            {
                var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(responseContent);
                // Valid JSON without a message field falls back to the status code and reason
                // phrase. Invalid JSON also appends the raw body.
                if (errorResponse?.message != null && !string.IsNullOrEmpty(errorResponse.message))
                {
                    errorMessage = errorResponse.message;
                }
                else
                {
                    errorMessage = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
                }
            }
            catch
            {
                // If JSON deserialization fails, use status code and content
                errorMessage = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {responseContent}";
            }

            // Clean up response content
            response.Content?.Dispose();

            // Throw comprehensive LISHttpException with request details
            throw new LISHttpException(
                errorMessage,
                (int)response.StatusCode,
                "POST", // Assuming POST method since this is for result sending
                url,
                requestBody,
                responseContent,
                requestHeaders,
                responseHeaders,
                requestId,
                attemptNumber
            );
        }
    }
}
