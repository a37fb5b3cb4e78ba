using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MuLauncher.Tests
{
    public class LauncherFormTests
    {
        private sealed class Window
        {
            public LauncherForm Form;
            public readonly ManualResetEventSlim Closed = new ManualResetEventSlim();
            public Button Play => Form.Controls.OfType<Button>().Single();
            /// <summary>
            /// Controls belong to the UI thread, so they are read through Invoke.
            /// </summary>
            public bool PlayEnabled => (bool)Form.Invoke(new Func<bool>(() => Play.Enabled));
        }

        // One UI thread for every window, as in the program: Mono's Windows Forms
        // marshals to the first thread that ran a message loop.
        private static readonly BlockingCollection<Action> UiThread = StartUiThread();

        /// <summary>
        /// One STA background thread drains the queue. Each Application.Run blocks it until its
        /// window closes, so windows run one after another.
        /// </summary>
        private static BlockingCollection<Action> StartUiThread()
        {
            var queue = new BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (Action run in queue.GetConsumingEnumerable()) run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return queue;
        }

        /// <summary>
        /// Returns once the window is shown, while PrepareAsync may still be running.
        /// </summary>
        private static Window Open(LauncherConfig config)
        {
            var window = new Window();
            var shown = new ManualResetEventSlim();
            UiThread.Add(() =>
            {
                window.Form = new LauncherForm(config);
                window.Form.Shown += (s, e) => shown.Set();
                Application.Run(window.Form);
                window.Closed.Set();
            });
            Assert.True(shown.Wait(TimeSpan.FromSeconds(30)));
            return window;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms and fails after 300 tries, about 30 seconds.
            for (int i = 0; !condition(); i++)
            {
                Assert.True(i < 300, "timed out");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void Jogar_AfterTheUpdateSetsTheLanguageStartsTheClientAndCloses()
        {
            using (var server = new StubServer())
            {
                server.Publish(@"Data\news.txt", "novidades do servidor");
                string client = StubServer.TempDir();
                File.Copy(StubServer.RepoFile("stubs/main.exe"), Path.Combine(client, "main.exe"));
                StubServer.Write(client, @"Data\news.txt", "antigas");
                // The script targets TestKey, so the assertion reads a key the test owns.
                StubServer.Write(client, @"Scripts\LangEnglish.reg",
                    "[HKEY_CURRENT_USER\\" + RegistryTests.TestKey + "]\r\n\"Language\"=\"Eng\"\r\n");
                // Cleared first so the value can only come from the script.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(RegistryTests.TestKey, false);
                // The test runner's folder has no main.exe, so the client is found through the
                // saved folder.
                RegistryTests.SetInstallDir(client);
                try
                {
                    var window = Open(server.Config);
                    WaitFor(() => window.PlayEnabled);
                    window.Form.Invoke(new Action(() => window.Play.PerformClick()));

                    Assert.True(window.Closed.Wait(TimeSpan.FromSeconds(30)));
                    Assert.Equal("novidades do servidor", File.ReadAllText(Path.Combine(client, "Data", "news.txt")));
                    Assert.Equal("Eng", RegistryTests.ReadTestValue("Language"));
                    string log = Path.Combine(client, "main.log");
                    // The client writes its log after the launcher has closed, so this waits for
                    // it.
                    WaitFor(() => File.Exists(log) && File.ReadAllText(log).Length > 0);
                    Assert.Equal("main.exe iniciado em " + client, File.ReadAllText(log).Trim());
                }
                finally
                {
                    RegistryTests.SetInstallDir(null);
                }
            }
        }

        [Fact]
        public void Window_WithoutClientSaysSoAndKeepsJogarDisabled()
        {
            RegistryTests.SetInstallDir(null);
            var window = Open(StubServer.ConfigFor(StubServer.FreePort()));

            // Read on the UI thread before the window closes.
            var status = (string)window.Form.Invoke(new Func<string>(() => window.Form.Controls.OfType<Label>().Single().Text));
            bool playEnabled = window.PlayEnabled;
            window.Form.Invoke(new Action(window.Form.Close));

            Assert.True(window.Closed.Wait(TimeSpan.FromSeconds(30)));
            Assert.Contains("não encontrado", status);
            Assert.False(playEnabled);
        }
    }
}
