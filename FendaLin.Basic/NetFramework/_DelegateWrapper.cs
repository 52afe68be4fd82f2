/*
 * Connects a COM-side delegate pointer to a .NET event or delegate. The constructor builds a
 * managed delegate of the handler type whose body packs its arguments into an object array and
 * calls Invoke. Invoke runs the call at once on the thread that created the wrapper. On other
 * threads it queues the call to that thread through the factory, waiting for it only when the
 * wrapper does not serve an event. InvokeImpl wraps each argument in a NetBox, calls the COM
 * delegate through the factory's callback, copies changed arguments back and unwraps the return
 * value. The COM reference taken in the constructor is held until Disconnect releases it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Threading;
using FendaLin.Basic.VBNET;

namespace FendaLin.Basic
{
	internal class _DelegateWrapper
	{
		/// <summary>
		/// A non-null eventobj marks the wrapper as serving an event. A source outside this
		/// AppDomain gets its delegate from _DelegateRemoteTarget, and a local one gets a
		/// DynamicMethod delegate. The AddRef is balanced by Disconnect.
		/// </summary>
		public _DelegateWrapper(NetFactory factory, _DelegateTarget dt, object eventobj)
		{
			this.factory_ = factory;
			this.comdelegate_ = dt.ComDelegate;
			this.isanevent_ = (eventobj != null);
			this.threadid_ = Thread.CurrentThread.ManagedThreadId;
			if (RemotingServices.IsObjectOutOfAppDomain(eventobj))
			{
				this.delegate_ = _DelegateRemoteTarget.CreateGenericDelegate(this, dt.HandlerType, dt.MethodInfo);
			}
			else
			{
				this.delegate_ = this.CreateDynamicDelegate(dt.HandlerType, dt.MethodInfo);
			}
			Marshal.AddRef(this.comdelegate_);
		}

		public void AddRemoveHandler(EventInfo ei, object target, bool add)
		{
			try
			{
				if (add)
				{
					ei.AddEventHandler(target, this.delegate_);
				}
				else
				{
					ei.RemoveEventHandler(target, this.delegate_);
				}
			}
			catch (Exception ex)
			{
				// An exception without an inner exception is rethrown as is. Otherwise the inner
				// one is thrown. A FileNotFoundException naming this assembly is replaced by a
				// readable message.
				if (ex.InnerException == null)
				{
					throw;
				}
				ex = ex.InnerException;
				FileNotFoundException ex2 = ex as FileNotFoundException;
				AssemblyName name = Assembly.GetExecutingAssembly().GetName();
				if (ex2 != null && ex2.Message.Contains(name.FullName))
				{
					ex = new Exception("WWB.NET support not available in event source's AppDomain. " + ei.Name);
				}
				throw ex;
			}
		}

		public void Disconnect()
		{
			// Zeroing the pointer makes a second Disconnect do nothing.
			if (this.comdelegate_ != IntPtr.Zero)
			{
				Marshal.Release(this.comdelegate_);
				this.comdelegate_ = IntPtr.Zero;
				this.delegate_ = null;
			}
		}

		public Delegate CreateLinqDelegate()
		{
			return null;
		}

		/// <summary>
		/// The emitted method's first parameter is bound to this by CreateDelegate, so the delegate
		/// matches the handler signature. For example, with (object s, ref int n) returning void,
		/// the body builds object[2]{s, box(n)}, calls Invoke, pops its result, then stores the
		/// unboxed element 1 back into n.
		/// </summary>
		public Delegate CreateDynamicDelegate(Type handlertype_, MethodInfo methodinfo_)
		{
			Type return_type = methodinfo_.ReturnType;
			ParameterInfo[] parameter_info = methodinfo_.GetParameters();
			Type[] array = new Type[parameter_info.Length + 1];
			array[0] = typeof(_DelegateWrapper);
			for (int i = 1; i <= parameter_info.Length; i++)
			{
				array[i] = parameter_info[i - 1].ParameterType;
			}
			DynamicMethod dynamicMethod = new DynamicMethod("Invoke{DynamicMethod}", return_type, array, typeof(_DelegateWrapper));
			ILGenerator iLGenerator = dynamicMethod.GetILGenerator();
			LocalBuilder local = iLGenerator.DeclareLocal(typeof(object));
			iLGenerator.Emit(OpCodes.Ldarg_0);
			iLGenerator.Emit(OpCodes.Ldc_I4, parameter_info.Length);
			iLGenerator.Emit(OpCodes.Newarr, typeof(object));
			iLGenerator.Emit(OpCodes.Stloc, local);
			for (int j = 0; j < parameter_info.Length; j++)
			{
				iLGenerator.Emit(OpCodes.Ldloc, local);
				iLGenerator.Emit(OpCodes.Ldc_I4, j);
				iLGenerator.Emit(OpCodes.Ldarg, j + 1);
				Type type = parameter_info[j].ParameterType;
				// For a by-ref parameter, the value it points to is loaded, then boxed if it is a
				// value type.
				if (type.IsByRef)
				{
					type = type.GetElementType();
					iLGenerator.Emit(OpCodes.Ldobj, type);
				}
				if (type.IsValueType)
				{
					iLGenerator.Emit(OpCodes.Box, type);
				}
				iLGenerator.Emit(OpCodes.Stelem_Ref);
			}
			iLGenerator.Emit(OpCodes.Ldloc, local);
			iLGenerator.Emit(OpCodes.Callvirt, _DelegateWrapper.s_DynamicInvokeMethodInfo);
			// A void handler discards Invoke's result. A value type result is unboxed, and a
			// reference result is cast to the return type.
			if (return_type == typeof(void))
			{
				iLGenerator.Emit(OpCodes.Pop);
			}
			else if (return_type.IsValueType)
			{
				iLGenerator.Emit(OpCodes.Unbox_Any, return_type);
			}
			else
			{
				iLGenerator.Emit(OpCodes.Castclass, return_type);
			}
			// By-ref parameters are written back from the array after Invoke, so changes made by
			// the COM side reach the event's caller.
			for (int k = 0; k < parameter_info.Length; k++)
			{
				Type type2 = parameter_info[k].ParameterType;
				if (type2.IsByRef)
				{
					iLGenerator.Emit(OpCodes.Ldarg, k + 1);
					iLGenerator.Emit(OpCodes.Ldloc, local);
					iLGenerator.Emit(OpCodes.Ldc_I4, k);
					iLGenerator.Emit(OpCodes.Ldelem_Ref);
					type2 = type2.GetElementType();
					if (type2.IsValueType)
					{
						iLGenerator.Emit(OpCodes.Unbox_Any, type2);
					}
					iLGenerator.Emit(OpCodes.Stobj, type2);
				}
			}
			iLGenerator.Emit(OpCodes.Ret);
			return dynamicMethod.CreateDelegate(handlertype_, this);
		}

		public Delegate GetDelegate()
		{
			return this.delegate_;
		}

		public object Invoke(object[] Args)
		{
			if (Thread.CurrentThread.ManagedThreadId == this.threadid_)
			{
				return this.InvokeImpl(Args);
			}
			// Events raised from another thread are queued without wait handles and return null
			// immediately.
			if (this.isanevent_)
			{
				this.factory_.EnqueueEvent(this.threadid_, this, Args, null, null);
				return null;
			}
			object result;
			using (EventWaitHandle eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset))
			{
				using (EventWaitHandle eventWaitHandle2 = new EventWaitHandle(false, EventResetMode.ManualReset))
				{
					_PendingEvent pendingEvent = this.factory_.EnqueueEvent(this.threadid_, this, Args, eventWaitHandle, eventWaitHandle2);
					// If the owning thread has not taken the call within 1000 ms, the pending call
					// is discarded and the caller stops waiting.
					if (!eventWaitHandle.WaitOne(1000))
					{
						pendingEvent.Abort();
					}
					// Once the owning thread has taken the call, the second handle is waited on
					// with no time limit. InvokeCompleted then supplies the result for Args.
					if (!pendingEvent.Aborted)
					{
						eventWaitHandle2.WaitOne();
					}
					result = pendingEvent.InvokeCompleted(Args);
				}
			}
			return result;
		}

		public object InvokeImpl(object[] Args)
		{
			try
			{
				INetBox[] array = null;
				if (Args != null)
				{
					array = new INetBox[Args.Length];
					for (int i = 0; i < Args.Length; i++)
					{
						array[i] = new NetBox(this.factory_, Args[i]);
					}
				}
				INetBox netBox = null;
				// The callback may replace the boxed arguments through array and reports a raised
				// exception through netBox.
				INetBox returnValue = this.factory_.GetComCallback().ComDelegateInvoke(this.comdelegate_, this.isanevent_, ref array, ref netBox);
				if (netBox != null)
				{
					throw (Exception)NetBox.Value(netBox);
				}
				if (Args != null)
				{
					for (int j = 0; j < Args.Length; j++)
					{
						// Copying back into Args lets the emitted delegate or the queued call see
						// by-ref updates.
						Args[j] = NetBox.Value(array[j]);
					}
				}
				object obj = NetBox.Value(returnValue);
				// A return value can be boxed twice, so one more level is unwrapped.
				INetBox netBox2 = obj as INetBox;
				if (netBox2 != null)
				{
					return NetBox.Value(netBox2);
				}
				return obj;
			}
			catch (COMException ex)
			{
				// Events swallow every COM failure. Delegates swallow one only when its ErrorCode
				// equals NetFactory.VBAIsDead, and then return null.
				if (!this.isanevent_ && ex.ErrorCode != NetFactory.VBAIsDead)
				{
					throw;
				}
			}
			catch (Exception)
			{
				if (this.isanevent_)
				{
					return null;
				}
				throw;
			}
			return null;
		}

		/// <summary>
		/// The method is looked up by name, so this needs a single public method named Invoke.
		/// </summary>
		private static readonly MethodInfo s_DynamicInvokeMethodInfo = typeof(_DelegateWrapper).GetMethod("Invoke");

		private NetFactory factory_;

		private IntPtr comdelegate_;

		private bool isanevent_;

		private Delegate delegate_;

		/// <summary>
		/// threadid_ is the thread that built the wrapper, and calls are run on it.
		/// </summary>
		private int threadid_;
	}
}
