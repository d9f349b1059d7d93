/*
 * Implements the var and const keywords: each token after the keyword declares one variable,
 * optionally prefixed by "global ". Tokens without an assignment register an undefined variable,
 * and the rest go to AssignFunction.
 */
using System;
using System.Collections.Generic;

namespace AliceScript.NameSpaces
{
  internal class VarFunction : FunctionBase
  {
    bool m_Const;
    public VarFunction(bool isConst = false)
    {
      m_Const = isConst;
      if (m_Const)
      {
        Name = "const";
      }
      else
      {
        Name = "var";
      }

      Attribute = FunctionAttribute.KEYWORD;
      Run += VarFunction_Run;
    }

    private void VarFunction_Run(object sender, FunctionBaseEventArgs e)
    {
      List<string> parts = Utils.GetTokens(e.Script);
      // With no tokens the keyword evaluates to the empty instance. Otherwise it evaluates to the
      // last assignment's result.
      Variable result = Variable.EmptyInstance;
      foreach (string item in parts)
      {
        string name = item;

        bool isGlobal = name.StartsWith("global ");
        if (isGlobal)
        {
          // Substring(6) drops the word "global", and TrimStart removes the space before the name.
          name = name.Substring(6).TrimStart();
        }
        int assign = name.IndexOf('=');

        // Covers both no '=' (-1) and a leading '=' (0). Const names are skipped here, so they are
        // never registered unassigned.
        if (assign <= 0)
        {
          // Variable declared but not assigned.
          if (!ParserFunction.FunctionExists(name, e.Script) && !m_Const)
          {
            // Make this variable persist. 
            ParserFunction.AddGlobalOrLocalVariable
              (name,
              new GetVarFunction(new Variable(Variable.VarType.UNDEFINED)),
              e.Script, false, alreadyParsed: true, isGlobal);
          }
          continue;
        }

        // Declared a new work variable using the var keyword and which is assigned a value.
        string varName = name.Substring(0, assign);
        // For "x=5", varName is "x" and the temporary script parses "5".
        ParsingScript workScript = e.Script.GetTempScript(name.Substring(assign + 1));
        result = new AssignFunction().Assign(workScript, varName, false, true, m_Const, e.Script, isGlobal);
      }
      e.Return = result;
    }
  }
}
