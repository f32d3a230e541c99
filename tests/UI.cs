using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Dalrarel.iXare.Tests
{
    /// <summary>
    /// Runs window code on an STA thread of its own, and finds controls by their names.
    /// </summary>
    internal static class UI
    {
        internal static void Run(Action action)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null) throw new TargetInvocationException(error);
        }

        /// <summary>
        /// Runs the action while closing each modal dialog (message box) it opens; returns how
        /// many were closed.
        /// </summary>
        internal static int CloseDialogs(Action action)
        {
            int closed = 0;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        if (form.Modal)
                        {
                            closed++;
                            form.Close();
                            break;
                        }
                    }
                };
                timer.Start();
                action();
            }
            return closed;
        }

        internal static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }
    }
}
