/*
 * Pulls a server-managed INI configuration and merges it into the local sws.ini.
 * TryUpdateSwsIniAsync reads connection settings from SwsServer.ini and sends an authenticated
 * GET, adding an If-None-Match header from the cached ETag file. It then validates the response
 * body as INI. Restart-critical keys and keys in managed sections are copied over only when their
 * value differs. The merged file is written to a temporary file and swapped in, keeping a .bak
 * copy. Each early return yields NoUpdate; otherwise the result says whether the change applies
 * live or needs a client restart.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IniParser;
using IniParser.Model;
using IniParser.Parser;
using Serilog;

namespace Secure_Web_Solo_26._01.Helpers
{
    internal static class ConfigUpdater
    {
		/// <summary>
		/// Dedicated Serilog logger writing to updater.log, rolling daily, keeping 31 files and
		/// capping each file at 1 GB; shared: true lets more than one process append to the same
		/// file. Messages after the response body is read go here, while earlier ones go to the
		/// global Log.
		/// </summary>
		private static readonly ILogger UpdLog =
 new LoggerConfiguration()
 .MinimumLevel.Information()
 .WriteTo.File(
 SwsPaths.UpdaterLogsFilePath,
 rollingInterval: RollingInterval.Day,
 retainedFileCountLimit: 31,
 outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
 fileSizeLimitBytes: 1024L * 1024 * 1024, // 1 GB
 shared: true
 )
 .CreateLogger();


        public static async Task<UpdateOutcome> TryUpdateSwsIniAsync()
        {
            // Starts as NoUpdate and is returned unchanged by every early exit below; only a
            // committed merge replaces it.
            var outcome = new UpdateOutcome { Result = UpdateResult.NoUpdate };
			File.AppendAllText(SwsPaths.UpdaterTracePath, DateTime.Now + " started" + Environment.NewLine);
			Log.Information("TryUpdateSwsIniAsync started.");
            if (!File.Exists(SwsPaths.SwsServerIniPath))
            {
                Log.Information("SwsServer.ini not found; skipping server update.");
                return outcome;
            }

            // Read server config

            var swsServerIni = new FileIniDataParser().ReadFile(SwsPaths.SwsServerIniPath);
            // A missing key becomes an empty string, which the completeness check below rejects.
            var configUrl = (swsServerIni["Server"]["ConfigUrl"] ?? "").Trim();
            var tenant = (swsServerIni["Server"]["Tenant"] ?? "").Trim();
            var group = (swsServerIni["Server"]["Group"] ?? "").Trim();
            var token = (swsServerIni["Server"]["Token"] ?? "").Trim();
            var timeoutRaw = (swsServerIni["Server"]["TimeoutSeconds"] ?? "10").Trim();


            if (string.IsNullOrWhiteSpace(configUrl) ||
                string.IsNullOrWhiteSpace(tenant) ||
                string.IsNullOrWhiteSpace(group) ||
                string.IsNullOrWhiteSpace(token))
            {
                Log.Warning("SwsServer.ini incomplete; skipping server update.");
                return outcome;
            }

            // Non-numeric or non-positive values fall back to 10 seconds, so "0" and "abc" both
            // become 10.
            if (!int.TryParse(timeoutRaw, out var timeoutSeconds) || timeoutSeconds <= 0)
                timeoutSeconds = 10;

            // ConfigUrl is used as given, while tenant and group are percent-escaped, so a tenant
            // of "a b" is sent as tenant=a%20b.
            var requestUrl =
            $"{configUrl}?tenant={Uri.EscapeDataString(tenant)}&group={Uri.EscapeDataString(group)}";


            // The client timeout bounds SendAsync; a timeout surfaces as an exception and is
            // handled by the catch below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            using var req = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // If a cached ETag exists, send it as If-None-Match
            if (File.Exists(SwsPaths.EtagPath))
            {
                // The stored text is the full ETag header as this method wrote it, quotes
                // included, and it is added without header validation so it goes back verbatim.
                var cachedEtag = File.ReadAllText(SwsPaths.EtagPath, System.Text.Encoding.UTF8).Trim();
                if (!string.IsNullOrWhiteSpace(cachedEtag))
                    req.Headers.TryAddWithoutValidation("If-None-Match", cachedEtag);
            }

            Log.Information("ConfigUrl raw: {Url}", configUrl);
            Log.Information("Tenant: {Tenant}", tenant);
            Log.Information("Group raw: {Group}", group);
            Log.Information("RequestUrl: {RequestUrl}", requestUrl);
            Log.Information("Auth header set: {Auth}", req.Headers.Authorization?.Scheme);
            // Only the token length is logged, not the token itself.
            Log.Information("Token length: {Len}", token.Length);

            HttpResponseMessage resp;
            try
            {
                resp = await http.SendAsync(req);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Config update failed (network/timeout). Keeping last known good.");
                return outcome;
            }

            // A 304 leaves both sws.ini and the ETag file as they are.
            if (resp.StatusCode == HttpStatusCode.NotModified)
            {
                Log.Information("Config not modified (304).");
                return outcome;
            }

            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                Log.Warning("Config update unauthorized (401). Check tenant/token.");
                return outcome;
            }

            // Any other non-2xx status ends the attempt with nothing changed.
            if (!resp.IsSuccessStatusCode)
            {
                Log.Warning("Config update failed: HTTP {Status}", (int)resp.StatusCode);
                return outcome;
            }

            var body = await resp.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(body))
            {
                UpdLog.Warning("Config update returned empty body; ignoring.");
                return outcome;
            }

            // ---- Validate ----
            // Parse the server response; reject invalid INI.
            var serverParser = new IniDataParser();
            IniData serverData;
            try
            {
                // Malformed INI makes Parse throw, so nothing from an invalid body reaches the
                // local file.
                serverData = serverParser.Parse(body);
            }
            catch (Exception ex)
            {
                UpdLog.Warning(ex, "Server returned invalid INI; ignoring.");
                return outcome;
            }

            var parser = new FileIniDataParser();

            // Creates the folder so the temp write below can succeed on a first run.
            Directory.CreateDirectory(Path.GetDirectoryName(SwsPaths.SwsIniPath)!);

            // Load current local sws.ini if present, else start with an empty Settings section
            IniData local;
            if (File.Exists(SwsPaths.SwsIniPath))
            {
                // A read failure on the existing local file is not caught here and propagates to
                // the caller.
                local = parser.ReadFile(SwsPaths.SwsIniPath);
            }
            else
            {
                // With no local file, each managed or restart-critical key the server sends counts
                // as a change, because there is no old value to match.
                local = new IniData();
                local.Sections.AddSection("Settings");
            }

            // Restart reasons come from restart-critical keys and live reasons from
            // managed-section keys; both feed the final outcome and its log line.
            var restartReasons = new List<string>();

            var liveReasons = new List<string>();
            var changedKeys = 0;

            // 1) Apply restart-critical keys ONLY if value changed (client timing -> restart)
            foreach (var (section, key) in RestartCriticalKeys)
            {
                // A key the server omits is left untouched locally; it is neither removed nor
                // counted.
                if (serverData.Sections.ContainsSection(section) &&
                 serverData[section].ContainsKey(key))
                {
                    // localValue is null when the local section or key is missing. Null never
                    // equals serverValue, even when that is "", so a missing key always means a
                    // restart.
                    var localValue = local[section]?[key];
                    var serverValue = serverData[section][key] ?? "";

                    // Values compare ordinally, so case counts: local Mode=kiosk against server
                    // Mode=Kiosk is a change and forces a restart.
                    if (!string.Equals(localValue, serverValue, StringComparison.Ordinal))
                    {
                        // Reasons take the form Section:Key old -> new, e.g. "Settings:Mode kiosk
                        // -> web"; a missing local value shows as nothing before the arrow.
                        restartReasons.Add($"{section}:{key} {localValue} -> {serverValue}");

                        // Update value only if it changed
                        if (!local.Sections.ContainsSection(section))
                            local.Sections.AddSection(section);

                        local[section][key] = serverValue;
                        changedKeys++;
                    }
                }
            }
            // 2) Apply managed content sections (policy) + track changes for live vs restart
            foreach (var section in serverData.Sections)
            {
                // Section names match case-insensitively; server sections outside the managed set
                // are ignored.
                if (!ManagedSections.Contains(section.SectionName))
                    continue;


                // Ensure local section exists
                if (!local.Sections.ContainsSection(section.SectionName))
                    local.Sections.AddSection(section.SectionName);

                // Only keys present on the server are written; local keys the server lacks stay in
                // place.
                foreach (KeyData kd in section.Keys)
                {
                    // Restart-critical keys are skipped in this loop so that a change to one is
                    // counted once and treated as needing a restart, not as a live change.
                    var key = kd.KeyName;

					// Ensure restart-critical keys are never applied from managed sections

					if (RestartCriticalKeys.Any(rk =>
 rk.Section.Equals(section.SectionName, StringComparison.OrdinalIgnoreCase) &&
 rk.Key.Equals(key, StringComparison.OrdinalIgnoreCase)))
 continue;

 var newVal = kd.Value ?? "";
 // Null when the key is new locally, so even an empty server value counts as a change.
 var oldVal = local[section.SectionName][key];

 if (!string.Equals(oldVal, newVal, StringComparison.Ordinal))
 {
 local[section.SectionName][key] = newVal;
 changedKeys++;
 liveReasons.Add($"{section.SectionName}:{key} {oldVal} -> {newVal}");
 }

                }
            }

            // ---- "No change" handling ----
            // Server was reachable; if nothing changed, leave sws.ini untouched.
            // If server gave us an ETag, store it for future conditional requests.
            if (changedKeys == 0)
            {
                // Nothing is written when no value differs, but the ETag is still cached so that
                // the next request can be answered with 304.
                UpdLog.Information("Config downloaded but no managed changes found; keeping sws.ini.");

                // Save ETag even when no changes (reduces download next time)
                if (resp.Headers.ETag != null)
                {
                    try { File.WriteAllText(SwsPaths.EtagPath, resp.Headers.ETag.ToString(), System.Text.Encoding.UTF8); }
                    catch (Exception ex) { UpdLog.Warning(ex, "Failed to write ETag file."); }
                }

                return outcome;
            }

            // ---- Safe write ----
            // Write to temp, then replace.
            var tmpPath = SwsPaths.SwsIniPath + ".new";
            // After a replace, .bak holds the previous sws.ini; .new exists only while the merge
            // is being committed.
            var lastGoodPath = SwsPaths.SwsIniPath + ".bak";

            // File.Replace swaps the temp file in and moves the old sws.ini to .bak in one call;
            // when no sws.ini exists yet, the temp file is simply moved into place.
            try
            {
                // Write merged INI to temp
                parser.WriteFile(tmpPath, local);

                // Keep last-known-good copy
                if (File.Exists(SwsPaths.SwsIniPath))
                {
                    // Atomic-ish replace
                    File.Replace(tmpPath, SwsPaths.SwsIniPath, lastGoodPath, ignoreMetadataErrors: true);
                }
                else
                {
                    File.Move(tmpPath, SwsPaths.SwsIniPath);
                }

                UpdLog.Information("Config merged successfully. Keys changed: {ChangedKeys}", changedKeys);
            }
            catch (Exception ex)
            {
                // On failure the temp file is removed and the ETag is not saved, so the next run
                // downloads and merges again.
                UpdLog.Error(ex, "Failed to commit merged sws.ini. Keeping last known good.");
                // Cleanup temp if exists
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                return outcome;
            }

            // Save ETag if provided
            if (resp.Headers.ETag != null)
            {
                // The ETag is stored only after the commit succeeds; a failed write here is logged
                // and does not change the result.
                try { File.WriteAllText(SwsPaths.EtagPath, resp.Headers.ETag.ToString(), System.Text.Encoding.UTF8); }
                catch (Exception ex) { UpdLog.Warning(ex, "Failed to write ETag file."); }
            }

            // A restart takes precedence over live: a Mode change together with a URL change gives
            // UpdatedRestartNeeded with both reason lists filled.
            var restartNeeded = restartReasons.Count > 0;

            outcome = new UpdateOutcome
            {
                Result = restartNeeded ? UpdateResult.UpdatedRestartNeeded : UpdateResult.UpdatedLive,
                ChangedKeys = changedKeys,
                RestartReasons = restartReasons,
                LiveReasons = liveReasons
            };

            UpdLog.Information("Update outcome: {Result}. RestartReasons={RR}; LiveReasons={LR}",
                outcome.Result,
                string.Join("; ", outcome.RestartReasons),
                string.Join("; ", outcome.LiveReasons));

            return outcome;
        }

        /// <summary>
        /// Sections whose keys the server may set; names are compared case-insensitively.
        /// </summary>
        private static readonly HashSet<string> ManagedSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Settings", "URL", "Visible", "Refresh", "Menu", "Delay"
        };

        // Restart-critical: each item is a tuple of Section + Key
        private static readonly (string Section, string Key)[] RestartCriticalKeys = new[]
        {
            ("Settings", "Mode") // client reads this at startup
        };
    }
}
