// Stand-in for Windows Forms, which does not run off Windows. It holds only what ObsaTix's
// UpdateProgressWindow uses. No window is drawn: Form.Refresh writes the window's texts and the
// bar's percent as one line to standard error.
using System.Drawing;

namespace System.Windows.Forms
{
    public enum FormBorderStyle { None, FixedSingle, Fixed3D, FixedDialog, Sizable }

    public enum FormStartPosition { Manual, CenterScreen }

    public enum ProgressBarStyle { Blocks, Continuous, Marquee }

    public class Control
    {
        public string Text { get; set; } = "";
        public Color ForeColor { get; set; }
        public Color BackColor { get; set; }
        public Font? Font { get; set; }
        public Rectangle Bounds { get; set; }
        public bool AutoSize { get; set; }
    }

    public class Label : Control
    {
        public ContentAlignment TextAlign { get; set; }
    }

    public class ProgressBar : Control
    {
        public int Minimum { get; set; }
        public int Maximum { get; set; } = 100;
        public ProgressBarStyle Style { get; set; }
        /// <summary>
        /// Value accepts any number here, while the Windows Forms ProgressBar throws
        /// ArgumentOutOfRangeException for a value outside Minimum to Maximum.
        /// </summary>
        public int Value { get; set; }
    }

    public class Form : Control
    {
        public Size ClientSize { get; set; }
        public FormBorderStyle FormBorderStyle { get; set; }
        public FormStartPosition StartPosition { get; set; }
        public bool MaximizeBox { get; set; }
        public bool MinimizeBox { get; set; }
        public bool TopMost { get; set; }
        public bool IsDisposed { get; private set; }
        public ControlCollection Controls { get; } = new();

        public void Show() { }

        public void Refresh()
        {
            var texts = Controls.Select(control =>
                control is ProgressBar bar ? bar.Value + "%" : control.Text);
            Console.Error.WriteLine("[" + Text + "] " + string.Join(" | ", texts));
        }

        public void Close() => IsDisposed = true;

        public class ControlCollection : List<Control>
        {
            public void AddRange(Control[] controls) => base.AddRange(controls);
        }
    }

    public static class Application
    {
        public static void EnableVisualStyles() { }
        public static void SetCompatibleTextRenderingDefault(bool defaultValue) { }
        /// <summary>
        /// DoEvents does nothing here; in Windows Forms it processes the queued window messages.
        /// </summary>
        public static void DoEvents() { }
    }
}

namespace System.Drawing
{
    public enum FontStyle { Regular = 0, Bold = 1 }

    public enum ContentAlignment { MiddleCenter = 32 }

    public sealed class Font
    {
        public Font(string familyName, float emSize, FontStyle style = FontStyle.Regular) { }
    }
}
