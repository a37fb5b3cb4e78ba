using System.IO;
using Microsoft.Win32;
using VellaNex;
using Xunit;

namespace MuLauncher.Tests
{
    public class RegistryTests
    {
        internal const string TestKey = @"Software\MuLauncherTests";

        /// <summary>Saves (or, with null, removes) the client folder as the installer leaves it.</summary>
        internal static void SetInstallDir(string dir)
        {
            // The same key and value GameLocator reads.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\IxbeLia"))
            {
                // With false, a missing value does not throw.
                if (dir == null) key.DeleteValue("InstallDir", false);
                else key.SetValue("InstallDir", dir);
            }
        }

        internal static object ReadTestValue(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(TestKey))
                return key?.GetValue(name);
        }

        [Fact]
        public void Import_WritesStringAndDwordValues()
        {
            Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
            string reg = StubServer.Write(StubServer.TempDir(), "lang.reg",
                "Windows Registry Editor Version 5.00\r\n\r\n; idioma\r\n[HKEY_CURRENT_USER\\" + TestKey + "]\r\n" +
                "\"LangSelection\"=\"Eng\"\r\n\"WindowMode\"=dword:0000001a\r\n[HKEY_LOCAL_MACHINE\\" + TestKey + "]\r\n\"Other\"=\"no\"\r\n");

            // Only the two HKEY_CURRENT_USER values count. The HKEY_LOCAL_MACHINE section, the
            // header and the comment line write nothing.
            Assert.Equal(2, RegScript.Import(reg));

            Assert.Equal("Eng", ReadTestValue("LangSelection"));
            // dword:0000001a is hex, so 26.
            Assert.Equal(26, ReadTestValue("WindowMode"));
            Assert.Null(ReadTestValue("Other"));
        }

        [Fact]
        public void ApplyLanguage_WithoutScriptWritesEnglish()
        {
            // Removed first so "Eng" can only come from ApplyLanguage.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Webzen\Mu\Config"))
                key.DeleteValue("LangSelection", false);

            RegScript.ApplyLanguage(StubServer.TempDir());

            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Webzen\Mu\Config"))
                Assert.Equal("Eng", key.GetValue("LangSelection"));
        }

        [Fact]
        public void Find_UsesTheSavedInstallDirOnlyWhenTheClientIsThere()
        {
            string client = StubServer.TempDir();
            StubServer.Write(client, "main.exe", "");
            try
            {
                SetInstallDir(client);
                Assert.Equal(client, GameLocator.Find("main.exe"));

                // A saved folder without main.exe must not be returned.
                SetInstallDir(StubServer.TempDir());
                Assert.Null(GameLocator.Find("main.exe"));
            }
            finally
            {
                SetInstallDir(null);
            }
        }
    }
}
