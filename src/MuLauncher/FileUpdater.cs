/*
 * Brings the client folder in line with a manifest published at the update URL. RunAsync downloads
 * the manifest and marks each entry whose local file is missing, differs in size, or differs in
 * MD5. When enough files are stale, it first tries one zip package through
 * TryDownloadZipPackageAsync, then downloads only what the package did not fix, one file at a
 * time. Each early exit and the final step report 100 percent to the given progress sink.
 * GameLocator finds a folder holding the game executable, checking the launcher's own folder
 * before registry values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace MuLauncher
{
    /// <summary>Update progress, reported by FileUpdater.RunAsync.</summary>
    internal sealed class UpdateProgress
    {
        public int Percent;
        public string Status;
    }

    /// <summary>
    /// One manifest line; Md5 is null when the line has no third field, and then only the size is
    /// compared.
    /// </summary>
    internal sealed class FileEntry
    {
        public string RelativePath;
        public long Size;
        public string Md5;
    }

    internal sealed class FileUpdater
    {
        private readonly LauncherConfig _settings;
        private readonly string _clientDir;

        public FileUpdater(LauncherConfig settings, string clientDir)
        {
            _settings = settings;
            _clientDir = clientDir;
        }

        public async Task RunAsync(IProgress<UpdateProgress> progress)
        {
            // Without an update URL the client is treated as current and nothing is checked.
            if (string.IsNullOrWhiteSpace(_settings.UpdateUrl))
            {
                progress.Report(new UpdateProgress { Percent = 100, Status = "Os arquivos estão atualizados, bom jogo!" });
                return;
            }

            progress.Report(new UpdateProgress { Percent = 0, Status = "Verificando arquivos..." });

            List<FileEntry> entries;
            try { entries = await DownloadFileListAsync(); }
            catch
            {
                // The server is unreachable then: let the player play with the client
                // they already have.
                progress.Report(new UpdateProgress { Percent = 100, Status = "Não foi possível checar atualizações. Jogue por sua conta e risco." });
                return;
            }

            // An empty manifest, including one whose lines all failed to parse, is treated as
            // nothing to update.
            if (entries.Count == 0)
            {
                progress.Report(new UpdateProgress { Percent = 100, Status = "Os arquivos estão atualizados, bom jogo!" });
                return;
            }

            var pending = new List<FileEntry>();

            foreach (var entry in entries)
            {
                string localPath = Path.Combine(_clientDir, entry.RelativePath);
                var fi = new FileInfo(localPath);

                // Same size alone is not enough: a tampered or corrupted file keeps its size.
                if (!fi.Exists || fi.Length != entry.Size)
                {
                    pending.Add(entry);
                    continue;
                }
                // A missing or empty Md5 skips hashing; the comparison ignores case because
                // ComputeMd5 yields uppercase hex.
                if (!string.IsNullOrEmpty(entry.Md5) &&
                    !string.Equals(ComputeMd5(localPath), entry.Md5, StringComparison.OrdinalIgnoreCase))
                {
                    pending.Add(entry);
                }
            }

            if (pending.Count == 0)
            {
                progress.Report(new UpdateProgress { Percent = 100, Status = "Os arquivos estão atualizados, bom jogo!" });
                return;
            }

            // Big patches ship as one .zip: one HTTP round trip instead of one per
            // changed file.
            if (pending.Count >= _settings.ZipPatchMinFiles)
            {
                // The call hands back the full pending list when the package cannot be fetched or
                // opened, so the per-file loop below covers that case too.
                var leftover = await TryDownloadZipPackageAsync(pending, progress);
                if (leftover.Count == 0)
                {
                    progress.Report(new UpdateProgress { Percent = 100, Status = "Os arquivos estão atualizados, bom jogo!" });
                    return;
                }
                pending = leftover; // only the files the package could not deliver
            }

            int failed = 0;
            using (var client = new WebClient())
            {
                for (int i = 0; i < pending.Count; i++)
                {
                    var entry = pending[i];
                    string localPath = Path.Combine(_clientDir, entry.RelativePath);
                    // An entry whose path resolves outside the client folder, e.g. one starting
                    // with ..\, is counted as failed and never downloaded.
                    if (!IsInsideClient(localPath))
                    {
                        failed++; // never written outside the client folder
                        continue;
                    }
                    // Creates any subfolders the relative path needs.
                    Directory.CreateDirectory(Path.GetDirectoryName(localPath) ?? _clientDir);
                    string url = CombineUrl(_settings.UpdateUrl, entry.RelativePath);
                    // Downloading to a .part file keeps the existing file intact until the new
                    // copy is complete.
                    string tempPath = localPath + ".part";

                    try
                    {
                        await client.DownloadFileTaskAsync(new Uri(url), tempPath);
                        // Swap in only a complete download; a file that fails is simply
                        // retried the next time the launcher starts.
                        if (File.Exists(localPath)) File.Delete(localPath);
                        // File.Move does not overwrite, which is why the old file is deleted just
                        // before.
                        File.Move(tempPath, localPath);
                    }
                    catch
                    {
                        failed++;
                        // The partial .part file is removed so it does not linger beside the
                        // client files.
                        if (File.Exists(tempPath)) File.Delete(tempPath);
                    }

                    // Share of pending entries handled so far, failures included; e.g. the 3rd of
                    // 4 entries reports 75.
                    int percent = (int)(((double)(i + 1) / pending.Count) * 100);
                    progress.Report(new UpdateProgress
                    {
                        Percent = percent,
                        Status = string.Format("Baixando {0} ({1}/{2})", entry.RelativePath, i + 1, pending.Count),
                    });
                }
            }

            // The count includes entries skipped for resolving outside the client folder.
            progress.Report(new UpdateProgress
            {
                Percent = 100,
                Status = failed == 0 ? "Os arquivos estão atualizados, bom jogo!"
                    : string.Format("Não foi possível baixar {0} arquivo(s). Jogue por sua conta e risco.", failed),
            });
        }

        /// <summary>
        /// Downloads the patch package and extracts it into the client folder.
        /// Returns whichever files are still out of date afterwards, so the
        /// per-file downloader can pick those up.
        /// </summary>
        private async Task<List<FileEntry>> TryDownloadZipPackageAsync(
            List<FileEntry> pending, IProgress<UpdateProgress> progress)
        {
            string url = CombineUrl(_settings.UpdateUrl, _settings.PatchZipName);
            // A GUID in the temp name keeps separate runs from sharing one file.
            string tempZip = Path.Combine(Path.GetTempPath(), "mulauncher_patch_" + Guid.NewGuid().ToString("N") + ".zip");

            try
            {
                progress.Report(new UpdateProgress
                {
                    Percent = 0,
                    Status = string.Format("Baixando pacote de atualização ({0} arquivo(s))...", pending.Count),
                });

                using (var client = new WebClient())
                {
                    // Download progress events are forwarded as a percentage of the package.
                    client.DownloadProgressChanged += (s, e) => progress.Report(new UpdateProgress
                    {
                        Percent = e.ProgressPercentage,
                        Status = "Baixando pacote de atualização...",
                    });
                    await client.DownloadFileTaskAsync(new Uri(url), tempZip);
                }

                progress.Report(new UpdateProgress { Percent = 100, Status = "Extraindo atualização..." });
                using (var archive = ZipFile.OpenRead(tempZip))
                {
                    foreach (var item in archive.Entries)
                    {
                        if (string.IsNullOrEmpty(item.Name)) continue; // directory entries
                        // Zip entry names use forward slashes, so they are converted before being
                        // combined with the client folder.
                        string dest = Path.Combine(_clientDir, item.FullName.Replace('/', Path.DirectorySeparatorChar));
                        if (!IsInsideClient(dest)) continue; // never extracted outside the client folder
                        Directory.CreateDirectory(Path.GetDirectoryName(dest) ?? _clientDir);
                        // Overwrite is on; entries in the package that are not pending are
                        // extracted as well.
                        item.ExtractToFile(dest, true);
                    }
                }

                // Verify what the package was supposed to deliver.
                var leftover = new List<FileEntry>();
                // Each pending entry gets the same size and MD5 tests as RunAsync; anything still
                // wrong is handed back.
                foreach (var entry in pending)
                {
                    string localPath = Path.Combine(_clientDir, entry.RelativePath);
                    var fi = new FileInfo(localPath);
                    if (!fi.Exists || fi.Length != entry.Size)
                    {
                        leftover.Add(entry);
                    }
                    else if (!string.IsNullOrEmpty(entry.Md5) &&
                             !string.Equals(ComputeMd5(localPath), entry.Md5, StringComparison.OrdinalIgnoreCase))
                    {
                        leftover.Add(entry);
                    }
                }
                return leftover;
            }
            catch
            {
                // No package uploaded yet, or it failed: fall back to per-file downloads.
                return pending;
            }
            finally
            {
                // The temporary zip is removed whether the package worked or not; a failed delete
                // is ignored.
                if (File.Exists(tempZip))
                {
                    try { File.Delete(tempZip); } catch { }
                }
            }
        }

        private async Task<List<FileEntry>> DownloadFileListAsync()
        {
            string url = CombineUrl(_settings.UpdateUrl, _settings.FileListName);
            var result = new List<FileEntry>();

            using (var client = new WebClient())
            {
                string raw = await client.DownloadStringTaskAsync(new Uri(url));
                // Splitting on both \r and \n with RemoveEmptyEntries drops blank lines and
                // handles either line ending.
                var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    string[] parts = line.Split('|');
                    // Example: "data/a.bmd | 1024 | ABC" yields path data/a.bmd, size 1024, Md5
                    // ABC; a line with no "|" or a non-numeric size is skipped.
                    if (parts.Length >= 2 && long.TryParse(parts[1].Trim(), out long size))
                    {
                        result.Add(new FileEntry
                        {
                            RelativePath = parts[0].Trim(),
                            Size = size,
                            Md5 = parts.Length >= 3 ? parts[2].Trim() : null,
                        });
                    }
                }
            }

            return result;
        }

        private bool IsInsideClient(string path)
        {
            // The root gets exactly one trailing separator so a sibling such as C:\Game2 does not
            // match C:\Game; GetFullPath resolves .. segments before the prefix test.
            string root = Path.GetFullPath(_clientDir.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar)).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static string ComputeMd5(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                // Uppercase hex with the dashes removed, 32 characters.
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
            }
        }

        private static string CombineUrl(string baseUrl, string relative)
        {
            // Adds a missing slash and turns backslashes in the relative path into slashes, e.g.
            // base up plus data\a.bmd gives up/data/a.bmd.
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            return baseUrl + relative.Replace('\\', '/');
        }
    }

    /// <summary>
    /// Locates the client folder: the launcher's own folder first, then the
    /// install folder saved in the registry.
    /// </summary>
    internal static class GameLocator
    {
        /// <summary>
        /// Find reads this key from both the current-user and local-machine hives; Remember writes
        /// it only under the current user.
        /// </summary>
        private const string RegKey = @"Software\IxbeLia";
        private const string RegValue = "InstallDir";

        /// <summary>
        /// Returns the launcher's folder if the executable is there, else the first registry folder
        /// found (current user before local machine) if it still holds the executable, else null.
        /// </summary>
        public static string Find(string gameExe)
        {
            // The launcher normally runs from the game folder itself.
            string here = AppDomain.CurrentDomain.BaseDirectory;
            if (HasGame(here, gameExe))
            {
                Remember(here);
                return here;
            }

            string saved = ReadRegistry(Registry.CurrentUser)
                        ?? ReadRegistry(Registry.LocalMachine);
            // A saved folder that no longer holds the executable is ignored.
            if (HasGame(saved, gameExe)) return saved;

            return null;
        }

        public static bool HasGame(string dir, string gameExe)
        {
            return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, gameExe));
        }

        /// <summary>
        /// Stores the folder with exactly one trailing backslash; write failures are ignored.
        /// </summary>
        public static void Remember(string dir)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegKey))
                    key?.SetValue(RegValue, dir.TrimEnd('\\') + "\\");
            }
            catch
            {
                // A read-only profile just means it is found again next time too.
            }
        }

        /// <summary>
        /// Null when the key is absent, the value is not a string, or reading fails.
        /// </summary>
        private static string ReadRegistry(RegistryKey hive)
        {
            try
            {
                using (var key = hive.OpenSubKey(RegKey))
                    return key?.GetValue(RegValue) as string;
            }
            catch
            {
                return null;
            }
        }
    }
}
