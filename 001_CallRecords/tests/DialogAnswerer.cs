using System.Reflection;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace CdrAnalyzerTests
{
    /// <summary>
    /// Answers the modal dialogs a window opens while an action runs: each is recorded with its
    /// caption, its message and the row count of its first grid, then closed with the given answer.
    /// </summary>
    public sealed class DialogAnswerer : IDisposable
    {
        private readonly Timer timer = new Timer { Interval = 50 };

        /// <param name="answers">Which modal dialogs to answer; the others stay open (all when null).</param>
        public DialogAnswerer(DialogResult answer = DialogResult.OK, Func<Form, bool> answers = null)
        {
            timer.Tick += (s, e) =>
            {
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && (answers == null || answers(f))).ToList())
                {
                    var message = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(dialog);
                    var grid = WindowFixture.Descendants(dialog).OfType<DataGridView>().FirstOrDefault();
                    Seen.Add($"{dialog.Text}|{message}|{grid?.Rows.Count}|{dialog.GetType().Name}");
                    dialog.DialogResult = answer;
                }
            };
            timer.Start();
        }

        public List<string> Seen { get; } = new List<string>();

        /// <summary>Pumps messages until the task ends, so awaits that return to the window can run.</summary>
        public void Wait(Task task)
        {
            var until = DateTime.Now.AddSeconds(30);
            while (!task.IsCompleted && DateTime.Now < until)
                Application.DoEvents();
            Pump(200);
        }

        public void Pump(int milliseconds)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < until)
                Application.DoEvents();
        }

        public void Dispose() => timer.Dispose();
    }
}
