/*
 * Hooks Application.Idle once so that on each idle pass every visible form declared inside
 * MessageBox is added to Shown and closed; Watch clears Shown for the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// Message boxes are modal: while a test runs, each one that opens is recorded as
    /// "caption: text" and closed.
    /// </summary>
    static class MessageBoxes
    {
        public static readonly List<string> Shown = new List<string>();
        static bool registered;

        public static void Watch()
        {
            lock (Shown)
            {
                Shown.Clear();
                // The flag keeps CloseOpen hooked only once however often Watch is called.
                if (!registered)
                    Application.Idle += CloseOpen;
                registered = true;
            }
        }

        static void CloseOpen(object sender, EventArgs e)
        {
            try
            {
                // ToArray takes a copy because closing a form removes it from OpenForms.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (form.GetType().DeclaringType != typeof(MessageBox) || !form.Visible)
                        continue;
                    // The text is read by reflection from the private field msgbox_text; if the
                    // field is absent, the entry ends after the colon.
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    lock (Shown)
                        Shown.Add(form.Text + ": " + text?.GetValue(form));
                    form.Close();
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
