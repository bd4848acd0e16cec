/*
 * Checks that a static Int32(Int32[]) method's IL stays within a small supported subset, then
 * lowers it to text in an assembler syntax for Windows x64. Analyze walks the instructions as a
 * worklist. For each reachable instruction it records the value types on the evaluation stack and
 * which Int32[] locals are surely assigned. Check only runs that analysis, while Lower runs it and
 * then emits code. Lower gives every local and every stack depth its own fixed 8-byte slot at an
 * rsp offset, so each IL instruction becomes loads and stores between known offsets. Inputs
 * outside the native contract make the generated code return -1.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

internal static class BaseEmitter
{
    /// <summary>
    /// Returns the incoming Flow of each reachable instruction, keyed by position in body.IL rather
    /// than by byte offset; unreachable instructions get no entry. Anything outside the subset
    /// throws NotSupportedException, so a returned map always has consistent stacks at every merge
    /// point.
    /// </summary>
    private static Dictionary<int, Flow> Analyze(ManagedMethod method, ManagedBody body)
    {
        if (!method.Attributes.HasFlag(MethodAttributes.Static)
            || method.Signature.GenericParameterCount != 0
            || method.Signature.ReturnType != "Int32"
            || method.Signature.ParameterTypes is not ["Int32[]"])
            throw new NotSupportedException(method.Name + ": ожидается статический метод Int32(Int32[]).");
        // Locals are capped at 32 because the set of assigned array locals is a uint bitmask
        // indexed by local number. InitLocals is required whenever locals exist.
        if (method.Name.Any(char.IsControl) || method.Name.Length > 512
            || body.ExceptionRegions != 0
            || body.MaxStack is < 1 or > 32
            || body.IL.Length is < 1 or > 4096
            || body.LocalTypes.Length > 32
            || body.LocalTypes.Any(type => type is not ("Int32" or "Int32[]"))
            || (body.LocalTypes.Length != 0 && !body.InitLocals))
            throw new NotSupportedException(method.Name + ": неподдерживаемое имя, локальные типы, размер метода или обработчики исключений.");
        // Maps each instruction's byte offset to its position, so branch operands, which are
        // offsets, can be turned into positions; an offset inside an instruction has no key.
        var index = body.IL
            .Select((instruction, index) => (instruction.Offset, index))
            .ToDictionary(item => item.Offset, item => item.index);
        var entries = new Dictionary<int, Flow>();
        var pending = new Queue<int>();
        // Execution enters with an empty stack and no array local assigned.
        entries.Add(0, new([], 0));
        pending.Enqueue(0);
        // An instruction is queued again only when its assigned-array mask loses bits, and a mask
        // has at most 32 bits, so the loop ends.
        while (pending.TryDequeue(out var location))
        {
            var instruction = body.IL[location];
            var incoming = entries[location];
            var stack = new List<Value>(incoming.Stack);
            var arrays = incoming.Arrays;
            switch (instruction.Op)
            {
                case var op when IsConstant(op):
                    Constant(instruction);
                    stack.Add(Value.Int32);
                    break;
                case var op when IsLoadLocal(op):
                    var loadedType = LocalType(method, body, instruction);
                    // Loading an Int32[] local needs its bit set on every path reaching here;
                    // otherwise the slot may still hold the zero written on entry.
                    if (loadedType == Value.Int32Array && (arrays & (1u << LocalIndex(instruction))) == 0)
                        throw Unsupported(method, instruction, "локальный массив может содержать null");
                    stack.Add(loadedType);
                    break;
                case var op when IsStoreLocal(op):
                    var storedType = LocalType(method, body, instruction);
                    Pop(storedType);
                    if (storedType == Value.Int32Array)
                        arrays |= 1u << LocalIndex(instruction);
                    break;
                case "nop" or "br" or "br.s":
                    break;
                case "ldarg.0":
                    stack.Add(Value.Int32Array);
                    break;
                case "ldlen":
                    Pop(Value.Int32Array);
                    // ArrayLength is a separate type, so a length must pass conv.i4 before
                    // arithmetic or a comparison accepts it.
                    stack.Add(Value.ArrayLength);
                    break;
                case "conv.i4":
                    Pop(Value.ArrayLength);
                    stack.Add(Value.Int32);
                    break;
                case "ldelem.i4":
                    Pop(Value.Int32);
                    Pop(Value.Int32Array);
                    stack.Add(Value.Int32);
                    break;
                case "add" or "sub" or "mul" or "div":
                    Pop(Value.Int32);
                    Pop(Value.Int32);
                    stack.Add(Value.Int32);
                    break;
                case "bgt.s" or "bge.s" or "blt.s" or "ble.s" or "beq.s"
                    or "bgt" or "blt" or "bge" or "ble" or "beq" or "bne.un" or "bne.un.s":
                    Pop(Value.Int32);
                    Pop(Value.Int32);
                    break;
                case "ret":
                    Pop(Value.Int32);
                    if (stack.Count != 0)
                        throw Unsupported(method, instruction, "перед ret остались значения");
                    // continue skips the MaxStack check and successor propagation, since ret has
                    // no successor.
                    continue;
                default:
                    throw Unsupported(method, instruction, "инструкция пока не преобразуется");
            }
            if (stack.Count > body.MaxStack)
                throw Unsupported(method, instruction, "превышен объявленный MaxStack");
            if (IsBranch(instruction.Op))
            {
                // The cast is checked, so an oversized operand throws instead of wrapping.
                if (!index.TryGetValue(checked((int)instruction.Operand!.Value), out var target))
                    throw Unsupported(method, instruction, "переход за пределы метода или внутрь инструкции");
                Add(target);
            }
            // Unconditional branches have no fall-through; conditional ones propagate to both the
            // target and the next instruction.
            if (instruction.Op is not ("br" or "br.s"))
                Add(location + 1);

            void Pop(Value expected)
            {
                if (stack.Count == 0 || stack[^1] != expected)
                    throw Unsupported(method, instruction, $"ожидалось значение {expected} на стеке");
                stack.RemoveAt(stack.Count - 1);
            }

            // Merges the current state into a successor. Stacks must match exactly in depth and
            // types, while assigned masks are intersected. Example: an entry holding 0b11 meets a
            // path with 0b01, becomes 0b01 and is queued again.
            void Add(int next)
            {
                if (next < 0 || next >= body.IL.Length)
                    throw Unsupported(method, instruction, "продолжение выходит за тело метода");
                if (!entries.TryGetValue(next, out var flow))
                {
                    entries.Add(next, new(stack.ToArray(), arrays));
                    pending.Enqueue(next);
                }
                else
                {
                    if (!flow.Stack.SequenceEqual(stack))
                        throw Unsupported(method, instruction, "разные типы или глубина стека в точке ветвления");
                    var common = flow.Arrays & arrays;
                    if (common != flow.Arrays)
                    {
                        entries[next] = flow with { Arrays = common };
                        pending.Enqueue(next);
                    }
                }
            }
        }
        return entries;
    }

    public static void Check(ManagedMethod method, ManagedBody body)
        => Analyze(method, body);

    /// <summary>
    /// Emits a comment header, a prologue, argument checks and one labelled block per reachable
    /// instruction, then a shared -1 path and the epilogue; sha256 appears only in the header.
    /// </summary>
    public static string Lower(ManagedMethod method, ManagedBody body, string sha256)
    {
        var entries = Analyze(method, body);
        // Backslashes are escaped before quotes so that the backslashes added for quotes are not
        // doubled.
        var name = method.Name.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
        // Rounded up to 16. Example: 2 locals and MaxStack 3 give 16 + 40 = 56, +15 = 71,
        // & ~15 = 64. The minimum is 32.
        var frame = Math.Max(32, (16 + (body.LocalTypes.Length + body.MaxStack) * 8 + 15) & ~15);
        var prologue = new byte[] { 0x55, 0x48, 0x89, 0xE5, 0x48, 0x81, 0xEC, 0, 0, 0, 0 };
        // The frame size is written little-endian into the four prologue bytes starting at offset
        // 7.
        BinaryPrimitives.WriteInt32LittleEndian(prologue.AsSpan(7), frame);
        var label = $"il_{method.Token:x8}";
        var contract = label + "_вне_контракта";
        var exitLabel = label + "_выход";
        var end = label + "_конец";
        // Collects the offsets that some branch jumps to; div uses them to tell whether the
        // previous instruction surely pushed the divisor.
        var targets = body.IL.Where(instruction => IsBranch(instruction.Op) && instruction.Operand is not null)
            .Select(instruction => instruction.Operand!.Value).ToHashSet();
        var result = new StringBuilder();
        // Frame layout: the array pointer is at 0, the element count at 8, locals start at 16, and
        // eval slots follow. Example: with 2 locals, eval slot 1 is at 16 + 3 * 8 = 40.
        int Local(IlInstruction instruction) => 16 + LocalIndex(instruction) * 8;
        int Eval(int slot) => 16 + (body.LocalTypes.Length + slot) * 8;
        void Line(string text) => result.Append(text).Append('\n');
        void Op(string text) => Line("    " + text);
        // Int32 values move 4 bytes and array pointers 8; a copy onto the same slot emits nothing.
        void Copy(int from, int to, Value type)
        {
            if (from == to) { return; }
            if (type == Value.Int32)
            {
                Op($"eax <- 32 [rsp + {from}]");
                Op($"32 [rsp + {to}] <- eax");
            }
            else
            {
                Op($"rax <- 64 [rsp + {from}]");
                Op($"64 [rsp + {to}] <- rax");
            }
        }

        Line("# " + method.SignatureText);
        Line($"# SHA-256 {sha256}, токен 0x{method.Token:x8}, RVA 0x{method.Rva:x8}");
        Line("# Windows x64, RCX — адрес Int32[], EDX — число элементов.");
        Line("# Вне нативного контракта метод возвращает -1. Обработка аргументов находится в запуск.бз.");
        Line("код");
        Line("\"" + name + "\":");
        Op("байты \"" + Convert.ToHexStringLower(prologue) + "\"");
        // A null array or a negative count jumps to the -1 path before anything is stored.
        Op($"если rcx == 0 {contract}");
        Op($"если_знак edx < 0 {contract}");
        Op("64 [rsp] <- rcx");
        Op("32 [rsp + 8] <- edx");
        // Each local slot is zeroed in full 8 bytes, which also clears array pointers.
        if (body.LocalTypes.Length != 0)
        {
            Op("rax <- 0");
            for (var local = 0; local < body.LocalTypes.Length; ++local)
                Op($"64 [rsp + {16 + local * 8}] <- rax");
        }
        for (var location = 0; location < body.IL.Length; ++location)
        {
            // Instructions Analyze never reached get no label and no code; a branch from a reached
            // instruction would have made them reachable.
            if (!entries.TryGetValue(location, out var incoming))
                continue;
            var instruction = body.IL[location];
            var op = instruction.Op;
            // The stack depth on entry selects the eval slots: the top value is at Eval(depth - 1).
            var depth = incoming.Stack.Length;
            Line($"{label}_{instruction.Offset:x4}:");
            Op($"# {op} {instruction.Operand}".TrimEnd());
            if (IsConstant(op))
            {
                Op($"eax <- {Constant(instruction)}");
                Op($"32 [rsp + {Eval(depth)}] <- eax");
                continue;
            }
            if (IsLoadLocal(op))
            {
                Copy(Local(instruction), Eval(depth), LocalType(method, body, instruction));
                continue;
            }
            if (IsStoreLocal(op))
            {
                Copy(Eval(depth - 1), Local(instruction), LocalType(method, body, instruction));
                continue;
            }
            switch (op)
            {
                // conv.i4 only ever follows an ArrayLength, which ldlen has already stored as a
                // 32-bit value in the same slot.
                case "conv.i4" or "nop":
                    break;
                case "ldarg.0":
                    Copy(0, Eval(depth), Value.Int32Array);
                    break;
                case "ldlen":
                    // The length comes from the element count saved on entry and is written over
                    // the array pointer's slot.
                    Copy(8, Eval(depth - 1), Value.Int32);
                    break;
                case "ldelem.i4":
                    // The array is at depth-2 and the index at depth-1. An index not below the
                    // saved count jumps to the -1 path. The element overwrites the array's slot,
                    // so the stack shrinks by one.
                    Op($"rcx <- 64 [rsp + {Eval(depth - 2)}]");
                    Op($"edx <- 32 [rsp + {Eval(depth - 1)}]");
                    Op("eax <- 32 [rsp + 8]");
                    Op($"если edx >= eax {contract}");
                    Op("инструкция mov eax, [rcx + rdx * 4]");
                    Op($"32 [rsp + {Eval(depth - 2)}] <- eax");
                    break;
                case "add" or "sub" or "mul" or "div":
                    Op($"eax <- 32 [rsp + {Eval(depth - 2)}]");
                    Op($"r10d <- 32 [rsp + {Eval(depth - 1)}]");
                    if (op == "div")
                    {
                        // The divisor counts as known only when the previous instruction loads a
                        // constant and no branch lands on the div, since a jump could arrive with
                        // another top value. Example: ldc.i4.2 then div emits neither check;
                        // ldc.i4.m1 keeps only the overflow check; ldc.i4.0 keeps only the zero
                        // check.
                        int? divisor = location > 0 && IsConstant(body.IL[location - 1].Op)
                            && !targets.Contains(instruction.Offset)
                            ? Constant(body.IL[location - 1])
                            : null;
                        if (divisor is null or 0)
                            Op($"если r10d == 0 {contract}");
                        if (divisor is null or -1)
                        {
                            // Int32.MinValue divided by -1 overflows idiv, so that pair also takes
                            // the -1 path; any other dividend skips to the per-offset label.
                            Op($"если eax != -2147483648 {label}_деление_{instruction.Offset:x4}");
                            Op($"если r10d == -1 {contract}");
                            Line($"{label}_деление_{instruction.Offset:x4}:");
                        }
                        // cdq sign-extends eax into edx for the signed idiv, which leaves the
                        // quotient in eax.
                        Op("инструкция cdq");
                        Op("инструкция idiv r10d");
                    }
                    else
                        Op("eax " + op switch { "add" => "+=", "sub" => "-=", _ => "*=" } + " r10d");

                    // The result overwrites the left operand's slot, leaving one value where there
                    // were two.
                    Op($"32 [rsp + {Eval(depth - 2)}] <- eax");
                    break;
                case "br" or "br.s":
                    Op($"прыжок {label}_{instruction.Operand:x4}");
                    break;
                case "ret":
                    // The return value stays in eax across the jump to the shared epilogue.
                    Op($"eax <- 32 [rsp + {Eval(depth - 1)}]");
                    Op("прыжок " + exitLabel);
                    break;
                default:
                    // The relation is picked by the first three letters, so short and long forms
                    // share a case; bne and bne.un both fall to !=.
                    var relation = op[..3] switch
                    {
                        "blt" => "<",
                        "ble" => "<=",
                        "bgt" => ">",
                        "bge" => ">=",
                        "beq" => "==",
                        _ => "!="
                    };
                    Op($"eax <- 32 [rsp + {Eval(depth - 2)}]");
                    Op($"r10d <- 32 [rsp + {Eval(depth - 1)}]");
                    // The left operand at depth-2 is compared against the right at depth-1,
                    // matching IL operand order.
                    Op($"если_знак eax {relation} r10d {label}_{instruction.Operand:x4}");
                    break;
            }
        }
        // Every contract violation lands here, sets -1 and falls through into the shared epilogue.
        Line(contract + ":");
        Op("eax <- -1");
        Line(exitLabel + ":");
        Op($"rsp += {frame}");
        Op("из_стека rbp");
        Op("возврат");
        Line(end + ":");
        // The directive names the quoted method label and the end label placed just after the
        // epilogue.
        Line($"раскрутка_форт \"{name}\" \"{end}\"");
        return result.ToString();
    }

    /// <summary>
    /// Matches any op starting with 'b'; Analyze's switch has already rejected any such op it does
    /// not support.
    /// </summary>
    private static bool IsBranch(string op) => op.StartsWith('b');

    private static bool IsConstant(string op) => op == "ldc.i4" || op.StartsWith("ldc.i4.", StringComparison.Ordinal);

    private static bool IsLoadLocal(string op)
        => op == "ldloc" || op.StartsWith("ldloc.", StringComparison.Ordinal);

    private static bool IsStoreLocal(string op)
        => op == "stloc" || op.StartsWith("stloc.", StringComparison.Ordinal);

    /// <summary>
    /// ldc.i4.m1 has no digit suffix, so it is handled separately; other operand-less forms parse
    /// the suffix, e.g. ldc.i4.5 gives 5.
    /// </summary>
    private static int Constant(IlInstruction instruction)
        => instruction.Op == "ldc.i4.m1"
            ? -1
            : checked((int)(instruction.Operand ?? int.Parse(instruction.Op.AsSpan("ldc.i4.".Length), CultureInfo.InvariantCulture)));

    /// <summary>
    /// Without an operand, the index is the digit in the last character, e.g. stloc.2 gives 2.
    /// </summary>
    private static int LocalIndex(IlInstruction instruction)
        => checked((int)(instruction.Operand ?? (instruction.Op[^1] - '0')));

    private static Value LocalType(ManagedMethod method, ManagedBody body, IlInstruction instruction)
    {
        var index = LocalIndex(instruction);
        if (index < 0 || index >= body.LocalTypes.Length)
            throw Unsupported(method, instruction, "локальная ячейка отсутствует");
        // Analyze has already limited local types to Int32 and Int32[], so every other type here
        // is the array.
        return body.LocalTypes[index] == "Int32" ? Value.Int32 : Value.Int32Array;
    }

    private static NotSupportedException Unsupported(ManagedMethod method,
        IlInstruction instruction, string cause)
        => new($"{method.Name}, IL_{instruction.Offset:x4} {instruction.Op}: {cause}.");

    /// <summary>
    /// ArrayLength marks an ldlen result that has not yet passed conv.i4.
    /// </summary>
    private enum Value { Int32, Int32Array, ArrayLength }
    /// <summary>
    /// Stack holds the value types on entry to an instruction, bottom first; bit n of Arrays is set
    /// when Int32[] local n is assigned on every path seen so far.
    /// </summary>
    private readonly record struct Flow(Value[] Stack, uint Arrays);
}
