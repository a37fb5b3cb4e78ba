using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

// The registry and the stand-in client are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MuLauncher.Tests
{
    /// <summary>stubs/server.py on a free loopback port, serving a temporary folder.</summary>
    internal sealed class StubServer : IDisposable
    {
        /// <summary>
        /// Also used as CrashUploadKey, so uploads are accepted by the stub.
        /// </summary>
        public const string Key = "chave-de-teste";
        public readonly string Root = TempDir();
        public readonly LauncherConfig Config;
        private readonly Process _process;

        public StubServer()
        {
            int port = FreePort();
            Config = ConfigFor(port);
            // Needs python3 on PATH. Stderr is redirected and drained so a full pipe cannot block
            // the server.
            _process = Process.Start(new ProcessStartInfo("python3",
                $"\"{RepoFile("stubs/server.py")}\" \"{Root}\" --port {port} --key {Key}")
            { UseShellExecute = false, RedirectStandardError = true });
            _process.BeginErrorReadLine();
            // Retries every 100 ms. Once i reaches 100 the filter is false and the connection
            // error is thrown.
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        /// <summary>The launcher's settings for a server on this loopback port.</summary>
        public static LauncherConfig ConfigFor(int port) => new LauncherConfig
        {
            UpdateUrl = "http://127.0.0.1:" + port + "/",
            FileListName = "filelist.txt",
            PatchZipName = "patch.zip",
            ZipPatchMinFiles = 5,
            CrashUploadUrl = "http://127.0.0.1:" + port + "/crash",
            CrashUploadKey = Key,
            GameExePath = "main.exe",
        };

        /// <summary>Puts the files on the server and lists them in filelist.txt.</summary>
        public void Publish(params string[] pathsAndContents)
        {
            // Takes path and content pairs. It rewrites filelist.txt, so one call defines the
            // whole list.
            using (var list = new StreamWriter(Path.Combine(Root, "filelist.txt")))
            using (var md5 = MD5.Create())
                for (int i = 0; i < pathsAndContents.Length; i += 2)
                {
                    string path = Write(Root, pathsAndContents[i], pathsAndContents[i + 1]);
                    string hash = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
                    // Lists the path as given, backslashes included, the way the launcher receives
                    // it.
                    list.WriteLine("{0}|{1}|{2}", pathsAndContents[i], new FileInfo(path).Length, hash);
                }
        }

        public static string Write(string dir, string relativePath, string content)
        {
            // Backslashes become '/', so Windows-style names also work on Unix.
            string path = Path.Combine(dir, relativePath.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public static string TempDir() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mulauncher-" + Guid.NewGuid().ToString("N"))).FullName;

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port. It is released right away, so
            // nothing listens there afterwards.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string RepoFile(string relativePath)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, relativePath))) dir = dir.Parent;
            return Path.Combine(dir.FullName, relativePath);
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
