/*
 * Acts as an NLog target that renders each event with its layout and appends it as a line to a WPF
 * TextBox, then scrolls to the end. Dispatcher.Invoke moves the append onto the UI thread and
 * blocks the logging thread until it finishes.
 */
using NLog;
using NLog.Targets;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CloudExport.Toolbox
{
    [Target("WpfTextBoxTarget")]
    public sealed class WpfTextBoxTarget : TargetWithLayout
    {
        public TextBox? TextBox { get; set; }

        public WpfTextBoxTarget()
        {
        }

        public WpfTextBoxTarget(TextBox textBox)
        {
            TextBox = textBox;
        }

        protected override void Write(LogEventInfo logEvent)
        {
            string renderedText = Layout.Render(logEvent);
            AppendText(renderedText);
        }

        private void AppendText(string text)
        {
            // While no TextBox is assigned, events are silently dropped.
            if (TextBox is null) return;

            TextBox.Dispatcher.Invoke(() =>
            {
                TextBox.AppendText(text + Environment.NewLine);
                TextBox.ScrollToEnd(); // Automatický posun na konec
            });
        }
    }
}
