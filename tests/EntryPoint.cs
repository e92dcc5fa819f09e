using System;
using Xunit.Runner.InProc.SystemConsole;

/// <summary>
/// Exits through Environment.Exit, which under Mono suspends the runtime's background threads
/// instead of aborting them; an abort inside Mono's timer thread at shutdown can crash the run
/// after every test has passed.
/// </summary>
static class EntryPoint
{
    static void Main(string[] args)
    {
        Environment.Exit(ConsoleRunner.Run(args).GetAwaiter().GetResult());
    }
}
