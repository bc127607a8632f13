/*
 * Declares what callers use: the process and its start info, naming members, the OnOutput event
 * carrying output text, and the Start, SendCommand and SendClose calls that drive the program.
 */
using System;
using System.Diagnostics;

namespace RENNOTIA.Sys.Console.Process
{
    // What a caller uses of a wrapper; ProcessWrapperBase implements it.
    public interface IProcessWrapper
    {
        event EventHandler<LineOutputEvent> OnOutput;

        ProcessStartInfo StartInfo { get; }

        System.Diagnostics.Process Process { get; }

        char PromptChar { get; }

        string Title { get; }

        int ID { get; }

        string Name { get; }

        void Start();

        StateChange SendCommand(Command.CommandHistory.Entry entry);

        void SendClose();
    }
}
