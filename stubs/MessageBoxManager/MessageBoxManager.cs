// Stand-in for MessageBoxManager, the Windows helper that hooks message boxes to replace their
// button texts (not served by the registry). Mono has no window hooks; what it allows is an
// Application.Idle handler, which renames the buttons of open message boxes to the texts set here.
using System.Collections.Generic;
using System.Linq;

namespace System.Windows.Forms
{
    public class MessageBoxManager
    {
        public static string OK = "OK";
        public static string Cancel = "Cancel";
        public static string Abort = "Abort";
        public static string Retry = "Retry";
        public static string Ignore = "Ignore";
        public static string Yes = "Yes";
        public static string No = "No";

        public static void Register()
        {
            Application.Idle += RenameButtons;
        }

        private static void RenameButtons(object sender, EventArgs e)
        {
            Dictionary<string, string> texts = new Dictionary<string, string>
            {
                { "OK", OK }, { "Cancel", Cancel }, { "Abort", Abort }, { "Retry", Retry },
                { "Ignore", Ignore }, { "Yes", Yes }, { "No", No }
            };

            try
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (form.GetType().DeclaringType != typeof(MessageBox))
                        continue;

                    foreach (Button button in form.Controls.OfType<Button>())
                    {
                        string text;
                        if (texts.TryGetValue(button.Text, out text))
                            button.Text = text;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // Another thread opened or closed a form meanwhile; the next Idle tries again.
            }
        }
    }
}
