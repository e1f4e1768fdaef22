// Stand-in for ImGuiColorTextEditNet: a small text editor over ImGui's InputTextMultiline that
// keeps its text, its cursor and its selection as line/column coordinates. No colouring.
using ImGuiNET;

namespace ImGuiColorTextEditNet
{
    /// <summary>
    /// Coordinates count lines by '\n' and columns in UTF-16 chars; Render's callback, called each
    /// frame while the field is active, turns ImGui's UTF-8 byte offsets into them, so cursor and
    /// selection change only then or when AllText is set.
    /// </summary>
    public readonly record struct Coordinates(int Line, int Column)
    {
        public override string ToString() => $"{Line}:{Column}";
    }

    public readonly record struct Selection(Coordinates Start, Coordinates End);

    public interface ISyntaxHighlighter { }

    public class CStyleHighlighter : ISyntaxHighlighter { }

    public class TextEditor
    {
        private string _text = "";

        public string AllText
        {
            get => _text;
            set { _text = value ?? ""; CursorPosition = ToCoordinates(_text.Length); Selection = new(CursorPosition, CursorPosition); }
        }

        public ISyntaxHighlighter SyntaxHighlighter { get; set; }
        public Coordinates CursorPosition { get; private set; }
        public Selection Selection { get; private set; }

        public unsafe void Render(string title)
        {
            // Room for the text plus what one frame of typing can add.
            uint capacity = (uint)System.Text.Encoding.UTF8.GetByteCount(_text) + 4096;
            ImGui.InputTextMultiline($"##{title}", ref _text, capacity, ImGui.GetContentRegionAvail(),
                ImGuiInputTextFlags.AllowTabInput | ImGuiInputTextFlags.CallbackAlways, OnCallback);
        }

        private unsafe int OnCallback(ImGuiInputTextCallbackData* data)
        {
            string text = System.Text.Encoding.UTF8.GetString(data->Buf, data->BufTextLen);
            Coordinates At(int bytes) => ToCoordinates(System.Text.Encoding.UTF8.GetString(data->Buf, Math.Clamp(bytes, 0, data->BufTextLen)).Length, text);
            CursorPosition = At(data->CursorPos);
            var a = At(Math.Min(data->SelectionStart, data->SelectionEnd));
            var b = At(Math.Max(data->SelectionStart, data->SelectionEnd));
            Selection = new(a, b);
            return 0;
        }

        private Coordinates ToCoordinates(int index) => ToCoordinates(index, _text);

        private static Coordinates ToCoordinates(int index, string text)
        {
            int line = 0, column = 0;
            for (int i = 0; i < index && i < text.Length; i++)
            {
                if (text[i] == '\n') { line++; column = 0; }
                else column++;
            }
            return new(line, column);
        }
    }
}
