using System;

namespace Baza;

/// <summary>Ошибка сборки или команды: сообщение и, где известно, файл, строка и столбец (с единицы; 0 — неизвестно).</summary>
public sealed class CompilationException : Exception
{
    public CompilationException(string message, string? file = null, int line = 0, int column = 0) : base(message)
    {
        SourceName = file;
        Line = line;
        Column = column;
    }

    public string? SourceName { get; }
    public int Line { get; }
    public int Column { get; }
    public string? Code { get; init; }
    public string? Reason { get; init; }
    public string? ProblemPath { get; init; }
    public string? Hint { get; init; }
}
