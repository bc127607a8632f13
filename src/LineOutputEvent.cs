using System;

namespace RENNOTIA.Sys.Console.Process
{
    public class LineOutputEvent : EventArgs
    {
        private readonly string text;

        private readonly OutputKind kind;

        private readonly int lineCount;

        public string Text
        {
            get
            {
                return text;
            }
        }

        public OutputKind Kind
        {
            get
            {
                return kind;
            }
        }

        // 0 for a prompt fragment, else the number of lines in Text; a last line that the end of
        // the stream cut short counts as one.
        public int LineCount
        {
            get
            {
                return lineCount;
            }
        }

        public LineOutputEvent(string text, OutputKind kind, int lineCount)
        {
            this.text = text;
            this.kind = kind;
            this.lineCount = lineCount;
        }
    }
}
