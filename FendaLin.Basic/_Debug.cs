/*
 * Sends debug output through the ICOMCallback given at construction. Print formats the text when
 * given arguments and always ends the line. Write sends an object's text only when it is not null,
 * and the If variants act only when their condition is true.
 */
using System;

namespace FendaLin.Basic
{
  public class _Debug
  {
    ICOMCallback comcallback_;

    internal _Debug(ICOMCallback comcallback)
    {
      comcallback_ = comcallback;
    }

    public void Clear()
    {
      comcallback_.DebugClear();
    }

    public void Print(String message)
    {
      comcallback_.DebugPrint(message);
      comcallback_.DebugPrintLine();
    }

    public void Print(string format, params Object[] args)
    {
      string message = string.Format(format, args);
      comcallback_.DebugPrint(message);
      comcallback_.DebugPrintLine();
    }

    public void Write(Object obj)
    {
      if (obj != null)
        comcallback_.DebugPrint(obj.ToString());
    }

    public void WriteIf(Boolean condition,
                        Object obj)
    {
      if (condition == true)
        Write(obj);
    }

    /// <summary>
    /// Ends the line even when obj is null, so WriteLine(null) still emits an empty line.
    /// </summary>
    public void WriteLine(Object obj)
    {
      Write(obj);
      comcallback_.DebugPrintLine();
    }

    public void WriteLineIf(Boolean condition, Object obj)
    {
      if (condition == true)
        WriteLine(obj);
    }
  }
}
