using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace MuLauncher.Tests
{
    public class CrashReporterTests
    {
        /// <summary>
        /// Builds a client with a crash log, an exit log and a 5000-byte dump in CrashLogs. The
        /// (byte)(i * 7) values wrap, giving binary content.
        /// </summary>
        private static string CrashLogs(out byte[] dump)
        {
            string client = StubServer.TempDir();
            StubServer.Write(client, @"CrashLogs\CrashLog_20261201.txt", "Exception at 0x0045A1F2");
            StubServer.Write(client, @"CrashLogs\ExitLog_20261201.txt", "saida normal");
            dump = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(Path.Combine(client, "CrashLogs", "CrashDump_20261201.dmp"), dump);
            return client;
        }

        [Fact]
        public async Task UploadPendingAsync_SendsLogsWithDumpAndArchivesThem()
        {
            using (var server = new StubServer())
            {
                string client = CrashLogs(out byte[] dump);
                // An empty exit log is archived into Enviados but never reaches the server.
                StubServer.Write(client, @"CrashLogs\ExitLog_20261130.txt", "");

                // 2 counts the two non-empty logs. The dump travels with the crash log.
                Assert.Equal(2, await CrashReporter.UploadPendingAsync(server.Config, client));

                string saved = Path.Combine(server.Root, "crashes");
                Assert.Equal("Exception at 0x0045A1F2", File.ReadAllText(Path.Combine(saved, "CrashLog_20261201.txt")));
                Assert.Equal("crash", File.ReadAllText(Path.Combine(saved, "CrashLog_20261201.txt.kind")));
                Assert.Contains("\"file\":\"CrashLog_20261201.txt\"", File.ReadAllText(Path.Combine(saved, "CrashLog_20261201.txt.meta")));
                Assert.Equal(dump, File.ReadAllBytes(Path.Combine(saved, "CrashDump_20261201.dmp")));
                Assert.Equal("saida normal", File.ReadAllText(Path.Combine(saved, "ExitLog_20261201.txt")));
                Assert.Equal("exit", File.ReadAllText(Path.Combine(saved, "ExitLog_20261201.txt.kind")));
                Assert.False(File.Exists(Path.Combine(saved, "ExitLog_20261130.txt")));

                string crashDir = Path.Combine(client, "CrashLogs");
                // Nothing stays in CrashLogs, and the dump is not among the archived files either.
                Assert.Empty(Directory.GetFiles(crashDir));
                Assert.Equal(new[] { "CrashLog_20261201.txt", "ExitLog_20261130.txt", "ExitLog_20261201.txt" },
                    Directory.GetFiles(Path.Combine(crashDir, "Enviados")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            }
        }

        [Fact]
        public async Task UploadPendingAsync_KeepsEverythingWhenNoServerAnswers()
        {
            string client = CrashLogs(out _);
            var before = Directory.GetFiles(client, "*", SearchOption.AllDirectories);

            // Nothing listens on this port, so every upload fails and no file may move.
            var config = StubServer.ConfigFor(StubServer.FreePort());
            Assert.Equal(0, await CrashReporter.UploadPendingAsync(config, client));

            Assert.Equal(before, Directory.GetFiles(client, "*", SearchOption.AllDirectories));
        }
    }
}
