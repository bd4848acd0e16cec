# Prints the Fort translation of one Python file (the path is the first argument) on stdout.
# Run by PythonProjectImport as: python3 -I -S -X utf8 -c SCRIPT FILE. What it cannot carry over
# ends the run with "FILE:LINE:COLUMN: message" on stderr and exit code 1.
#
# The target is the Fort subset that CSharpProjectImport writes: методы with typed parameters,
# пер, assignment, вернуть, если/иначеЕсли/иначе, пока, прервать, сообщить, ?(c, a, b), не,
# + - * and comparisons, строки joined by Базовая.Служебная.СоединитьТекст. Python int becomes
# число<64>, bool булево, str строка. Parameters and values returned need annotations. Python
# integers have no bound, число<64> has: a program whose values leave 64 bits behaves differently.
import ast
import sys

INT, BOOL, STR = "число<64>", "булево", "строка"
ANNOTATIONS = {"int": INT, "bool": BOOL, "str": STR}
ZERO = {INT: "0", BOOL: "ложь", STR: '""'}
# Binding strength as in CSharpProjectImport: equality 1, ordering 2, + and - 3, * 4, atoms 9.
ATOM = 9
OPERATORS = {ast.Add: ("+", 3), ast.Sub: ("-", 3), ast.Mult: ("*", 4)}
COMPARISONS = {ast.Eq: ("==", 1), ast.NotEq: ("!=", 1), ast.Lt: ("<", 2), ast.LtE: ("<=", 2),
               ast.Gt: (">", 2), ast.GtE: (">=", 2)}
SYMBOLS = {ast.Div: "/", ast.FloorDiv: "//", ast.Mod: "%", ast.Pow: "**", ast.LShift: "<<",
           ast.RShift: ">>", ast.BitOr: "|", ast.BitXor: "^", ast.BitAnd: "&", ast.MatMult: "@"}


class Refusal(Exception):
    def __init__(self, node, message):
        super().__init__(message)
        self.node = node


def unsupported(node):
    return Refusal(node, "Пока не переносится конструкция Python «" + type(node).__name__ + "».")


def quote(value, node):
    # The same escapes as CSharpProjectImport.Quote; other control characters are refused.
    if any(ord(c) < 32 and c not in "\t\n\r" or 127 <= ord(c) < 160 for c in value):
        raise Refusal(node, "Управляющие символы в строке пока не переносятся.")
    if any(0xD800 <= ord(c) < 0xE000 for c in value):
        raise Refusal(node, "Строка не представима в UTF-8.")
    return '"' + value.replace("\\", "\\\\").replace('"', '\\"').replace("\r", "\\r") \
        .replace("\n", "\\n").replace("\t", "\\t") + '"'


def group(text, precedence, parent):
    return "(" + text + ")" if precedence < parent else text


class Scope:
    """Variables of one function (or of the top-level program) with their Fort names and types."""

    def __init__(self, result=None, function=True):
        self.variables = {}
        self.hoisted = []
        self.result = result
        self.function = function
        self.loops = 0


class Translator:
    def __init__(self):
        self.functions = {}
        self.globals = set()
        self.names = 0
        self.hidden = 0
        self.lines = []
        self.depth = 0

    def fresh(self, name):
        # As CSharpProjectImport: characters outside ASCII letters, digits and _ become _, and a
        # running number keeps names apart (the first name x becomes py_x_0).
        clean = "".join(c if c.isascii() and (c.isalnum() or c == "_") else "_" for c in name)
        self.names += 1
        return "py_%s_%d" % (clean, self.names - 1)

    def temporary(self, kind):
        self.hidden += 1
        return "импорт_%s%d" % (kind, self.hidden)

    def line(self, text):
        self.lines.append("    " * self.depth + text)

    def annotation(self, node, what, owner):
        if isinstance(node, ast.Name) and node.id in ANNOTATIONS:
            return ANNOTATIONS[node.id]
        raise Refusal(owner if node is None else node, "Для " + what + " укажите тип int, bool или str.")

    # ---- program and functions ----

    def module(self, tree):
        entry, definitions = [], []
        for statement in tree.body:
            if isinstance(statement, ast.FunctionDef):
                self.signature(statement)
                definitions.append(statement)
            elif isinstance(statement, ast.If) and self.main_guard(statement.test) and not statement.orelse:
                entry.extend(statement.body)
            else:
                entry.append(statement)
                for node in ast.walk(statement):
                    if isinstance(node, ast.Name) and isinstance(node.ctx, ast.Store):
                        self.globals.add(node.id)
        output = []
        for function in definitions:
            output.append(self.function(function))
        output.append(self.body(entry, Scope(function=False)))
        return "".join(output)

    @staticmethod
    def main_guard(test):
        return isinstance(test, ast.Compare) and isinstance(test.left, ast.Name) and test.left.id == "__name__" \
            and len(test.ops) == 1 and isinstance(test.ops[0], ast.Eq) \
            and isinstance(test.comparators[0], ast.Constant) and test.comparators[0].value == "__main__"

    def signature(self, node):
        arguments = node.args
        if node.decorator_list or arguments.vararg or arguments.kwarg or arguments.kwonlyargs \
                or arguments.posonlyargs or arguments.defaults or getattr(node, "type_params", None):
            raise Refusal(node, "Поддерживается функция с обычными параметрами без значений по умолчанию и декораторов.")
        if node.name in self.functions:
            raise Refusal(node, "Функция «" + node.name + "» объявлена повторно.")
        parameters = [(item.arg, self.annotation(item.annotation, "параметра «" + item.arg + "»", item)) for item in arguments.args]
        result = None
        if node.returns is not None and not (isinstance(node.returns, ast.Constant) and node.returns.value is None):
            result = self.annotation(node.returns, "результата функции «" + node.name + "»", node)
        elif any(isinstance(item, ast.Return) and item.value is not None for item in ast.walk(node)):
            raise Refusal(node, "Для результата функции «" + node.name + "» укажите тип int, bool или str.")
        self.functions[node.name] = (self.fresh(node.name), parameters, result)

    def function(self, node):
        name, parameters, result = self.functions[node.name]
        scope = Scope(result)
        written = []
        for parameter, kind in parameters:
            scope.variables[parameter] = (self.fresh(parameter), kind)
            written.append(scope.variables[parameter][0] + ": " + kind)
        head = "метод %s(%s)%s\n" % (name, ", ".join(written), ": " + result if result else "")
        self.depth = 1
        text = self.body(node.body, scope)
        self.depth = 0
        return head + text + ";\n\n"

    def body(self, statements, scope):
        # A name first assigned inside a block is declared at the start of the body with its zero
        # value, since Python variables live for the whole function while Fort's пер is declared
        # where it stands.
        self.lines = []
        self.statements(statements, scope)
        indent = "    " * self.depth
        hoisted = [indent + "пер %s: %s = %s" % (name, kind, ZERO[kind]) for name, kind in scope.hoisted]
        return "".join(item + "\n" for item in hoisted + self.lines)

    # ---- statements ----

    def block(self, statements, scope):
        self.depth += 1
        self.statements(statements, scope)
        self.depth -= 1

    def statements(self, statements, scope):
        for statement in statements:
            self.statement(statement, scope)

    def statement(self, node, scope):
        if isinstance(node, ast.Expr):
            if isinstance(node.value, ast.Constant) and isinstance(node.value.value, str):
                return
            if not isinstance(node.value, ast.Call):
                raise unsupported(node)
            text, kind = self.call(node.value, scope, statement=True)
            if kind is None:
                self.line(text)
            else:
                # A Fort call whose value is dropped is kept as a hidden variable.
                self.line("пер %s: %s = %s" % (self.temporary("результат"), kind, text))
        elif isinstance(node, ast.Assign):
            if len(node.targets) != 1:
                raise Refusal(node, "Цепочка присваиваний пока не переносится.")
            target = node.targets[0]
            if isinstance(target, ast.Tuple) and isinstance(node.value, ast.Tuple) \
                    and len(target.elts) == len(node.value.elts) and all(isinstance(item, ast.Name) for item in target.elts):
                # a, b = b, a + b: every value is computed before any name changes.
                values = [self.expression(item, scope) for item in node.value.elts]
                held = []
                for text, kind, _ in values:
                    held.append((self.temporary("значение"), kind))
                    self.line("пер %s: %s = %s" % (held[-1][0], kind, text))
                for name, (temporary, kind) in zip(target.elts, held):
                    self.assign(name, temporary, kind, scope)
            elif isinstance(target, ast.Name):
                text, kind, _ = self.expression(node.value, scope)
                self.assign(target, text, kind, scope)
            else:
                raise unsupported(target)
        elif isinstance(node, ast.AnnAssign):
            if not isinstance(node.target, ast.Name) or node.value is None:
                raise Refusal(node, "Объявление с аннотацией требует имени и значения.")
            kind = self.annotation(node.annotation, "переменной «" + node.target.id + "»", node)
            text, actual, _ = self.expression(node.value, scope)
            self.expect(node.value, actual, kind)
            self.assign(node.target, text, kind, scope)
        elif isinstance(node, ast.AugAssign):
            if not isinstance(node.target, ast.Name):
                raise unsupported(node.target)
            name, kind = self.variable(node.target, scope)
            text, _, _ = self.binary(node, node.op, node.target, node.value, scope)
            self.line(name + " = " + text)
        elif isinstance(node, ast.Return):
            if not scope.function:
                raise Refusal(node, "Оператор return вне функции.")
            if node.value is None:
                if scope.result:
                    raise Refusal(node, "Функция должна вернуть значение.")
                self.line("вернуть")
            else:
                text, kind, _ = self.expression(node.value, scope)
                if scope.result is None:
                    raise Refusal(node, "Функция без типа результата возвращает значение.")
                self.expect(node.value, kind, scope.result)
                self.line("вернуть " + text)
        elif isinstance(node, ast.If):
            self.line("если " + self.condition(node.test, scope))
            self.block(node.body, scope)
            while len(node.orelse) == 1 and isinstance(node.orelse[0], ast.If):
                node = node.orelse[0]
                self.line("иначеЕсли " + self.condition(node.test, scope))
                self.block(node.body, scope)
            if node.orelse:
                self.line("иначе")
                self.block(node.orelse, scope)
            self.line(";")
        elif isinstance(node, ast.While):
            if node.orelse:
                raise Refusal(node, "Ветвь else у цикла пока не переносится.")
            self.line("пока " + self.condition(node.test, scope))
            self.loop(node.body, scope)
            self.line(";")
        elif isinstance(node, ast.For):
            self.range_loop(node, scope)
        elif isinstance(node, ast.Break):
            if not scope.loops:
                raise Refusal(node, "Оператор break вне цикла.")
            self.line("прервать")
        elif isinstance(node, ast.Continue):
            raise Refusal(node, "Оператор continue пока не переносится.")
        elif isinstance(node, ast.Pass):
            pass
        elif isinstance(node, ast.FunctionDef):
            raise Refusal(node, "Вложенные функции пока не переносятся.")
        else:
            raise unsupported(node)

    def loop(self, body, scope):
        scope.loops += 1
        self.block(body, scope)
        scope.loops -= 1

    def range_loop(self, node, scope):
        # for i in range(a, b, step) walks a hidden counter, so the body may change i as in Python,
        # and i keeps its last value after the loop. The bound is computed once, before the loop.
        call = node.iter
        if node.orelse or getattr(node, "type_comment", None) or not isinstance(node.target, ast.Name) \
                or not isinstance(call, ast.Call) or not isinstance(call.func, ast.Name) or call.func.id != "range" \
                or call.keywords or not 1 <= len(call.args) <= 3 or "range" in self.functions:
            raise Refusal(node, "Поддерживается только цикл for по range(...) без else.")
        arguments = [self.expression(item, scope) for item in call.args]
        for item, (_, kind, _) in zip(call.args, arguments):
            self.expect(item, kind, INT)
        start = arguments[0][0] if len(arguments) > 1 else "0"
        stop = arguments[1][0] if len(arguments) > 1 else arguments[0][0]
        step = 1
        if len(call.args) == 3:
            step = self.constant_integer(call.args[2])
            if step in (None, 0):
                raise Refusal(call.args[2], "Шаг range должен быть ненулевой целой постоянной.")
        counter, limit = self.temporary("счётчик"), self.temporary("предел")
        self.line("пер %s: %s = %s" % (counter, INT, start))
        self.line("пер %s: %s = %s" % (limit, INT, stop))
        self.line("пока %s %s %s" % (counter, "<" if step > 0 else ">", limit))
        self.depth += 1
        self.assign(node.target, counter, INT, scope)
        self.depth -= 1
        self.loop(node.body, scope)
        self.depth += 1
        self.line("%s = %s %s %d" % (counter, counter, "+" if step > 0 else "-", abs(step)))
        self.depth -= 1
        self.line(";")

    def assign(self, target, text, kind, scope):
        if target.id in scope.variables:
            name, known = scope.variables[target.id]
            self.expect(target, kind, known)
            self.line(name + " = " + text)
            return
        if target.id in self.functions:
            raise Refusal(target, "Имя «" + target.id + "» уже занято функцией.")
        name = self.fresh(target.id)
        scope.variables[target.id] = (name, kind)
        if self.depth == (1 if scope.function else 0):
            self.line("пер %s: %s = %s" % (name, kind, text))
        else:
            scope.hoisted.append((name, kind))
            self.line(name + " = " + text)

    def variable(self, node, scope):
        if node.id in scope.variables:
            return scope.variables[node.id]
        if scope.function and node.id in self.globals:
            raise Refusal(node, "Глобальная переменная «" + node.id + "» в функции пока не переносится.")
        raise Refusal(node, "Имя «" + node.id + "» не определено до этого места.")

    @staticmethod
    def expect(node, actual, expected):
        if actual != expected:
            raise Refusal(node, "Ожидается значение типа %s, получено %s." % (expected, actual))

    # ---- expressions: each gives (text, type, binding strength) ----

    def condition(self, node, scope):
        text, kind, precedence = self.expression(node, scope)
        if kind == BOOL:
            return text
        if kind == INT:
            return group(text, precedence, 2) + " != 0"
        raise Refusal(node, "Условие по строке пока не переносится.")

    def constant_integer(self, node):
        if isinstance(node, ast.UnaryOp) and isinstance(node.op, ast.USub):
            value = self.constant_integer(node.operand)
            return None if value is None else -value
        if isinstance(node, ast.Constant) and type(node.value) is int:
            return node.value
        return None

    def expression(self, node, scope):
        value = self.constant_integer(node)
        if value is not None:
            if not -2 ** 63 <= value < 2 ** 63:
                raise Refusal(node, "Целое вне диапазона 64 бит пока не переносится.")
            if value == -2 ** 63:
                return "(-9223372036854775807 - 1)", INT, ATOM
            return str(value), INT, 3 if value < 0 else ATOM
        if isinstance(node, ast.Constant):
            if type(node.value) is bool:
                return ("истина" if node.value else "ложь"), BOOL, ATOM
            if type(node.value) is str:
                return quote(node.value, node), STR, ATOM
            raise unsupported(node)
        if isinstance(node, ast.Name):
            name, kind = self.variable(node, scope)
            return name, kind, ATOM
        if isinstance(node, ast.BinOp):
            return self.binary(node, node.op, node.left, node.right, scope)
        if isinstance(node, ast.UnaryOp):
            text, kind, precedence = self.expression(node.operand, scope)
            if isinstance(node.op, ast.Not) and kind == BOOL:
                return "(не " + group(text, precedence, ATOM) + ")", BOOL, ATOM
            if isinstance(node.op, ast.Not) and kind == INT:
                return group(text, precedence, 1) + " == 0", BOOL, 1
            if kind == INT and isinstance(node.op, ast.USub):
                return "0 - " + group(text, precedence, 4), INT, 3
            if kind == INT and isinstance(node.op, ast.UAdd):
                return text, kind, precedence
            raise unsupported(node)
        if isinstance(node, ast.BoolOp):
            # and/or on булево only: a and b is ?(a, b, ложь), a or b is ?(a, истина, b).
            parts = [self.expression(item, scope) for item in node.values]
            for item, (_, kind, _) in zip(node.values, parts):
                self.expect(item, kind, BOOL)
            text = parts[-1][0]
            for part, _, _ in reversed(parts[:-1]):
                text = "?(%s, %s, ложь)" % (part, text) if isinstance(node.op, ast.And) else "?(%s, истина, %s)" % (part, text)
            return text, BOOL, ATOM
        if isinstance(node, ast.Compare):
            if len(node.ops) != 1 or type(node.ops[0]) not in COMPARISONS:
                raise Refusal(node, "Поддерживается одно сравнение ==, !=, <, <=, > или >=.")
            symbol, precedence = COMPARISONS[type(node.ops[0])]
            left, left_kind, left_precedence = self.expression(node.left, scope)
            right, right_kind, right_precedence = self.expression(node.comparators[0], scope)
            if left_kind != right_kind or left_kind == STR or precedence == 2 and left_kind != INT:
                raise Refusal(node, "Сравниваются только два целых или два булевых значения.")
            return "%s %s %s" % (group(left, left_precedence, precedence), symbol,
                                 group(right, right_precedence, precedence + 1)), BOOL, precedence
        if isinstance(node, ast.IfExp):
            test = self.condition(node.test, scope)
            truth, kind, _ = self.expression(node.body, scope)
            falsity, other, _ = self.expression(node.orelse, scope)
            self.expect(node.orelse, other, kind)
            return "?(%s, %s, %s)" % (test, truth, falsity), kind, ATOM
        if isinstance(node, ast.Call):
            text, kind = self.call(node, scope)
            if kind is None:
                raise Refusal(node, "Функция без результата использована как значение.")
            return text, kind, ATOM
        raise unsupported(node)

    def binary(self, node, operator, left_node, right_node, scope):
        left, left_kind, left_precedence = self.expression(left_node, scope)
        right, right_kind, right_precedence = self.expression(right_node, scope)
        if type(operator) in SYMBOLS:
            raise Refusal(node, "Операция «" + SYMBOLS[type(operator)] + "» пока не переносится.")
        if isinstance(operator, ast.Add) and left_kind == STR and right_kind == STR:
            return "Базовая.Служебная.СоединитьТекст(%s, %s)" % (left, right), STR, ATOM
        if type(operator) not in OPERATORS or left_kind != INT or right_kind != INT:
            raise Refusal(node, "Арифметика поддерживается для двух целых, сложение — и для двух строк.")
        symbol, precedence = OPERATORS[type(operator)]
        return "%s %s %s" % (group(left, left_precedence, precedence), symbol,
                             group(right, right_precedence, precedence + 1)), INT, precedence

    def call(self, node, scope, statement=False):
        if not isinstance(node.func, ast.Name) or node.keywords or any(isinstance(item, ast.Starred) for item in node.args):
            raise Refusal(node, "Поддерживается вызов функции по имени с позиционными аргументами.")
        if node.func.id == "print" and "print" not in self.functions:
            if not statement:
                raise Refusal(node, "print использован как значение.")
            if not node.args:
                return 'сообщить("")', None
            if len(node.args) != 1:
                raise Refusal(node, "print поддерживается с одним аргументом.")
            text, kind, _ = self.expression(node.args[0], scope)
            if kind == BOOL:
                raise Refusal(node, "Вывод булева значения пока не переносится.")
            return "сообщить(" + text + ")", None
        if node.func.id not in self.functions:
            raise Refusal(node, "Вызов «" + node.func.id + "» пока не переносится.")
        name, parameters, result = self.functions[node.func.id]
        if len(parameters) != len(node.args):
            raise Refusal(node, "Функция «%s» ожидает %d аргумент(ов)." % (node.func.id, len(parameters)))
        arguments = []
        for item, (_, kind) in zip(node.args, parameters):
            text, actual, _ = self.expression(item, scope)
            self.expect(item, actual, kind)
            arguments.append(text)
        return name + "(" + ", ".join(arguments) + ")", result


def main():
    path = sys.argv[1]
    try:
        with open(path, encoding="utf-8") as source:
            text = source.read()
    except UnicodeDecodeError:
        sys.stderr.write(path + ": Файл Python должен быть в кодировке UTF-8.\n")
        sys.exit(1)
    lines = text.splitlines()
    try:
        tree = ast.parse(text, path)
        sys.stdout.write(Translator().module(tree))
    except SyntaxError as error:
        sys.stderr.write("%s:%s:%s: Синтаксическая ошибка Python: %s\n" % (path, error.lineno or 0, error.offset or 0, error.msg))
        sys.exit(1)
    except Refusal as refusal:
        line = getattr(refusal.node, "lineno", 0)
        # col_offset counts UTF-8 bytes; the column reported counts characters from 1.
        column = getattr(refusal.node, "col_offset", 0)
        if 0 < line <= len(lines):
            column = len(lines[line - 1].encode("utf-8")[:column].decode("utf-8", "ignore"))
        sys.stderr.write("%s:%d:%d: %s\n" % (path, line, column + 1, refusal))
        sys.exit(1)


main()
