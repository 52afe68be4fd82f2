using System;
using System.Diagnostics;

namespace FendaLin.Basic
{
  /// <summary>
  /// The factory's side of a compiled project: InitializeDll hands it over and the project's
  /// auxiliary module calls it late bound, so its members are public.
  /// </summary>
  internal class _Callback : _ICallback
  {
    NetFactory factory_;

    internal _Callback(NetFactory factory)
    {
      factory_ = factory;
    }

    public object CreateModuleInfo(int ModuleNumber, string MacroName, int HiddenLines, int[] LineStarts, int[] VbLineStarts, int[] VBLookup)
    {
      return new _ModuleInfo(ModuleNumber, MacroName, HiddenLines, LineStarts, VbLineStarts, VBLookup);
    }

    public object[] Extensions
    {
      get { return factory_.Extensions; }
    }

    /// <summary>
    /// The macro line of the frame Depth levels up, or "" when that frame is not in a macro.
    /// </summary>
    public string CallersLine(StackTrace st, int Depth)
    {
      _MappedLocation ml = NetDllName.TranslateLocation(st.GetFrame(Depth));
      return ml == null ? "" : ml._Line.ToString();
    }

    public string CallersSymbol(StackTrace st, int Depth)
    {
      StackFrame sf = st.GetFrame(Depth);
      _MappedLocation ml = NetDllName.TranslateLocation(sf);
      return ml == null ? "" : ml._MacroName + "." + sf.GetMethod().Name;
    }
  }
}
