/*
 * Exposes HTTP endpoints for managing analyzer records: listing, searching, creating, updating,
 * deleting, toggling flags, and reading or writing per-analyzer extra options. Every returned
 * record passes through EnrichDto, which looks up the analyzer's supported device to decide
 * whether extra options exist. Create and Update first fill in a missing device ID from the test
 * list, reject a TCP/IP client whose numeric port is already held by another client analyzer,
 * save, and then try to sync a host firewall rule. Delete removes the record before removing the
 * rule. Firewall errors are caught and logged as warnings, so they do not change the HTTP
 * response. Extra options are stored as indented JSON in a setting whose name is built from the
 * schema prefix and the analyzer ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelreTo.DatabaseLayer.Models;
using PelreTo.DTOs;
using PelreTo.Evaluators;
using PelreTo.Facades;
using PelreTo.Helpers.Core;
using PelreTo.Services;
using PelreTo.Utilities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelreTo.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(Policy = "SettingsAnalyzers")]
    public class AnalyzersController : ControllerBase
    {
        private readonly IDataAccessFacade _data;
        private readonly IConfigurationFacade _config;
        private readonly ILoggingFacade _logging;
        private readonly IHubContext<MonitorHub> _hubContext;
        private readonly ISystemToolsFacade _tools;

        public AnalyzersController(IDataAccessFacade data, IConfigurationFacade config, ILoggingFacade logging, IHubContext<MonitorHub> hubContext, ISystemToolsFacade tools)
        {
            _data = data;
            _config = config;
            _logging = logging;
            _hubContext = hubContext;
            _tools = tools;
        }

        #region Helpers

        /// <summary>
        /// Reports no extra options when the device lookup returns null or the device class
        /// resolves to no evaluator type. It runs once per analyzer, so GetAll and Search make one
        /// device lookup per returned row.
        /// </summary>
        private AnalyzerDto EnrichDto(Analyzer a)
        {
            var device = _data.GetDeviceByID(a.SupportedDeviceID);
            var schemaType = device != null ? SupportedDevice.ResolveEvaluatorType(device.Class) : null;
            var hasExtraOptions = schemaType != null ? ExtraOptionsHelper.HasExtraOptions(schemaType) : false;
            return AnalyzerDto.FromModel(a, hasExtraOptions);
        }

        #endregion

        #region CRUD

        [HttpGet]
        public ActionResult<List<AnalyzerDto>> GetAll()
        {
            return _data.GetAllAnalyzers().Select(EnrichDto).ToList();
        }

        [HttpGet("{id}")]
        public ActionResult<AnalyzerDto> GetById(int id)
        {
            // GetAnalyzersByID signals an unknown ID by throwing InvalidOperationException, which
            // becomes a 404 here and in every other action that loads a single analyzer.
            try
            {
                var analyzer = _data.GetAnalyzersByID(id);
                return Ok(EnrichDto(analyzer));
            }
            catch (InvalidOperationException)
            {
                return NotFound();
            }
        }

        [HttpGet("search")]
        public ActionResult<List<AnalyzerDto>> Search(
            [FromQuery] int? supportedDeviceId,
            [FromQuery] string? nameContains,
            [FromQuery] int? testListId,
            [FromQuery] string? connectionType)
        {
            return _data.SearchAnalyzers(
                supportedDeviceId: supportedDeviceId,
                nameContains: nameContains,
                testListId: testListId,
                connectionType: connectionType
            ).Select(EnrichDto).ToList();
        }

        [HttpGet("network-interfaces")]
        public ActionResult<List<NetworkInterfaceAddressDto>> GetNetworkInterfaces()
        {
            var addresses = NetworkInterfacesHelper.GetActiveUnicastAddresses();
            return Ok(addresses.Select(a => new NetworkInterfaceAddressDto
            {
                InterfaceName = a.InterfaceName,
                Status = a.OperationalStatus,
                AddressFamily = a.AddressFamily,
                IPAddress = a.IPAddress
            }).ToList());
        }

        [HttpPost]
        public ActionResult<AnalyzerDto> Create(AnalyzerInputDto dto)
        {
            // ID 0 marks a new record. Create passes true as SaveAnalyzer's second argument, and
            // every update path passes false.
            var analyzer = dto.ToAnalyzer(0);
            // Must run before the port check and the save, so an analyzer given only a test list
            // is stored with that list's device ID.
            ResolveSupportedDeviceId(analyzer);
            // The uniqueness check applies only to TCP/IP analyzers in the Client role whose port
            // parses as an integer. A non-numeric port skips the check and is still saved, and the
            // later firewall step then logs a warning and skips that analyzer.
            if (string.Equals(analyzer.ConnectionType, "TCP/IP", StringComparison.OrdinalIgnoreCase)
                && string.Equals(analyzer.TcpIPType, "Client", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(analyzer.Port, out _))
            {
                // Ports are compared as trimmed strings, ignoring case, against all stored client
                // analyzers. For example, "5000 " conflicts with an existing "5000", but "05000"
                // does not, even though both parse to 5000. Analyzers in other roles are never
                // counted.
                var portConflict = _data.GetAllAnalyzers()
                    .FirstOrDefault(a => string.Equals(a.ConnectionType, "TCP/IP", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(a.TcpIPType, "Client", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(a.Port?.Trim(), analyzer.Port?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (portConflict != null)
                    return BadRequest(new { message = $"Port {analyzer.Port} is already in use by client analyzer '{portConflict.Name}'. Each client device requires a unique listening port." });
            }
            // The firewall sync runs after the save so it works from the stored record, with null
            // passed as the previous state.
            var saved = _data.SaveAnalyzer(analyzer, true);
            SyncFirewallRuleAfterCreate(saved);
            return CreatedAtAction(nameof(GetById), new { id = saved.ID }, EnrichDto(saved));
        }

        [HttpPut("{id}")]
        public ActionResult<AnalyzerDto> Update(int id, AnalyzerInputDto dto)
        {
            // The stored record is loaded before the save so that an unknown ID returns 404 before
            // anything is written, and so the firewall sync can be given the pre-update state.
            Analyzer oldAnalyzer;
            try
            {
                oldAnalyzer = _data.GetAnalyzersByID(id);
            }
            catch (InvalidOperationException)
            {
                return NotFound();
            }

            var analyzer = dto.ToAnalyzer(id);
            ResolveSupportedDeviceId(analyzer);
            if (string.Equals(analyzer.ConnectionType, "TCP/IP", StringComparison.OrdinalIgnoreCase)
                && string.Equals(analyzer.TcpIPType, "Client", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(analyzer.Port, out _))
            {
                // The analyzer being updated is excluded, so re-saving it with an unchanged port
                // does not conflict with itself.
                var portConflict = _data.GetAllAnalyzers()
                    .FirstOrDefault(a => a.ID != id
                        && string.Equals(a.ConnectionType, "TCP/IP", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(a.TcpIPType, "Client", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(a.Port?.Trim(), analyzer.Port?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (portConflict != null)
                    return BadRequest(new { message = $"Port {analyzer.Port} is already in use by client analyzer '{portConflict.Name}'. Each client device requires a unique listening port." });
            }
            var saved = _data.SaveAnalyzer(analyzer, false);
            SyncFirewallRuleAfterUpdate(oldAnalyzer, saved);
            return Ok(EnrichDto(saved));
        }

        [HttpDelete("{id}")]
        public IActionResult Delete(int id)
        {
            Analyzer analyzer;
            try
            {
                analyzer = _data.GetAnalyzersByID(id);
            }
            catch (InvalidOperationException)
            {
                return NotFound();
            }
            // The rule is removed after the record is deleted, using the name and port from the
            // copy loaded before deletion.
            _data.DeleteAnalyzer(analyzer);
            RemoveFirewallRuleAfterDelete(analyzer);
            return NoContent();
        }

        /// <summary>
        /// The extra [Authorize] is combined with the class-level policy and does not replace it.
        /// </summary>
        [HttpGet("count")]
        [Authorize]
        public ActionResult<int> GetCount([FromQuery] int supportedDeviceId)
        {
            // If the query parameter is absent, supportedDeviceId binds to 0 and the count is
            // requested for device 0.
            return _data.GetAnalyzersCount(supportedDeviceId);
        }

        #endregion

        #region Partial Updates

        /// <summary>
        /// Changes only Active and keeps every other field from the stored record. Unlike Update,
        /// it performs no port check and no firewall sync.
        /// </summary>
        [HttpPatch("{id}/active")]
        public ActionResult<AnalyzerDto> PatchActive(int id, [FromBody] AnalyzerPatchActiveRequest request)
        {
            try
            {
                var analyzer = _data.GetAnalyzersByID(id);
                analyzer.Active = request.Active;
                var saved = _data.SaveAnalyzer(analyzer, false);
                return Ok(EnrichDto(saved));
            }
            catch (InvalidOperationException)
            {
                return NotFound();
            }
        }

        [HttpPatch("{id}/verbose")]
        public async Task<ActionResult<AnalyzerDto>> PatchVerbose(int id, [FromBody] AnalyzerPatchVerboseRequest request)
        {
            Analyzer analyzer;
            try
            {
                analyzer = _data.GetAnalyzersByID(id);
            }
            catch (InvalidOperationException)
            {
                return NotFound();
            }

            // The runtime logging flag is keyed by analyzer name rather than ID, and it is set
            // before the database save.
            _logging.SetDeviceVerbose(analyzer.Name, request.VerboseLogging);

            // Save to DB for persistence across restarts
            analyzer.VerboseLogging = request.VerboseLogging;
            var saved = _data.SaveAnalyzer(analyzer, false);

            // Broadcast so the dashboard toggle stays in sync
            await _hubContext.Clients.Group("dashboard").SendAsync("VerboseModeChanged", new { deviceName = analyzer.Name, enabled = request.VerboseLogging });

            return Ok(EnrichDto(saved));
        }

        #endregion

        #region Extra Options

        [HttpGet("{id}/extra-options")]
        public ActionResult<ExtraOptionsResponse> GetExtraOptions(int id)
        {
            Analyzer analyzer;
            try
            {
                analyzer = _data.GetAnalyzersByID(id);
            }
            catch (InvalidOperationException)
            {
                return NotFound();
            }

            var device = _data.GetDeviceByID(analyzer.SupportedDeviceID);
            if (device == null)
                return NotFound();

            // A device with no evaluator type, or an evaluator without a schema, gives Supported =
            // false. An analyzer whose device is missing gives 404 instead.
            var schemaType = SupportedDevice.ResolveEvaluatorType(device.Class);
            if (schemaType == null)
                return Ok(new ExtraOptionsResponse { Supported = false });

            var schema = ExtraOptionsHelper.GetSchema(schemaType);
            if (schema == null)
                return Ok(new ExtraOptionsResponse { Supported = false });

            // With a schema prefix P, analyzer 7 reads and writes the setting "P_7".
            // UpdateExtraOptions builds the same name.
            var settingName = $"{schema.SettingKeyPrefix}_{id}";
            var setting = _config.GetSettingsByName(settingName);

            JObject? parsed = null;
            // A null or empty stored value means no saved options, so each field keeps its schema
            // default.
            if (!string.IsNullOrEmpty(setting.Value))
            {
                // Malformed JSON is logged as a warning and handled like an empty value, so the
                // schema defaults are returned rather than an error.
                try { parsed = JObject.Parse(setting.Value); }
                catch (Exception ex) { _logging.LogSystem(PelreTo.Enums.Logging.LogComponent.DATABASE, $"Failed to parse extra options JSON for analyzer {id}: {ex.Message}", "", PelreTo.Enums.Logging.LogLevel.WARN, ex.ToString()); }
            }
            // A stored token with the same key as a schema field overrides that field's Value. It
            // is read as a bool for "checkbox", an int for "number", and a string for any other
            // type. Fields with no stored key keep their defaults, and stored keys not in the
            // schema are ignored. The record's `with` expression builds a copy, so the schema's
            // own field objects are left unchanged.
            var fields = schema.Fields.Select(f =>
            {
                if (parsed == null) return f;
                var tok = parsed[f.Key];
                if (tok == null) return f;
                return f with
                {
                    Value = f.Type switch
                    {
                        "checkbox" => tok.Value<bool>(),
                        "number" => tok.Value<int>(),
                        _ => tok.ToString()
                    }
                };
            }).ToList();

            return Ok(new ExtraOptionsResponse
            {
                Supported = true,
                EvaluatorName = schema.EvaluatorName,
                SettingKey = settingName,
                Fields = fields
            });
        }

        [HttpPut("{id}/extra-options")]
        public IActionResult UpdateExtraOptions(int id, [FromBody] ExtraOptionsUpdateRequest request)
        {
            Analyzer analyzer;
            try
            {
                analyzer = _data.GetAnalyzersByID(id);
            }
            catch (InvalidOperationException)
            {
                return NotFound();
            }

            var device = _data.GetDeviceByID(analyzer.SupportedDeviceID);
            if (device == null)
                return NotFound();

            var schemaType = SupportedDevice.ResolveEvaluatorType(device.Class);
            if (schemaType == null)
                return BadRequest(new { message = "Device does not support extra options" });

            var schema = ExtraOptionsHelper.GetSchema(schemaType);
            if (schema == null)
                return BadRequest(new { message = "Device does not support extra options" });

            // Any validation error rejects the whole request, and nothing is saved.
            var (validated, errors) = ExtraOptionsValidation.ValidateValues(schema.Fields, request.Values);
            if (errors.Count > 0)
                return BadRequest(new { errors });

            var settingName = $"{schema.SettingKeyPrefix}_{id}";
            // Only the validated values are serialized, so the stored JSON holds just what
            // ValidateValues returned.
            var json = JsonConvert.SerializeObject(validated, Formatting.Indented);
            var setting = _config.GetSettingsByName(settingName);
            setting.Value = json;
            // The response is the saved setting itself, not an ExtraOptionsResponse.
            var saved = _config.SaveSetting(setting);

            return Ok(saved);
        }

        #endregion

        #region Firewall Rule Sync

        /// <summary>
        /// Skips hosts that are not Windows or Linux, and logs a warning and skips when the port is
        /// not numeric. The parsed number is only used as a check here. An exception from the sync
        /// is logged, so creation still returns 201.
        /// </summary>
        private void SyncFirewallRuleAfterCreate(Analyzer saved)
        {
            if (!IsFirewallCapableHost())
                return;

            if (!int.TryParse(saved.Port, out var portNum))
            {
                _logging.LogSystem(PelreTo.Enums.Logging.LogComponent.FIREWALL, $"Analyzer '{saved.Name}' has non-numeric port '{saved.Port}'; skipping firewall rule creation.", "", PelreTo.Enums.Logging.LogLevel.WARN, "");
                return;
            }

            try
            {
                _tools.SyncAnalyzerRuleAfterSave(null, saved);
            }
            catch (Exception ex)
            {
                _logging.LogSystem(PelreTo.Enums.Logging.LogComponent.FIREWALL, "Firewall rule sync failed for new analyzer '" + saved.Name + "': " + ex.Message, "", PelreTo.Enums.Logging.LogLevel.WARN, ex.ToString());
            }
        }

        /// <summary>
        /// Follows the same steps as the create sync but also passes the pre-update record, so the
        /// sync can see both the old and the new name and port.
        /// </summary>
        private void SyncFirewallRuleAfterUpdate(Analyzer oldAnalyzer, Analyzer saved)
        {
            if (!IsFirewallCapableHost())
                return;

            if (!int.TryParse(saved.Port, out var portNum))
            {
                _logging.LogSystem(PelreTo.Enums.Logging.LogComponent.FIREWALL, $"Analyzer '{saved.Name}' has non-numeric port '{saved.Port}'; skipping firewall rule update.", "", PelreTo.Enums.Logging.LogLevel.WARN, "");
                return;
            }

            try
            {
                _tools.SyncAnalyzerRuleAfterSave(oldAnalyzer, saved);
            }
            catch (Exception ex)
            {
                _logging.LogSystem(PelreTo.Enums.Logging.LogComponent.FIREWALL, "Firewall rule sync failed for analyzer '" + saved.Name + "': " + ex.Message, "", PelreTo.Enums.Logging.LogLevel.WARN, ex.ToString());
            }
        }

        /// <summary>
        /// Unlike the two sync methods, this one passes the parsed port number and the analyzer
        /// name directly to the removal call.
        /// </summary>
        private void RemoveFirewallRuleAfterDelete(Analyzer analyzer)
        {
            if (!IsFirewallCapableHost())
                return;

            if (!int.TryParse(analyzer.Port, out var portNum))
            {
                _logging.LogSystem(PelreTo.Enums.Logging.LogComponent.FIREWALL, $"Analyzer '{analyzer.Name}' has non-numeric port '{analyzer.Port}'; skipping firewall rule removal.", "", PelreTo.Enums.Logging.LogLevel.WARN, "");
                return;
            }

            try
            {
                _tools.RemovePortRule(analyzer.Name, portNum);
            }
            catch (Exception ex)
            {
                _logging.LogSystem(PelreTo.Enums.Logging.LogComponent.FIREWALL, "Firewall rule removal failed for analyzer '" + analyzer.Name + "': " + ex.Message, "", PelreTo.Enums.Logging.LogLevel.WARN, ex.ToString());
            }
        }

        /// <summary>Returns true on Windows and Linux.</summary>
        protected virtual bool IsFirewallCapableHost()
        {
            // Declared virtual so a derived class can change which hosts attempt firewall changes.
            return OperatingSystem.IsWindows() || OperatingSystem.IsLinux();
        }
        #endregion

        #region Device Assignment

        /// <summary>
        /// Fills the device ID only when it is 0 and a test list is set, so an explicit device ID
        /// is never overwritten. For example, device 0 with test list 4, whose DeviceID is 2,
        /// becomes device 2. If the test list is not found, the ID stays 0.
        /// </summary>
        private void ResolveSupportedDeviceId(Analyzer analyzer)
        {
            if (analyzer.SupportedDeviceID == 0 && analyzer.TestListID != 0)
            {
                var tl = _data.GetTestListByID(analyzer.TestListID);
                if (tl != null) analyzer.SupportedDeviceID = tl.DeviceID;
            }
        }

        #endregion
    }
}
