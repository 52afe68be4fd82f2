using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading;
using FendaLin.Basic.VBNET;

namespace FendaLin.Basic
{
  /// <summary>
  /// Wraps a script callback as a CLR delegate whose calls are marshalled back to the thread that
  /// created this wrapper.
  /// </summary>
  internal class _DelegateWrapper {
    public _DelegateWrapper(NetFactory factory, _DelegateTarget dt, object eventobj) {
      factory_ = factory;
      comdelegate_ = dt.ComDelegate;
      isanevent_ = eventobj != null;
      // Calls from any other thread are queued to this thread instead of running directly.
      threadid_ = Thread.CurrentThread.ManagedThreadId;
      delegate_ = CreateDynamicDelegate(dt.HandlerType, dt.MethodInfo);
      Marshal.AddRef(comdelegate_); // stays alive while delegate is called and while event is still active
    }

    public void AddRemoveHandler(EventInfo ei, object target, bool add) {
      try {
        if (add)
          ei.AddEventHandler(target, delegate_);
        else
          ei.RemoveEventHandler(target, delegate_);
      } catch(Exception ex) {
        // Without an inner exception there is nothing to unwrap, so the original is rethrown with
        // its stack.
        if (ex.InnerException == null)
          throw;
        ex = ex.InnerException;
        FileNotFoundException fnf = ex as FileNotFoundException;
        AssemblyName an = Assembly.GetExecutingAssembly().GetName();
        // A load failure naming this assembly means the event source's domain cannot load it, so a
        // clearer message is thrown.
        if (fnf != null && fnf.Message.Contains(an.FullName))
          ex = new Exception("WWB.NET support not available in event source's AppDomain. "+ei.Name);
        throw ex;
      }
    }

    public void Disconnect() {
      // Guarded so a second Disconnect does not release the COM reference twice.
      if (comdelegate_ != IntPtr.Zero) {
        Marshal.Release(comdelegate_);
        comdelegate_ = IntPtr.Zero;
        delegate_ = null;
      }
    }

    public Delegate CreateLinqDelegate() {
      return null;
    }

    /// <summary>
    /// Builds a method matching the handler signature that packs its arguments into an object
    /// array, calls Invoke, then copies values back into ref parameters.
    /// </summary>
    public Delegate CreateDynamicDelegate(Type handlertype_, MethodInfo methodinfo_) {
      Type resulttype = methodinfo_.ReturnType;
      ParameterInfo[] parminfos = methodinfo_.GetParameters();
      // Slot 0 holds the wrapper instance the delegate is bound to, so a handler with two
      // parameters gets a three-entry array.
      Type[] methodargs = new Type[parminfos.Length + 1];
      methodargs[0] = typeof(_DelegateWrapper);
      for (int i = 1; i <= parminfos.Length; i++)
        methodargs[i] = parminfos[i - 1].ParameterType;
      DynamicMethod dynamic = new DynamicMethod("Invoke{DynamicMethod}", resulttype, methodargs, typeof(_DelegateWrapper));
      ILGenerator ilg = dynamic.GetILGenerator();
      LocalBuilder argsarr = ilg.DeclareLocal(typeof(object));

      // Load the method args into an array
      ilg.Emit(OpCodes.Ldarg_0);                  // Load our "this" into the stack
      ilg.Emit(OpCodes.Ldc_I4, parminfos.Length); // push a number to indicate the length of the array
      ilg.Emit(OpCodes.Newarr, typeof(object));   // create the array of objects
      ilg.Emit(OpCodes.Stloc, argsarr);           // pop the array into local variable
      for (int i = 0; i < parminfos.Length; i++) { // go through parameter array
        // Load array item
        ilg.Emit(OpCodes.Ldloc, argsarr); // load the object array
        ilg.Emit(OpCodes.Ldc_I4, i);      // the index to load into
        ilg.Emit(OpCodes.Ldarg, i + 1);   // the arg to load
        Type pt = parminfos[i].ParameterType;
        // Ref parameters are dereferenced so the script sees the value, not the address.
        if (pt.IsByRef) { // dereference byref parms
          pt = pt.GetElementType();
          ilg.Emit(OpCodes.Ldobj, pt);
        }
        if (pt.IsValueType) // box value types
          ilg.Emit(OpCodes.Box, pt);
        ilg.Emit(OpCodes.Stelem_Ref); // insert result into array
      }

      // call our DynamicInvoke method
      ilg.Emit(OpCodes.Ldloc, argsarr);
      // Invoke always returns object, so the result is popped, unboxed or cast below to fit the
      // handler's return type.
      ilg.Emit(OpCodes.Callvirt, s_DynamicInvokeMethodInfo);

      // return result
      if (resulttype == typeof(void)) // if this method returns a void, pop the result
        ilg.Emit(OpCodes.Pop);
      else if (resulttype.IsValueType) // if the result is a value type, unbox the result
        ilg.Emit(OpCodes.Unbox_Any, resulttype);
      else // otherwise, cast the result (usually a no-op)
        ilg.Emit(OpCodes.Castclass, resulttype);

      // Update ref parms if any
      for (int i = 0; i < parminfos.Length; i++) { // go through parameter array
        Type argtype = parminfos[i].ParameterType;
        // Values the script wrote into the array are stored back through the ref pointers.
        if (argtype.IsByRef) {
          ilg.Emit(OpCodes.Ldarg, i+1);
          ilg.Emit(OpCodes.Ldloc, argsarr);
          ilg.Emit(OpCodes.Ldc_I4, i);
          ilg.Emit(OpCodes.Ldelem_Ref);

          // Convert boxed value to argtype and assign
          argtype = argtype.GetElementType();
          if (argtype.IsValueType)
            ilg.Emit(OpCodes.Unbox_Any, argtype);
          ilg.Emit(OpCodes.Stobj, argtype);
        }
      }

      // do it
      ilg.Emit(OpCodes.Ret);

      // Binding to this wrapper fills argument 0, so the delegate's signature equals the handler
      // type.
      return dynamic.CreateDelegate(handlertype_,this);
    }

    public Delegate GetDelegate() {
      return delegate_;
    }

    /// <summary>
    /// Same-thread calls run at once; cross-thread events are queued and return null without
    /// waiting.
    /// </summary>
    public object Invoke(object[] Args) {
      if (Thread.CurrentThread.ManagedThreadId == threadid_)
        return InvokeImpl(Args);

      if (isanevent_) {
        factory_.EnqueueEvent(threadid_, this, Args, null, null);
        return null;
      }

      using (EventWaitHandle e1 = new EventWaitHandle(false, EventResetMode.ManualReset))
      using (EventWaitHandle e2 = new EventWaitHandle(false, EventResetMode.ManualReset)) {
        _PendingEvent pe = factory_.EnqueueEvent(threadid_, this, Args, e1, e2);

        // If the queued call has not started within one second it is discarded and the caller
        // stops waiting; a call that has started is waited for until it completes.
        if (!e1.WaitOne(1000)) // allow caller to abort pending
          pe.Abort();

        if (!pe.Aborted)
          e2.WaitOne();

        return pe.InvokeCompleted(Args);  
      }
    }

    public object InvokeImpl(object[] Args) {
      try {
        INetBox[] varr = null;
        if (Args != null) {
          varr = new INetBox[Args.Length];
          for (int i = 0; i < Args.Length; i++)
            varr[i] = new NetBox(factory_,Args[i]);
        }
        INetBox nbex = null;
        INetBox nbresult = factory_.GetComCallback().ComDelegateInvoke(
          comdelegate_,isanevent_,ref varr,ref nbex);
        // An exception raised by the script is rethrown here as a .NET exception.
        if (nbex != null)
          throw (Exception)NetBox.Value(nbex);
        // Copies values back so ref parameters reach the caller.
        if (Args != null)
          for (int i = 0; i < Args.Length; i++)
            Args[i] = NetBox.Value(varr[i]);
        object result = NetBox.Value(nbresult);
        // If there are multiple assemblies managing the same VBHost, we need to get the value out
        // otherwise we end up embedding NetBox in NetBoxes
        INetBox val = result as INetBox;       
        return val == null ? result : NetBox.Value(val);
      } catch(COMException ex) {
        // Ignore exceptions in event handler due to backup calls to
        // event when container objects get disconnected
        if (!isanevent_ && ex.ErrorCode != NetFactory.VBAIsDead)
          throw;
      } catch(Exception) {
        // Ignore exceptions in event handlers too
        if (!isanevent_)
          throw;
      }
      // Reached only when an exception was swallowed, so callers get null.
      return null;
    }

    #region Private
    static readonly MethodInfo s_DynamicInvokeMethodInfo = typeof(_DelegateWrapper).GetMethod("Invoke");
    private NetFactory factory_;
    private IntPtr comdelegate_; // native delegate memory address to clean up later
    private bool isanevent_;     // distinguish between events and delegates
    private Delegate delegate_;  // static CLR delegate so we can cache it
    private int threadid_;
    #endregion
  }
}
