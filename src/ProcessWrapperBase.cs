/*
 * Runs a child process with all three standard streams redirected and reports its output through
 * the OnOutput event, leaving subclasses to decide how commands and close requests are written.
 * Start launches the process and starts one reader thread for each OutputKind value. Standard
 * output is read one character at a time and cut into lines, where a prompt character also ends a
 * line. Standard error is read in blocks and sent in batches. The constructor changes the passed
 * ProcessStartInfo in place, and ID comes from a static counter kept per type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace RENNOTIA.Sys.Console.Process
{
    public abstract class ProcessWrapperBase : IProcessWrapper
    {
        /// <summary>
        /// One counter per assembly-qualified type name, shared by all instances and threads; the
        /// first wrapper of a type to read ID gets 1.
        /// </summary>
        private readonly static ConcurrentDictionary<string, int> IDTable = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Readers copy this into a local before the null check, so an unsubscribe on another
        /// thread cannot null it between the check and the call.
        /// </summary>
        private EventHandler<LineOutputEvent> outputEvent;

        private int _id;

        private ProcessStartInfo startInfo;

        private System.Diagnostics.Process process;

        private char promptChar;

        private string title;

        public event EventHandler<LineOutputEvent> OnOutput
        {
            add
            {
                // Lock-free subscribe: combine with the value just read and publish with
                // CompareExchange, retrying if another thread changed the field in between.
                EventHandler<LineOutputEvent> previousHandler;
                EventHandler<LineOutputEvent> currentHandler = outputEvent;
                do
                {
                    previousHandler = currentHandler;
                    EventHandler<LineOutputEvent> newHandler = (EventHandler<LineOutputEvent>)Delegate.Combine(previousHandler, value);
                    currentHandler = Interlocked.CompareExchange(ref outputEvent, newHandler, previousHandler);
                } while (currentHandler != previousHandler);
            }
            remove
            {
                // Same retry loop as add, using Delegate.Remove.
                EventHandler<LineOutputEvent> previousHandler;
                EventHandler<LineOutputEvent> currentHandler = outputEvent;
                do
                {
                    previousHandler = currentHandler;
                    EventHandler<LineOutputEvent> newHandler = (EventHandler<LineOutputEvent>)Delegate.Remove(previousHandler, value);
                    currentHandler = Interlocked.CompareExchange(ref outputEvent, newHandler, previousHandler);
                } while (currentHandler != previousHandler);
            }
        }

        public ProcessStartInfo StartInfo
        {
            get
            {
                return startInfo;
            }
            private set
            {
                startInfo = value;
            }
        }

        public System.Diagnostics.Process Process
        {
            get
            {
                return process;
            }
            private set
            {
                process = value;
            }
        }

        public char PromptChar
        {
            get
            {
                return promptChar;
            }
            private set
            {
                promptChar = value;
            }
        }

        public string Title
        {
            get
            {
                return title;
            }
            protected set
            {
                title = value;
            }
        }

        public int ID
        {
            get
            {
                // Zero means not assigned yet; once assigned, the value is cached.
                if (_id > 0) return _id;
                // A type with no assembly-qualified name uses the empty string as its key.
                string type = GetType().AssemblyQualifiedName ?? string.Empty;
                // AddOrUpdate stores 1 for a new key and otherwise adds 1, so the third wrapper of
                // a type gets 3.
                _id = IDTable.AddOrUpdate(type, 1, (_, oldID) => oldID + 1);
                return _id;
            }
        }

        public string Name
        {
            get
            {
                // Reading Name assigns ID; for example "[3] tool -x".
                return string.Format("[{0:d}] {1} {2}", ID, StartInfo.FileName, StartInfo.Arguments);
            }
        }

        protected ProcessWrapperBase(ProcessStartInfo info, char promptChar = '>')
            : this(info, promptChar, Encoding.UTF8, Encoding.UTF8)
        {
        }

        /// <summary>
        /// Null encodings keep whatever the info already holds; UseShellExecute must be false for
        /// the redirection to be allowed.
        /// </summary>
        protected ProcessWrapperBase(ProcessStartInfo info, char promptChar, Encoding output = null, Encoding error = null)
        {
            StartInfo = info;
            StartInfo.RedirectStandardError = true;
            StartInfo.RedirectStandardInput = true;
            StartInfo.RedirectStandardOutput = true;
            StartInfo.UseShellExecute = false;
            if (output != null) StartInfo.StandardOutputEncoding = output;
            if (error != null) StartInfo.StandardErrorEncoding = error;
            PromptChar = promptChar;
            // Name reads ID here, so IDs follow construction order.
            Title = Name;
        }

        public abstract void SendClose();

        public abstract StateChange SendCommand(Command.CommandHistory.Entry entry);

        public void Start()
        {
            this.Process = System.Diagnostics.Process.Start(StartInfo);
            // A Thread created this way is a foreground thread, so each reader keeps the
            // application alive until its stream ends.
            foreach (OutputKind kind in Enum.GetValues(typeof(OutputKind)))
                new Thread(ReadStream).Start(kind);
        }

        private void ReadStream(object threadParam)
        {
            OutputKind context = (OutputKind)threadParam;
            switch (context)
            {
                case OutputKind.Error:
                    ReadErrorStream(this.Process.StandardError, context);
                    break;
                case OutputKind.Output:
                    ReadOutputStream(this.Process.StandardOutput, context);
                    break;
                default:
                    // Any OutputKind value other than Error and Output makes its reader thread
                    // throw.
                    throw new ArgumentException(string.Format("Context {0} is not known!", context), "threadParam");
            }
        }

        private void ReadOutputStream(StreamReader reader, OutputKind context)
        {
            // Lines are held here until a flush; builders are cleared and reused, and cLine
            // indexes the line being filled.
            List<StringBuilder> outputLines = new List<StringBuilder>();
            int cLine = 0;
            // copy says whether the prompt character can still end the current line; endReached
            // says a prompt was seen, so the unfinished line is part of the flush.
            bool copy = true, endReached = false;
            int tempChar;
            while ((tempChar = reader.Read()) >= 0)
            {
                bool lineDone = false;
                char ch = (char)tempChar;
                if (cLine == outputLines.Count) outputLines.Add(new StringBuilder(82));
                var currentLine = outputLines[cLine];

                // Carriage returns are dropped, so both CRLF and LF become Environment.NewLine.
                if (ch == '\n')
                {
                    currentLine.Append(Environment.NewLine);
                    ++cLine;
                    endReached = false;
                    copy = true;
                    lineDone = true;
                }
                else if (ch != '\r')
                    currentLine.Append(ch);

                // With the default prompt, a '<' turns off prompt detection until the next
                // newline, so the '>' in "<a>" does not end the line.
                if (PromptChar == '>' && ch == '<') copy = false;

                // The first prompt character on a line flushes at once without waiting for a
                // newline, as in "dir>"; later ones are ignored until a newline sets copy again.
                if (copy && ch == PromptChar)
                {
                    endReached = true;
                    copy = false;
                    lineDone = true;
                }

                var handler = outputEvent;
                if (handler != null && lineDone)
                {
                    // After "ab\n", cLine is 1, so "ab" plus a newline is sent with 1. After "x>",
                    // cLine is 0 and endReached adds one, so "x>" is sent with 0.
                    for (int i = 0; i < cLine + (endReached ? 1 : 0); ++i)
                    {
                        StringBuilder line = outputLines[i];
                        handler(this, new LineOutputEvent(line.ToString(), context, endReached ? 0 : 1));
                        line.Clear();
                    }
                    // With no subscriber, cLine is not reset and lines pile up until the next
                    // flush after someone subscribes.
                    cLine = 0;
                }
            }

            // At the end of the stream, lines still held and an unfinished last line go out as
            // finished lines; else the program's last line would be lost.
            var lastHandler = outputEvent;
            // A builder cleared by an earlier flush has length 0, so it adds no empty line.
            if (cLine < outputLines.Count && outputLines[cLine].Length > 0) ++cLine;
            for (int i = 0; lastHandler != null && i < cLine; ++i)
                lastHandler(this, new LineOutputEvent(outputLines[i].ToString(), context, 1));
        }

        private void ReadErrorStream(StreamReader reader, OutputKind context)
        {
            // chars holds the current batch, linecount counts the finished lines in it, and
            // lastCharNewLine records whether the last character handled was '\n'.
            StringBuilder chars = new StringBuilder(200);
            int linecount = 0;
            char[] buffer = new char[4096];
            int read;
            bool lastCharNewLine = false;
            // One Read(char[]) returns what has arrived so far. Peek is no use here: on a pipe it
            // waits for more to arrive, which held each batch back until the next one.
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; ++i)
                {
                    char ch = buffer[i];
                    if (ch == '\n')
                    {
                        chars.Append(Environment.NewLine);
                        ++linecount;
                        lastCharNewLine = true;
                    }
                    else if (ch != '\r')
                    {
                        chars.Append(ch);
                        lastCharNewLine = false;
                    }
                }

                var handler = outputEvent;
                // Lines are batched until a newline is followed by the end of what has arrived. For
                // "x\ny\n" delivered at once, one event carries both lines with a count of 2.
                if (lastCharNewLine && handler != null)
                {
                    // With no subscriber, the batch keeps growing and goes out whole at the next
                    // flush.
                    handler(this, new LineOutputEvent(chars.ToString(), context, linecount));
                    chars.Clear();
                    linecount = 0;
                    lastCharNewLine = false;
                }
            }

            // At the end of the stream, what is still held goes out; an unfinished last line
            // counts as a line.
            var lastHandler = outputEvent;
            // For "err" with no newline at the end, the count is 0 + 1 = 1.
            if (lastHandler != null && chars.Length > 0)
                lastHandler(this, new LineOutputEvent(chars.ToString(), context, linecount + (lastCharNewLine ? 0 : 1)));
        }
    }
}
