/*
 * Reads a managed assembly with System.Reflection.Metadata and walks every method of every type
 * definition. With one argument it prints each method as indented JSON: name, signature, RVA,
 * token, decoded IL, local types, and the reason, if any, that BaseEmitter.Check rejects the body.
 * With three arguments it lowers the single method with the given name through BaseEmitter.Lower
 * and writes the result to a file that must not already exist. Data flows ReadMethods → ReadBody →
 * Decode, and the stateless TypeNames.Instance turns every signature and local type into text.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

internal static class ManagedIl
{
    /// <summary>
    /// Built once by reflecting over the public static OpCode fields of OpCodes. Casting the short
    /// Value to ushort makes two-byte opcodes match the 0xFE00 | second-byte key that Decode
    /// builds.
    /// </summary>
    private static readonly IReadOnlyDictionary<ushort, OpCode> Opcodes = typeof(OpCodes)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(field => field.FieldType == typeof(OpCode))
        .Select(field => (OpCode)field.GetValue(null)!)
        .ToDictionary(op => (ushort)op.Value);

    /// <summary>part СБОРКА — методы сборки в JSON; part СБОРКА Владелец.Метод ВЫХОД.бз — метод в новый файл Базы.</summary>
    internal static int Run(string[] args)
    {
        // Only one or three arguments are accepted; two arguments also print usage and exit with
        // code 2.
        if (args.Length is not (1 or 3))
        {
            Console.Error.WriteLine("Использование: part СБОРКА [Владелец.Метод ВЫХОД.бз]");
            return 2;
        }
        try
        {
            var bytes = File.ReadAllBytes(args[0]);
            // The PE image is read from the in-memory copy so the same bytes can later be hashed
            // for Lower.
            using var pe = new PEReader(ImmutableArray.Create(bytes));
            var metadata = pe.GetMetadataReader();
            if (args.Length == 1)
            {
                // Both enumerations are lazy, so Describe runs per method while serializing.
                // WhenWritingNull drops "unsupported" when Check passes, and relaxed escaping
                // keeps Cyrillic messages readable.
                Console.WriteLine(JsonSerializer.Serialize(ReadMethods(metadata).Select(method => Describe(pe, metadata, method)), new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                }));
                return 0;
            }
            // Matching uses the full Owner.Method name, so overloads share a name and make the
            // lookup fail with their count.
            var found = ReadMethods(metadata).Where(method => method.Name == args[1]).ToArray();
            if (found.Length != 1)
                throw new NotSupportedException(found.Length == 0 ? $"Метод «{args[1]}» не найден." : $"Имя «{args[1]}» носят {found.Length} метода.");
            // Lower receives the lowercase hex SHA-256 of the whole input file, not just of the
            // method body.
            var text = BaseEmitter.Lower(found[0], ReadBody(pe, metadata, found[0]), Convert.ToHexStringLower(SHA256.HashData(bytes)));
            WriteNew(args[2], text);
            return 0;
        }
        catch (Exception problem) when (problem is NotSupportedException or BadImageFormatException or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(problem.Message);
            return 1;
        }
    }

    /// <summary>Пишет генерированный файл только в пустое место. Тихо перезаписывать сгенерированное нельзя.
    /// Новая строка фиксируется отдельно: генерированные исходники не должны менять байты при смене ОС.</summary>
    private static void WriteNew(string path, string content)
    {
        // FileMode.CreateNew throws IOException when the path exists, which Run reports as exit
        // code 1. The UTF8Encoding(false) writer emits no byte order mark.
        using var writer = new StreamWriter(File.Open(path, FileMode.CreateNew, FileAccess.Write), new UTF8Encoding(false)) { NewLine = "\n" };
        writer.Write(content);
    }

    /// <summary>
    /// Iterator yielding methods in metadata order, type by type. The generic context is passed as
    /// null because TypeNames never reads it.
    /// </summary>
    private static IEnumerable<ManagedMethod> ReadMethods(MetadataReader metadata)
    {
        foreach (var typeHandle in metadata.TypeDefinitions)
        {
            var type = metadata.GetTypeDefinition(typeHandle);
            var owner = TypeNames.DefinitionName(metadata, typeHandle);

            foreach (var methodHandle in type.GetMethods())
            {
                var method = metadata.GetMethodDefinition(methodHandle);
                var signature = method.DecodeSignature(TypeNames.Instance, null!);
                yield return new(owner, metadata.GetString(method.Name), method.RelativeVirtualAddress,
                    MetadataTokens.GetToken(methodHandle), method.Attributes, signature);
            }
        }
    }

    private static object Describe(PEReader pe, MetadataReader metadata, ManagedMethod method)
    {
        // RVA 0 means the method has no IL body. It becomes an error entry, so one abstract or
        // extern method does not abort the whole listing.
        if (method.Rva == 0)
            return new { method.Name, method.SignatureText, method.Rva, method.Token, error = "Метод без тела IL." };

        var body = ReadBody(pe, metadata, method);
        string? issue = null;
        try
        {
            // A NotSupportedException from Check is recorded as "unsupported" instead of stopping
            // the listing; other exceptions still propagate.
            BaseEmitter.Check(method, body);
        }
        catch (NotSupportedException problem)
        {
            issue = problem.Message;
        }

        return new { method.Name, method.SignatureText, method.Rva, method.Token, body.IL, body.LocalTypes, unsupported = issue };
    }

    private static ManagedBody ReadBody(PEReader pe, MetadataReader metadata, ManagedMethod method)
    {
        if (method.Rva == 0)
            throw new NotSupportedException($"{method.Name}: метод без тела IL.");

        var body = pe.GetMethodBody(method.Rva);
        // A method without a local signature gets an empty local list rather than a decode
        // attempt.
        var locals = body.LocalSignature.IsNil
            ? ImmutableArray<string>.Empty
            : metadata.GetStandaloneSignature(body.LocalSignature).DecodeLocalSignature(TypeNames.Instance, null!);

        // Null IL bytes become an empty array, so Decode returns no instructions. Exception
        // regions are only counted, not decoded.
        return new(Decode(body.GetILBytes() ?? [], method.Name), locals, body.MaxStack,
            body.LocalVariablesInitialized, body.ExceptionRegions.Length);
    }

    /// <summary>
    /// Scans the byte stream one instruction at a time, recording each opcode's start offset, name
    /// and operand. Any unknown opcode or truncated operand throws BadImageFormatException.
    /// </summary>
    internal static IlInstruction[] Decode(ReadOnlySpan<byte> code, string method)
    {
        var instructions = new List<IlInstruction>();
        var offset = 0;

        while (offset < code.Length)
        {
            var start = offset;
            ushort value = code[offset++];

            // 0xFE is the two-byte prefix and needs a following byte; for example, FE 01 becomes
            // key 0xFE01.
            if (value == 0xfe)
            {
                if (offset == code.Length)
                    throw Malformed(method, start);
                value = (ushort)(0xfe00 | code[offset++]);
            }

            if (!Opcodes.TryGetValue(value, out var opcode))
                throw Malformed(method, start);

            // Operand width in bytes. ShortInlineR is a 4-byte float, and the switch width depends
            // on its own count field.
            int width = opcode.OperandType switch
            {
                OperandType.InlineNone => 0,
                OperandType.ShortInlineBrTarget or OperandType.ShortInlineI or OperandType.ShortInlineVar => 1,
                OperandType.InlineVar => 2,
                OperandType.InlineBrTarget or OperandType.InlineField or OperandType.InlineI
                    or OperandType.InlineMethod or OperandType.InlineSig or OperandType.InlineString
                    or OperandType.InlineTok or OperandType.InlineType or OperandType.ShortInlineR => 4,
                OperandType.InlineI8 or OperandType.InlineR => 8,
                OperandType.InlineSwitch => SwitchWidth(code[offset..], method, start),
                _ => throw Malformed(method, start)
            };

            // Rejects operands that would read past the end of the code.
            if (width > code.Length - offset)
                throw Malformed(method, start);

            // ShortInlineVar is unsigned (0..255), other one-byte operands are signed, and
            // InlineVar is unsigned 16-bit. Float operands keep their raw bit pattern. Switch and
            // operand-less instructions get null, so switch targets are not recorded.
            long? operand = width switch
            {
                1 when opcode.OperandType == OperandType.ShortInlineVar => code[offset],
                1 => unchecked((sbyte)code[offset]),
                2 => BinaryPrimitives.ReadUInt16LittleEndian(code[offset..]),
                4 when opcode.OperandType != OperandType.InlineSwitch => BinaryPrimitives.ReadInt32LittleEndian(code[offset..]),
                8 when opcode.OperandType != OperandType.InlineSwitch => BinaryPrimitives.ReadInt64LittleEndian(code[offset..]),
                _ => null
            };

            offset += width;
            // Branch offsets are relative to the next instruction, and offset now points there.
            // Example: br.s at 0x10 with operand 5 has offset 0x12 after its operand, giving
            // target 0x17.
            if (opcode.OperandType is OperandType.InlineBrTarget or OperandType.ShortInlineBrTarget)
                operand = checked(operand + offset);

            instructions.Add(new(start, opcode.Name!, operand));
        }

        return instructions.ToArray();
    }

    /// <summary>
    /// Receives the bytes that start at the switch's count field; offset is the instruction start,
    /// used only for the error message.
    /// </summary>
    private static int SwitchWidth(ReadOnlySpan<byte> bytes, string method, int offset)
    {
        if (bytes.Length < 4)
            throw Malformed(method, offset);

        var count = BinaryPrimitives.ReadInt32LittleEndian(bytes);
        // Dividing the remaining length instead of multiplying count keeps the check free of
        // overflow. With 3 targets and at least 12 bytes after the count field, the width is 16.
        if (count < 0 || count > (bytes.Length - 4) / 4)
            throw Malformed(method, offset);

        return 4 + count * 4;
    }

    private static BadImageFormatException Malformed(string method, int offset)
    {
        return new($"{method}: повреждённая инструкция в IL_{offset:x4}.");
    }
}

internal sealed record ManagedMethod(
    string Owner,
    string Method,
    int Rva,
    int Token,
    MethodAttributes Attributes,
    MethodSignature<string> Signature)
{
    /// <summary>
    /// Owner already carries namespace and '+' for nested types, giving forms like N.Outer+Inner.M.
    /// </summary>
    public string Name => $"{Owner}.{Method}";

    /// <summary>
    /// Example: int M(string s) in N.T prints as "Int32 N.T.M(String)", because primitives print as
    /// their PrimitiveTypeCode name.
    /// </summary>
    public string SignatureText => $"{Signature.ReturnType} {Name}({string.Join(", ", Signature.ParameterTypes)})";
}

internal sealed record ManagedBody(
    IlInstruction[] IL,
    ImmutableArray<string> LocalTypes,
    int MaxStack,
    bool InitLocals,
    int ExceptionRegions);

/// <summary>
/// Offset is the byte position of the opcode; Operand holds an absolute target for branches and
/// null when there is no operand or for switch.
/// </summary>
internal sealed record IlInstruction(int Offset, string Op, long? Operand);

/// <summary>Имя типа сигнатуры: полное имя, «+» для вложенных.</summary>
internal sealed class TypeNames : ISignatureTypeProvider<string, object?>, IConstructedTypeProvider<string>
{
    /// <summary>
    /// Holds no state and ignores the generic context, so one shared instance serves every decode.
    /// </summary>
    public static readonly TypeNames Instance = new();

    public static string DefinitionName(MetadataReader reader, TypeDefinitionHandle handle)
    {
        var type = reader.GetTypeDefinition(handle);
        var declaring = type.GetDeclaringType();
        var name = reader.GetString(type.Name);
        // The namespace is attached only to the outermost type; nested levels are joined with '+',
        // e.g. N.Outer+Inner.
        return declaring.IsNil ? Qualify(reader.GetString(type.Namespace), name) : DefinitionName(reader, declaring) + "+" + name;
    }

    private static string Qualify(string space, string name) => space.Length == 0 ? name : space + "." + name;

    public string GetPrimitiveType(PrimitiveTypeCode code) => code.ToString();

    public string GetSZArrayType(string elementType) => elementType + "[]";

    public string GetArrayType(string elementType, ArrayShape shape)
    {
        // Only the rank is shown; rank 2 gives "[,]", and sizes and lower bounds are dropped.
        return elementType + "[" + new string(',', shape.Rank - 1) + "]";
    }

    public string GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind)
    {
        return NamedType(DefinitionName(reader, handle), rawTypeKind);
    }

    public string GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind)
    {
        var type = reader.GetTypeReference(handle);
        return NamedType(Qualify(reader.GetString(type.Namespace), reader.GetString(type.Name)), rawTypeKind);
    }

    public string GetGenericInstantiation(string type, ImmutableArray<string> arguments)
    {
        return $"{type}<{string.Join(", ", arguments)}>";
    }

    /// <summary>
    /// Generic parameters print by index only, as !!0 for methods and !0 for types.
    /// </summary>
    public string GetGenericMethodParameter(object? genericContext, int index) => "!!" + index;

    public string GetGenericTypeParameter(object? genericContext, int index) => "!" + index;

    /// <summary>
    /// Value types print as valuetype, every other kind as class.
    /// </summary>
    private static string NamedType(string name, byte kind) => (kind == (byte)SignatureTypeKind.ValueType ? "valuetype " : "class ") + name;

    public string GetModifiedType(string modifier, string unmodifiedType, bool isRequired)
    {
        // Example output: "Int32 modreq(class System.Runtime.CompilerServices.IsVolatile)".
        return $"{unmodifiedType} {(isRequired ? "modreq" : "modopt")}({modifier})";
    }

    public string GetPinnedType(string elementType) => elementType + " pinned";

    public string GetPointerType(string elementType) => elementType + "*";

    public string GetByReferenceType(string elementType) => elementType + "&";

    /// <summary>
    /// Function pointer signatures collapse to a fixed text, and their parameters are not shown.
    /// </summary>
    public string GetFunctionPointerType(MethodSignature<string> signature) => "method*";

    public string GetTypeFromSpecification(MetadataReader reader, object? genericContext, TypeSpecificationHandle handle, byte rawTypeKind)
    {
        // Type specifications such as generic instantiations are decoded recursively with this
        // same provider.
        return reader.GetTypeSpecification(handle).DecodeSignature(this, genericContext);
    }
}
