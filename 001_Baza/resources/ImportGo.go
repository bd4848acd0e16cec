// Prints, for the Go files named after "--", a C# class that CSharpProjectImport.TranslateIntermediate
// carries on into Fort. Run by GoProjectImport as: go run translator.go -- FILES. What it cannot carry
// over ends the run with "FILE:LINE:COLUMN: message" on stderr and exit code 1.
//
// The Go taken is the part that maps onto that subset: package main with functions of int, int32,
// int64, bool and string values, :=, var, =, op=, ++, --, if, for, break, return, calls, + - *,
// comparisons, && || !, conversions between integer types and fmt.Println with one value. Go int and
// int64 become C# long, int32 becomes int; both wrap on overflow in Go and in unchecked C#.
package main

import (
	"fmt"
	"go/ast"
	"go/constant"
	"go/parser"
	"go/scanner"
	"go/token"
	"go/types"
	"os"
	"strings"
)

type refusal struct {
	at      token.Pos
	message string
}

type translator struct {
	files   *token.FileSet
	info    *types.Info
	println types.Object
	names   map[types.Object]string
	text    strings.Builder
	depth   int
	count   int
}

func main() {
	paths := os.Args[1:]
	if len(paths) > 0 && paths[0] == "--" {
		paths = paths[1:]
	}
	files := token.NewFileSet()
	var parsed []*ast.File
	for _, path := range paths {
		file, err := parser.ParseFile(files, path, nil, 0)
		if list, ok := err.(scanner.ErrorList); ok && len(list) > 0 {
			stop(files, list[0].Pos, "Синтаксическая ошибка Go: "+list[0].Msg)
		} else if err != nil {
			fail(path + ": " + err.Error())
		}
		if file.Name.Name != "main" {
			stop(files, files.Position(file.Name.Pos()), "Переносится только пакет main.")
		}
		parsed = append(parsed, file)
	}
	if len(parsed) == 0 {
		fail("Не указаны файлы Go.")
	}

	// fmt is the only import: a package with Println(a ...any) (n int, err error), the signature
	// the Go compiler sees, so the type checker accepts exactly the calls the real fmt would.
	format := types.NewPackage("fmt", "fmt")
	values := types.NewVar(token.NoPos, format, "a", types.NewSlice(types.NewInterfaceType(nil, nil)))
	results := types.NewTuple(types.NewVar(token.NoPos, format, "n", types.Typ[types.Int]),
		types.NewVar(token.NoPos, format, "err", types.Universe.Lookup("error").Type()))
	println := types.NewFunc(token.NoPos, format, "Println", types.NewSignatureType(nil, nil, nil, types.NewTuple(values), results, true))
	format.Scope().Insert(println)
	format.MarkComplete()
	var first error
	config := types.Config{
		Importer: importer(func(path string) (*types.Package, error) {
			if path == "fmt" {
				return format, nil
			}
			return nil, fmt.Errorf("пакет «%s» пока не переносится", path)
		}),
		Error: func(err error) {
			if first == nil {
				first = err
			}
		},
	}
	info := &types.Info{Types: map[ast.Expr]types.TypeAndValue{}, Defs: map[*ast.Ident]types.Object{}, Uses: map[*ast.Ident]types.Object{}}
	config.Check("main", files, parsed, info)
	if problem, ok := first.(types.Error); ok {
		stop(files, files.Position(problem.Pos), "Ошибка типов Go: "+problem.Msg)
	}

	work := &translator{files: files, info: info, println: println, names: map[types.Object]string{}}
	defer func() {
		if problem := recover(); problem != nil {
			if refused, ok := problem.(refusal); ok {
				stop(files, files.Position(refused.at), refused.message)
			}
			panic(problem)
		}
	}()
	work.line("static class ImportedGo {")
	for _, file := range parsed {
		for _, declaration := range file.Decls {
			work.declaration(declaration)
		}
	}
	work.line("}")
	fmt.Print(work.text.String())
}

type importer func(path string) (*types.Package, error)

func (load importer) Import(path string) (*types.Package, error) { return load(path) }

func fail(message string) {
	fmt.Fprintln(os.Stderr, message)
	os.Exit(1)
}

// stop reports at a position whose column counts characters from 1, as the other importers do.
func stop(files *token.FileSet, at token.Position, message string) {
	column := at.Column
	if source, err := os.ReadFile(at.Filename); err == nil && at.Line > 0 {
		lines := strings.Split(string(source), "\n")
		if at.Line <= len(lines) && column-1 <= len(lines[at.Line-1]) {
			column = len([]rune(lines[at.Line-1][:column-1])) + 1
		}
	}
	fail(fmt.Sprintf("%s:%d:%d: %s", at.Filename, at.Line, column, message))
}

func refuse(node ast.Node, message string) { panic(refusal{node.Pos(), message}) }

func unsupported(node ast.Node) {
	refuse(node, fmt.Sprintf("Пока не переносится конструкция Go «%s».", strings.TrimPrefix(fmt.Sprintf("%T", node), "*ast.")))
}

func (t *translator) line(text string) {
	t.text.WriteString(strings.Repeat("    ", t.depth) + text + "\n")
}

// name gives every Go object its own C# name, so a shadowing Go variable never meets C#'s rule
// against reusing a name in a nested scope.
func (t *translator) name(object types.Object) string {
	if name, ok := t.names[object]; ok {
		return name
	}
	name := fmt.Sprintf("go_%s_%d", object.Name(), len(t.names))
	if object.Name() == "main" && object.Parent() == object.Pkg().Scope() {
		name = "Main"
	}
	t.names[object] = name
	return name
}

func (t *translator) temporary() string {
	t.count++
	// Names of Go objects always read go_NAME_N, so go_N cannot meet one of them.
	return fmt.Sprintf("go_%d", t.count)
}

func (t *translator) csType(kind types.Type, at ast.Node) string {
	if basic, ok := kind.(*types.Basic); ok {
		switch basic.Kind() {
		case types.Int, types.Int64, types.UntypedInt:
			return "long"
		case types.Int32, types.UntypedRune:
			return "int"
		case types.Bool, types.UntypedBool:
			return "bool"
		case types.String, types.UntypedString:
			return "string"
		}
	}
	refuse(at, fmt.Sprintf("Тип Go «%s» пока не переносится.", kind))
	return ""
}

func (t *translator) declaration(declaration ast.Decl) {
	switch item := declaration.(type) {
	case *ast.GenDecl:
		switch item.Tok {
		case token.IMPORT:
			for _, spec := range item.Specs {
				if spec.(*ast.ImportSpec).Name != nil {
					refuse(spec, "Импорт под другим именем пока не переносится.")
				}
			}
		case token.CONST:
			// Every use of a constant is written as its value, so the declaration itself is not needed.
		default:
			refuse(item, "На уровне пакета переносятся только функции, константы и импорт fmt.")
		}
	case *ast.FuncDecl:
		function := t.info.Defs[item.Name].(*types.Func)
		signature := function.Type().(*types.Signature)
		if item.Recv != nil || item.Body == nil || item.Type.TypeParams != nil || item.Name.Name == "init" {
			refuse(item, "Методы, обобщённые функции, init и функции без тела пока не переносятся.")
		}
		if signature.Results().Len() > 1 || signature.Results().Len() == 1 && signature.Results().At(0).Name() != "" {
			refuse(item.Type, "Переносится функция с одним безымянным результатом или без результата.")
		}
		result := "void"
		if signature.Results().Len() == 1 {
			result = t.csType(signature.Results().At(0).Type(), item.Type)
		}
		var parameters []string
		for index := 0; index < signature.Params().Len(); index++ {
			parameter := signature.Params().At(index)
			if parameter.Name() == "_" || parameter.Name() == "" {
				refuse(item.Type, "Безымянные параметры пока не переносятся.")
			}
			parameters = append(parameters, t.csType(parameter.Type(), item.Type)+" "+t.name(parameter))
		}
		t.depth = 1
		t.line(fmt.Sprintf("static %s %s(%s)", result, t.name(function), strings.Join(parameters, ", ")))
		t.block(item.Body)
		t.depth = 0
	}
}

func (t *translator) block(block *ast.BlockStmt) {
	t.line("{")
	t.depth++
	for _, statement := range block.List {
		t.statement(statement)
	}
	t.depth--
	t.line("}")
}

func (t *translator) statement(statement ast.Stmt) {
	switch item := statement.(type) {
	case *ast.BlockStmt:
		t.block(item)
	case *ast.EmptyStmt:
	case *ast.ExprStmt:
		call, ok := item.X.(*ast.CallExpr)
		if !ok {
			unsupported(item)
		}
		if t.isPrintln(call) {
			t.line(t.print(call) + ";")
		} else if kind := t.info.Types[call].Type; kind != nil && !isVoid(kind) {
			// C# keeps only void calls as statements, so a dropped result goes into a local.
			t.line(fmt.Sprintf("%s %s = %s;", t.csType(kind, call), t.temporary(), t.expression(call)))
		} else {
			t.line(t.expression(call) + ";")
		}
	case *ast.DeclStmt:
		declaration := item.Decl.(*ast.GenDecl)
		if declaration.Tok == token.CONST {
			return
		}
		if declaration.Tok != token.VAR {
			refuse(declaration, "Объявления типов внутри функций пока не переносятся.")
		}
		for _, spec := range declaration.Specs {
			values := spec.(*ast.ValueSpec)
			if len(values.Values) != 0 && len(values.Values) != len(values.Names) {
				refuse(values, "Переносится объявление с одним значением на каждое имя.")
			}
			for index, name := range values.Names {
				variable := t.variable(name)
				value := t.zero(variable.Type(), name)
				if len(values.Values) > 0 {
					value = t.expression(values.Values[index])
				}
				t.line(fmt.Sprintf("%s %s = %s;", t.csType(variable.Type(), name), t.name(variable), value))
			}
		}
	case *ast.AssignStmt:
		if text := t.assignment(item); strings.HasSuffix(text, "}") {
			t.line(text)
		} else {
			t.line(text + ";")
		}
	case *ast.IncDecStmt:
		t.line(t.assignment(item) + ";")
	case *ast.ReturnStmt:
		if len(item.Results) == 0 {
			t.line("return;")
		} else {
			t.line("return " + t.expression(item.Results[0]) + ";")
		}
	case *ast.IfStmt:
		// An init statement lives in a block around the if, as its scope does in Go.
		if item.Init != nil {
			t.line("{")
			t.depth++
			t.statement(item.Init)
		}
		t.line("if (" + t.expression(item.Cond) + ")")
		t.block(item.Body)
		if item.Else != nil {
			t.line("else")
			if _, chained := item.Else.(*ast.IfStmt); chained {
				t.depth++
			}
			t.statement(item.Else)
			if _, chained := item.Else.(*ast.IfStmt); chained {
				t.depth--
			}
		}
		if item.Init != nil {
			t.depth--
			t.line("}")
		}
	case *ast.ForStmt:
		ast.Inspect(item.Body, func(node ast.Node) bool {
			if branch, ok := node.(*ast.BranchStmt); ok && branch.Tok == token.CONTINUE {
				refuse(branch, "Оператор continue пока не переносится.")
			}
			return true
		})
		condition := "true"
		if item.Cond != nil {
			condition = t.expression(item.Cond)
		}
		if item.Init == nil && item.Post == nil {
			t.line("while (" + condition + ")")
			t.block(item.Body)
			return
		}
		initial, step := "", ""
		if item.Init != nil {
			define, ok := item.Init.(*ast.AssignStmt)
			if !ok || define.Tok != token.DEFINE || len(define.Lhs) != 1 {
				refuse(item.Init, "В начале цикла for переносится одно объявление :=.")
			}
			variable := t.variable(define.Lhs[0].(*ast.Ident))
			initial = fmt.Sprintf("%s %s = %s", t.csType(variable.Type(), define), t.name(variable), t.expression(define.Rhs[0]))
		}
		if item.Post != nil {
			if assign, ok := item.Post.(*ast.AssignStmt); ok && len(assign.Lhs) != 1 {
				refuse(assign, "В конце цикла for переносится изменение одной переменной.")
			}
			step = t.assignment(item.Post)
		}
		t.line(fmt.Sprintf("for (%s; %s; %s)", initial, condition, step))
		t.block(item.Body)
	case *ast.BranchStmt:
		if item.Tok != token.BREAK || item.Label != nil {
			refuse(item, "Из переходов переносится только break без метки.")
		}
		t.line("break;")
	default:
		unsupported(statement)
	}
}

// assignment writes :=, =, op=, ++ and -- on plain variables as one C# statement (a block when
// several values change at once, so every right side is read before any variable changes).
func (t *translator) assignment(statement ast.Stmt) string {
	if step, ok := statement.(*ast.IncDecStmt); ok {
		return t.target(step.X) + step.Tok.String()
	}
	item, ok := statement.(*ast.AssignStmt)
	if !ok || len(item.Lhs) != len(item.Rhs) {
		refuse(statement, "Переносится присваивание значений переменным, по одному значению на имя.")
	}
	switch item.Tok {
	case token.ADD_ASSIGN, token.SUB_ASSIGN, token.MUL_ASSIGN:
		operator := strings.TrimSuffix(item.Tok.String(), "=")
		target := t.target(item.Lhs[0])
		t.arithmetic(item, operator, t.info.Types[item.Lhs[0]].Type)
		return fmt.Sprintf("%s = %s %s (%s)", target, target, operator, t.expression(item.Rhs[0]))
	case token.ASSIGN, token.DEFINE:
	default:
		refuse(item, fmt.Sprintf("Присваивание «%s» пока не переносится.", item.Tok))
	}
	single := func(left ast.Expr, value string) string {
		if name, ok := left.(*ast.Ident); ok && item.Tok == token.DEFINE && t.info.Defs[name] != nil {
			variable := t.variable(name)
			return fmt.Sprintf("%s %s = %s", t.csType(variable.Type(), name), t.name(variable), value)
		}
		return t.target(left) + " = " + value
	}
	if len(item.Lhs) == 1 {
		return single(item.Lhs[0], t.expression(item.Rhs[0]))
	}
	var parts []string
	var held []string
	for _, value := range item.Rhs {
		held = append(held, t.temporary())
		parts = append(parts, fmt.Sprintf("%s %s = %s;", t.csType(t.info.Types[value].Type, value), held[len(held)-1], t.expression(value)))
	}
	for index, left := range item.Lhs {
		parts = append(parts, single(left, held[index])+";")
	}
	if item.Tok == token.DEFINE {
		// New variables must stay visible after the statement, so no block is opened.
		return strings.TrimSuffix(strings.Join(parts, " "), ";")
	}
	return "{ " + strings.Join(parts, " ") + " }"
}

func (t *translator) variable(name *ast.Ident) *types.Var {
	variable, ok := t.info.Defs[name].(*types.Var)
	if !ok || name.Name == "_" {
		refuse(name, "Пустой идентификатор _ пока не переносится.")
	}
	return variable
}

func (t *translator) target(expression ast.Expr) string {
	if name, ok := expression.(*ast.Ident); ok {
		if variable, ok := t.info.Uses[name].(*types.Var); ok && variable.Parent() != variable.Pkg().Scope() {
			return t.name(variable)
		}
	}
	refuse(expression, "Присваивать можно только локальной переменной.")
	return ""
}

func (t *translator) zero(kind types.Type, at ast.Node) string {
	switch t.csType(kind, at) {
	case "bool":
		return "false"
	case "string":
		return "\"\""
	case "long":
		return "0L"
	}
	return "0"
}

func isVoid(kind types.Type) bool {
	tuple, ok := kind.(*types.Tuple)
	return ok && tuple.Len() == 0
}

func (t *translator) isPrintln(call *ast.CallExpr) bool {
	selector, ok := call.Fun.(*ast.SelectorExpr)
	return ok && t.info.Uses[selector.Sel] == t.println
}

func (t *translator) print(call *ast.CallExpr) string {
	if call.Ellipsis.IsValid() || len(call.Args) > 1 {
		refuse(call, "fmt.Println переносится с одним значением.")
	}
	if len(call.Args) == 0 {
		return "System.Console.WriteLine()"
	}
	if t.csType(t.info.Types[call.Args[0]].Type, call.Args[0]) == "bool" {
		refuse(call.Args[0], "Вывод булева значения пока не переносится.")
	}
	return "System.Console.WriteLine(" + t.expression(call.Args[0]) + ")"
}

func (t *translator) arithmetic(node ast.Node, operator string, kind types.Type) {
	if result := t.csType(kind, node); result != "long" && result != "int" && !(operator == "+" && result == "string") {
		refuse(node, fmt.Sprintf("Операция «%s» для типа %s пока не переносится.", operator, kind))
	}
}

func (t *translator) expression(expression ast.Expr) string {
	typed := t.info.Types[expression]
	if typed.Value != nil {
		return t.constant(typed, expression)
	}
	switch item := expression.(type) {
	case *ast.ParenExpr:
		return "(" + t.expression(item.X) + ")"
	case *ast.Ident:
		if variable, ok := t.info.Uses[item].(*types.Var); ok && variable.Parent() != variable.Pkg().Scope() {
			return t.name(variable)
		}
	case *ast.BinaryExpr:
		left, right := t.expression(item.X), t.expression(item.Y)
		operand := t.info.Types[item.X].Type
		switch item.Op {
		case token.ADD, token.SUB, token.MUL:
			t.arithmetic(item, item.Op.String(), typed.Type)
		case token.LAND, token.LOR:
		case token.EQL, token.NEQ, token.LSS, token.LEQ, token.GTR, token.GEQ:
			if kind := t.csType(operand, item.X); kind == "string" || kind == "bool" && item.Op != token.EQL && item.Op != token.NEQ {
				refuse(item, "Сравниваются только целые или булевы значения на равенство.")
			}
		default:
			refuse(item, fmt.Sprintf("Операция «%s» пока не переносится.", item.Op))
		}
		return fmt.Sprintf("(%s %s %s)", left, item.Op, right)
	case *ast.UnaryExpr:
		operand := t.expression(item.X)
		switch item.Op {
		case token.NOT:
			return "!(" + operand + ")"
		case token.ADD:
			return operand
		case token.SUB:
			zero := t.zero(typed.Type, item)
			t.arithmetic(item, "-", typed.Type)
			return fmt.Sprintf("(%s - %s)", zero, operand)
		}
	case *ast.CallExpr:
		if t.info.Types[item.Fun].IsType() {
			// A conversion between integer types: C# casts are unchecked, as Go's conversions wrap.
			target, source := t.csType(typed.Type, item), t.csType(t.info.Types[item.Args[0]].Type, item.Args[0])
			if (target != "long" && target != "int") || (source != "long" && source != "int") {
				refuse(item, "Переносятся только преобразования между целыми типами.")
			}
			return fmt.Sprintf("((%s)(%s))", target, t.expression(item.Args[0]))
		}
		if t.isPrintln(item) {
			refuse(item, "fmt.Println использован как значение.")
		}
		name, ok := item.Fun.(*ast.Ident)
		function, user := t.info.Uses[name].(*types.Func)
		if !ok || !user || item.Ellipsis.IsValid() {
			refuse(item, "Переносится вызов собственной функции по имени.")
		}
		var arguments []string
		for _, argument := range item.Args {
			arguments = append(arguments, t.expression(argument))
		}
		return t.name(function) + "(" + strings.Join(arguments, ", ") + ")"
	}
	unsupported(expression)
	return ""
}

func (t *translator) constant(typed types.TypeAndValue, at ast.Expr) string {
	kind := t.csType(typed.Type, at)
	switch typed.Value.Kind() {
	case constant.Bool:
		if constant.BoolVal(typed.Value) {
			return "true"
		}
		return "false"
	case constant.String:
		return t.quote(constant.StringVal(typed.Value), at)
	case constant.Int:
		number, exact := constant.Int64Val(typed.Value)
		if !exact {
			refuse(at, "Целое вне диапазона 64 бит.")
		}
		text := fmt.Sprint(number)
		if kind == "long" {
			text += "L"
		}
		if number < 0 {
			text = "(" + text + ")"
		}
		return text
	}
	refuse(at, "Постоянная этого вида пока не переносится.")
	return ""
}

// quote writes a C# string literal with the escapes CSharpProjectImport.Quote turns back into Fort.
func (t *translator) quote(value string, at ast.Node) string {
	var text strings.Builder
	text.WriteByte('"')
	for _, symbol := range value {
		switch {
		case symbol == '\\' || symbol == '"':
			text.WriteString("\\" + string(symbol))
		case symbol == '\n':
			text.WriteString("\\n")
		case symbol == '\r':
			text.WriteString("\\r")
		case symbol == '\t':
			text.WriteString("\\t")
		case symbol < 32 || symbol == 127 || symbol == '\uFFFD':
			refuse(at, "Управляющие символы и неверный UTF-8 в строке пока не переносятся.")
		default:
			text.WriteRune(symbol)
		}
	}
	text.WriteByte('"')
	return text.String()
}
