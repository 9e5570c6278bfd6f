/*
 * Runs an installer's setup steps. It finds or creates a ComfyUI workspace folder, records that
 * folder in ComfyUI's own config.json and in the app's JSON state files, and saves the desktop
 * install directory to a text file. WaitForOfficialComfyUiWorkspace opens a modal window that
 * keeps polling detection, falls back to preparing a default folder, or lets the user pick one.
 * Install then passes the chosen folder to WriteOnboardingState and writes InstallLocationFile.
 * JSON is read and edited with string searches and regular expressions rather than a parser, so
 * only string-valued properties are handled. Verify prints the detected paths and returns 0 only
 * when a workspace is found and InstallLocationFile exists.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Dranonia.H3Bootstrap
{
    internal static partial class Program
    {
        /// <summary>
        /// These two constants are spliced unquoted into the onboarding JSON as boolean literals.
        /// Install also parses StagedInstall to decide whether the staged branch of
        /// WriteOnboardingState runs.
        /// </summary>
        private const string OfflineBundleRequired = "false";
        private const string StagedInstall = "true";
        private const string AppName = "漫禾本地视频";
        private const string OfficialRequiredText = "选择工作目录";

        /// <summary>
        /// One-line text file holding the desktop install directory;
        /// GetDefaultDesktopInstallDirectory reads it and Install writes it.
        /// </summary>
        private static readonly string InstallLocationFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dranonia", "Installer", "desktop-install-path.txt");
        /// <summary>
        /// Static field initializers run in textual order, so InstallLocationFile is already set
        /// when this call reads it. PreviousDesktopInstallDirectory then captures the same starting
        /// value.
        /// </summary>
        private static string DesktopInstallDirectory = GetDefaultDesktopInstallDirectory();
        private static readonly string PreviousDesktopInstallDirectory = DesktopInstallDirectory;

        /// <summary>
        /// Returns the trimmed contents of InstallLocationFile when that file exists and is not
        /// blank, otherwise LocalAppData\Programs\Dranonia. Read errors are not caught here, so
        /// they would surface from the static initializer.
        /// </summary>
        private static string GetDefaultDesktopInstallDirectory()
        {
            var recorded = File.Exists(InstallLocationFile) ? File.ReadAllText(InstallLocationFile).Trim() : "";
            if (!String.IsNullOrWhiteSpace(recorded)) return recorded;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Dranonia");
        }

        /// <summary>
        /// Form whose Dispose does nothing until Finish sets allowDispose, so Dispose calls made
        /// before Finish leave it alive. Finish then closes the form and disposes it.
        /// </summary>
        private sealed class SharedInstallerProgressForm : Form
        {
            private bool allowDispose;

            protected override void Dispose(bool disposing)
            {
                if (allowDispose)
                {
                    base.Dispose(disposing);
                }
            }

            public void Finish()
            {
                allowDispose = true;
                Close();
                base.Dispose();
            }
        }
        /// <summary>
        /// Returns the workspace stored in form.Tag, which is set either by detect or by the folder
        /// chooser. Throws InvalidOperationException when the window closes without one.
        /// </summary>
        private static string WaitForOfficialComfyUiWorkspace()
        {
            using (var form = new Form())
            {
                try
                {
                    form.Text = "漫禾本地视频安装";
                    form.StartPosition = FormStartPosition.CenterScreen;
                    form.FormBorderStyle = FormBorderStyle.FixedDialog;
                    form.ControlBox = false;
                    form.MaximizeBox = false;
                    form.MinimizeBox = false;
                    form.AutoScaleMode = AutoScaleMode.Dpi;
                    form.ClientSize = new Size(560, 300);
                    form.Padding = new Padding(24, 22, 24, 20);
                    // The region is built from the form's current Width and Height, so it must
                    // come after ClientSize is set; later resizes do not update it.
                    ApplyRoundedCorners(form, 18);
                    var title = new Label { Text = "\u7B2C 2 \u6B65\uFF1A\u5B89\u88C5\u5B98\u65B9 ComfyUI", AutoSize = false, Dock = DockStyle.Top, Height = 31, Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold) };
                    var guidance = new Label { Text = "\u5B89\u88C5\u5668\u4F1A\u9759\u9ED8\u8BC6\u522B\u5B98\u65B9 ComfyUI\uFF0C\u5E76\u8BFB\u53D6\u5DF2\u6709\u5DE5\u4F5C\u76EE\u5F55\u3002\r\n\u82E5\u5C1A\u672A\u8BBE\u7F6E\u5DE5\u4F5C\u76EE\u5F55\uFF0C\u5C06\u81EA\u52A8\u51C6\u5907\u9ED8\u8BA4\u76EE\u5F55\uFF0C\u65E0\u9700\u542F\u52A8 ComfyUI\u3002", AutoSize = false, Dock = DockStyle.Top, Height = 70, ForeColor = Color.FromArgb(65, 68, 75) };
                    var status = new Label { Text = "\u6B63\u5728\u68C0\u6D4B\u5B98\u65B9 ComfyUI\u2026", AutoSize = false, Dock = DockStyle.Top, Height = 42, Padding = new Padding(0, 10, 0, 0), ForeColor = Color.FromArgb(100, 105, 112) };
                    var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 4, 0, 0) };
                    var busy = new ProgressBar { Dock = DockStyle.Bottom, Height = 7, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 26, Visible = false };
                    var check = new Button { Text = "\u5DF2\u5B8C\u6210\u5B89\u88C5\uFF0C\u91CD\u65B0\u68C0\u6D4B", AutoSize = true, Height = 32, UseVisualStyleBackColor = true };
                    var chooser = new Button { Text = "\u9009\u62E9\u5DE5\u4F5C\u76EE\u5F55", AutoSize = true, Height = 32, UseVisualStyleBackColor = true };
                    actions.Controls.Add(check);
                    actions.Controls.Add(chooser);
                    // Tries detection first, then prepares Documents\ComfyUI. On success it stores
                    // the path in Tag, sets DialogResult to OK and closes the form; on failure it
                    // returns false and the window stays open.
                    Func<bool> detect = () =>
                    {
                        var workspace = TryGetOfficialComfyUiWorkspace();
                        if (string.IsNullOrWhiteSpace(workspace))
                        {
                            status.Text = "\u6B63\u5728\u51C6\u5907\u9ED8\u8BA4\u5B98\u65B9 ComfyUI \u76EE\u5F55\u2026";
                            form.Refresh();
                            // TryPrepareComfyUiWorkspace creates folders and writes config.json,
                            // so an unsuccessful detection can itself create the default workspace
                            // on disk.
                            workspace = TryPrepareComfyUiWorkspace(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ComfyUI"));
                        }
                        if (string.IsNullOrWhiteSpace(workspace)) return false;
                        status.Text = "\u5DF2\u8BC6\u522B\uFF1A" + workspace;
                        form.Tag = workspace;
                        form.DialogResult = DialogResult.OK;
                        form.Close();
                        return true;
                    };
                    chooser.Click += delegate
                    {
                        string workspace;
                        if (!SelectComfyUiWorkspace(out workspace)) return;
                        status.Text = "\u5DF2\u8BB0\u5F55\u5DE5\u4F5C\u76EE\u5F55\uff1a" + workspace;
                        form.Tag = workspace;
                        form.DialogResult = DialogResult.OK;
                        form.Close();
                    };
                    // Refresh repaints the status text before detect runs synchronously and blocks
                    // the UI thread.
                    check.Click += delegate { status.Text = "\u6B63\u5728\u91CD\u65B0\u68C0\u6D4B\u2026"; form.Refresh(); detect(); };
                    // With DockStyle.Top, the control added last is placed topmost. That is why
                    // title is added after guidance and status, and ends up above them.
                    form.Controls.Add(busy);
                    form.Controls.Add(actions);
                    form.Controls.Add(status);
                    form.Controls.Add(guidance);
                    form.Controls.Add(title);
                    // The timer is enabled at creation but only ticks while a message loop runs,
                    // so it polls every 2.5 seconds while the dialog is shown. If the first
                    // synchronous detect succeeds, Tag is already set and the dialog is never
                    // shown. Leaving the using block disposes the timer and stops polling.
                    using (var timer = new System.Windows.Forms.Timer { Interval = 2500, Enabled = true })
                    {
                        timer.Tick += delegate { detect(); };
                        detect();
                        if (form.Tag == null) form.ShowDialog();
                    }
                    var selectedWorkspace = form.Tag as string;
                    // Reaching this point with no Tag means the window closed without either
                    // detection or the chooser succeeding.
                    if (String.IsNullOrWhiteSpace(selectedWorkspace)) throw new InvalidOperationException("\u672A\u68C0\u6D4B\u5230\u5B98\u65B9 ComfyUI \u5DE5\u4F5C\u76EE\u5F55\u3002");
                    return selectedWorkspace;
                }
                finally
                {
                    form.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds four quarter arcs, one per corner, clockwise from the top-left and each a
        /// diameter-sized square. Radius 18 gives 36×36 corners, and pixels outside the path are
        /// not drawn.
        /// </summary>
        private static void ApplyRoundedCorners(Form form, int radius)
        {
            var diameter = radius * 2;
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(0, 0, diameter, diameter, 180, 90);
            path.AddArc(form.Width - diameter, 0, diameter, diameter, 270, 90);
            path.AddArc(form.Width - diameter, form.Height - diameter, diameter, diameter, 0, 90);
            path.AddArc(0, form.Height - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            form.Region = new Region(path);
        }

        /// <summary>
        /// Returns false when the dialog is cancelled, or when preparation fails after showing a
        /// warning. Otherwise it returns true, with workspace set to the full path.
        /// </summary>
        private static bool SelectComfyUiWorkspace(out string workspace)
        {
            workspace = "";
            using (var dialog = new FolderBrowserDialog { Description = "选择 ComfyUI 工作目录（将自动创建 models、custom_nodes 等文件夹）", ShowNewFolderButton = true })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return false;
                workspace = TryPrepareComfyUiWorkspace(dialog.SelectedPath);
                if (!String.IsNullOrWhiteSpace(workspace)) return true;
                MessageBox.Show("无法在所选位置创建 ComfyUI 工作目录，请选择有写入权限的文件夹。", "无法创建工作目录", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Search order: basePath from the roaming ComfyUI config.json, then from the local one,
        /// then Documents\ComfyUI, UserProfile\ComfyUI and C:\ComfyUI. The first candidate accepted
        /// by GetComfyUiWorkspace wins; the result is an empty string when none is accepted.
        /// </summary>
        private static string TryGetOfficialComfyUiWorkspace()
        {
            var configPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ComfyUI", "config.json"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ComfyUI", "config.json")
            };
            foreach (var path in configPaths)
            {
                if (!File.Exists(path)) continue;
                // Read or match errors on one config file are swallowed, and the loop moves on to
                // the next path.
                try
                {
                    var config = File.ReadAllText(path);
                    var match = System.Text.RegularExpressions.Regex.Match(config, "\"basePath\"\\s*:\\s*\"(?<path>(?:\\\\\\\\.|[^\"])*)\"");
                    if (!match.Success) continue;
                    // Collapses doubled backslashes from the JSON text, so C:\\ComfyUI in the file
                    // becomes C:\ComfyUI. Other escapes such as \" are left as they are.
                    var candidate = match.Groups["path"].Value.Replace("\\\\", "\\");
                    var workspace = GetComfyUiWorkspace(candidate);
                    if (!String.IsNullOrWhiteSpace(workspace)) return workspace;
                }
                catch { }
            }
            var personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var candidates = new[]
            {
                Path.Combine(personal, "ComfyUI"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "ComfyUI"),
                "C:\\ComfyUI"
            };
            foreach (var candidate in candidates)
            {
                var workspace = GetComfyUiWorkspace(candidate);
                if (!String.IsNullOrWhiteSpace(workspace)) return workspace;
            }
            return "";
        }

        /// <summary>
        /// Accepts a folder only if it exists and contains at least one of models, user or
        /// custom_nodes. Returns its full path, or an empty string on any failure or exception.
        /// </summary>
        private static string GetComfyUiWorkspace(string candidate)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(candidate) || !Directory.Exists(candidate)) return "";
                if (!Directory.Exists(Path.Combine(candidate, "models")) && !Directory.Exists(Path.Combine(candidate, "user")) && !Directory.Exists(Path.Combine(candidate, "custom_nodes"))) return "";
                return Path.GetFullPath(candidate);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Creates six standard subfolders, checks the result with GetComfyUiWorkspace, then points
        /// basePath in the roaming config.json at it. Any exception yields an empty string, and
        /// folders already created stay on disk.
        /// </summary>
        private static string TryPrepareComfyUiWorkspace(string candidate)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(candidate)) return "";
                foreach (var folder in new[] { "models", "custom_nodes", "input", "output", "temp", "user" })
                {
                    Directory.CreateDirectory(Path.Combine(candidate, folder));
                }
                var workspace = GetComfyUiWorkspace(candidate);
                if (String.IsNullOrWhiteSpace(workspace)) return "";
                var configDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ComfyUI");
                var configPath = Path.Combine(configDirectory, "config.json");
                Directory.CreateDirectory(configDirectory);
                // Escapes backslashes and quotes so the path can sit inside a JSON string literal.
                var escapedWorkspace = workspace.Replace("\\", "\\\\").Replace("\"", "\\\"");
                if (!File.Exists(configPath))
                {
                    File.WriteAllText(configPath,
                        "{\r\n  \"basePath\": \"" + escapedWorkspace + "\"\r\n}",
                        Encoding.UTF8);
                }
                else
                {
                    var json = File.ReadAllText(configPath);
                    const string property = "\"basePath\"";
                    // Finds the existing basePath value by hand: the key, then the next colon,
                    // then the opening quote. The loop below then scans to the first unescaped
                    // quote.
                    var propertyIndex = json.IndexOf(property, StringComparison.Ordinal);
                    var colonIndex = propertyIndex < 0 ? -1 : json.IndexOf(':', propertyIndex + property.Length);
                    var openQuote = colonIndex < 0 ? -1 : json.IndexOf('"', colonIndex + 1);
                    var closeQuote = openQuote < 0 ? -1 : openQuote + 1;
                    var escaped = false;
                    // The escaped flag turns on after an unescaped backslash and off after any
                    // other character. Trace of x\"y": x is plain; the backslash sets escaped; the
                    // quote is skipped and clears the flag; y is plain; the final quote ends the
                    // scan.
                    while (closeQuote >= 0 && closeQuote < json.Length)
                    {
                        var item = json[closeQuote];
                        if (item == '"' && !escaped) break;
                        escaped = item == '\\' && !escaped;
                        if (item != '\\') escaped = false;
                        closeQuote++;
                    }
                    // A complete quoted value was found only when the scan stopped inside the
                    // text. In that case just the characters between the quotes are replaced, and
                    // the rest of the file is kept.
                    if (openQuote >= 0 && closeQuote > openQuote && closeQuote < json.Length)
                    {
                        json = json.Substring(0, openQuote + 1) + escapedWorkspace + json.Substring(closeQuote);
                    }
                    else
                    {
                        // With no usable basePath value, the property is inserted right after the
                        // first brace. A file without any brace makes the method return an empty
                        // string and leaves config.json unchanged.
                        var firstBrace = json.IndexOf('{');
                        if (firstBrace < 0) return "";
                        var suffix = json.Substring(firstBrace + 1);
                        json = json.Substring(0, firstBrace + 1) + "\r\n  \"basePath\": \"" + escapedWorkspace + "\"," + suffix;
                    }
                    File.WriteAllText(configPath, json, Encoding.UTF8);
                }
                return workspace;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Checks five fixed executable locations under Program Files and LocalAppData\Programs.
        /// Returns the first one that exists, or an empty string.
        /// </summary>
        private static string TryGetOfficialComfyUiExecutable()
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
            var candidates = new[]
            {
                Path.Combine(programFiles, "Comfy Desktop", "Comfy Desktop.exe"),
                Path.Combine(programFiles, "ComfyUI", "ComfyUI.exe"),
                Path.Combine(programs, "Comfy Desktop", "Comfy Desktop.exe"),
                Path.Combine(programs, "ComfyUI", "Comfy Desktop.exe"),
                Path.Combine(programs, "ComfyUI", "ComfyUI.exe")
            };
            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate)) return candidate;
            }
            return "";
        }
        /// <summary>
        /// Writes local-compute-onboarding.json and merges paths into path-settings.json. When
        /// stagedInstall is set, it also rewrites comfy-root.json.
        /// </summary>
        private static void WriteOnboardingState(string workspace, string modelRoot, bool stagedInstall = false)
        {
            var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dranonia", "H3Data");
            Directory.CreateDirectory(dataDirectory);
            var escapedWorkspace = (workspace ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            // The install path is the workspace's parent folder, so D:\Apps\ComfyUI gives D:\Apps;
            // for a drive root or null the result is null, which is then treated as empty.
            var officialInstallPath = Path.GetDirectoryName(workspace);
            var escapedInstallPath = (officialInstallPath ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            var escapedModelRoot = (modelRoot ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            var json = "{\"officialComfyInstallPath\":\"" + escapedInstallPath + "\","
                + "\"officialComfyWorkspace\":\"" + escapedWorkspace + "\","
                + "\"modelRoot\":\"" + escapedModelRoot + "\","
                + "\"officialComfyDetectedAt\":\"" + DateTimeOffset.Now.ToString("O") + "\","
                + "\"stagedInstall\":" + (stagedInstall ? StagedInstall : OfflineBundleRequired) + ","
                + "\"nextStep\":\"configure-model-root\""
                + "}";
            File.WriteAllText(Path.Combine(dataDirectory, "local-compute-onboarding.json"), json, Encoding.UTF8);
            var settingsDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dranonia", "Canvas", "State");
            Directory.CreateDirectory(settingsDirectory);
            var settingsPath = Path.Combine(settingsDirectory, "path-settings.json");
            var settings = File.Exists(settingsPath) ? File.ReadAllText(settingsPath, Encoding.UTF8) : "{}";
            // The backup name carries a timestamp to the second, and overwrite is false. If that
            // backup name already exists, File.Copy throws before the settings are written.
            if (File.Exists(settingsPath)) File.Copy(settingsPath, settingsPath + ".before-setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak", false);
            // Each existing string value is replaced in place; a missing key is inserted as the
            // first property.
            settings = UpsertJsonString(settings, "ComfyUiPath", officialInstallPath ?? "");
            settings = UpsertJsonString(settings, "ComfyUiWorkPath", workspace ?? "");
            // The models path is written only when a model root was given, so an existing value
            // otherwise stays.
            if (!string.IsNullOrWhiteSpace(modelRoot))
                settings = UpsertJsonString(settings, "ComfyUiModelsPath", modelRoot);
            File.WriteAllText(settingsPath, settings, Encoding.UTF8);
            if (stagedInstall)
            {
                var runtimePath = Path.Combine(dataDirectory, "comfy-root.json");
                if (File.Exists(runtimePath)) File.Copy(runtimePath, runtimePath + ".before-staged-setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".bak", false);
                var root = officialInstallPath ?? "";
                // A recorded pythonExecutable is kept only if the file exists and lies under root.
                // Otherwise the first existing of python_embeded, python_embedded or
                // .venv\Scripts\python.exe is used, or an empty string.
                var python = File.Exists(runtimePath) ? GetJsonString(File.ReadAllText(runtimePath), "pythonExecutable") : "";
                // Appending a backslash to the root makes the prefix check match whole folder
                // names. With root D:\Comfy, a python at D:\ComfyUI\python.exe is rejected.
                if (!File.Exists(python) || !Path.GetFullPath(python).StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                    python = new[] { Path.Combine(root, "python_embeded", "python.exe"), Path.Combine(root, "python_embedded", "python.exe"), Path.Combine(root, ".venv", "Scripts", "python.exe") }.FirstOrDefault(File.Exists) ?? "";
                var escapedPortableRoot = root.Replace("\\", "\\\\").Replace("\"", "\\\"");
                var escapedPython = python.Replace("\\", "\\\\").Replace("\"", "\\\"");
                var runtimePayload = "{\"portableRoot\":\"" + escapedPortableRoot +
                    "\",\"workspaceRoot\":\"" + escapedWorkspace +
                    "\",\"pythonExecutable\":\"" + escapedPython +
                    "\",\"runtimeKind\":\"dranonia-portable\",\"configuredAt\":\"" + DateTimeOffset.Now.ToString("O") +
                    "\",\"configuredBy\":\"DranoniaStagedInstaller\"}";
                // The payload goes to a uniquely named temp file and is then swapped in with
                // File.Replace, or File.Move when no target exists. That way the target never
                // holds a half-written file. UTF8Encoding(false) writes no byte-order mark, unlike
                // Encoding.UTF8 used for the other files.
                var runtimeTemp = runtimePath + ".new-" + Guid.NewGuid().ToString("N");
                File.WriteAllText(runtimeTemp, runtimePayload, new UTF8Encoding(false));
                if (File.Exists(runtimePath)) File.Replace(runtimeTemp, runtimePath, null); else File.Move(runtimeTemp, runtimePath);
            }
        }

        /// <summary>
        /// Matches "key" followed by a quoted string value, capturing the value including escape
        /// pairs. Regex.Escape keeps characters in key literal.
        /// </summary>
        private static System.Text.RegularExpressions.Regex JsonStringProperty(string key)
        {
            return new System.Text.RegularExpressions.Regex("\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*:\\s*\"(?<value>(?:\\\\.|[^\"\\\\])*)\"");
        }

        private static string GetJsonString(string json, string key)
        {
            var match = JsonStringProperty(key).Match(json ?? "");
            // Unescapes by dropping the backslash before any character, so \\ becomes \ and \"
            // becomes ". Returns an empty string when the key is absent.
            return match.Success ? System.Text.RegularExpressions.Regex.Replace(match.Groups["value"].Value, "\\\\(.)", "$1") : "";
        }

        /// <summary>
        /// Replaces the first matching value in place; otherwise inserts the property after the
        /// first brace, adding a comma unless the object is empty. Example: {} with key A and value
        /// x gives {"A":"x"}.
        /// </summary>
        private static string UpsertJsonString(string json, string key, string value)
        {
            var escapedValue = (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            var existing = JsonStringProperty(key).Match(json).Groups["value"];
            if (existing.Success) return json.Substring(0, existing.Index) + escapedValue + json.Substring(existing.Index + existing.Length);
            var firstBrace = json.IndexOf('{');
            // With no brace, firstBrace is -1, so the new property is prepended to the whole text.
            var rest = json.Substring(firstBrace + 1);
            return json.Substring(0, firstBrace + 1) + "\"" + key + "\":\"" + escapedValue + "\"" + (rest.TrimStart().StartsWith("}") ? "" : ",") + rest;
        }

        /// <summary>
        /// StagedInstall parses to true, so the staged branch of WriteOnboardingState always runs
        /// from here, with the model root at workspace\models. Returns 0 on success, or 1 after
        /// showing the exception message.
        /// </summary>
        private static int Install(string workspace)
        {
            try
            {
                WriteOnboardingState(workspace, Path.Combine(workspace, "models"), Boolean.Parse(StagedInstall));
                Directory.CreateDirectory(Path.GetDirectoryName(InstallLocationFile));
                File.WriteAllText(InstallLocationFile, DesktopInstallDirectory, Encoding.UTF8);
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, AppName + " 安装器", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Prints the detected workspace, the executable and the install directory to the console.
        /// Unlike setup, it creates nothing.
        /// </summary>
        private static int Verify()
        {
            var workspace = TryGetOfficialComfyUiWorkspace();
            Console.WriteLine("ComfyUI 工作目录：" + workspace);
            Console.WriteLine("官方 ComfyUI 程序：" + TryGetOfficialComfyUiExecutable());
            Console.WriteLine("桌面程序安装目录：" + DesktopInstallDirectory);
            return !String.IsNullOrWhiteSpace(workspace) && File.Exists(InstallLocationFile) ? 0 : 1;
        }
    }
}
