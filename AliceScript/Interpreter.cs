/*
 * A small script interpreter that reads source text with one shared cursor, m_From, which every
 * parsing step moves forward. ParsingScript.Process treats each statement as either "name =
 * expression" or a bare expression, and a trailing semicolon is optional. Expression reads a
 * string, a number, a boolean or a dotted name. Names are resolved by Find in this order: the
 * script's variables, then its constants, then its parent script, and last the interpreter's
 * globals var, const and print. Functions read their parenthesised arguments from the same cursor.
 * Errors are raised as ScriptException and, when ThrowErrorManager.HandleError is set, are
 * reported through the ThrowError event along with the failing line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AliceScript.NameSpaces;

namespace AliceScript;

public class Interpreter
{
  public static readonly Interpreter Instance = new();
  public event EventHandler<OutputAvailableEventArgs> OnOutput;
  internal Dictionary<string, ParserFunction> Globals;

  /// <summary>
  /// The constructor is private, so Instance is the only interpreter, and print's output reaches
  /// only OnOutput subscribers.
  /// </summary>
  Interpreter()
  {
    FunctionBase print = new() { Name = "print", MinimumArgCounts = 1 };
    print.Run += (sender, e) => OnOutput?.Invoke(this, new(e.Args[0].AsString() + Environment.NewLine));
    Globals = new() { ["var"] = new VarFunction(), ["const"] = new VarFunction(true), ["print"] = print };
  }
}

public record OutputAvailableEventArgs(string Output);

public static class Alice
{
  public static ParsingScript GetScript(string code) => new(code, null);
}

/// <summary>
/// parent is null for scripts from Alice.GetScript. A temp script keeps its creator here, so Find
/// falls back to the creator's names.
/// </summary>
public class ParsingScript(string data, ParsingScript parent)
{
  internal string m_Data = data;
  internal int m_From;
  internal Dictionary<string, ParserFunction> m_Vars = new();
  public Dictionary<string, ParserFunction> Consts = new();
  public int OriginalLineNumber;
  public string OriginalLine, Filename;

  public ParsingScript GetTempScript(string code) => new(code, this);

  public void Process()
  {
    int from = 0;
    try
    {
      while (Next() != '\0')
      {
        from = m_From;
        string name = Token();
        // Take "x = 5;" as an example: Token reads x, Next sees '=', the cursor steps past it,
        // Assign evaluates 5, and the ';' is skipped below.
        if (Next() == '=')
        {
          m_From++;
          new AssignFunction().Assign(this, name);
        }
        else
        {
          // Token has already consumed the name, so the cursor goes back to the statement start
          // and Expression re-reads it, for example print("hi").
          m_From = from;
          Expression();
        }
        m_From += Next() == ';' ? 1 : 0;
      }
    }
    catch (ScriptException ex) when (ThrowErrorManager.HandleError)
    {
      OriginalLineNumber = m_Data[..from].Split('\n').Length;
      OriginalLine = m_Data.Split('\n')[OriginalLineNumber - 1].Trim();
      ThrowErrorManager.OnThrowError(new(ex.Message, ex.ErrorCode, this));
    }
  }

  internal ParserFunction Find(string name) => m_Vars.GetValueOrDefault(name) ?? Consts.GetValueOrDefault(name) ?? (parent == null ? Interpreter.Instance.Globals.GetValueOrDefault(name) : parent.Find(name));

  internal Variable Expression()
  {
    if (Next() == '"')
    {
      // The literal ends at the next quote and has no escapes.
      int from = m_From + 1;
      m_From = m_Data.IndexOf('"', from) + 1;
      return new(m_Data[from..(m_From - 1)]);
    }
    string token = Token();
    // Token keeps '.', so "1.5" arrives whole, and InvariantCulture reads it the same way under
    // any locale.
    if (double.TryParse(token, CultureInfo.InvariantCulture, out double number))
    {
      return new(number);
    }
    if (bool.TryParse(token, out bool flag))
    {
      return new(flag);
    }
    // Take "a.b" as an example. When i is 1, a is evaluated, and because parts has 2 entries, b is
    // looked up on a's object, first as a property that yields its Default and then as a function.
    // When i is 2, b is evaluated and returned. A value that is not an ObjectBase leaves function
    // null, so the next round throws naming parts[i-1].
    string[] parts = token.Split('.');
    ParserFunction function = Find(parts[0]);
    for (int i = 1; ; i++)
    {
      Variable value = (function ?? throw new ScriptException(parts[i - 1] + " is not defined", ErrorCode.UNKNOWN_NAME)).Evaluate(this);
      if (i == parts.Length)
      {
        return value;
      }
      ObjectBase obj = value.m_Value as ObjectBase;
      function = obj?.Properties.TryGetValue(parts[i], out PropertyBase property) == true ? new GetVarFunction(property.Default) : obj?.Functions.GetValueOrDefault(parts[i]);
    }
  }

  internal char Next()
  {
    // Only whitespace is consumed, so the character returned is still at m_From for the caller.
    while (m_From < m_Data.Length && char.IsWhiteSpace(m_Data[m_From]))
    {
      m_From++;
    }
    return m_From < m_Data.Length ? m_Data[m_From] : '\0';
  }

  string Token()
  {
    Next();
    int from = m_From;
    while (m_From < m_Data.Length && (char.IsLetterOrDigit(m_Data[m_From]) || m_Data[m_From] is '_' or '.'))
    {
      m_From++;
    }
    return m_Data[from..m_From];
  }
}

public abstract class ParserFunction
{
  internal abstract Variable Evaluate(ParsingScript script);

  public static bool FunctionExists(string name, ParsingScript script) => script.Find(name) != null;

  public static void AddGlobalOrLocalVariable(string name, ParserFunction function, ParsingScript script, bool localIfPossible = false, bool alreadyParsed = false, bool isGlobal = false)
  {
    (isGlobal ? Interpreter.Instance.Globals : script.m_Vars)[name] = function;
  }
}

public class GetVarFunction(Variable value) : ParserFunction
{
  internal override Variable Evaluate(ParsingScript script) => value;
}

public enum FunctionAttribute
{
  GENERAL, KEYWORD
}

public delegate void FunctionBaseEventHandler(object sender, FunctionBaseEventArgs e);

public record FunctionBaseEventArgs(List<Variable> Args, ParsingScript Script)
{
  /// <summary>
  /// A handler that never sets Return gives undefined.
  /// </summary>
  public Variable Return = Variable.EmptyInstance;
}

public class FunctionBase : ParserFunction
{
  public string Name;
  public FunctionAttribute Attribute;
  public int MinimumArgCounts;
  public event FunctionBaseEventHandler Run;

  internal override Variable Evaluate(ParsingScript script)
  {
    FunctionBaseEventArgs e = new(new(), script);
    // For print(1, 2), the cursor steps past '(', reads 1, skips ',', reads 2, stops at ')' and
    // then steps past it. KEYWORD functions and calls without parentheses get no arguments.
    if (Attribute != FunctionAttribute.KEYWORD && script.Next() == '(')
    {
      for (script.m_From++; script.Next() != ')'; script.m_From += script.Next() == ',' ? 1 : 0)
      {
        e.Args.Add(script.Expression());
      }
      script.m_From++;
    }
    // A call with no parentheses fails here whenever MinimumArgCounts is above zero.
    if (e.Args.Count < MinimumArgCounts)
    {
      throw new ScriptException(Name + " needs " + MinimumArgCounts + " arguments", ErrorCode.TOO_FEW_ARGUMENTS);
    }
    Run?.Invoke(this, e);
    return e.Return;
  }
}

public class AssignFunction
{
  public Variable Assign(ParsingScript script, string varName, bool localIfPossible = false, bool registerVar = false, bool isConst = false, ParsingScript baseScript = null, bool isGlobal = false)
  {
    varName = varName.Trim();
    baseScript ??= script;
    // Constants are checked only on baseScript, so one defined in a parent script does not block
    // this.
    if (baseScript.Consts.ContainsKey(varName))
    {
      throw new ScriptException(varName + " is a constant", ErrorCode.ASSIGN_TO_CONST);
    }
    // The value is evaluated before it is stored, so "x = x" reads the old x.
    Variable value = script.Expression();
    if (isConst)
    {
      baseScript.Consts[varName] = new GetVarFunction(value);
    }
    else
    {
      // Take "print = 1" in a script with no local print: the name exists only in Globals, so
      // Globals["print"] itself is replaced.
      isGlobal |= !registerVar && !baseScript.m_Vars.ContainsKey(varName) && Interpreter.Instance.Globals.ContainsKey(varName);
      ParserFunction.AddGlobalOrLocalVariable(varName, new GetVarFunction(value), baseScript, localIfPossible, true, isGlobal);
    }
    return value;
  }
}

public class Variable(object value)
{
  public enum VarType
  {
    UNDEFINED
  }

  public static readonly Variable EmptyInstance = new(VarType.UNDEFINED);
  internal object m_Value = value;

  public Variable(VarType type) : this(null)
  {
  }

  /// <summary>
  /// A null value, as in EmptyInstance, prints as undefined.
  /// </summary>
  public string AsString() => m_Value switch
  {
    null => "undefined",
    bool flag => flag ? "true" : "false",
    ObjectBase obj => obj.Name,
    _ => Convert.ToString(m_Value, CultureInfo.InvariantCulture)
  };
}

public class ObjectBase(string name)
{
  public string Name = name;
  public Dictionary<string, PropertyBase> Properties = new();
  public Dictionary<string, FunctionBase> Functions = new();
}

public class PropertyBase
{
  public Variable Default;
  public bool CanSet;
}

public static class Utils
{
  /// <summary>
  /// Splits the text from the cursor up to the first ';' that is outside quotes and parentheses, on
  /// commas at that same level, and moves the cursor past the ';'. For example, a, f(b, c), "x,y";
  /// gives the three parts a, f(b, c) and "x,y".
  /// </summary>
  public static List<string> GetTokens(ParsingScript script)
  {
    List<string> parts = new();
    string data = script.m_Data;
    int depth = 0, start = script.m_From, i = start;
    bool quoted = false;
    for (; i < data.Length && (quoted || depth > 0 || data[i] != ';'); i++)
    {
      quoted ^= data[i] == '"';
      // Parentheses inside quotes are not counted.
      depth += quoted ? 0 : data[i] == '(' ? 1 : data[i] == ')' ? -1 : 0;
      if (!quoted && depth == 0 && data[i] == ',')
      {
        parts.Add(data[start..i].Trim());
        start = i + 1;
      }
    }
    parts.Add(data[start..i].Trim());
    script.m_From = i + 1;
    return parts;
  }

  /// <summary>
  /// Returns defaultValue when index is out of range or the argument is not a bool.
  /// </summary>
  public static bool GetSafeBool(List<Variable> args, int index, bool defaultValue) => args.Count > index && args[index].m_Value is bool flag ? flag : defaultValue;

  public static void PrintColor(string text, ConsoleColor color)
  {
    Console.ForegroundColor = color;
    Console.Write(text);
    Console.ResetColor();
  }
}

public enum ErrorCode
{
  /// <summary>
  /// The codes start at 1, so the default value 0 is never a valid code.
  /// </summary>
  UNKNOWN_NAME = 1, TOO_FEW_ARGUMENTS, ASSIGN_TO_CONST
}

public class ScriptException(string message, ErrorCode code) : Exception(message)
{
  public ErrorCode ErrorCode = code;
}

public delegate void ThrowErrorEventHandler(object sender, ThrowErrorEventArgs e);

public record ThrowErrorEventArgs(string Message, ErrorCode ErrorCode, ParsingScript Script);

public static class ThrowErrorManager
{
  public static bool HandleError;
  public static event ThrowErrorEventHandler ThrowError;

  /// <summary>
  /// The failing script is passed as the sender.
  /// </summary>
  internal static void OnThrowError(ThrowErrorEventArgs e) => ThrowError?.Invoke(e.Script, e);
}
