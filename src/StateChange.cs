namespace RENNOTIA.Sys.Console.Process
{
    // What sending a command changed in the wrapper's state.
    public enum StateChange
    {
        None
    }
}
