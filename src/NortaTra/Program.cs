/*
 * Shows a fixed-size, always-on-top setup window that checks for a ComfyUI workspace every 1.5
 * seconds, and exits with Install's result for the folder it settles on, or 0 if the window closes
 * without one. A "--verify" argument skips the window and returns Verify's result instead. The
 * detect lambda, the recheck button, the folder button and the timer all end the same way on
 * success: they store a non-blank folder path in form.Tag and set DialogResult to OK, which closes
 * the modal dialog so that Main can read Tag.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Dranonia.H3Bootstrap
{
    internal static partial class Program
    {
        [STAThread]
        private static int Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Skip(1) drops the program path that GetCommandLineArgs puts first. The comparison
            // ignores case, so "--VERIFY" also returns early.
            if (Environment.GetCommandLineArgs().Skip(1).Any(a => a.Equals("--verify", StringComparison.OrdinalIgnoreCase)))
                return Verify();

            using (var form = new Form { Text = AppName + " 安装器", StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(960, 700), MinimumSize = new Size(960, 700), MaximumSize = new Size(960, 700), FormBorderStyle = FormBorderStyle.FixedSingle, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = true, TopMost = true, Padding = Padding.Empty, BackColor = Color.FromArgb(243, 244, 246) })
            {
                var host = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(243, 244, 246) };
                host.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 3, BackColor = Color.FromArgb(68, 128, 93) });
                form.Controls.Add(host);
                var status = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(100, 105, 112), Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Regular, GraphicsUnit.Point), Location = new Point(167, 502), Size = new Size(626, 34) };
                var browse = new Button { Text = OfficialRequiredText, Location = new Point(294, 556), Size = new Size(236, 40), Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Regular, GraphicsUnit.Point), BackColor = Color.FromArgb(68, 128, 93), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
                browse.FlatAppearance.BorderSize = 0;
                // A missing resource gives a null stream and no image. Any load error is swallowed
                // too, so the window simply appears without the picture box.
                Image charImg = null; try { using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("char")) { if (s != null) charImg = Image.FromStream(s); } } catch { }
                if (charImg != null) host.Controls.Add(new PictureBox { Image = charImg, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Location = new Point(120, 20), Size = new Size(720, 420) });
                new ToolTip().SetToolTip(browse, "未检测到 ComfyUI 官方版时，自动完成官方安装。");
                var busy = new ProgressBar { Style = ProgressBarStyle.Marquee, Visible = false, MarqueeAnimationSpeed = 28, Size = new Size(270, 4), Location = new Point(345, 470) };
                // Tries, in order: an existing workspace, then a found executable plus a default
                // folder prepared under Documents, then a failure message. It returns true only
                // after a folder path has been stored in Tag.
                Func<bool> detect = () =>
                {
                    status.Text = "正在重新检测官方 ComfyUI…";
                    status.ForeColor = Color.FromArgb(100, 105, 112);
                    // Runs synchronously on the UI thread, so Refresh forces the new status text
                    // to paint before the lookup that may block.
                    form.Refresh();
                    var workspace = TryGetOfficialComfyUiWorkspace();
                    if (!string.IsNullOrWhiteSpace(workspace))
                    {
                        form.Tag = workspace;
                        // Setting DialogResult on a form shown with ShowDialog closes it, which
                        // ends the ShowDialog call in Main.
                        form.DialogResult = DialogResult.OK;
                        return true;
                    }
                    var autoExe = TryGetOfficialComfyUiExecutable();
                    if (!string.IsNullOrWhiteSpace(autoExe))
                    {
                        busy.Visible = true;
                        status.Text = "已识别官方 ComfyUI，正在准备默认工作目录…";
                        form.Refresh();
                        // SpecialFolder.Personal resolves to the user's Documents folder, giving
                        // for example "...\Documents\ComfyUI".
                        var docWork = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ComfyUI");
                        var prepared = TryPrepareComfyUiWorkspace(docWork);
                        if (!string.IsNullOrWhiteSpace(prepared))
                        {
                            form.Tag = prepared;
                            form.DialogResult = DialogResult.OK;
                            return true;
                        }
                        busy.Visible = false;
                        // The green colour marks the "found but not writable" case, as opposed to
                        // the orange "not found" case below.
                        status.Text = "已识别官方 ComfyUI，但无法创建默认工作目录。请选择可写入的位置。";
                        status.ForeColor = Color.FromArgb(68, 128, 93);
                        form.Refresh();
                        return false;
                    }
                    busy.Visible = false;
                    status.Text = "尚未检测到官方 ComfyUI。请点击左侧按钮完成官方安装。";
                    status.ForeColor = Color.FromArgb(180, 112, 58);
                    form.Refresh();
                    return false;
                };
                browse.Click += (_, __) =>
                {
                    using (var dialog = new FolderBrowserDialog { Description = "选择 ComfyUI 工作目录（将自动创建 models、custom_nodes 等文件夹）", ShowNewFolderButton = true })
                    {
                        // Cancelling the picker leaves the window open and nothing changed.
                        if (dialog.ShowDialog(form) != DialogResult.OK) return;
                        var prepared = TryPrepareComfyUiWorkspace(dialog.SelectedPath);
                        if (!string.IsNullOrWhiteSpace(prepared))
                        {
                            form.Tag = prepared;
                            form.DialogResult = DialogResult.OK;
                            return;
                        }
                        // A blank result from preparing the folder keeps the window open so the
                        // user can choose another location.
                        MessageBox.Show("无法在所选位置创建 ComfyUI 工作目录，请选择有写入权限的文件夹。", "无法创建工作目录", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };
                var recheck = new Button { Text = "重新检测", Location = new Point(538, 556), Size = new Size(120, 40), Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Regular, GraphicsUnit.Point), BackColor = Color.FromArgb(68, 128, 93), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
                recheck.FlatAppearance.BorderSize = 0;
                recheck.Click += (_, __) =>
                {
                    if (!detect())
                    {
                        // Repeats the executable lookup only to choose which of the two
                        // explanations to show.
                        var hasExe = !string.IsNullOrWhiteSpace(TryGetOfficialComfyUiExecutable());
                        var msg = hasExe ? "已检测到官方 ComfyUI，但默认工作目录不可写入。\n\n请使用左侧“选择工作目录”选择可写入的位置。" : "还没有检测到官方 ComfyUI。\n\n请点击左侧按钮完成官方安装，然后回到这里重新检测。";
                        MessageBox.Show(msg, "还需完成初始化", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                };
                var timer = new System.Windows.Forms.Timer { Interval = 1500 };
                // Ticks run on the UI thread and the return value is ignored. Each tick rewrites
                // the status text, and the window closes as soon as a tick succeeds.
                timer.Tick += (_, __) => detect();
                host.Controls.AddRange(new Control[] { status, browse, recheck, busy });
                timer.Start();
                // The type pattern rejects a null or non-string Tag, so Install runs only with a
                // folder that one of the success paths stored.
                return form.ShowDialog() == DialogResult.OK && form.Tag is string selectedFolder ? Install(selectedFolder) : 0;
            }
        }
    }
}
