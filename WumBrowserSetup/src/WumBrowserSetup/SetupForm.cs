/*
 * Builds a fixed-size setup dialog with a dark header and a white body holding an explanation, an
 * association checkbox, a status label and an install button. Clicking the button passes the
 * checkbox state to Program.Install on a background task, then either reports success and closes
 * the dialog or shows the error and allows another try.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WumBrowserSetup;

sealed class SetupForm : Form
{
    /// <summary>
    /// Checked by default, so association is opt-out; its state is read only when installation
    /// starts.
    /// </summary>
    readonly CheckBox _association = new() { Text = "将 .wum 文件关联到 WUM Viewer Free（双击 WUM 文件即可打开）", AutoSize = true, Checked = true, ForeColor = Color.FromArgb(53, 68, 82) };
    readonly Button _install = new();
    readonly Label _status = new();

    public SetupForm()
    {
        Text = "安装 WUM Viewer Free 1.0";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(650, 400);
        BackColor = Color.FromArgb(245, 248, 251);
        Font = new Font("Microsoft YaHei UI", 10F);

        var header = new Panel { Dock = DockStyle.Top, Height = 130, BackColor = Color.FromArgb(24, 53, 82), Padding = new Padding(26) };
        header.Controls.Add(new Label { Text = "WUM Viewer Free", ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 24F, FontStyle.Bold), AutoSize = true, Location = new Point(26, 22) });
        header.Controls.Add(new Label { Text = "WUM 模型查看器·免费版  |  缩略图、约束和荷载", ForeColor = Color.FromArgb(190, 210, 226), Font = new Font("Microsoft YaHei UI", 10F), AutoSize = true, Location = new Point(29, 75) });
        Controls.Add(header);

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(30, 24, 30, 24), BackColor = Color.White };
        var text = new Label { Text = "安装后会在桌面和开始菜单创建入口，并自动连接现有 WUM 模型库。程序不会复制或修改你的 WUM 模型和计算缓存。", AutoSize = false, Width = 580, Height = 58, ForeColor = Color.FromArgb(55, 69, 82) };
        _association.Location = new Point(4, 72);
        _status.Location = new Point(4, 112);
        _status.Size = new Size(580, 42);
        _status.ForeColor = Color.FromArgb(84, 97, 109);
        _install.Text = "安装 WUM Viewer Free";
        _install.Width = 210;
        _install.Height = 44;
        _install.FlatStyle = FlatStyle.Flat;
        _install.FlatAppearance.BorderSize = 0;
        _install.BackColor = Color.FromArgb(201, 111, 31);
        _install.ForeColor = Color.White;
        _install.Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold);
        _install.Location = new Point(374, 178);
        _install.Click += Install_Click;
        body.Controls.Add(text);
        body.Controls.Add(_association);
        body.Controls.Add(_status);
        body.Controls.Add(_install);
        Controls.Add(body);
        // Docking is laid out from the back of the z-order, so bringing the Fill panel to the
        // front lets the Top header take its 130 pixels first and the body fill only what remains.
        body.BringToFront();
    }

    async void Install_Click(object? sender, EventArgs e)
    {
        // Disabling the button stops a second click from starting a parallel installation while
        // the first is still running.
        _install.Enabled = false;
        _status.Text = "正在安装...";
        try
        {
            // Exceptions thrown by Program.Install resurface at this await and reach the catch
            // below; the method then resumes on the UI thread, so the following lines can update
            // controls.
            await Task.Run(() => Program.Install(_association.Checked));
            _status.Text = "安装完成。桌面和开始菜单已创建 WUM Viewer Free。";
            MessageBox.Show(this, "WUM Viewer Free 安装完成。\n\n双击桌面图标即可浏览模型。", "安装完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
        catch (Exception ex)
        {
            _status.Text = "安装失败：" + ex.Message;
            MessageBox.Show(this, ex.ToString(), "安装失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The button is enabled again only after a failure to allow a retry; on success the
            // dialog closes instead.
            _install.Enabled = true;
        }
    }
}
