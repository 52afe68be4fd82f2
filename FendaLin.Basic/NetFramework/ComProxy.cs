/*
 * Exposes a COM object as a transparent proxy of a chosen managed type, so that calls on the proxy
 * become late-bound calls on the COM object. Every call arrives at Invoke as a method-call message
 * and goes to Invoke_, which answers GetType, GetHashCode and ToString itself and turns property
 * accessors and methods into member names prefixed with "[vt_]". CallMethod runs the call through
 * reflection, then asks the factory's callback for an exception raised during the call. Initialize
 * must have run before any call, because Invoke_ reads obj_ and vt_.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace FendaLin.Basic
{
	public class ComProxy : RealProxy
	{
		/// <summary>
		/// Callers get the transparent proxy, not the ComProxy, and cast it to the type passed in.
		/// </summary>
		internal static object CreateProxy(NetFactory factory, IntPtr punk, Type type, int vt, IntPtr punkmacro)
		{
			return new ComProxy(factory, punk, type, vt, punkmacro).GetTransparentProxy();
		}

		internal ComProxy(NetFactory factory, IntPtr punk, Type type, int vt, IntPtr punkmacro) : base(type)
		{
			this.Initialize(factory, punk, type, vt, punkmacro);
		}

		internal void Initialize(NetFactory factory, IntPtr punk, Type type, int vt, IntPtr punkmacro)
		{
			this.factory_ = factory;
			// Marshal.GetObjectForIUnknown gives a runtime callable wrapper for the COM pointer,
			// so later calls can bind through reflection.
			this.obj_ = Marshal.GetObjectForIUnknown(punk);
			this.type_ = type;
			this.vt_ = vt;
			this.punkmacro_ = punkmacro;
		}

		internal object MacroObj()
		{
			return Marshal.GetObjectForIUnknown(this.punkmacro_);
		}

		/// <summary>
		/// Non-call messages throw here. Failures are returned inside a ReturnMessage so that the
		/// proxy rethrows them in the caller. Args goes back as the out arguments, so by-ref
		/// changes made during the call reach the caller.
		/// </summary>
		public override IMessage Invoke(IMessage msg)
		{
			IMethodCallMessage methodCallMessage = msg as IMethodCallMessage;
			if (methodCallMessage == null)
			{
				throw new NotImplementedException();
			}
			object ret = null;
			try
			{
				ret = this.Invoke_(methodCallMessage.MethodName, methodCallMessage.Args);
			}
			catch (Exception e)
			{
				return new ReturnMessage(e, methodCallMessage);
			}
			return new ReturnMessage(ret, methodCallMessage.Args, methodCallMessage.Args.Length, null, methodCallMessage);
		}

		/// <summary>
		/// For example, with vt_ 3, "set_Name" becomes "[3]Name" and is called as a property set.
		/// "get_Name" and "Name" both become "[3]Name" and are called as a method or property get.
		/// </summary>
		private object Invoke_(string method, object[] args)
		{
			object ret = null;
			bool quickret = false;
			// Only parameterless calls are answered locally, matched case-insensitively. GetType
			// reports the type given at creation, not the COM object's type.
			if (args.Length == 0)
			{
				string text = method.ToLowerInvariant();
				if (text != null)
				{
					if (!(text == "gettype"))
					{
						if (!(text == "gethashcode"))
						{
							if (text == "tostring")
							{
								ret = this.ToString();
								quickret = true;
							}
						}
						else
						{
							ret = this.GetHashCode();
							quickret = true;
						}
					}
					else
					{
						ret = this.type_;
						quickret = true;
					}
				}
			}
			if (quickret)
			{
				return ret;
			}
			// The setter result is dropped, so set_ calls return null.
			if (method.StartsWith("set_"))
			{
				method = "[" + this.vt_.ToString() + "]" + method.Substring(4);
				this.CallMethod(this.obj_, method, true, args);
			}
			else
			{
				if (method.StartsWith("get_"))
				{
					method = method.Substring(4);
				}
				method = "[" + this.vt_.ToString() + "]" + method;
				ret = this.CallMethod(this.obj_, method, false, args);
				if (ret != null)
				{
					INetBox netBox = ret as INetBox;
					// An INetBox result is unwrapped to its raw value before returning.
					ret = ((netBox == null) ? ret : netBox.GetValueRaw());
				}
			}
			return ret;
		}

		private object CallMethod(object obj, string method, bool isset, object[] args)
		{
			BindingFlags bindingFlags = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public;
			ParameterModifier[] modifiers = null;
			if (isset)
			{
				bindingFlags |= BindingFlags.SetProperty;
			}
			else
			{
				bindingFlags |= (BindingFlags.InvokeMethod | BindingFlags.GetProperty);
				if (args.Length > 0)
				{
					// Every argument is marked by-ref so that the COM binder can write changed
					// values back into args, which Invoke returns as out arguments.
					ParameterModifier parameterModifier = new ParameterModifier(args.Length);
					for (int i = 0; i < args.Length; i++)
					{
						parameterModifier[i] = true;
					}
					modifiers = new ParameterModifier[1];
					modifiers[0] = parameterModifier;
				}
			}
			Type type = obj.GetType();
			try
			{
				// A call that succeeds can still carry an exception from the callback. It is
				// thrown here and handled by the catch below.
				object result = type.InvokeMember(method, bindingFlags, null, obj, args, modifiers, (CultureInfo)null, null);
				INetBox netBox = null;
				this.factory_.GetComCallback().TakeProxyException(ref netBox);
				if (netBox != null)
				{
					throw netBox.GetValue() as Exception;
				}
				return result;
			}
			catch (Exception ex)
			{
				// Each exception in the InnerException chain is offered to
				// ThrowTerminatedException. If the chain had wrappers, the innermost exception is
				// thrown. Otherwise the original is rethrown with its stack trace intact.
				bool flag = false;
				while (true)
				{
					this.factory_.ThrowTerminatedException(ex);
					if (ex.InnerException == null)
					{
						break;
					}
					ex = ex.InnerException;
					flag = true;
				}
				if (flag)
				{
					throw ex;
				}
				throw;
			}
		}

		private NetFactory factory_;

		private object obj_;

		private Type type_;

		/// <summary>
		/// vt_ is the number placed in brackets before every member name sent to the COM object.
		/// </summary>
		private int vt_;

		private IntPtr punkmacro_;
	}
}
