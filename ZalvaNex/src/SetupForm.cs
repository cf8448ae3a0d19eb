/*
 * A fixed-size WinForms dialog where the user picks an install folder and a language, sees whether
 * the folder will get a fresh install or an update, and starts the install. InstallAsync hands the
 * work to InstallEngine.Run on a thread-pool thread and shows its progress reports on the bar and
 * status label. When the run ends it shows a message box with the result and any engine warnings,
 * then re-enables the controls.
 */
using System.Reflection;
using ZalvaNex.Installer;

namespace ZalvaNex;

/// <summary>
/// หน้าต่างติดตั้ง (ขั้น Confirm): เลือกโฟลเดอร์และภาษา แล้วกดติดตั้ง — งานจริงอยู่ใน InstallEngine
/// </summary>
public class SetupForm : Form
{
    private readonly TextBox _folder = new() { Left = 20, Top = 50, Width = 440 };
    private readonly Label _mode = new() { Left = 20, Top = 80, Width = 440 };
    private readonly RadioButton _thai = new() { Text = "ภาษาไทย", Left = 20, Top = 110, AutoSize = true, Checked = true };
    private readonly RadioButton _english = new() { Text = "English", Left = 140, Top = 110, AutoSize = true };
    private readonly Button _install = new() { Text = "ติดตั้ง", Left = 360, Top = 140, Width = 100, Height = 28 };
    private readonly ProgressBar _progress = new() { Left = 20, Top = 180, Width = 440 };
    private readonly Label _status = new() { Left = 20, Top = 210, Width = 440, Text = "พร้อมติดตั้ง" };

    public SetupForm()
    {
        Text = "ติดตั้ง ZalvaNex Studio";
        ClientSize = new System.Drawing.Size(480, 250);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Controls.Add(new Label { Text = "โฟลเดอร์ที่จะติดตั้ง:", Left = 20, Top = 25, Width = 440 });
        Controls.AddRange(new Control[] { _folder, _mode, _thai, _english, _install, _progress, _status });
        // Each edit re-checks the folder, so the mode label follows the typing.
        _folder.TextChanged += (_, _) => ShowMode();
        _install.Click += async (_, _) => await InstallAsync();
        // Set after the handler above is attached, so this first assignment also fills the mode
        // label.
        _folder.Text = InstallEngine.DefaultInstallDir;
    }

    private void ShowMode()
    {
        var mode = InstallEngine.DetectMode(_folder.Text.Trim());
        _mode.Text = mode == InstallMode.Update
            ? "พบการติดตั้งเดิม: จะอัพเดทโดยเก็บข้อมูลผู้ใช้ไว้"
            : "ติดตั้งใหม่";
    }

    private async Task InstallAsync()
    {
        // The mode is detected again at click time rather than read back from the label.
        var dir = _folder.Text.Trim();
        var mode = InstallEngine.DetectMode(dir);
        // SelectedLanguage is static and is set before the engine is built.
        InstallEngine.SelectedLanguage = _english.Checked ? "en" : "th";
        var assembly = Assembly.GetExecutingAssembly();
        // A missing BuildDate entry or version gives an empty string instead of null.
        var buildDate = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value ?? "";
        var engine = new InstallEngine(assembly.GetName().Version?.ToString() ?? "", buildDate);
        // A Progress<T> made here captures the UI thread's context, so reports from the worker run
        // on the UI thread and may touch controls. The percent must stay within the bar's default
        // range of 0 to 100, or setting Value throws.
        var progress = new Progress<(int percent, string message)>(p =>
        {
            _progress.Value = p.percent;
            _status.Text = p.message;
        });

        // Disabled while the engine runs, so a second click or a folder change cannot start an
        // overlapping install.
        _install.Enabled = _folder.Enabled = false;
        string summary;
        var icon = MessageBoxIcon.Information;
        try
        {
            // An exception thrown by Run surfaces at this await and becomes the error summary.
            await Task.Run(() => engine.Run(dir, mode, progress));
            summary = mode == InstallMode.Fresh ? "ติดตั้งเสร็จสมบูรณ์!" : "อัพเดทเสร็จสมบูรณ์!";
            if (engine.Warnings.Count > 0)
            {
                summary += Environment.NewLine + Environment.NewLine + "คำเตือน:" + Environment.NewLine +
                           string.Join(Environment.NewLine, engine.Warnings);
                icon = MessageBoxIcon.Warning;
            }
        }
        catch (Exception ex)
        {
            summary = "ติดตั้งไม่สำเร็จ: " + ex.Message;
            icon = MessageBoxIcon.Error;
        }
        MessageBox.Show(this, summary, Text, MessageBoxButtons.OK, icon);
        // ตั้งข้อความผิดพลาดหลังปิดกล่อง: รายงานความคืบหน้าที่มาช้าจะไม่ทับอีก
        if (icon == MessageBoxIcon.Error) _status.Text = summary;
        // The controls come back and the mode label is refreshed to match the folder's state after
        // the run.
        _install.Enabled = _folder.Enabled = true;
        ShowMode();
    }
}
