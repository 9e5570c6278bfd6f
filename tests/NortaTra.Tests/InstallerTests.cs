/*
 * Runs the built installer executable as a child process against a throwaway home folder and
 * checks the files it leaves behind. Each test seeds config and data files under that home, calls
 * Run, then reads the written JSON and text back and compares it by substring or exact match. Run
 * points HOME and the XDG config and data variables at the test's own folders, so the installer
 * sees only what the test wrote. Dispose removes the whole tree afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Dranonia.H3Bootstrap.Tests
{
    // Each test starts the built NortaTra.exe under mono, as a user would, in a home folder of its own.
    public sealed class InstallerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the fresh GUID gives every test its own
        /// home.
        /// </summary>
        private readonly string home = Path.Combine(Path.GetTempPath(), "nortatra-" + Guid.NewGuid().ToString("N"));
        private string Config => Path.Combine(home, ".config");
        private string Data => Path.Combine(home, ".local", "share");

        public void Dispose()
        {
            // Cleanup errors are swallowed so that a locked or already missing folder cannot fail
            // a test that has passed.
            try { Directory.Delete(home, true); } catch { }
        }

        private int Run(params string[] args)
        {
            // The executable path is quoted because the test output directory may contain spaces.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NortaTra.exe") + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Config;
            start.EnvironmentVariables["XDG_DATA_HOME"] = Data;
            using (var process = Process.Start(start))
            {
                // Output is drained without awaiting so that a full pipe buffer cannot stall the
                // child before WaitForExit returns.
                process.StandardOutput.ReadToEndAsync();
                // After 60 seconds the child is killed and the test fails with a timeout instead
                // of hanging.
                if (!process.WaitForExit(60000)) { process.Kill(); throw new TimeoutException("NortaTra.exe did not finish"); }
                return process.ExitCode;
            }
        }

        private void Write(string path, string text)
        {
            // Seeded files sit several levels deep, so missing parent folders are created first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void WindowFindsConfiguredWorkspaceAndRecordsTheSetup()
        {
            var workspace = Path.Combine(home, "work");
            Directory.CreateDirectory(Path.Combine(workspace, "models"));
            // The config names a workspace that already holds a models folder, so the installer is
            // expected to adopt it.
            Write(Path.Combine(Config, "ComfyUI", "config.json"), "{ \"basePath\": \"" + workspace + "\" }");
            var settingsPath = Path.Combine(Data, "Dranonia", "Canvas", "State", "path-settings.json");
            // The stale Windows-style path is expected to be replaced, while the unrelated Theme
            // key must survive.
            Write(settingsPath, "{\"ComfyUiPath\":\"C:\\\\old\",\"Theme\":\"dark\"}");
            var runtimePath = Path.Combine(Data, "Dranonia", "H3Data", "comfy-root.json");
            Write(runtimePath, "{\"workspaceRoot\":\"old\",\"pythonExecutable\":\"/nowhere/python.exe\"}");
            var locationPath = Path.Combine(Data, "Dranonia", "Installer", "desktop-install-path.txt");
            // The leading space and trailing newline check that the recorded install location is
            // trimmed when rewritten.
            Write(locationPath, " /opt/Dranonia\n");

            Assert.Equal(0, Run());

            var settings = File.ReadAllText(settingsPath);
            Assert.Contains("\"ComfyUiPath\":\"" + home + "\"", settings);
            Assert.Contains("\"ComfyUiWorkPath\":\"" + workspace + "\"", settings);
            Assert.Contains("\"ComfyUiModelsPath\":\"" + Path.Combine(workspace, "models") + "\"", settings);
            Assert.Contains("\"Theme\":\"dark\"", settings);
            Assert.DoesNotContain("C:", settings);
            var state = File.ReadAllText(Path.Combine(Data, "Dranonia", "H3Data", "local-compute-onboarding.json"));
            // Leading and trailing commas pin key order: the install path must come first and
            // nextStep last.
            Assert.Contains("{\"officialComfyInstallPath\":\"" + home + "\",", state);
            Assert.Contains(",\"officialComfyWorkspace\":\"" + workspace + "\",", state);
            Assert.Contains(",\"modelRoot\":\"" + Path.Combine(workspace, "models") + "\",", state);
            Assert.Contains(",\"officialComfyDetectedAt\":\"", state);
            Assert.Contains(",\"stagedInstall\":true,", state);
            Assert.EndsWith(",\"nextStep\":\"configure-model-root\"}", state);
            Assert.Contains("\"workspaceRoot\":\"" + workspace + "\"", File.ReadAllText(runtimePath));
            Assert.Equal("/opt/Dranonia", File.ReadAllText(locationPath));
            // Once setup has succeeded, a verify run is expected to report success.
            Assert.Equal(0, Run("--verify"));
        }

        [Fact]
        public void OfficialProgramAloneGetsTheDefaultWorkspacePrepared()
        {
            // Only an empty program file exists and the configured base path is absent, so a
            // default workspace under home must be created.
            Write(Path.Combine(Data, "Programs", "Comfy Desktop", "Comfy Desktop.exe"), "");
            var configPath = Path.Combine(Config, "ComfyUI", "config.json");
            Write(configPath, "{\n  \"basePath\": \"" + Path.Combine(home, "gone") + "\",\n  \"locale\": \"zh\"\n}");

            Assert.Equal(0, Run());

            var workspace = Path.Combine(home, "ComfyUI");
            foreach (var folder in new[] { "models", "custom_nodes", "input", "output", "temp", "user" })
                Assert.True(Directory.Exists(Path.Combine(workspace, folder)), folder);
            var config = File.ReadAllText(configPath);
            Assert.Contains("\"basePath\": \"" + workspace + "\"", config);
            Assert.Contains("\"locale\": \"zh\"", config);
            // With no location recorded beforehand, the default install folder under Data/Programs
            // is expected.
            Assert.Equal(Path.Combine(Data, "Programs", "Dranonia"), File.ReadAllText(Path.Combine(Data, "Dranonia", "Installer", "desktop-install-path.txt")));
            // This is an exact match, so the settings file is written from scratch with its keys
            // in this order.
            Assert.Equal("{\"ComfyUiModelsPath\":\"" + Path.Combine(workspace, "models") + "\",\"ComfyUiWorkPath\":\"" + workspace + "\",\"ComfyUiPath\":\"" + home + "\"}",
                File.ReadAllText(Path.Combine(Data, "Dranonia", "Canvas", "State", "path-settings.json")));
        }

        [Fact]
        public void VerifyFailsWithNothingSetUp()
        {
            // With an empty home, verify must report failure with exit code 1.
            Assert.Equal(1, Run("--verify"));
        }
    }
}
