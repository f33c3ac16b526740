using System;
using System.Windows.Controls;
using Octopus.Platform.Diagnostics;

namespace Octopus.Tools.Infrastructure
{
    /// <summary>
    /// Writes log lines into a text box, from any thread.
    /// </summary>
    public class TextBoxLogger : ILog
    {
        readonly TextBox textBox;

        public TextBoxLogger(TextBox textBox)
        {
            this.textBox = textBox;
        }

        public void Clear()
        {
            textBox.Dispatcher.Invoke(new Action(textBox.Clear));
        }

        public void Verbose(string message)
        {
            textBox.Dispatcher.BeginInvoke(new Action(() =>
            {
                textBox.AppendText(message + Environment.NewLine);
                textBox.ScrollToEnd();
            }));
        }

        public void VerboseFormat(string format, params object[] args)
        {
            Verbose(string.Format(format, args));
        }

        public void WarnFormat(string format, params object[] args)
        {
            Verbose("Warning: " + string.Format(format, args));
        }

        public void Error(Exception error)
        {
            Verbose("Error: " + error.Message);
        }
    }
}
