namespace RENNOTIA.Sys.Console.Command
{
    public class CommandHistory
    {
        // One command line as a wrapper sends it to its program.
        public class Entry
        {
            private readonly string commandLine;

            public string CommandLine
            {
                get
                {
                    return commandLine;
                }
            }

            public Entry(string commandLine)
            {
                this.commandLine = commandLine;
            }
        }
    }
}
