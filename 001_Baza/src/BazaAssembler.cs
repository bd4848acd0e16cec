/*
 * Assembles line-oriented Baza source into one x86-64 code section in a single pass. Add splits
 * the text into lines, Tokenize cuts each line into tokens, and Statement either handles a
 * directive or sends operands through Parse to Instruction, which encodes into Code via Encode,
 * Rex and Immediate. Every label use leaves a zeroed 4-byte field and an entry in references.
 * Finish then patches those fields, turns undefined externals of an object build into Relocations,
 * and copies the final bytes into the listing rows. The fields source and line always hold the
 * position of the line being assembled. All sources must be added before Finish is called once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Baza;

/// <summary>
/// The Baza assembler for x86-64. Every source added goes into one code section; the result is the
/// code, its labels, the references to external names, the exported names and the listing rows,
/// which the image writers turn into a target file. A front end feeds it Baza source text.
/// Each reference to a label is a 32-bit field patched in <see cref="Finish"/>, so every
/// instruction has its final size when it is written and one pass is enough.
/// The target names the build (Compiler.Targets) that C layouts (структура_с) must be written for.
/// </summary>
internal sealed class BazaAssembler(string buildTarget)
{
    /// <summary>
    /// The single code section. Every emitter appends here, and label offsets, reference fields and
    /// listing offsets are all indices into this list.
    /// </summary>
    internal readonly List<byte> Code = new();
    /// <summary>
    /// Label name to its offset in Code. Names defined with a value (C layout numbers) go to
    /// constants instead, so they never become branch targets.
    /// </summary>
    internal readonly Dictionary<string, int> Labels = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled at конец_функции with the number of bytes emitted since the matching функция line.
    /// </summary>
    internal readonly Dictionary<string, int> FunctionSizes = new(StringComparer.Ordinal);
    /// <summary>
    /// Keeps the order of the экспорт lines; Statement skips a name that is already listed.
    /// </summary>
    internal readonly List<string> Exports = new();
    /// <summary>
    /// Names declared with внешний. Finish checks this set when a referenced name has no label.
    /// </summary>
    internal readonly HashSet<string> Externals = new(StringComparer.Ordinal);
    /// <summary>The DLL that a win64 executable imports an external name from (a Fort C function's «из»).</summary>
    internal readonly Dictionary<string, string> Libraries = new(StringComparer.Ordinal);
    /// <summary>
    /// 32-bit PC-relative fields that the linker fills with the address of an external name: After
    /// counts the instruction's bytes behind the field, Data marks an address operand ([имя]) rather
    /// than a branch.
    /// </summary>
    internal readonly List<(int Field, string Name, int After, bool Data)> Relocations = new();
    /// <summary>
    /// One row per source line, or per original line when origins are given. Each Bytes array gets
    /// its final length in Add but is only filled in Finish, after patching.
    /// </summary>
    internal readonly List<ListingRow> Rows = new();
    /// <summary>Fort variables by function label, RBP offset and type, for debug information.</summary>
    internal readonly List<(string Function, string Name, int Offset, FortType Type)> Variables = new();

    // Field -1: a name that must be defined but produces no bytes (экспорт, раскрутка_форт).
    // After: the bytes of the instruction behind the field; the value is relative to its end.
    private readonly List<(int Field, Token Name, string Source, int Line, int After, bool Data)> references = new();
    /// <summary>
    /// Every name ever defined, label or constant, with where it was defined, so that a second
    /// definition can report the first one.
    /// </summary>
    private readonly Dictionary<string, (string Source, int Line)> definitions = new(StringComparer.Ordinal);
    // The numbers of C layouts: ИМЯ.размер and ИМЯ.ПОЛЕ (the field's offset).
    private readonly Dictionary<string, long> constants = new(StringComparer.Ordinal);
    /// <summary>
    /// The open функция: its name token, the Code offset where it starts and its line. It is null
    /// between функция and конец_функции.
    /// </summary>
    private (Token Name, int Start, int Line)? function;
    /// <summary>
    /// Set by Encode when a [метка] operand writes its disp32. Instruction turns it into a
    /// reference only after the whole instruction is written, because the field is relative to the
    /// instruction's end, which may lie behind an immediate.
    /// </summary>
    private (int Field, Token Label)? address;
    /// <summary>
    /// Name of the source being assembled; errors and references record it.
    /// </summary>
    private string source = "";
    /// <summary>
    /// Line number used for errors and references; it can be an origin line rather than the
    /// generated line.
    /// </summary>
    private int line;

    /// <summary>
    /// Column is 1-based. A Quoted token is the text between double quotes, with the quotes and
    /// backslash escapes removed.
    /// </summary>
    private readonly record struct Token(string Text, int Column, bool Quoted);

    /// <summary>
    /// A parsed operand. Reg is set for a register. Memory uses Base, Index, Scale, the
    /// displacement in Value and an optional Label. Otherwise Value is an immediate. Size 0 means
    /// no size was given, as for an immediate or an unsized memory operand.
    /// </summary>
    private sealed class Operand
    {
        /// <summary>
        /// -1 in Reg, Base or Index means that part is absent.
        /// </summary>
        public int Size, Reg = -1, Base = -1, Index = -1, Scale = 1;
        public bool Memory;
        public long Value;
        public Token At;
        public Token? Label;
        public bool Immediate => Reg < 0 && !Memory;
    }

    /// <summary>
    /// Register name to its hardware number (0–15) and its width in bits.
    /// </summary>
    private static readonly Dictionary<string, (int Number, int Size)> Registers = BuildRegisters();
    /// <summary>
    /// Each value is the /digit used with opcodes 80, 81 and 83, and times 8 it gives the base
    /// opcode of the register form. For example, sub is 5, so its r/m,reg form is 0x29.
    /// </summary>
    private static readonly Dictionary<string, int> Alu = new() { ["add"] = 0, ["or"] = 1, ["and"] = 4, ["sub"] = 5, ["xor"] = 6, ["cmp"] = 7 };
    /// <summary>
    /// The /digit used with opcodes F6 (8-bit) and F7 (32/64-bit).
    /// </summary>
    private static readonly Dictionary<string, int> Unary = new() { ["not"] = 2, ["neg"] = 3, ["mul"] = 4, ["div"] = 6, ["idiv"] = 7 };
    /// <summary>
    /// The second opcode byte after 0x0F for each SETcc form.
    /// </summary>
    private static readonly Dictionary<string, int> Set = new()
    {
        ["sete"] = 0x94, ["setne"] = 0x95, ["setb"] = 0x92, ["setae"] = 0x93, ["setbe"] = 0x96, ["seta"] = 0x97,
        ["setl"] = 0x9C, ["setge"] = 0x9D, ["setle"] = 0x9E, ["setg"] = 0x9F
    };

    /// <summary>
    /// Builds the register table. For example, number 9 yields r9 (64 bits), r9d (32 bits) and r9b
    /// (8 bits); numbers 0–7 take their legacy names instead.
    /// </summary>
    private static Dictionary<string, (int, int)> BuildRegisters()
    {
        var registers = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        string[] wide = ["rax", "rcx", "rdx", "rbx", "rsp", "rbp", "rsi", "rdi"], narrow = ["eax", "ecx", "edx", "ebx", "esp", "ebp", "esi", "edi"];
        string[] bytes = ["al", "cl", "dl", "bl"];
        for (int number = 0; number < 16; ++number)
        {
            registers[number < 8 ? wide[number] : "r" + number] = (number, 64);
            registers[number < 8 ? narrow[number] : "r" + number + "d"] = (number, 32);
            // spl..dil and ah..bh are left out: they would need their own REX rules.
            if (number < 4 || number >= 8) registers[number < 4 ? bytes[number] : "r" + number + "b"] = (number, 8);
        }
        return registers;
    }

    /// <summary>Assembles one source after those already added.</summary>
    internal void Add(Source text) => Add(text, null);

    /// <summary>
    /// Assembles text that a front end generated: line i came from line origins[i].Line of
    /// origins[i].Original, so the listing rows (and errors) name that source and line, and
    /// consecutive lines of one origin make one row with the original line's text and all their bytes.
    /// </summary>
    internal void Add(Source text, IReadOnlyList<(Source Original, int Line)>? origins)
    {
        // The text of this source, one element per line.
        string[] lines = Lines(text.Text);
        // Caches each original source split into lines, keyed by source name, so the text of an
        // original line can be shown without splitting it again.
        var shown = new Dictionary<string, string[]>();
        // Only rows created by this call may be merged, so a row from an earlier source is never
        // extended.
        int first = Rows.Count;
        for (int index = 0; index < lines.Length; ++index)
        {
            // origins must have an entry for every line, in the same order.
            var origin = origins?[index];
            source = origin?.Original.Name ?? text.Name;
            line = origin?.Line ?? index + 1;
            // Where this line's bytes begin in Code.
            int start = Code.Count;
            Statement(Tokenize(lines[index]));
            // Without origins, each line is its own row and shows its own text.
            if (origin is not { } from)
            {
                Rows.Add(new ListingRow(source, line, start, new byte[Code.Count - start], lines[index]));
                continue;
            }
            if (!shown.TryGetValue(source, out var original)) shown[source] = original = Lines(from.Original.Text);
            var last = Rows.Count > first ? Rows[Rows.Count - 1] : null;
            if (last is not null && last.Source == source && last.Line == line && last.Offset + last.Bytes.Length == start)
                Rows[Rows.Count - 1] = last with { Bytes = new byte[Code.Count - last.Offset] };
            else Rows.Add(new ListingRow(source, line, start, new byte[Code.Count - start], line <= original.Length ? original[line - 1] : ""));
        }
        // Checked after the last line, so a function cannot stay open across separate Add calls.
        if (function is { } open)
            throw new CompilationException($"Функция «{open.Name.Text}» не закрыта строкой конец_функции", source, open.Line, open.Name.Column);
    }

    /// <summary>
    /// Normalises CRLF and drops one trailing empty element, so "a\nb\n" gives two lines. An empty
    /// text gives no lines.
    /// </summary>
    private static string[] Lines(string text)
    {
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        return lines.Length > 0 && lines[lines.Length - 1].Length == 0 ? lines.Take(lines.Length - 1).ToArray() : lines;
    }

    /// <summary>
    /// Patches the label fields. A name defined nowhere is an error, except an external name in an
    /// object file, which becomes a relocation; an executable has no linker to resolve it.
    /// </summary>
    internal void Finish(bool executable)
    {
        // Every reference is checked. Entries with field -1 only require that the name exists.
        foreach (var (field, name, file, number, after, data) in references)
        {
            if (Labels.TryGetValue(name.Text, out int target))
            {
                // Example: a call whose E8 byte is at offset 10 has its field at 11 and ends at
                // 15. A target at 40 stores 40 - 15 = 25. After adds the bytes behind the field,
                // such as an immediate, so the value still counts from the instruction's end.
                if (field >= 0) Patch(field, target - (field + 4 + after));
            }
            else if (field >= 0 && Externals.Contains(name.Text) && !executable) Relocations.Add((field, name.Text, after, data));
            else throw new CompilationException(executable && Externals.Contains(name.Text)
                ? $"Внешнее имя «{name.Text}» не определено в исходниках, а исполняемая цель собирается без компоновщика"
                : $"Метка «{name.Text}» не определена", file, number, name.Column);
        }
        // Rows are filled only now, so the listing shows the patched values.
        foreach (var row in Rows) Code.CopyTo(row.Offset, row.Bytes, 0, row.Bytes.Length);
    }

    /// <summary>
    /// Writes the value little-endian into the 4 bytes at field; higher bits are dropped.
    /// </summary>
    private void Patch(int field, int value)
    {
        for (int index = 0; index < 4; ++index) Code[field + index] = (byte)(value >> 8 * index);
    }

    private CompilationException Error(string message, Token at) => new(message, source, line, at.Column);

    /// <summary>
    /// Whitespace separates tokens and # starts a comment to the end of the line. A word is
    /// letters, digits, _ and dots, so ИМЯ.ПОЛЕ and 0x1F are single tokens. Anything else is a one-
    /// or two-character operator, and a minus is always its own token.
    /// </summary>
    private List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        for (int index = 0; index < text.Length;)
        {
            char c = text[index];
            int start = index;
            if (char.IsWhiteSpace(c)) { ++index; continue; }
            if (c == '#') break;
            if (c == '"')
            {
                var quoted = new StringBuilder();
                for (++index; index < text.Length && text[index] != '"'; ++index)
                    quoted.Append(text[index] == '\\' && index + 1 < text.Length ? text[++index] : text[index]);
                // index++ steps over the closing quote. If the loop ran out of text first, the
                // string is unclosed and the error points at the opening quote.
                if (index++ >= text.Length) throw new CompilationException("Строка в кавычках не закрыта", source, line, start + 1);
                tokens.Add(new Token(quoted.ToString(), start + 1, true));
                continue;
            }
            if (char.IsLetterOrDigit(c) || c is '_' or '.')
                while (index < text.Length && (char.IsLetterOrDigit(text[index]) || text[index] is '_' or '.')) ++index;
            // Two-character operators: <- += -= *= == != <= >=.
            else index += index + 1 < text.Length && (text[index + 1] == '=' && "+-*=!<>".IndexOf(c) >= 0 || c == '<' && text[index + 1] == '-') ? 2 : 1;
            tokens.Add(new Token(text.Substring(start, index - start), start + 1, false));
        }
        return tokens;
    }

    private void Statement(List<Token> tokens)
    {
        if (tokens.Count == 0) return;
        Token first = tokens[0];
        // Asking for a token past the end of the line reports at the last token.
        Token At(int index) => index < tokens.Count ? tokens[index] : throw Error("Строка оборвана: ожидается продолжение", tokens[tokens.Count - 1]);
        void End(int count)
        {
            // Rejects anything after the first count tokens.
            if (tokens.Count > count) throw Error($"Лишнее в строке: «{tokens[count].Text}»", tokens[count]);
        }
        Token Name(int index)
        {
            Token name = At(index);
            // A name is quoted or starts with a letter or underscore, so a number can never be
            // used as a label.
            return name.Quoted || char.IsLetter(name.Text[0]) || name.Text[0] == '_' ? name : throw Error($"Ожидается имя метки, получено «{name.Text}»", name);
        }
        // "имя :" with exactly two tokens defines a label. The tokenizer splits "имя:" into the
        // same two tokens.
        if (tokens.Count == 2 && At(1).Text == ":" && !At(1).Quoted)
        {
            Define(Name(0));
            return;
        }
        // A quoted first token matches no keyword and falls through to the assignment forms below.
        switch (first.Quoted ? "" : first.Text)
        {
            // There is only one section, so код has no effect beyond checking the line.
            case "код":
                End(1);
                return;
            case "экспорт":
                End(2);
                if (!Exports.Contains(Name(1).Text)) Exports.Add(Name(1).Text);
                // The field -1 reference makes Finish require that the exported name is defined
                // somewhere.
                references.Add((-1, Name(1), source, line, 0, false));
                return;
            case "внешний":
                End(2);
                // Only marks the name. Its uses still go through references, and Finish decides
                // between a relocation and an error.
                Externals.Add(Name(1).Text);
                return;
            case "функция":
                End(2);
                // Functions do not nest.
                if (function is { } open) throw Error($"Функция «{open.Name.Text}» ещё не закрыта", first);
                Define(Name(1));
                // Define puts the label at Code.Count, which is also the start offset recorded for
                // FunctionSizes.
                function = (Name(1), Code.Count, line);
                return;
            case "конец_функции":
                End(1);
                if (function is not { } closed) throw Error("конец_функции без начала функции", first);
                FunctionSizes[closed.Name.Text] = Code.Count - closed.Start;
                function = null;
                return;
            case "байты":
                End(2);
                Token hex = At(1);
                // Spaces inside the quotes are removed, so "48 89 E5" and "4889E5" give the same
                // bytes.
                string digits = hex.Text.Replace(" ", "");
                if (!hex.Quoted || digits.Length % 2 != 0 || !digits.All(Uri.IsHexDigit)) throw Error("Ожидаются байты в кавычках: пары шестнадцатеричных цифр", hex);
                for (int index = 0; index < digits.Length; index += 2) Code.Add(byte.Parse(digits.Substring(index, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                return;
            case "прыжок" or "вызов":
                End(2);
                // Always the rel32 forms (E8 call, E9 jmp), so the instruction's size is fixed
                // before its target is known.
                Branch(Name(1), first.Text == "вызов" ? (byte)0xE8 : (byte)0xE9);
                return;
            case "возврат":
                End(1);
                Code.Add(0xC3);
                return;
            case "система":
                End(1);
                // The two bytes of syscall.
                Code.AddRange([0x0F, 0x05]);
                return;
            case "из_стека":
                End(2);
                // из_стека only takes a register; the pop check in EncodeInstruction rejects
                // anything else.
                Instruction("pop", [Parse(tokens, 1, out _)], first);
                return;
            case "раскрутка_форт":
                // The method's extent for the Fort runtime's unwinding. These images carry no
                // unwind tables, so the line only requires both labels and emits nothing.
                End(3);
                references.Add((-1, Name(1), source, line, 0, false));
                references.Add((-1, Name(2), source, line, 0, false));
                return;
            case "структура_с":
                // структура_с ИМЯ РАЗМЕР ВЫРАВНИВАНИЕ ЦЕЛЬ, as baza привязка writes it for one target.
                End(5);
                // The fifth token must equal the build target with "-obj" removed.
                string built = buildTarget.Replace("-obj", "");
                if (At(4).Text != built) throw Error($"Размещение C «{Name(1).Text}» записано для цели «{At(4).Text}», а собирается «{built}»", At(4));
                // The alignment only has to be a number; its value is not kept.
                Number(At(3));
                // The size becomes the constant ИМЯ.размер, which Number and memory operands can
                // then use.
                Define(new Token(Name(1).Text + ".размер", Name(1).Column, false), Number(At(2)));
                return;
            case "поле_с":
                // поле_с ИМЯ ПОЛЕ СМЕЩЕНИЕ РАЗМЕР: ИМЯ.ПОЛЕ is the offset.
                End(5);
                // The field size only has to be a number; its value is not kept.
                Number(At(4));
                // Errors about the constant point at the field name.
                Define(new Token(Name(1).Text + "." + Name(2).Text, At(2).Column, false), Number(At(3)));
                return;
            case "если" or "если_знак":
                Compare(tokens, first.Text == "если_знак");
                return;
            case "инструкция":
                var operands = new List<Operand>();
                // Operands start at token 2. Parse returns the index of the comma, and the loop's
                // ++index skips it. A trailing comma makes the next Parse report that the line
                // ended early.
                for (int index = 2; index < tokens.Count; ++index)
                {
                    operands.Add(Parse(tokens, index, out index));
                    if (index < tokens.Count && tokens[index].Text != ",") throw Error($"Ожидается «,», получено «{tokens[index].Text}»", tokens[index]);
                }
                // The mnemonic is lowercased, so MOV and mov are the same.
                Instruction(At(1).Text.ToLowerInvariant(), operands, At(1));
                return;
        }
        // REG <- ..., 32 [rsp + N] <- REG, REG += REG and the like.
        int operation = tokens.FindIndex(token => !token.Quoted && token.Text is "<-" or "+=" or "-=" or "*=");
        // A missing operator, or one at position 0, leaves no target, so the line is unknown.
        if (operation <= 0) throw Error($"Неизвестная строка «{first.Text}»", first);
        Operand target = Parse(tokens, 0, out int next), value = Parse(tokens, operation + 1, out int last);
        // The target must end exactly at the operator. "rax rbx <- 1" stops here.
        if (next != operation) throw Error($"Ожидается «{tokens[operation].Text}»", At(next));
        End(last);
        // Example: "rax += rcx" becomes add rax, rcx, and "*=" becomes the two-operand imul.
        Instruction(tokens[operation].Text switch { "<-" => "mov", "+=" => "add", "-=" => "sub", _ => "imul" }, [target, value], tokens[operation]);
    }

    /// <summary>если A op B метка (unsigned) and если_знак (signed): CMP, then a 32-bit Jcc.</summary>
    private void Compare(List<Token> tokens, bool signed)
    {
        Operand left = Parse(tokens, 1, out int index);
        if (index >= tokens.Count) throw Error("Ожидается сравнение", tokens[tokens.Count - 1]);
        Token relation = tokens[index];
        // "a <-1" arrives as "<-" then "1": the minus belongs to the number.
        bool negate = relation.Text == "<-";
        Operand right = Parse(tokens, index + 1, out index);
        // Only a number can be negated this way; "a <- rbx" is an error.
        if (negate) right.Value = right.Immediate ? -right.Value : throw Error("Ожидается число после «-»", right.At);
        string text = negate ? "<" : relation.Text;
        // These are the second bytes of the 0F 8x Jcc rel32 forms. For example, "<" is 0x8C (JL)
        // signed and 0x82 (JB) unsigned.
        int code = text switch
        {
            "==" => 0x84, "!=" => 0x85,
            "<" => signed ? 0x8C : 0x82, "<=" => signed ? 0x8E : 0x86,
            ">" => signed ? 0x8F : 0x87, ">=" => signed ? 0x8D : 0x83,
            _ => throw Error($"Неизвестное сравнение «{relation.Text}»", relation)
        };
        // Exactly one label token must follow the right operand.
        if (index != tokens.Count - 1) throw Error("Ожидается одна метка после сравнения", index < tokens.Count ? tokens[index] : right.At);
        // cmp first, then 0F xx rel32, so the branch tests the flags of this comparison.
        Instruction("cmp", [left, right], tokens[0]);
        Code.Add(0x0F);
        Branch(tokens[index], (byte)code);
    }

    /// <summary>
    /// The field is the last part of the instruction, so After is 0 and the displacement counts
    /// from the field's end.
    /// </summary>
    private void Branch(Token label, byte opcode)
    {
        Code.Add(opcode);
        references.Add((Code.Count, label, source, line, 0, false));
        Code.AddRange(new byte[4]);
    }

    /// <summary>
    /// Labels and constants share one namespace, and a repeated name reports its first definition.
    /// </summary>
    private void Define(Token name, long? value = null)
    {
        if (definitions.TryGetValue(name.Text, out var first))
            throw Error($"Метка «{name.Text}» уже определена ({first.Source}:{first.Line})", name);
        definitions[name.Text] = (source, line);
        // A valued name goes into constants, where Number and Parse look it up, and never into
        // Labels.
        if (value is { } number) constants[name.Text] = number;
        else Labels[name.Text] = Code.Count;
    }

    /// <summary>
    /// A register, a number, or memory: [base + index * scale ± disp] or [метка] (RIP-relative)
    /// with an optional size, either Baza's "32 [..]" or Intel's "dword ptr [..]". Returns the
    /// index after the operand.
    /// </summary>
    private Operand Parse(List<Token> tokens, int index, out int next)
    {
        // Take returns the current token and moves index forward.
        Token Take() => index < tokens.Count ? tokens[index++] : throw Error("Строка оборвана: ожидается операнд", tokens[tokens.Count - 1]);
        string Peek(int at) => at < tokens.Count ? tokens[at].Text : "";
        var operand = new Operand { At = Take() };
        string text = operand.At.Text;
        // "8", "32" or "64" is a size only when "[" follows, so a bare 32 stays a number.
        if (text is "8" or "32" or "64" && Peek(index) == "[") operand.Size = int.Parse(text, CultureInfo.InvariantCulture);
        else if (text is "byte" or "dword" or "qword")
        {
            operand.Size = text == "byte" ? 8 : text == "dword" ? 32 : 64;
            if (Peek(index) == "ptr") ++index;
        }
        else --index;
        Token token = Take();
        // A size must be followed by a memory operand.
        if (operand.Size != 0 && token.Text != "[") throw Error("Ожидается «[» после размера", token);
        if (token.Text == "[")
        {
            operand.Memory = true;
            // The first term is positive. Each later term takes its sign from the "+" or "-" token
            // that Take consumes. Example: [rbp - 16] gives base rbp and Value -16.
            for (bool negative = false; ; negative = Take().Text == "-")
            {
                Token term = Take();
                // In an address, only 64-bit registers with a positive sign are registers.
                if (!term.Quoted && Registers.TryGetValue(term.Text, out var register) && !negative && register.Size == 64)
                {
                    if (Peek(index) == "*")
                    {
                        ++index;
                        operand.Scale = (int)Number(Take());
                        // The scale must be 1, 2, 4 or 8. There can be only one scaled index, and
                        // rsp cannot be an index.
                        if (operand.Scale is not (1 or 2 or 4 or 8) || operand.Index >= 0 || register.Number == 4) throw Error("Недопустимый индекс адреса", term);
                        operand.Index = register.Number;
                    }
                    else if (operand.Base < 0) operand.Base = register.Number;
                    else if (operand.Index < 0 && register.Number != 4) operand.Index = register.Number;
                    else throw Error("Слишком много регистров в адресе", term);
                }
                else if (!negative && operand.Label is null && !constants.ContainsKey(term.Text) && (term.Quoted || char.IsLetter(term.Text[0]) || term.Text[0] == '_')) operand.Label = term;
                else operand.Value += negative ? -Number(term) : Number(term);
                if (Peek(index) == "]") break;
                if (Peek(index) is not ("+" or "-")) throw Error("Ожидается «+», «-» или «]» в адресе", index < tokens.Count ? tokens[index] : term);
            }
            // Steps past "]".
            ++index;
            if (operand.Value is < int.MinValue or > int.MaxValue) throw Error("Смещение адреса не помещается в 32 бита", operand.At);
            // The RIP-relative form carries only the label, so [метка] cannot have registers or an
            // offset.
            if (operand.Label is { } label && (operand.Base >= 0 || operand.Index >= 0 || operand.Value != 0))
                throw Error("Адрес метки пишется без регистров и смещения: [метка]", label);
        }
        else if (!token.Quoted && Registers.TryGetValue(token.Text, out var register)) (operand.Reg, operand.Size) = register;
        else operand.Value = token.Text == "-" ? -Number(Take()) : Number(token);
        next = index;
        return operand;
    }

    /// <summary>
    /// A constant name wins over digits. Otherwise decimal digits or 0x hex are read as an unsigned
    /// 64-bit value and reinterpreted, so 0xFFFFFFFFFFFFFFFF gives -1. A quoted token is never a
    /// number.
    /// </summary>
    private long Number(Token token)
    {
        string text = token.Text;
        bool hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        if (!token.Quoted && constants.TryGetValue(text, out long constant)) return constant;
        if (!token.Quoted && (hex ? ulong.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong unsigned)
                : ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out unsigned)))
            return unchecked((long)unsigned);
        throw Error($"Ожидается регистр, число или адрес, получено «{text}»", token);
    }

    /// <summary>Encodes one instruction; a [метка] operand's field counts from the instruction's end.</summary>
    private void Instruction(string mnemonic, List<Operand> operands, Token at)
    {
        EncodeInstruction(mnemonic, operands, at);
        // After counts the bytes written behind the field. For "mov dword [x], 5" the 4-byte
        // immediate follows, so After is 4.
        if (address is { } field) references.Add((field.Field, field.Label, source, line, Code.Count - field.Field - 4, true));
        // Cleared so the next instruction does not reuse this label field.
        address = null;
    }

    /// <summary>Encodes one x86-64 instruction in the forms that GNU as chooses for the same text.</summary>
    private void EncodeInstruction(string mnemonic, List<Operand> operands, Token at)
    {
        CompilationException Invalid() => Error($"Недопустимые операнды инструкции «{mnemonic}»", at);
        // Missing operands become empty immediates so the checks below can read them. Count then
        // rejects the wrong number of operands.
        Operand first = operands.Count > 0 ? operands[0] : new Operand(), second = operands.Count > 1 ? operands[1] : new Operand();
        void Count(int count)
        {
            if (operands.Count != count) throw Invalid();
        }
        // The operation size comes from a register or a sized memory operand; both must agree.
        int Size(params Operand[] items)
        {
            // Only sized operands count. "mov [rax], 5" has none and asks for a size; "mov eax,
            // rbx" has two different sizes.
            int[] sizes = items.Where(item => item.Size != 0).Select(item => item.Size).Distinct().ToArray();
            return sizes.Length == 1 ? sizes[0] : throw Error(sizes.Length == 0 ? "Укажите размер операнда в памяти" : "Размеры операндов не совпадают", at);
        }
        long Fit(Operand value, int size, bool wide = false)
        {
            // 8-bit accepts -128..255 and 32-bit accepts the signed and unsigned 32-bit ranges.
            // 64-bit accepts the int32 range unless wide is set. The result is truncated with its
            // sign, so 255 in 8 bits returns -1, which is written as 0xFF.
            bool fits = size == 8 ? value.Value is >= -128 and <= 255 : size == 32 ? value.Value is >= int.MinValue and <= uint.MaxValue : wide || value.Value is >= int.MinValue and <= int.MaxValue;
            if (!fits) throw Error($"Число {value.Value} не помещается в операнд размера {size}", value.At);
            return size == 8 ? (sbyte)value.Value : size == 32 ? (int)value.Value : value.Value;
        }
        switch (mnemonic)
        {
            case "mov":
            {
                Count(2);
                int size = Size(first, second);
                if (first.Immediate || first.Memory && second.Memory) throw Invalid();
                // Register forms: 88/89 store a register into r/m, and 8A/8B (direction bit 2)
                // load it when the source is memory. The reg field always holds the register
                // operand.
                if (!second.Immediate) Encode(size, second.Memory ? first : second, second.Memory ? second : first, size == 8 ? 0x88 | (second.Memory ? 2 : 0) : 0x89 | (second.Memory ? 2 : 0));
                else if (!first.Memory && (size != 64 || second.Value is < int.MinValue or > int.MaxValue))
                {
                    // B8+r: imm32, or imm64 for a 64-bit register when the value needs it.
                    Rex(size == 64, 0, 0, first.Reg);
                    Code.Add((byte)((size == 8 ? 0xB0 : 0xB8) + (first.Reg & 7)));
                    // size/8 gives 1, 4 or 8 immediate bytes.
                    Immediate(Fit(second, size, true), size / 8);
                }
                else
                {
                    // For example, mov rax, 5 is 48 C7 C0 05 00 00 00.
                    Encode(size, 0, first, size == 8 ? 0xC6 : 0xC7);
                    // For a [метка] destination these 1 or 4 bytes become the After of its field.
                    Immediate(Fit(second, size), size == 8 ? 1 : 4);
                }
                return;
            }
            case var _ when Alu.TryGetValue(mnemonic, out int extension):
            {
                Count(2);
                int size = Size(first, second);
                if (first.Immediate || first.Memory && second.Memory) throw Invalid();
                // opcode = extension × 8, +1 unless the size is 8, +2 when the source is memory.
                // For example, sub rax, [rbx] gives 0x2B.
                if (!second.Immediate) Encode(size, second.Memory ? first : second, second.Memory ? second : first, extension * 8 + (size == 8 ? 0 : 1) + (second.Memory ? 2 : 0));
                else
                {
                    long value = Fit(second, size);
                    // small is tested on the truncated value, so cmp al, 255 uses the byte value
                    // -1.
                    bool small = value is >= -128 and <= 127, accumulator = !first.Memory && first.Reg == 0;
                    // GNU as prefers the sign-extended imm8 form, then the short accumulator form.
                    if (size == 8 && accumulator) Code.Add((byte)(extension * 8 + 4));
                    else if (size == 8) Encode(8, extension, first, 0x80);
                    else if (small) Encode(size, extension, first, 0x83);
                    else if (accumulator)
                    {
                        Rex(size == 64, 0, 0, 0);
                        Code.Add((byte)(extension * 8 + 5));
                    }
                    else Encode(size, extension, first, 0x81);
                    Immediate(value, size == 8 || small ? 1 : 4);
                }
                return;
            }
            case "imul":
            {
                // The destination of imul must be a register.
                if (operands.Count is < 2 or > 3 || first.Reg < 0) throw Invalid();
                // Covers imul r, r/m; imul r, imm (the register is also the factor); and imul r,
                // r/m, imm.
                Operand factor = operands.Count == 3 || !second.Immediate ? second : first, constant = operands.Count == 3 ? operands[2] : second;
                int size = Size(first, factor);
                if (size == 8 || factor.Immediate || operands.Count == 3 && !constant.Immediate) throw Invalid();
                // 0F AF /r: reg = reg × r/m.
                if (!constant.Immediate) Encode(size, first, factor, 0x0F, 0xAF);
                else
                {
                    long value = Fit(constant, size);
                    bool small = value is >= -128 and <= 127;
                    // For example, imul rax, 10 is 48 6B C0 0A.
                    Encode(size, first, factor, small ? 0x6B : 0x69);
                    Immediate(value, small ? 1 : 4);
                }
                return;
            }
            case var _ when Unary.TryGetValue(mnemonic, out int extension):
            {
                Count(1);
                int size = Size(first);
                if (first.Immediate) throw Invalid();
                // For example, neg rax is 48 F7 D8.
                Encode(size, extension, first, size == 8 ? 0xF6 : 0xF7);
                return;
            }
            case "movzx":
                Count(2);
                // Only an 8-bit source into a 32- or 64-bit register: 0F B6 /r.
                if (first.Reg < 0 || first.Size == 8 || second.Immediate || Size(second) != 8) throw Invalid();
                Encode(first.Size, first, second, 0x0F, 0xB6);
                return;
            case "lea":
                Count(2);
                if (first.Reg < 0 || first.Size == 8 || !second.Memory) throw Invalid();
                // 8D /r into a 32- or 64-bit register; the source must be memory.
                Encode(first.Size, first, second, 0x8D);
                return;
            case "push" or "pop":
                Count(1);
                // Only 64-bit registers. Rex without W adds only REX.B, and only for r8–r15.
                if (first.Reg < 0 || first.Size != 64) throw Invalid();
                Rex(false, 0, 0, first.Reg);
                Code.Add((byte)((mnemonic == "push" ? 0x50 : 0x58) + (first.Reg & 7)));
                return;
            case var _ when Set.TryGetValue(mnemonic, out int condition):
                Count(1);
                if (first.Immediate || Size(first) != 8) throw Invalid();
                // SETcc writes to an 8-bit r/m, and its reg field is 0.
                Encode(8, 0, first, 0x0F, condition);
                return;
            case "cdq" or "cqo" or "cdqe" or "ret" or "syscall":
                Count(0);
                // Fixed encodings. cqo and cdqe carry REX.W.
                Code.AddRange(mnemonic switch { "cdq" => [0x99], "cqo" => [0x48, 0x99], "cdqe" => [0x48, 0x98], "ret" => [0xC3], _ => new byte[] { 0x0F, 0x05 } });
                return;
            default:
                throw Error($"Неизвестная инструкция «{mnemonic}»", at);
        }
    }

    private void Encode(int size, Operand register, Operand rm, params int[] opcode) => Encode(size, register.Reg, rm, opcode);

    /// <summary>REX, the opcode, then ModRM, SIB and displacement for the reg field and the r/m operand.</summary>
    private void Encode(int size, int reg, Operand rm, params int[] opcode)
    {
        // REX.R comes from reg, REX.X from the index and REX.B from the base or register. An
        // absent base or index (-1) sets no bit.
        Rex(size == 64, reg, rm.Memory ? rm.Index : 0, rm.Memory ? rm.Base : rm.Reg);
        foreach (int value in opcode) Code.Add((byte)value);
        if (!rm.Memory)
        {
            // mod 11: both operands are registers.
            Code.Add((byte)(0xC0 | (reg & 7) << 3 | rm.Reg & 7));
            return;
        }
        if (rm.Label is { } label)
        {
            // mod 00, r/m 101: a disp32 relative to the end of the instruction.
            Code.Add((byte)((reg & 7) << 3 | 5));
            // Instruction turns this into a reference once any immediate has been written behind
            // the field.
            address = (Code.Count, label);
            Code.AddRange(new byte[4]);
            return;
        }
        // [rbp] and [r13] have no form without a displacement; no base at all takes disp32.
        int mod = rm.Base < 0 || rm.Value == 0 && (rm.Base & 7) != 5 ? 0 : rm.Value is >= -128 and <= 127 ? 1 : 2;
        // A SIB byte is needed for an index, for no base, or for a base whose low bits are 100
        // (rsp, r12).
        bool sib = rm.Index >= 0 || rm.Base < 0 || (rm.Base & 7) == 4;
        Code.Add((byte)(mod << 6 | (reg & 7) << 3 | (sib ? 4 : rm.Base & 7)));
        // Scale bits: 1→00, 2→01, 4→10, 8→11. Index 100 means no index, and base 101 with mod 00
        // means no base. For example, [rsp] encodes as ModRM 04 and SIB 24.
        if (sib) Code.Add((byte)((rm.Scale == 8 ? 3 : rm.Scale / 2) << 6 | (rm.Index < 0 ? 4 : rm.Index & 7) << 3 | (rm.Base < 0 ? 5 : rm.Base & 7)));
        // Displacement bytes: 1 for mod 01; 4 for mod 10 or no base; none otherwise.
        Immediate(rm.Value, mod == 1 ? 1 : mod == 2 || rm.Base < 0 ? 4 : 0);
    }

    /// <summary>
    /// The prefix is written only when a bit is set, so plain 32-bit forms on registers 0–7 have no
    /// REX byte.
    /// </summary>
    private void Rex(bool wide, int reg, int index, int rm)
    {
        int rex = (wide ? 8 : 0) | (reg >= 8 ? 4 : 0) | (index >= 8 ? 2 : 0) | (rm >= 8 ? 1 : 0);
        if (rex != 0) Code.Add((byte)(0x40 | rex));
    }

    private void Immediate(long value, int bytes)
    {
        // Little-endian, keeping only the low bytes of value.
        for (int index = 0; index < bytes; ++index) Code.Add((byte)(value >> 8 * index));
    }
}
