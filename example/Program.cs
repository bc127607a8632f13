using System.Diagnostics;
using RENNOTIA.Sys.Console.Command;
using RENNOTIA.Sys.Console.Process;

namespace RENNOTIA.Sys.Console.Example
{
    // A wrapper for sh: each command goes to its standard input as one line.
    public class ShellWrapper : ProcessWrapperBase
    {
        public ShellWrapper(string arguments = "", char promptChar = '>')
            : base(new ProcessStartInfo("sh", arguments), promptChar)
        {
        }

        public override StateChange SendCommand(CommandHistory.Entry entry)
        {
            Process.StandardInput.WriteLine(entry.CommandLine);
            Process.StandardInput.Flush();
            return StateChange.None;
        }

        // sh exits at the end of its input.
        public override void SendClose()
        {
            Process.StandardInput.Close();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            IProcessWrapper shell = new ShellWrapper();
            // Events come from the reader threads, which go on until sh's streams close.
            shell.OnOutput += (sender, e) => System.Console.Write(string.Format("{0} ({1}): {2}", e.Kind, e.LineCount, e.Text));
            System.Console.WriteLine(shell.Title);
            shell.Start();
            foreach (string arg in args)
                shell.SendCommand(new CommandHistory.Entry(arg));
            shell.SendClose();
            shell.Process.WaitForExit();
        }
    }
}
