using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace MuLauncher.Tests
{
    public class FileUpdaterTests
    {
        /// <summary>
        /// Report may run from WebClient event threads during the zip download, hence the lock.
        /// </summary>
        private sealed class Reports : List<UpdateProgress>, IProgress<UpdateProgress>
        {
            public void Report(UpdateProgress value) { lock (this) Add(value); }
        }

        [Fact]
        public async Task RunAsync_DownloadsMissingResizedAndChangedFilesOnly()
        {
            using (var server = new StubServer())
            {
                // Four cases: novo.txt is missing, item.bmd differs in size, main.ini differs only
                // by MD5, and ok.txt is identical.
                server.Publish("novo.txt", "arquivo novo", @"Data\item.bmd", "tamanho novo", "main.ini", "abcd", "ok.txt", "igual");
                string client = StubServer.TempDir();
                StubServer.Write(client, @"Data\item.bmd", "velho");
                StubServer.Write(client, "main.ini", "wxyz");
                StubServer.Write(client, "ok.txt", "igual");
                var reports = new Reports();

                await new FileUpdater(server.Config, client).RunAsync(reports);

                foreach (string path in new[] { "novo.txt", "Data/item.bmd", "main.ini", "ok.txt" })
                    Assert.Equal(File.ReadAllText(Path.Combine(server.Root, path)), File.ReadAllText(Path.Combine(client, path)));
                Assert.DoesNotContain(reports, r => r.Status.Contains("ok.txt"));
                // Only three files are pending, and main.ini is the last of them in list order.
                Assert.Contains(reports, r => r.Status == "Baixando main.ini (3/3)");
                Assert.Equal("Os arquivos estão atualizados, bom jogo!", reports.Last().Status);
            }
        }

        [Fact]
        public async Task RunAsync_TakesManyFilesFromThePatchZipAndTheRestOneByOne_InsideTheClientFolder()
        {
            using (var server = new StubServer())
            {
                // Five files reach ZipPatchMinFiles of 5, so the zip path runs. e.txt is left out
                // of the zip and must arrive separately.
                var names = new[] { "a.txt", @"Data\b.txt", "c.txt", "d.txt", "e.txt" };
                server.Publish(names.SelectMany(n => new[] { n, "conteudo de " + n }).ToArray());
                string zipped = StubServer.TempDir();
                foreach (string name in names.Take(4))
                {
                    string path = Path.Combine(server.Root, name.Replace('\\', '/'));
                    StubServer.Write(zipped, name, File.ReadAllText(path));
                    File.Delete(path); // only the zip delivers these
                }
                ZipFile.CreateFromDirectory(zipped, Path.Combine(server.Root, "patch.zip"));
                // Neither the zip nor the file list may put a file beside the client folder.
                using (var zip = ZipFile.Open(Path.Combine(server.Root, "patch.zip"), ZipArchiveMode.Update))
                using (var writer = new StreamWriter(zip.CreateEntry("../fora-zip.txt").Open()))
                    writer.Write("de fora");
                StubServer.Write(server.Root, "fora.txt", "de fora");
                // Size 7 matches "de fora". The trailing '|' leaves the MD5 empty.
                File.AppendAllText(Path.Combine(server.Root, "filelist.txt"), @"..\fora.txt|7|" + Environment.NewLine);
                // The client folder sits inside a fresh parent, so anything written outside it
                // shows up there.
                string parent = StubServer.TempDir(), client = Path.Combine(parent, "cliente");

                await new FileUpdater(server.Config, client).RunAsync(new Reports());

                foreach (string name in names)
                    Assert.Equal("conteudo de " + name, File.ReadAllText(Path.Combine(client, name.Replace('\\', '/'))));
                // Only "cliente" in the parent proves both the zip entry and the list entry were
                // refused.
                Assert.Equal(new[] { "cliente" }, Directory.GetFileSystemEntries(parent).Select(Path.GetFileName));
            }
        }

        [Fact]
        public async Task RunAsync_UnreachableServerLetsThePlayerPlay()
        {
            string client = StubServer.TempDir();
            StubServer.Write(client, "main.ini", "velho");
            var reports = new Reports();

            await new FileUpdater(StubServer.ConfigFor(StubServer.FreePort()), client).RunAsync(reports);

            Assert.Equal("Não foi possível checar atualizações. Jogue por sua conta e risco.", reports.Last().Status);
            Assert.Equal(new[] { "main.ini" }, Directory.GetFiles(client).Select(Path.GetFileName));
            Assert.Equal("velho", File.ReadAllText(Path.Combine(client, "main.ini")));
        }
    }
}
