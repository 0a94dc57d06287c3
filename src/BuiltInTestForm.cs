using System;
using System.Windows.Forms;

namespace arinc_1553_CSharpGUI
{
    /// <summary>
    /// Shows the text of the built-in self tests. The cards' self tests run off the UI thread and
    /// write here through Invoke of mMessageDelegate.
    /// </summary>
    public class BuiltInTestForm : Form
    {
        public delegate void MessageDelegate(string message);
        public MessageDelegate mMessageDelegate;

        public TextBox textBoxMessages = new TextBox();

        public BuiltInTestForm()
        {
            Text = "Built-In Test";
            Width = 640;
            Height = 480;
            textBoxMessages.Multiline = true;
            textBoxMessages.ReadOnly = true;
            textBoxMessages.ScrollBars = ScrollBars.Vertical;
            textBoxMessages.Dock = DockStyle.Fill;
            Controls.Add(textBoxMessages);
            mMessageDelegate = new MessageDelegate(AddMessage);

            // Closing only hides the window, so that a later self test can write to it again
            FormClosing += (sender, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
        }

        private void AddMessage(string message)
        {
            textBoxMessages.AppendText(message.Replace("\n", Environment.NewLine));
        }
    }
}
