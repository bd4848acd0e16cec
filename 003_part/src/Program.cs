using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

internal class Program
{
    /// <summary>
    /// The process exit code is whatever ManagedIl.Run returns.
    /// </summary>
    private static int Main(string[] args) => ManagedIl.Run(args);
}
