/*
 * Dispatches HttpListener requests through a static table of regex route patterns and writes the
 * standard error responses (404, 405, 422, 500). Routes are registered with MapRoute and looked up
 * in RouteRequest, where the first matching pattern decides between running its handler and
 * replying 405. All error replies go through SendSystemResponseError, which writes a JSON or
 * plain-text body according to the shared DefaultContentType and then closes the response.
 * OnUnmatchedRequest is raised for 404, 405 and 500, but not for 422.
 */
using PelreTo.DatabaseLayer.Attributes;
using PelreTo.DatabaseLayer.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ContentType = PelreTo.DatabaseLayer.Enums.ContentType;

namespace PelreTo.LisHttpDriver.Helpers
{
    public class RouterHelper
    {
        /// <summary>
        /// Keyed by regex pattern. RouteRequest scans the entries in dictionary enumeration order
        /// and stops at the first match, so overlapping patterns should be avoided.
        /// </summary>
        private static readonly Dictionary<string, (Func<HttpListenerContext, Task> Action, HttpMethods method)> routes = [];
        public static event Action<HttpListenerRequest, int, string>? OnUnmatchedRequest;

        private static string DefaultContentType = ContentType.ApplicationJson.GetStringValue() ?? "application/json";

        public static void MapRoute(string routePattern, Func<HttpListenerContext, Task> action, HttpMethods method = HttpMethods.GET)
        {
            // Mapping the same pattern again replaces its handler and method, so each pattern
            // allows exactly one HTTP method.
            routes[routePattern] = (action, method);
        }

        public static void SetDefaultContentType(ContentType contentType)
        {
            DefaultContentType = contentType.GetStringValue() ?? "application/json";
        }

        public static async Task RouteRequest(HttpListenerContext context)
        {
            try
            {
                if (context.Request.Url == null)
                {
                    throw new ArgumentNullException("context", "no Url found");
                }

                string requestPath = context.Request.Url.AbsolutePath;
                // Enum.Parse is case-sensitive and throws for a method name the enum doesn't
                // define; the catch below turns that into a 500 response.
                HttpMethods requestMethod = (HttpMethods)Enum.Parse(typeof(HttpMethods), context.Request.HttpMethod);

                foreach (var (routePattern, (action, method)) in routes)
                {
                    // IsMatch is unanchored, so a pattern such as "users" also matches
                    // "/api/users/5" unless it is written with ^ and $.
                    if (Regex.IsMatch(requestPath, routePattern))
                    {
                        // A path that matches but uses the wrong method gets a 405 at once; later
                        // routes are not tried, even if another of them would accept this method.
                        if (method != requestMethod)
                        {
                            Send405Response(context, method.GetStringValue() ?? "GET");
                            return;
                        }

                        await action(context);
                        return;
                    }
                }

                Send404Response(context);
            }
            catch (Exception e)
            {
                if (context != null)
                {
                    Send500Response(context, e.Message);
                }
                // Rethrows after the 500 reply has been written, so the caller still sees the
                // original exception.
                throw;
            }
        }

        public static void Send404Response(HttpListenerContext context)
        {
            var response = context.Response;
            response.StatusCode = (int)HttpStatusCode.NotFound;
            response.StatusDescription = "Not Found";

            OnUnmatchedRequest?.Invoke(context.Request, (int)HttpStatusCode.NotFound, "Not Found");
            SendSystemResponseError(response, "The requested resource was not found.", "Not Found");
        }

        public static void Send422Response(HttpListenerContext context, string message)
        {
            // An empty or null message falls back to a generic text, so the client never receives
            // an empty error body.
            message = string.IsNullOrEmpty(message) ? "The data provided is not complete or empty." : message;

            var response = context.Response;
            response.StatusCode = 422;
            response.StatusDescription = "Unprocessable Entity";

            SendSystemResponseError(response, message, "Unprocessable Entity");
        }

        public static void Send500Response(HttpListenerContext context, string error = "")
        {
            error = string.IsNullOrEmpty(error) ? "An unexpected error occurred while processing the request." : error;

            var response = context.Response;
            response.StatusCode = 500;
            response.StatusDescription = "Internal Server Error";

            OnUnmatchedRequest?.Invoke(context.Request, response.StatusCode, response.StatusDescription);
            SendSystemResponseError(response, error, "Internal Server Error");
        }

        public static void Send405Response(HttpListenerContext context, string allowMethod)
        {
            var response = context.Response;
            var request = context.Request;
            
            response.StatusCode = 405;
            response.StatusDescription = "Method Not Allowed";
            // The Allow header lists the single method registered for the matched route, for
            // example "GET".
            response.Headers.Add("Allow", allowMethod);

            var errorMessage = $"The {request.HttpMethod} method is not supported for this route. Supported methods: {allowMethod}.";

            OnUnmatchedRequest?.Invoke(request, response.StatusCode, response.StatusDescription);
            SendSystemResponseError(response, errorMessage, "Method not allowed");
        }

        private static void SendSystemResponseError(HttpListenerResponse response, string message, string error = "Unknown Error")
        {
            // DefaultContentType is shared by the whole class, so SetDefaultContentType changes
            // the format of every later error reply. The JSON body has the shape {"error": ...,
            // "message": ...}.
            if (DefaultContentType == ContentType.ApplicationJson.GetStringValue())
            {
                response.ContentType = "application/json";
                dynamic errorObject = new JObject();
                errorObject.error = error;
                errorObject.message = message;

                string json = JsonConvert.SerializeObject(errorObject);
                // ContentLength64 is set before the first write, because HttpListener sends the
                // headers when the body starts.
                response.ContentLength64 = System.Text.Encoding.UTF8.GetByteCount(json);

                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(json);
                response.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else
            {
                response.ContentType = "text/plain";
                using (response.OutputStream)
                {
                    response.ContentLength64 = System.Text.Encoding.UTF8.GetByteCount(message);
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(message);
                    response.OutputStream.Write(buffer, 0, buffer.Length);
                }
            }

            // Both branches end here, so after any Send*Response call the response is finished and
            // can't be written to again.
            response.OutputStream.Close();
            response.Close();
        }
    }
}
