/*
 * Before any test runs, a module initializer points XDG_CONFIG_HOME at a fresh temp folder and
 * creates the V-Shift folder there.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace VShift.Tests
{
    // %AppData%\V-Shift を一時フォルダに向ける（どのテストよりも先に実行される）
    internal static class TestEnvironment
    {
        /// <summary>
        /// The GUID gives each test run its own folder.
        /// </summary>
        public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "vshift-tests-" + Guid.NewGuid().ToString("N"));

        public static string AppDataFolder => Path.Combine(ConfigHome, "V-Shift");

        [ModuleInitializer]
        internal static void Initialize()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            Directory.CreateDirectory(AppDataFolder);
        }
    }
}
