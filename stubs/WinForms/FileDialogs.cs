// Stand-in for the System.Windows.Forms file dialogs. WinForms does not run on Linux, so the host
// answers the next dialog that opens: with a path (OK) or with nothing (Cancel).
namespace System.Windows.Forms
{
    public enum DialogResult { None = 0, OK = 1, Cancel = 2 }

    public abstract class FileDialog
    {
        /// <summary>The host's answer to the next dialog: a path, or null to cancel it.</summary>
        public static string NextAnswer { get; set; }

        /// <summary>The dialogs asked for, in order, as the host saw them.</summary>
        public static List<FileDialog> Shown { get; } = new();

        public string Filter { get; set; }
        public string Title { get; set; }
        public string DefaultExt { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; set; } = "";

        public DialogResult ShowDialog()
        {
            Shown.Add(this);
            string answer = NextAnswer;
            NextAnswer = null;
            if (answer == null) return DialogResult.Cancel;
            FileName = answer;
            return DialogResult.OK;
        }
    }

    public class OpenFileDialog : FileDialog { }

    public class SaveFileDialog : FileDialog { }
}
