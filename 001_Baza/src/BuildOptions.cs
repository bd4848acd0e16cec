using System;

namespace Baza;

/// <summary>
/// What to build: the target (one of <see cref="Compiler.Targets"/>), the optimisation level (every
/// caller asks for 0, the plain translation) and whether debug information is wanted (only the
/// debugger's program keeps the default). ReadFortImport reads the files that Fort sources name.
/// </summary>
public sealed record BuildOptions(string Target, int Optimization = 0, bool DebugInfo = true)
{
    public Func<string, Source>? ReadFortImport { get; init; }

    /// <summary>A form's program (FortForms.Compile): a win64 window program with the forms library (Формы.*).</summary>
    internal bool Forms { get; init; }
}
