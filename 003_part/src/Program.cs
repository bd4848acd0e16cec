/// <summary>
/// Entry point; hands the arguments to ManagedIl.Run and returns its exit code.
/// </summary>
internal class Program
{
    private static int Main(string[] args) => ManagedIl.Run(args);
}
