/*
 * Stand-in for four .NET 8 Windows Forms members that .NET Framework 4.8 and Mono lack and that
 * both programs call: HighDpiMode, Application.SetHighDpiMode, TextBox.PlaceholderText and
 * FolderBrowserDialog.UseDescriptionForTitle. They are C# 14 extension members, so the callers
 * keep their .NET 8 form.
 */
using System.Runtime.CompilerServices;

namespace System.Windows.Forms;

internal enum HighDpiMode { Unaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class WindowsFormsCompat
{
    static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

    extension(Application)
    {
        /// <summary>
        /// Returns false: the DPI mode cannot be applied on this framework.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(TextBox textBox)
    {
        /// <summary>
        /// Shown as grey text inside the box while it is empty and not focused.
        /// </summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(textBox, out var label) ? label.Text : "";
            set
            {
                var label = Placeholders.GetValue(textBox, box =>
                {
                    var hint = new Label { AutoSize = true, Location = new Point(1, 1), ForeColor = SystemColors.GrayText, BackColor = SystemColors.Window };
                    hint.Click += (_, _) => box.Focus();
                    EventHandler update = (_, _) => hint.Visible = box.TextLength == 0 && !box.Focused;
                    box.TextChanged += update;
                    box.GotFocus += update;
                    box.LostFocus += update;
                    box.Controls.Add(hint);
                    return hint;
                });
                label.Text = value;
            }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>
        /// Always false: this framework's dialog keeps its own title and shows Description inside.
        /// </summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}
