/*
 * Connects the program to a laboratory information system over HTTP. Each public operation builds
 * its URL or JSON body and goes through SendAsync. SendAsync raises a log event before and after
 * the exchange, and turns failures into LISHttpException. MapOrder and MapTests turn answers into
 * models, either by direct deserialization or through the configured column names, read
 * case-insensitively by Field and Read. When a local port is configured, ListenAsync accepts
 * requests one at a time and hands them to the router. The router sends POSTs to /order on to
 * ReceiveOrderAsync, which parses them with the same MapOrder and raises OnLISDriverOrderMessage.
 */
using PelreTo.DatabaseLayer.Enums;
using PelreTo.LisHttpDriver.Extensions;
using PelreTo.LisHttpDriver.Helpers;
using PelreTo.LisLayer;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.LisEventArgs;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LabDataStructure;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.LisLayer.Models.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Text;

namespace PelreTo.LisHttpDriver
{
    /// <summary>
    /// Talks to a LIS over HTTP with JSON bodies and a bearer token:
    /// GET TransactionInfoAPI?sampleNumber=..&amp;allTests=.. gives one order; POST ResultAPI takes a
    /// list of LisResult; POST OrderCompletedAPI takes { SampleNumber, Tests }; GET LabTestsAPI gives
    /// the test catalogue and POST LabTestsAPI with the TestWhere filter gives the matching tests.
    /// Orders and tests are read through the LabDataStructure column names when UseStructure is set,
    /// else under the model's own names. With LocalAPIPort set, the LIS may POST orders to /order;
    /// Dispose frees that port for the driver that replaces this one.
    /// </summary>
    public class LISHttpDriverService : ILisDriver, IDisposable
    {
        /// <summary>
        /// Both settings objects are only read after construction, so one driver instance serves
        /// all requests with the same endpoints, token and column mapping.
        /// </summary>
        private readonly HttpConnectionSettings connectionSettings;
        private readonly LabDataStructure labDataStructure;
        /// <summary>
        /// Null unless LocalAPIPort is configured; Dispose closes it to end the accept loop.
        /// </summary>
        private readonly HttpListener? listener;

        /// <summary>
        /// Raised twice per outgoing request (request, then answer) and once per order pushed to
        /// the local API.
        /// </summary>
        public event EventHandler<LISLogMessageEventArgs>? OnLISDriverLogMessage;

        public event EventHandler<LISAutomaticOrderMessageEventArgs>? OnLISDriverOrderMessage;

        /// <summary>
        /// Raised by the accept loop for any exception while receiving or routing a pushed request.
        /// </summary>
        public event EventHandler<LISInternalErrorEventArgs>? OnLISInternalError;

        public LISHttpDriverService(HttpConnectionSettings connectionSettings, LabDataStructure labDataStructure)
        {
            this.connectionSettings = connectionSettings;
            this.labDataStructure = labDataStructure;

            if (connectionSettings.LocalAPIPort is int port)
            {
                // The route table is static, so the driver built last receives the pushed orders.
                RouterHelper.MapRoute("^/order/?$", ReceiveOrderAsync, HttpMethods.POST);
                // "+" is HttpListener's wildcard that accepts every host name on the port; if
                // Start fails, for example because the port is taken, the exception leaves the
                // constructor.
                listener = new HttpListener();
                var address = string.IsNullOrEmpty(connectionSettings.LocalAPIAddress) ? "+" : connectionSettings.LocalAPIAddress;
                listener.Prefixes.Add($"http://{address}:{port}/");
                listener.Start();
                // The loop runs without being awaited, so its exceptions are reported only through
                // OnLISInternalError.
                _ = ListenAsync(listener);
            }
        }

        public async Task<LisOrder> GetOrderBySampleNumberAsync(string SampleNumber, bool allTests, string deviceName = "", string sessionId = "", TimeSpan? requestTimeout = null)
        {
            // The sample number is escaped, so "A 12" with allTests false gives
            // ?sampleNumber=A%2012&allTests=false.
            var url = $"{connectionSettings.TransactionInfoAPI}?sampleNumber={Uri.EscapeDataString(SampleNumber)}&allTests={(allTests ? "true" : "false")}";
            var body = await SendAsync(HttpMethod.Get, url, null, Location.Order, SampleNumber, deviceName, sessionId, requestTimeout);
            return MapOrder(body);
        }

        public async Task SetOrderAsProcessedAsync(string SampleNumber, IEnumerable<string> tests, string deviceName = "", string sessionId = "", TimeSpan? requestTimeout = null)
        {
            // Sends {"SampleNumber":...,"Tests":[...]} with the anonymous type's property names as
            // they stand.
            var body = JsonConvert.SerializeObject(new { SampleNumber, Tests = tests });
            await SendAsync(HttpMethod.Post, connectionSettings.OrderCompletedAPI, body, Location.Result, SampleNumber, deviceName, sessionId, requestTimeout);
        }

        public async Task SaveResultsAsync(List<LisResult> results, string deviceName = "", string sessionId = "", TimeSpan? requestTimeout = null)
        {
            // Only used as the log's bar code: results for S1, S1 and S2 give "S1,S2", and an
            // empty list gives "" with a body of [].
            var sampleNumbers = string.Join(",", results.Select(r => r.SampleNumber).Distinct());
            await SendAsync(HttpMethod.Post, connectionSettings.ResultAPI, JsonConvert.SerializeObject(results), Location.Result, sampleNumbers, deviceName, sessionId, requestTimeout);
        }

        public async Task<List<LisTestData>> GetAllTestsAsync()
        {
            return MapTests(await SendAsync(HttpMethod.Get, connectionSettings.LabTestsAPI, null, Location.Test, "", "", "", null));
        }

        public async Task<List<LisTestData>> GetTestsByFilterAsync(TestWhere where)
        {
            // The filter is posted as compact JSON to the same endpoint that answers the GET with
            // the whole catalogue.
            var filter = where.BuildRequestStructure(labDataStructure).ToString(Formatting.None);
            return MapTests(await SendAsync(HttpMethod.Post, connectionSettings.LabTestsAPI, filter, Location.Test, "", "", "", null));
        }

        /// <summary>
        /// Sends one request with the bearer token, raises the outgoing and the incoming message on
        /// OnLISDriverLogMessage and returns the response body. A failure status throws
        /// LISHttpException through EnsureIsSuccessStatusCode; an unreachable LIS or a timeout
        /// throws LISHttpException with status 0.
        /// </summary>
        private async Task<string> SendAsync(HttpMethod method, string url, string? body, Location location, string barCode, string deviceName, string sessionId, TimeSpan? timeout)
        {
            // Each request gets its own client, disposed when the method returns; a null timeout
            // keeps the client's default.
            using var client = HttpHelper.CreateClient(barCode);
            if (timeout is TimeSpan t)
            {
                client.Timeout = t;
            }
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", connectionSettings.BearerToken);
            // Relies on the client arriving with an X-Request-ID header; that id links the
            // outgoing log, the incoming log and any exception.
            var requestId = client.DefaultRequestHeaders.GetValues("X-Request-ID").First();
            var requestHeaders = client.DefaultRequestHeaders.ToDictionary(h => h.Key, h => string.Join(", ", h.Value));
            // The masked copy is used only for the outgoing log event; requestHeaders keeps the
            // real values and goes to the exceptions.
            var loggedHeaders = new Dictionary<string, string>(requestHeaders) { ["Authorization"] = "Bearer ***" };

            // Every log message of this request shares location, method, URL and request id;
            // AttemptNumber is 1 because nothing here retries.
            LISLogMessageEventArgs Message(bool isOut, string data, Dictionary<string, string> headers) => new()
            {
                Location = location, IsOut = isOut, Data = data, HttpMethod = method.Method, Url = url,
                HttpHeaders = headers, RequestId = requestId, AttemptNumber = 1, Transport = "HTTP",
                BarCode = barCode, DeviceName = deviceName, SessionId = sessionId,
            };
            // Logged before sending, so a request that never gets an answer still shows in the
            // log.
            OnLISDriverLogMessage?.Invoke(this, Message(true, body ?? "", loggedHeaders));

            using var request = new HttpRequestMessage(method, url);
            // GET calls pass a null body and carry no content.
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }

            HttpResponseMessage response;
            string responseBody;
            try
            {
                response = await client.SendAsync(request);
                responseBody = await response.Content.ReadAsStringAsync();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // Status 0 marks that no HTTP answer arrived, whether the LIS was unreachable or
                // the client timeout (TaskCanceledException) ran out; response body and headers
                // are empty.
                throw new LISHttpException($"LIS request failed: {e.Message}", 0, method.Method, url, body ?? "", "",
                    requestHeaders, [], requestId, 1, e);
            }

            // The body was already read into a string, so disposing the response here loses
            // nothing.
            using (response)
            {
                var responseHeaders = response.Headers.Concat(response.Content.Headers)
                    .ToDictionary(h => h.Key, h => string.Join(", ", h.Value));
                var incoming = Message(false, responseBody, responseHeaders);
                incoming.HttpStatusCode = (int)response.StatusCode;
                incoming.StatusText = response.ReasonPhrase ?? "";
                OnLISDriverLogMessage?.Invoke(this, incoming);

                // A failure status throws only now, after the answer was logged with its status,
                // so failed calls appear in the log.
                response.EnsureIsSuccessStatusCode(body ?? "", requestHeaders, url, requestId, 1);
            }
            return responseBody;
        }

        private LisOrder MapOrder(string json)
        {
            var structure = labDataStructure.Order;
            // Without an enabled structure and its column list the body must already match
            // LisOrder; a body of null throws so callers never get a null order.
            if (structure?.UseStructure != true || structure.Columns == null)
            {
                return JsonConvert.DeserializeObject<LisOrder>(json) ?? throw new JsonSerializationException("Empty order");
            }

            var columns = structure.Columns;
            // A body whose root is not an object throws JsonReaderException, which
            // ReceiveOrderAsync catches as JsonException.
            var root = JObject.Parse(json);
            // Unconfigured or missing columns become "", and Tests is filled only from a JSON
            // array, so ["GLU", 5] gives "GLU" and "5".
            var order = new LisOrder
            {
                SampleNumber = Read(root, columns.SampleNumber) ?? "",
                DeviceName = Read(root, columns.DeviceName) ?? "",
                TransactionDate = Read(root, columns.TransactionDate) ?? "",
                SampleType = Read(root, columns.SampleType) ?? "",
                Priority = Read(root, columns.Priority) ?? "",
                Tests = Field(root, columns.Tests) is JArray tests ? tests.Select(x => x.ToString()).ToList() : [],
            };

            var patientColumns = labDataStructure.Patient?.Columns;
            // Patient stays unset unless the order holds a patient object and patient columns are
            // configured.
            if (Field(root, columns.Patient) is JObject patient && patientColumns != null)
            {
                // Sex and AgeUnit keep only their first character, so "Male" gives 'M' and a
                // missing value gives '\0'; Age "42" gives 42, but "42y" gives 0.
                order.Patient = new Patient
                {
                    ID = Read(patient, patientColumns.Id) ?? "",
                    Name = Read(patient, patientColumns.Name) ?? "",
                    DateOfBirth = Read(patient, patientColumns.DateOfBirth) ?? "",
                    Sex = Read(patient, patientColumns.Sex)?.FirstOrDefault() ?? '\0',
                    Age = int.TryParse(Read(patient, patientColumns.Age), out var age) ? age : 0,
                    AgeUnit = Read(patient, patientColumns.AgeUnit)?.FirstOrDefault() ?? '\0',
                };
            }
            return order;
        }

        private List<LisTestData> MapTests(string json)
        {
            var structure = labDataStructure.Tests;
            // Unmapped answers deserialize directly, and a null answer yields an empty list.
            if (structure?.UseStructure != true || structure.Columns == null)
            {
                return JsonConvert.DeserializeObject<List<LisTestData>>(json) ?? [];
            }

            var columns = structure.Columns;
            // The root must be an array; elements that are not objects are skipped, and missing
            // fields stay null here rather than "".
            return JArray.Parse(json).OfType<JObject>().Select(test => new LisTestData
            {
                ID = Read(test, columns.Id),
                Name = Read(test, columns.Name),
                Code = Read(test, columns.Code),
                TestType = Read(test, columns.Type),
            }).ToList();
        }

        /// <summary>
        /// A column that is not configured (null or empty) is not read.
        /// </summary>
        private static JToken? Field(JObject node, string? column)
        {
            // Matching ignores case, so column "samplenumber" finds "SampleNumber".
            return string.IsNullOrEmpty(column) ? null : node.GetValue(column, StringComparison.OrdinalIgnoreCase);
        }

        private static string? Read(JObject node, string? column)
        {
            var value = Field(node, column);
            // JSON null counts as absent so the callers' fallbacks apply; other tokens become
            // their text, with a nested object giving its JSON.
            return value == null || value.Type == JTokenType.Null ? null : value.ToString();
        }

        public void Dispose()
        {
            // Closing makes the pending GetContextAsync fail, which is reported once through
            // OnLISInternalError before the loop sees IsListening false and ends.
            listener?.Close();
        }

        private async Task ListenAsync(HttpListener httpListener)
        {
            while (httpListener.IsListening)
            {
                try
                {
                    // The next request is accepted only after this one's routing finishes, so
                    // pushed orders are handled one at a time.
                    await RouterHelper.RouteRequest(await httpListener.GetContextAsync());
                }
                catch (Exception e)
                {
                    // A failed request is reported and the loop goes on accepting.
                    OnLISInternalError?.Invoke(this, new LISInternalErrorEventArgs { Message = e.Message, Location = "LIS local API" });
                }
            }
        }

        /// <summary>
        /// An order pushed by the LIS, in the same shape as the answer of TransactionInfoAPI. It is
        /// handed on with the order's device name; a body that gives no sample number gets a 422.
        /// </summary>
        private async Task ReceiveOrderAsync(HttpListenerContext context)
        {
            string body;
            // The body is decoded with the charset the request declares.
            using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
            {
                body = await reader.ReadToEndAsync();
            }

            LisOrder? order = null;
            try
            {
                // Only JSON errors are swallowed; the order then stays null and the request is
                // refused with 422 below.
                order = MapOrder(body);
            }
            catch (JsonException)
            {
            }
            // Logged before validation so rejected bodies are kept too; bar code and device name
            // are empty when parsing failed.
            OnLISDriverLogMessage?.Invoke(this, new LISLogMessageEventArgs
            {
                Location = Location.Order, IsOut = false, Data = body, HttpMethod = context.Request.HttpMethod,
                Url = context.Request.Url?.ToString() ?? "", BarCode = order?.SampleNumber ?? "", DeviceName = order?.DeviceName ?? "",
                HttpHeaders = context.Request.Headers.AllKeys.OfType<string>().ToDictionary(k => k, k => context.Request.Headers[k] ?? ""),
            });

            if (string.IsNullOrEmpty(order?.SampleNumber))
            {
                RouterHelper.Send422Response(context, "The order has no sample number.");
                return;
            }

            // Handlers run before the reply is written, so the LIS gets its 200 only after every
            // subscriber has returned.
            OnLISDriverOrderMessage?.Invoke(this, new LISAutomaticOrderMessageEventArgs { Order = order, DeviceName = order.DeviceName });

            // The reply is {"message":"Order received"}; the length is set before writing, and
            // Close sends the response.
            var reply = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { message = "Order received" }));
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = reply.Length;
            await context.Response.OutputStream.WriteAsync(reply);
            context.Response.Close();
        }
    }
}
