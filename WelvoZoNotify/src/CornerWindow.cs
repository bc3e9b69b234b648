using System.Drawing;
using System.Windows.Forms;

namespace WelvoZo.Notify
{
    /// <summary>
    /// A short note at the bottom-right corner of the screen, in the alert
    /// window's look: a title, the text, and buttons that close it.
    /// </summary>
    internal sealed class CornerWindow : Form
    {
        public CornerWindow(string title, string text, string[] buttons)
        {
            Text = "PC Autotune";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = true;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.75f);
            Padding = new Padding(1);

            const int width = 400;
            var card = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(18, 14, 18, 16),
                BackColor = Color.White,
                Location = new Point(1, 4)
            };
            card.Controls.Add(AlertWindow.Line(title, width, new Font("Segoe UI Semibold", 12.5f), AlertWindow.Ink, 4));
            card.Controls.Add(AlertWindow.Line(text, width, Font, AlertWindow.Muted, 8));

            var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Margin = new Padding(0, 14, 0, 0) };
            foreach (string label in buttons)
                row.Controls.Add(AlertWindow.Button(label, row.Controls.Count == 0, (s, e) => Close()));
            card.Controls.Add(row);

            Controls.Add(card);
            ClientSize = new Size(width, card.PreferredSize.Height + 6);

            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(work.Right - Width - 16, work.Bottom - Height - 16);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var blue = new SolidBrush(AlertWindow.Accent))
                e.Graphics.FillRectangle(blue, 0, 0, ClientSize.Width, 4);
            using (var line = new Pen(Color.FromArgb(214, 219, 228)))
                e.Graphics.DrawRectangle(line, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
