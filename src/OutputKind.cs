namespace RENNOTIA.Sys.Console.Process
{
    // Start() runs one reader thread per value, so each value needs a case in ReadStream.
    public enum OutputKind
    {
        Output,
        Error
    }
}
