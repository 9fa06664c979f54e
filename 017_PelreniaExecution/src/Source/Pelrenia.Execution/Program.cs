namespace Pelrenia.Execution
{
    /// <summary>
    /// Entry point of the Pelrenia command-line program.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Registers the services the interpreter resolves (Pools needs them).
            _ = new InterpretBootstrapper();
            new PelreniaClass().Run(args);
        }
    }
}
