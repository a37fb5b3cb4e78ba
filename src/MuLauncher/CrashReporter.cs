/*
 * Uploads the client's crash and exit logs, with any matching memory dump, to a configured
 * endpoint and then files them away. UploadPendingAsync lists the pending logs newest first and
 * gathers one system-info dictionary for the whole run. It passes each log through SendAsync,
 * which builds a multipart form whose meta field is that dictionary serialised by ToJson. A
 * success or rejection moves the files into the sent folder through Archive, while a transient
 * failure ends the run so the remaining logs wait for the next launch. PruneSent then trims the
 * sent folder, and any exception makes the call return 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace MuLauncher
{
    /// <summary>
    /// Sends crash evidence (`CrashLogs\` in the game folder) to the server's
    /// crash upload endpoint. Sent files are moved to a subfolder; old ones are
    /// pruned.
    /// </summary>
    internal static class CrashReporter
    {
        /// <summary>
        /// Cap on successful uploads per call; rejected or expired logs do not count toward it.
        /// </summary>
        private const int MaxPerRun = 10;
        /// <summary>
        /// Logs that are empty or larger than 256 KiB are rejected by SendAsync without contacting
        /// the server.
        /// </summary>
        private const long MaxLogBytes = 256 * 1024;
        /// <summary>
        /// Limit on the gzipped dump; a larger one is left out of the form and only its raw size is
        /// reported.
        /// </summary>
        private const long MaxDumpGzBytes = 1500 * 1024;
        /// <summary>
        /// Age limit shared by the upload loop, which archives older logs unsent, and PruneSent,
        /// which deletes older archived files.
        /// </summary>
        private static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);

        /// <summary>
        /// Returns how many reports the server accepted in this call; 0 also covers a missing URL,
        /// folder or logs, and any unexpected exception.
        /// </summary>
        public static async Task<int> UploadPendingAsync(LauncherConfig config, string gameDir)
        {
            try
            {
                if (string.IsNullOrEmpty(config.CrashUploadUrl) || string.IsNullOrEmpty(gameDir)) return 0;
                string crashDir = Path.Combine(gameDir, "CrashLogs");
                if (!Directory.Exists(crashDir)) return 0;
                // Not created here; Archive creates it the first time it moves a file.
                string sentDir = Path.Combine(crashDir, "Enviados");

                // Only *.txt files whose names start with CrashLog_ or ExitLog_ count as reports;
                // newest first, so the per-run cap favours recent crashes.
                var logs = new DirectoryInfo(crashDir).GetFiles("*.txt")
                    .Where(f => f.Name.StartsWith("CrashLog_", StringComparison.OrdinalIgnoreCase)
                             || f.Name.StartsWith("ExitLog_", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => f.LastWriteTime)
                    .ToList();
                if (logs.Count == 0) return 0;

                // System info is read once, off the UI thread (registry + WMI can hang).
                var system = await Task.Run(() => CollectSystemInfo(config, gameDir)).ConfigureAwait(false);

                int sent = 0;
                // OR-ing adds TLS 1.2 while keeping whatever protocols are already enabled for the
                // process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                {
                    foreach (var log in logs)
                    {
                        // Null for exit logs, or when no dump with the matching suffix exists.
                        FileInfo dump = FindDump(log);

                        // Too old to be worth sending: move it aside instead of retrying forever.
                        if (DateTime.Now - log.LastWriteTime > MaxAge) { Archive(log, dump, sentDir, true); continue; }

                        // The cap is tested after the age check, so an expired log reached here is
                        // still archived even once ten uploads are done.
                        if (sent >= MaxPerRun) break;
                        // Any failure to open counts as locked; such a log is skipped for this
                        // run, not archived.
                        if (IsLocked(log) || (dump != null && IsLocked(dump))) continue; // client may still be writing it

                        SendResult result = await SendAsync(http, config, log, dump, system).ConfigureAwait(false);
                        if (result == SendResult.TryLater) break; // no network now - retry on the next launcher start
                        // The dump is deleted only after a successful send with a non-empty dump;
                        // after a rejection it is moved beside its log instead.
                        Archive(log, dump, sentDir, deleteDump: result == SendResult.Ok && dump != null && dump.Length > 0);
                        if (result == SendResult.Ok) sent++;
                    }
                }
                // Runs even when the loop stopped early on TryLater.
                PruneSent(sentDir);
                return sent;
            }
            catch
            {
                return 0; // telemetry only - never break the launcher over it
            }
        }

        /// <summary>
        /// Ok is counted; Rejected is archived without retry; TryLater stops the run and leaves
        /// this and all later logs in place.
        /// </summary>
        private enum SendResult { Ok, Rejected, TryLater }

        private static async Task<SendResult> SendAsync(HttpClient http, LauncherConfig config, FileInfo log, FileInfo dump,
            Dictionary<string, string> system)
        {
            // A size outside 1 byte to 256 KiB is judged unsendable, so the caller archives the
            // log rather than retrying it.
            if (log.Length <= 0 || log.Length > MaxLogBytes) return SendResult.Rejected;

            // Copying the shared system info keeps the per-log file and file_time fields out of
            // the dictionary reused for the next log.
            var fields = new Dictionary<string, string>(system)
            {
                ["file"] = log.Name,
                ["file_time"] = log.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            byte[] dumpGz = null;
            if (dump != null)
            {
                // The whole dump is compressed in memory before its size is checked.
                dumpGz = Gzip(dump.FullName);
                // Example: a dump that gzips to 2 MB exceeds 1500 KiB, so the form carries
                // dump_skipped with the uncompressed length and no dump part.
                if (dumpGz.Length > MaxDumpGzBytes) { fields["dump_skipped"] = dump.Length.ToString(); dumpGz = null; }
            }

            using (var form = new MultipartFormDataContent())
            {
                // A null key is sent as an empty string.
                form.Add(new StringContent(config.CrashUploadKey ?? ""), "key");
                // ExitLog_ files are sent as exit; every other name is sent as crash.
                form.Add(new StringContent(log.Name.StartsWith("ExitLog_", StringComparison.OrdinalIgnoreCase) ? "exit" : "crash"), "kind");
                form.Add(new StringContent(ToJson(fields), Encoding.UTF8), "meta");
                var logPart = new ByteArrayContent(File.ReadAllBytes(log.FullName));
                logPart.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                form.Add(logPart, "log", log.Name);
                if (dumpGz != null)
                {
                    var dumpPart = new ByteArrayContent(dumpGz);
                    dumpPart.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
                    // The part name adds .gz to the dump name, e.g. CrashDump_X.dmp becomes
                    // CrashDump_X.dmp.gz.
                    form.Add(dumpPart, "dump", dump.Name + ".gz");
                }

                try
                {
                    using (var response = await http.PostAsync(config.CrashUploadUrl, form).ConfigureAwait(false))
                    {
                        int code = (int)response.StatusCode;
                        // Any 2xx is Ok, 400 and 413 are Rejected, and every other status, such as
                        // 404 or 503, is TryLater, as is any exception from the request.
                        if (code >= 200 && code < 300) return SendResult.Ok;
                        return (code == 400 || code == 413) ? SendResult.Rejected : SendResult.TryLater;
                    }
                }
                catch
                {
                    return SendResult.TryLater;
                }
            }
        }

        /// <summary>
        /// Pairs CrashLog_&lt;suffix&gt;.txt with CrashDump_&lt;suffix&gt;.dmp in the same folder;
        /// other log names never get a dump.
        /// </summary>
        private static FileInfo FindDump(FileInfo log)
        {
            if (!log.Name.StartsWith("CrashLog_", StringComparison.OrdinalIgnoreCase)) return null;
            string stem = Path.GetFileNameWithoutExtension(log.Name);
            var dump = new FileInfo(Path.Combine(log.DirectoryName, "CrashDump_" + stem.Substring("CrashLog_".Length) + ".dmp"));
            return dump.Exists ? dump : null;
        }

        private static bool IsLocked(FileInfo file)
        {
            // Opening with FileShare.None fails while another handle is open; any failure, access
            // errors included, is reported as locked.
            try { using (file.Open(FileMode.Open, FileAccess.Read, FileShare.None)) { return false; } }
            catch { return true; }
        }

        /// <summary>
        /// Failures are swallowed, so a file that could not be moved stays in the crash folder and
        /// is listed again on the next run.
        /// </summary>
        private static void Archive(FileInfo log, FileInfo dump, string sentDir, bool deleteDump)
        {
            try
            {
                Directory.CreateDirectory(sentDir);
                MoveReplace(log.FullName, Path.Combine(sentDir, log.Name));
                if (dump != null)
                {
                    if (deleteDump) File.Delete(dump.FullName); else MoveReplace(dump.FullName, Path.Combine(sentDir, dump.Name));
                }
            }
            catch
            {
                // Leftover files are retried on the next start.
            }
        }

        private static void MoveReplace(string from, string to)
        {
            // File.Move throws when the target exists, so an earlier file with the same name is
            // deleted first.
            if (File.Exists(to)) File.Delete(to);
            File.Move(from, to);
        }

        /// <summary>
        /// Keeps at most the 50 newest files in the sent folder, logs and dumps counted together,
        /// and deletes any file older than MaxAge.
        /// </summary>
        private static void PruneSent(string sentDir)
        {
            try
            {
                if (!Directory.Exists(sentDir)) return;
                var files = new DirectoryInfo(sentDir).GetFiles().OrderByDescending(f => f.LastWriteTime).ToList();
                for (int i = 0; i < files.Count; i++)
                {
                    if (i >= 50 || DateTime.Now - files[i].LastWriteTime > MaxAge)
                    {
                        try { files[i].Delete(); } catch { /* next run */ }
                    }
                }
            }
            catch
            {
            }
        }

        private static byte[] Gzip(string path)
        {
            using (var output = new MemoryStream())
            {
                // Disposing the GZipStream writes its final block, and leaveOpen keeps the
                // MemoryStream usable for ToArray afterwards.
                using (var input = File.OpenRead(path))
                using (var gz = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
                {
                    input.CopyTo(gz);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Collects launcher, client, OS and hardware details sent along with each report.
        /// </summary>
        private static Dictionary<string, string> CollectSystemInfo(LauncherConfig config, string gameDir)
        {
            // Each probe below runs inside Try, so a failing probe only leaves its own keys out;
            // these two keys are always present.
            var info = new Dictionary<string, string>
            {
                ["launcher_version"] = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                ["os64"] = Environment.Is64BitOperatingSystem ? "true" : "false",
            };

            // Which client build the player is actually on.
            Try(() =>
            {
                // client_version is empty when the key or a string Version value is missing.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\IxbeLia"))
                    info["client_version"] = k?.GetValue("Version") as string ?? "";
            });

            Try(() =>
            {
                var exe = new FileInfo(Path.Combine(gameDir, config.GameExePath));
                if (!exe.Exists) return;
                info["main_size"] = exe.Length.ToString();
                info["main_time"] = exe.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
                // main_md5 is the lowercase hex MD5 of the whole client executable.
                using (var md5 = MD5.Create())
                using (var stream = exe.OpenRead())
                    info["main_md5"] = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            });

            Try(() =>
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string build = key?.GetValue("CurrentBuild") as string ?? "";
                    string product = key?.GetValue("ProductName") as string ?? "Windows";
                    // Example: CurrentBuild 22631 with a ProductName of Windows 10 Pro yields
                    // Windows 11 Pro; a non-numeric build leaves the name unchanged.
                    int n; if (int.TryParse(build, out n) && n >= 22000) product = product.Replace("Windows 10", "Windows 11");
                    // DisplayVersion is appended when present; Trim removes the trailing space
                    // when it is not.
                    info["os"] = (product + " " + (key?.GetValue("DisplayVersion") as string)).Trim();
                    info["os_build"] = build;
                }
            });

            Try(() =>
            {
                // Machine GUID, hashed: a stable per-PC id.
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string guid = key?.GetValue("MachineGuid") as string;
                    if (string.IsNullOrEmpty(guid)) return;
                    // SHA-256 of a fixed prefix plus the GUID, hex with dashes removed, cut to the
                    // first 16 characters (8 bytes) and lowercased.
                    using (var sha = SHA256.Create())
                        info["machine"] = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("IxbeLia:" + guid))).Replace("-", "").Substring(0, 16).ToLowerInvariant();
                }
            });

            Try(() =>
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Webzen\Mu\Config"))
                {
                    // Without the key, neither resolution nor window_mode is added.
                    if (key == null) return;
                    info["resolution"] = Convert.ToString(key.GetValue("Resolution") ?? "");
                    object window = key.GetValue("WindowMode");
                    // WindowMode 1 maps to janela, any other number to tela cheia, and a missing
                    // value to an empty string.
                    info["window_mode"] = window == null ? "" : (Convert.ToInt32(window) == 1 ? "janela" : "tela cheia");
                }
            });

            // WMI can take a second or two on some machines. It is optional, so it
            // is simply dropped if it does not answer promptly.
            var wmi = Task.Run(() =>
            {
                // WMI results go into their own dictionary so nothing reaches info unless the task
                // finishes in time.
                var w = new Dictionary<string, string>();
                Try(() => w["gpu"] = WmiJoin("SELECT Name FROM Win32_VideoController", "Name"));
                Try(() => w["gpu_driver"] = WmiJoin("SELECT DriverVersion FROM Win32_VideoController", "DriverVersion"));
                Try(() => w["cpu"] = WmiJoin("SELECT Name FROM Win32_Processor", "Name"));
                Try(() =>
                {
                    long bytes;
                    // With several WMI results the joined string fails TryParse and ram_mb is left
                    // out; e.g. 17179869184 bytes gives 16384.
                    if (long.TryParse(WmiJoin("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", "TotalPhysicalMemory"), out bytes))
                        w["ram_mb"] = (bytes / 1024 / 1024).ToString();
                });
                return w;
            });
            // Blocks for at most five seconds; on timeout the task keeps running but its results
            // are ignored.
            if (wmi.Wait(TimeSpan.FromSeconds(5)))
            {
                foreach (var kv in wmi.Result) info[kv.Key] = kv.Value;
            }
            return info;
        }

        private static string WmiJoin(string query, string prop)
        {
            using (var searcher = new ManagementObjectSearcher(query))
            using (var results = searcher.Get())
            {
                // Null or blank values are dropped and the rest joined with " | ", e.g. two video
                // adapters give "A | B".
                var values = results.Cast<ManagementBaseObject>()
                    .Select(o => Convert.ToString(o[prop])?.Trim())
                    .Where(v => !string.IsNullOrEmpty(v));
                return string.Join(" | ", values);
            }
        }

        private static void Try(Action action)
        {
            try { action(); } catch { /* a failed probe just leaves that field out */ }
        }

        /// <summary>
        /// Writes a flat JSON object of string values in the dictionary's enumeration order; null
        /// values become empty strings.
        /// </summary>
        private static string ToJson(Dictionary<string, string> map)
        {
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (var kv in map)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(Escape(kv.Key)).Append("\":\"").Append(Escape(kv.Value ?? "")).Append('"');
            }
            return sb.Append('}').ToString();
        }

        private static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append(@"\\"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    default:
                        if (c < 0x20) sb.Append(@"\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
