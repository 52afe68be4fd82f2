/*
 * Forwards calls on an interface proxy to a wrapped COM object through late-bound reflection.
 * CreateProxy builds the DispatchProxy and Initialize stores the factory, the wrapped object and
 * the type and vt values, so Initialize has to run before any interface member is called. Each
 * interface call reaches Invoke_, which answers a few parameterless object members itself and
 * sends everything else to CallMethod under a "[vt]"-prefixed name, as a property set or as a
 * method/property get. After the call, CallMethod asks the factory's callback for a stored
 * exception and rethrows it, and it passes failures through the factory before rethrowing.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace FendaLin.Basic
{
  public class DisposableProxy {}

  public class ComProxy : DispatchProxy {
    internal static object CreateProxy(NetFactory factory, IntPtr punk, Type type, int vt, IntPtr punkmacro) {
      // Create makes an object that implements type and routes every call to Invoke; Initialize
      // has to follow, because Invoke_ reads obj_ and vt_.
      ComProxy cp = Create(type, typeof(ComProxy)) as ComProxy;
      cp.Initialize(factory, punk, type, vt, punkmacro);
      return cp;
    }

    internal void Initialize(NetFactory factory, IntPtr punk, Type type, int vt, IntPtr punkmacro) {
      factory_ = factory;
      // The IUnknown pointer is wrapped here once, and CallMethod late-binds every later call
      // against this wrapper.
      obj_ = Marshal.GetObjectForIUnknown(punk);
      type_ = type;
      vt_ = vt;
      punkmacro_ = punkmacro;
    }

    internal object MacroObj() {
      // Wraps punkmacro_ again on every call, so nothing is cached.
      return Marshal.GetObjectForIUnknown(punkmacro_);
    }

    protected override object Invoke(MethodInfo targetMethod, object[] args) {
      object result = null;
      try
      {
        result = Invoke_(targetMethod.Name, args);
      }
      catch
      {
        throw;
      }
      return result;
    }

    private object Invoke_(string method, object[] args)
    {
      object result = null;

      bool handled = false;
      // Only zero-argument calls are answered locally, and the name match ignores case, so a
      // ToString overload with arguments still goes to the COM object.
      if (args.Length == 0)
      {
        switch (method.ToLowerInvariant())
        {
          case "gettype":
            result = type_;
            handled = true;
            break;
          case "gethashcode":
            result = this.GetHashCode();
            handled = true;
            break;
          case "tostring":
            result = ToString();
            handled = true;
            break;
        }
      }

      if (!handled)
      {
        if (method.StartsWith("set_"))
        {
          // With vt_ 3, "set_Name" becomes "[3]Name" and is sent as a property set.
          method = "[" + vt_.ToString() + "]" + method.Substring(4);
          CallMethod(obj_, method, true, args);
        }
        else
        {
          if (method.StartsWith("get_"))
          {
            method = method.Substring(4);
          }
          method = "[" + vt_.ToString() + "]" + method;
          result = CallMethod(obj_, method, false, args);
          if (result != null)
          {
            INetBox val = result as INetBox;
            // A boxed result is unwrapped, so callers get the raw value and not the INetBox.
            result = val == null ? result : val.GetValueRaw();
          }
        }
      }
      return result;
    }
    
    private object CallMethod(object obj, string method, bool isset, object[] args)
    {
      BindingFlags flags;
      ParameterModifier[] modifiers = null;
      if (isset)
      {
        flags = BindingFlags.SetProperty;
      }
      else
      {
        flags = BindingFlags.InvokeMethod | BindingFlags.GetProperty;
        if (args.Length > 0) // mark all parms as byref to ensure values get propagated
        {
          ParameterModifier pmod = new ParameterModifier(args.Length);
          for (int i = 0; i < args.Length; i++)
            pmod[i] = true;
          modifiers = new ParameterModifier[1];
          modifiers[0] = pmod;
        }
      }
      flags |= BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;

      Type sender = obj.GetType();
      try
      {
        object result = sender.InvokeMember(method, flags, null, obj, args, modifiers, null, null);
        // If this was an event VBCore might have stored an exception on itself
        INetBox neterr = null;
        factory_.GetComCallback().TakeProxyException(ref neterr);
        if (neterr != null)
          throw neterr.GetValue() as Exception;
        return result;
      } catch(Exception ex) {
        bool orig = false;
        // ThrowTerminatedException sees the outer exception and each inner one. With no inner
        // exception, the loop breaks and throw; rethrows the original. Otherwise the innermost
        // exception is thrown: for a TargetInvocationException that wraps a COMException, the
        // COMException is thrown.
        while (true) {
          factory_.ThrowTerminatedException(ex);
          if (ex.InnerException == null) {
            // Rethrow innermost exception if exhausted
            if (orig)
              throw ex;
            break;
          }
          ex = ex.InnerException;
          orig = true;
        }
        throw;
      }
    }

    #region Private
    private NetFactory factory_;
    private object obj_;
    private Type type_;
    private int vt_;
    private IntPtr punkmacro_;
    #endregion
  }
}
