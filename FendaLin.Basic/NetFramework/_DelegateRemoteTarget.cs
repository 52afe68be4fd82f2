/*
 * Builds delegates of a caller-chosen handler type whose calls are routed into a _DelegateWrapper
 * through small MarshalByRefObject adapter classes, which box each call's arguments into an object
 * array. CreateGenericDelegate reads a method's return type and parameters and picks one adapter
 * definition from the 49-slot s_targetTypes table, split into a by-value band, a last-ref band and
 * an all-ref band of up to 16 parameters each. It closes that definition over the parameter types
 * and caches the closed type under a signature key. It then builds an adapter around the supplied
 * object and binds handlertype to the adapter's Invoke. After the wrapper returns, by-ref
 * parameters are refreshed from the same array slots, so values the wrapper writes there flow back
 * to the caller.
 */
using System;
using System.Security.Permissions;
using System.Reflection;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace FendaLin.Basic
{
	/// <summary>
	/// Holds the adapter classes and two static tables that every call of CreateGenericDelegate
	/// shares.
	/// </summary>
	internal static class _DelegateRemoteTarget
	{
		/// <summary>
		/// Base of every adapter. Because it derives from MarshalByRefObject, an adapter reached
		/// from another AppDomain is called through a proxy and runs in the domain where it was
		/// created, rather than being copied there by serialization.
		/// </summary>
		internal class _RemoteTarget : MarshalByRefObject
		{
			/// <summary>
			/// Holds the wrapper that each Invoke forwards to. Only this constructor assigns it,
			/// and subclasses read it directly.
			/// </summary>
			protected _DelegateWrapper dw_;
			/// <summary>
			/// CreateGenericDelegate reaches this through a subclass constructor via
			/// Activator.CreateInstance, passing its target argument as dw. A null is stored as is
			/// and makes the first Invoke throw NullReferenceException.
			/// </summary>
			public _RemoteTarget(_DelegateWrapper dw) { dw_ = dw; }
		}
		/// <summary>
		/// Void handler with no parameters; it sits at index 0 of s_targetTypes.
		/// </summary>
		internal class _RemoteTargetV : _RemoteTarget
		{
			public _RemoteTargetV(_DelegateWrapper dw) : base(dw) {}
			/// <summary>
			/// Used when the handler method has no parameters and returns void.
			/// CreateGenericDelegate uses this non-generic class as is, without MakeGenericType.
			/// </summary>
			public void Invoke()
			{
				// An empty array still goes to the wrapper, so for this class the wrapper receives
				// a non-null argument list of length 0.
				object[] args = new object[]{};
				dw_.Invoke(args);
			}
		}
		/// <summary>
		/// From here on, the class with n type parameters serves a void method of n by-value
		/// parameters. Each argument lands in the slot matching its position, so Arg1 is args[0].
		/// </summary>
		internal class _RemoteTargetV<T1> : _RemoteTarget
		{
			public _RemoteTargetV(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1)
			{
				// Value-type arguments are boxed into the array. Reference-type parameters are
				// usually typed object here, because CreateGenericDelegate closes by-value
				// reference types over System.Object.
				object[] args = new object[]{Arg1};
				// Changes the wrapper makes to args are dropped, since none of these parameters is
				// by reference.
				dw_.Invoke(args);
			}
		}
		internal class _RemoteTargetV<T1, T2> : _RemoteTarget
		{
			public _RemoteTargetV(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2)
			{
				// Two arguments make a two-slot array; the wrapper sees Arg1 at index 0 and Arg2
				// at index 1.
				object[] args = new object[]{Arg1, Arg2};
				dw_.Invoke(args);
			}
		}
		internal class _RemoteTargetV<T1, T2, T3> : _RemoteTarget
		{
			public _RemoteTargetV(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3};
				dw_.Invoke(args);
			}
		}
		internal class _RemoteTargetV<T1, T2, T3, T4> : _RemoteTarget
		{
			public _RemoteTargetV(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4};
				dw_.Invoke(args);
			}
		}
		internal class _RemoteTargetV<T1, T2, T3, T4, T5> : _RemoteTarget
		{
			public _RemoteTargetV(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5};
				dw_.Invoke(args);
			}
		}
		internal class _RemoteTargetV<T1, T2, T3, T4, T5, T6> : _RemoteTarget
		{
			public _RemoteTargetV(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6};
				dw_.Invoke(args);
			}
		}
		internal class _RemoteTargetV<T1, T2, T3, T4, T5, T6, T7> : _RemoteTarget
		{
			public _RemoteTargetV(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7};
				dw_.Invoke(args);
			}
		}
		internal class _RemoteTargetV<T1, T2, T3, T4, T5, T6, T7, T8> : _RemoteTarget
		{
			public _RemoteTargetV(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, T8 Arg8)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8};
				dw_.Invoke(args);
			}
		}
		internal class _RemoteTargetV<T1, T2, T3, T4, T5, T6, T7, T8, T9> : _RemoteTarget
		{
			public _RemoteTargetV(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, T8 Arg8, T9 Arg9)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9};
				dw_.Invoke(args);
			}
		}
		internal class _RemoteTargetV<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> : _RemoteTarget
		{
			public _RemoteTargetV(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, T8 Arg8, T9 Arg9, T10 Arg10)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10};
				dw_.Invoke(args);
			}
		}
		internal class _RemoteTargetV<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> : _RemoteTarget
		{
			public _RemoteTargetV(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, T8 Arg8, T9 Arg9, T10 Arg10, T11 Arg11)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11};
				dw_.Invoke(args);
			}
		}
		internal class _RemoteTargetV<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12> : _RemoteTarget
		{
			public _RemoteTargetV(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, T8 Arg8, T9 Arg9, T10 Arg10, T11 Arg11, T12 Arg12)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12};
				dw_.Invoke(args);
			}
		}
		internal class _RemoteTargetV<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13> : _RemoteTarget
		{
			public _RemoteTargetV(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, T8 Arg8, T9 Arg9, T10 Arg10, T11 Arg11, T12 Arg12, T13 Arg13)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13};
				dw_.Invoke(args);
			}
		}
		internal class _RemoteTargetV<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14> : _RemoteTarget
		{
			public _RemoteTargetV(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, T8 Arg8, T9 Arg9, T10 Arg10, T11 Arg11, T12 Arg12, T13 Arg13, T14 Arg14)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14};
				dw_.Invoke(args);
			}
		}
		internal class _RemoteTargetV<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15> : _RemoteTarget
		{
			public _RemoteTargetV(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, T8 Arg8, T9 Arg9, T10 Arg10, T11 Arg11, T12 Arg12, T13 Arg13, T14 Arg14, T15 Arg15)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15};
				dw_.Invoke(args);
			}
		}
		/// <summary>
		/// The 16-parameter form is the widest of this band. A method with more parameters exceeds
		/// maxparamcount and gets no adapter.
		/// </summary>
		internal class _RemoteTargetV<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16> : _RemoteTarget
		{
			public _RemoteTargetV(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, T8 Arg8, T9 Arg9, T10 Arg10, T11 Arg11, T12 Arg12, T13 Arg13, T14 Arg14, T15 Arg15, T16 Arg16)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15, Arg16};
				dw_.Invoke(args);
			}
		}
		/// <summary>
		/// Void handlers whose last parameter alone is by reference; the earlier parameters are by
		/// value. The arity n sits at index n + 16 of s_targetTypes.
		/// </summary>
		internal class _RemoteTargetR<T1> : _RemoteTarget
		{
			public _RemoteTargetR(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(ref T1 Arg1)
			{
				object[] args = new object[]{Arg1};
				dw_.Invoke(args);
				// The cast unboxes whatever the wrapper left in slot 0. A null there throws
				// NullReferenceException when T1 is a value type, and a value of another type
				// throws InvalidCastException; either way the wrapper has already run.
				Arg1 = (T1)args[0];
			}
		}
		internal class _RemoteTargetR<T1, T2> : _RemoteTarget
		{
			public _RemoteTargetR(_DelegateWrapper dw) : base(dw) {}
			/// <summary>
			/// Arg1 goes in by value, so only the final slot, args[1], is copied back, even if the
			/// wrapper replaced args[0].
			/// </summary>
			public void Invoke(T1 Arg1, ref T2 Arg2)
			{
				object[] args = new object[]{Arg1, Arg2};
				dw_.Invoke(args);
				Arg2 = (T2)args[1];
			}
		}
		internal class _RemoteTargetR<T1, T2, T3> : _RemoteTarget
		{
			public _RemoteTargetR(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, ref T3 Arg3)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3};
				dw_.Invoke(args);
				Arg3 = (T3)args[2];
			}
		}
		internal class _RemoteTargetR<T1, T2, T3, T4> : _RemoteTarget
		{
			public _RemoteTargetR(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, ref T4 Arg4)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4};
				dw_.Invoke(args);
				Arg4 = (T4)args[3];
			}
		}
		internal class _RemoteTargetR<T1, T2, T3, T4, T5> : _RemoteTarget
		{
			public _RemoteTargetR(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, ref T5 Arg5)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5};
				dw_.Invoke(args);
				// The copy-back index is always the parameter count minus one, here args[4] for
				// five parameters.
				Arg5 = (T5)args[4];
			}
		}
		internal class _RemoteTargetR<T1, T2, T3, T4, T5, T6> : _RemoteTarget
		{
			public _RemoteTargetR(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, ref T6 Arg6)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6};
				dw_.Invoke(args);
				Arg6 = (T6)args[5];
			}
		}
		internal class _RemoteTargetR<T1, T2, T3, T4, T5, T6, T7> : _RemoteTarget
		{
			public _RemoteTargetR(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, ref T7 Arg7)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7};
				dw_.Invoke(args);
				Arg7 = (T7)args[6];
			}
		}
		internal class _RemoteTargetR<T1, T2, T3, T4, T5, T6, T7, T8> : _RemoteTarget
		{
			public _RemoteTargetR(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, ref T8 Arg8)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8};
				dw_.Invoke(args);
				Arg8 = (T8)args[7];
			}
		}
		internal class _RemoteTargetR<T1, T2, T3, T4, T5, T6, T7, T8, T9> : _RemoteTarget
		{
			public _RemoteTargetR(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, T8 Arg8, ref T9 Arg9)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9};
				dw_.Invoke(args);
				Arg9 = (T9)args[8];
			}
		}
		internal class _RemoteTargetR<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> : _RemoteTarget
		{
			public _RemoteTargetR(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, T8 Arg8, T9 Arg9, ref T10 Arg10)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10};
				dw_.Invoke(args);
				Arg10 = (T10)args[9];
			}
		}
		internal class _RemoteTargetR<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> : _RemoteTarget
		{
			public _RemoteTargetR(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, T8 Arg8, T9 Arg9, T10 Arg10, ref T11 Arg11)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11};
				dw_.Invoke(args);
				Arg11 = (T11)args[10];
			}
		}
		internal class _RemoteTargetR<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12> : _RemoteTarget
		{
			public _RemoteTargetR(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, T8 Arg8, T9 Arg9, T10 Arg10, T11 Arg11, ref T12 Arg12)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12};
				dw_.Invoke(args);
				Arg12 = (T12)args[11];
			}
		}
		internal class _RemoteTargetR<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13> : _RemoteTarget
		{
			public _RemoteTargetR(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, T8 Arg8, T9 Arg9, T10 Arg10, T11 Arg11, T12 Arg12, ref T13 Arg13)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13};
				dw_.Invoke(args);
				Arg13 = (T13)args[12];
			}
		}
		internal class _RemoteTargetR<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14> : _RemoteTarget
		{
			public _RemoteTargetR(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, T8 Arg8, T9 Arg9, T10 Arg10, T11 Arg11, T12 Arg12, T13 Arg13, ref T14 Arg14)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14};
				dw_.Invoke(args);
				Arg14 = (T14)args[13];
			}
		}
		internal class _RemoteTargetR<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15> : _RemoteTarget
		{
			public _RemoteTargetR(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, T8 Arg8, T9 Arg9, T10 Arg10, T11 Arg11, T12 Arg12, T13 Arg13, T14 Arg14, ref T15 Arg15)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15};
				dw_.Invoke(args);
				Arg15 = (T15)args[14];
			}
		}
		internal class _RemoteTargetR<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16> : _RemoteTarget
		{
			public _RemoteTargetR(_DelegateWrapper dw) : base(dw) {}
			public void Invoke(T1 Arg1, T2 Arg2, T3 Arg3, T4 Arg4, T5 Arg5, T6 Arg6, T7 Arg7, T8 Arg8, T9 Arg9, T10 Arg10, T11 Arg11, T12 Arg12, T13 Arg13, T14 Arg14, T15 Arg15, ref T16 Arg16)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15, Arg16};
				dw_.Invoke(args);
				// args[15] is the last slot of the widest array this band builds.
				Arg16 = (T16)args[15];
			}
		}
		/// <summary>
		/// Void handlers whose parameters are all by reference. The arity n sits at index n + 32 of
		/// s_targetTypes. Each slot is copied back in order after the wrapper returns, so a failed cast
		/// leaves the earlier ref arguments already updated.
		/// </summary>
		internal class _RemoteTargetAR<T1> : _RemoteTarget
		{
			/// <summary>
			/// This constructor takes the wrapper by reference, unlike those of the other two
			/// bands, but stores the same value in dw_.
			/// </summary>
			public _RemoteTargetAR(ref _DelegateWrapper dw) : base(dw) {}
			public void Invoke(ref T1 Arg1)
			{
				object[] args = new object[]{Arg1};
				dw_.Invoke(args);
				Arg1 = (T1)args[0];
			}
		}
		internal class _RemoteTargetAR<T1, T2> : _RemoteTarget
		{
			public _RemoteTargetAR(ref _DelegateWrapper dw) : base(dw) {}
			public void Invoke(ref T1 Arg1, ref T2 Arg2)
			{
				// Each slot starts with the caller's current value, so a slot the wrapper leaves
				// untouched writes the same value back.
				object[] args = new object[]{Arg1, Arg2};
				dw_.Invoke(args);
				Arg1 = (T1)args[0];
				Arg2 = (T2)args[1];
			}
		}
		internal class _RemoteTargetAR<T1, T2, T3> : _RemoteTarget
		{
			public _RemoteTargetAR(ref _DelegateWrapper dw) : base(dw) {}
			public void Invoke(ref T1 Arg1, ref T2 Arg2, ref T3 Arg3)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3};
				// If dw_.Invoke throws, none of the copy-back lines run and every ref argument
				// keeps the value it had on entry.
				dw_.Invoke(args);
				Arg1 = (T1)args[0];
				Arg2 = (T2)args[1];
				Arg3 = (T3)args[2];
			}
		}
		internal class _RemoteTargetAR<T1, T2, T3, T4> : _RemoteTarget
		{
			public _RemoteTargetAR(ref _DelegateWrapper dw) : base(dw) {}
			public void Invoke(ref T1 Arg1, ref T2 Arg2, ref T3 Arg3, ref T4 Arg4)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4};
				dw_.Invoke(args);
				Arg1 = (T1)args[0];
				Arg2 = (T2)args[1];
				Arg3 = (T3)args[2];
				Arg4 = (T4)args[3];
			}
		}
		internal class _RemoteTargetAR<T1, T2, T3, T4, T5> : _RemoteTarget
		{
			public _RemoteTargetAR(ref _DelegateWrapper dw) : base(dw) {}
			public void Invoke(ref T1 Arg1, ref T2 Arg2, ref T3 Arg3, ref T4 Arg4, ref T5 Arg5)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5};
				dw_.Invoke(args);
				Arg1 = (T1)args[0];
				Arg2 = (T2)args[1];
				Arg3 = (T3)args[2];
				Arg4 = (T4)args[3];
				Arg5 = (T5)args[4];
			}
		}
		internal class _RemoteTargetAR<T1, T2, T3, T4, T5, T6> : _RemoteTarget
		{
			public _RemoteTargetAR(ref _DelegateWrapper dw) : base(dw) {}
			public void Invoke(ref T1 Arg1, ref T2 Arg2, ref T3 Arg3, ref T4 Arg4, ref T5 Arg5, ref T6 Arg6)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6};
				dw_.Invoke(args);
				Arg1 = (T1)args[0];
				Arg2 = (T2)args[1];
				Arg3 = (T3)args[2];
				Arg4 = (T4)args[3];
				Arg5 = (T5)args[4];
				Arg6 = (T6)args[5];
			}
		}
		internal class _RemoteTargetAR<T1, T2, T3, T4, T5, T6, T7> : _RemoteTarget
		{
			public _RemoteTargetAR(ref _DelegateWrapper dw) : base(dw) {}
			public void Invoke(ref T1 Arg1, ref T2 Arg2, ref T3 Arg3, ref T4 Arg4, ref T5 Arg5, ref T6 Arg6, ref T7 Arg7)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7};
				dw_.Invoke(args);
				Arg1 = (T1)args[0];
				Arg2 = (T2)args[1];
				Arg3 = (T3)args[2];
				Arg4 = (T4)args[3];
				Arg5 = (T5)args[4];
				Arg6 = (T6)args[5];
				Arg7 = (T7)args[6];
			}
		}
		internal class _RemoteTargetAR<T1, T2, T3, T4, T5, T6, T7, T8> : _RemoteTarget
		{
			public _RemoteTargetAR(ref _DelegateWrapper dw) : base(dw) {}
			public void Invoke(ref T1 Arg1, ref T2 Arg2, ref T3 Arg3, ref T4 Arg4, ref T5 Arg5, ref T6 Arg6, ref T7 Arg7, ref T8 Arg8)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8};
				dw_.Invoke(args);
				Arg1 = (T1)args[0];
				Arg2 = (T2)args[1];
				Arg3 = (T3)args[2];
				Arg4 = (T4)args[3];
				Arg5 = (T5)args[4];
				Arg6 = (T6)args[5];
				Arg7 = (T7)args[6];
				Arg8 = (T8)args[7];
			}
		}
		internal class _RemoteTargetAR<T1, T2, T3, T4, T5, T6, T7, T8, T9> : _RemoteTarget
		{
			public _RemoteTargetAR(ref _DelegateWrapper dw) : base(dw) {}
			public void Invoke(ref T1 Arg1, ref T2 Arg2, ref T3 Arg3, ref T4 Arg4, ref T5 Arg5, ref T6 Arg6, ref T7 Arg7, ref T8 Arg8, ref T9 Arg9)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9};
				dw_.Invoke(args);
				Arg1 = (T1)args[0];
				Arg2 = (T2)args[1];
				Arg3 = (T3)args[2];
				Arg4 = (T4)args[3];
				Arg5 = (T5)args[4];
				Arg6 = (T6)args[5];
				Arg7 = (T7)args[6];
				Arg8 = (T8)args[7];
				Arg9 = (T9)args[8];
			}
		}
		internal class _RemoteTargetAR<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> : _RemoteTarget
		{
			public _RemoteTargetAR(ref _DelegateWrapper dw) : base(dw) {}
			public void Invoke(ref T1 Arg1, ref T2 Arg2, ref T3 Arg3, ref T4 Arg4, ref T5 Arg5, ref T6 Arg6, ref T7 Arg7, ref T8 Arg8, ref T9 Arg9, ref T10 Arg10)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10};
				dw_.Invoke(args);
				Arg1 = (T1)args[0];
				Arg2 = (T2)args[1];
				Arg3 = (T3)args[2];
				Arg4 = (T4)args[3];
				Arg5 = (T5)args[4];
				Arg6 = (T6)args[5];
				Arg7 = (T7)args[6];
				Arg8 = (T8)args[7];
				Arg9 = (T9)args[8];
				Arg10 = (T10)args[9];
			}
		}
		internal class _RemoteTargetAR<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> : _RemoteTarget
		{
			public _RemoteTargetAR(ref _DelegateWrapper dw) : base(dw) {}
			public void Invoke(ref T1 Arg1, ref T2 Arg2, ref T3 Arg3, ref T4 Arg4, ref T5 Arg5, ref T6 Arg6, ref T7 Arg7, ref T8 Arg8, ref T9 Arg9, ref T10 Arg10, ref T11 Arg11)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11};
				dw_.Invoke(args);
				Arg1 = (T1)args[0];
				Arg2 = (T2)args[1];
				Arg3 = (T3)args[2];
				Arg4 = (T4)args[3];
				Arg5 = (T5)args[4];
				Arg6 = (T6)args[5];
				Arg7 = (T7)args[6];
				Arg8 = (T8)args[7];
				Arg9 = (T9)args[8];
				Arg10 = (T10)args[9];
				Arg11 = (T11)args[10];
			}
		}
		internal class _RemoteTargetAR<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12> : _RemoteTarget
		{
			public _RemoteTargetAR(ref _DelegateWrapper dw) : base(dw) {}
			public void Invoke(ref T1 Arg1, ref T2 Arg2, ref T3 Arg3, ref T4 Arg4, ref T5 Arg5, ref T6 Arg6, ref T7 Arg7, ref T8 Arg8, ref T9 Arg9, ref T10 Arg10, ref T11 Arg11, ref T12 Arg12)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12};
				dw_.Invoke(args);
				Arg1 = (T1)args[0];
				Arg2 = (T2)args[1];
				Arg3 = (T3)args[2];
				Arg4 = (T4)args[3];
				Arg5 = (T5)args[4];
				Arg6 = (T6)args[5];
				Arg7 = (T7)args[6];
				Arg8 = (T8)args[7];
				Arg9 = (T9)args[8];
				Arg10 = (T10)args[9];
				Arg11 = (T11)args[10];
				Arg12 = (T12)args[11];
			}
		}
		internal class _RemoteTargetAR<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13> : _RemoteTarget
		{
			public _RemoteTargetAR(ref _DelegateWrapper dw) : base(dw) {}
			public void Invoke(ref T1 Arg1, ref T2 Arg2, ref T3 Arg3, ref T4 Arg4, ref T5 Arg5, ref T6 Arg6, ref T7 Arg7, ref T8 Arg8, ref T9 Arg9, ref T10 Arg10, ref T11 Arg11, ref T12 Arg12, ref T13 Arg13)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13};
				dw_.Invoke(args);
				Arg1 = (T1)args[0];
				Arg2 = (T2)args[1];
				Arg3 = (T3)args[2];
				Arg4 = (T4)args[3];
				Arg5 = (T5)args[4];
				Arg6 = (T6)args[5];
				Arg7 = (T7)args[6];
				Arg8 = (T8)args[7];
				Arg9 = (T9)args[8];
				Arg10 = (T10)args[9];
				Arg11 = (T11)args[10];
				Arg12 = (T12)args[11];
				Arg13 = (T13)args[12];
			}
		}
		internal class _RemoteTargetAR<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14> : _RemoteTarget
		{
			public _RemoteTargetAR(ref _DelegateWrapper dw) : base(dw) {}
			public void Invoke(ref T1 Arg1, ref T2 Arg2, ref T3 Arg3, ref T4 Arg4, ref T5 Arg5, ref T6 Arg6, ref T7 Arg7, ref T8 Arg8, ref T9 Arg9, ref T10 Arg10, ref T11 Arg11, ref T12 Arg12, ref T13 Arg13, ref T14 Arg14)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14};
				dw_.Invoke(args);
				Arg1 = (T1)args[0];
				Arg2 = (T2)args[1];
				Arg3 = (T3)args[2];
				Arg4 = (T4)args[3];
				Arg5 = (T5)args[4];
				Arg6 = (T6)args[5];
				Arg7 = (T7)args[6];
				Arg8 = (T8)args[7];
				Arg9 = (T9)args[8];
				Arg10 = (T10)args[9];
				Arg11 = (T11)args[10];
				Arg12 = (T12)args[11];
				Arg13 = (T13)args[12];
				Arg14 = (T14)args[13];
			}
		}
		internal class _RemoteTargetAR<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15> : _RemoteTarget
		{
			public _RemoteTargetAR(ref _DelegateWrapper dw) : base(dw) {}
			public void Invoke(ref T1 Arg1, ref T2 Arg2, ref T3 Arg3, ref T4 Arg4, ref T5 Arg5, ref T6 Arg6, ref T7 Arg7, ref T8 Arg8, ref T9 Arg9, ref T10 Arg10, ref T11 Arg11, ref T12 Arg12, ref T13 Arg13, ref T14 Arg14, ref T15 Arg15)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15};
				dw_.Invoke(args);
				Arg1 = (T1)args[0];
				Arg2 = (T2)args[1];
				Arg3 = (T3)args[2];
				Arg4 = (T4)args[3];
				Arg5 = (T5)args[4];
				Arg6 = (T6)args[5];
				Arg7 = (T7)args[6];
				Arg8 = (T8)args[7];
				Arg9 = (T9)args[8];
				Arg10 = (T10)args[9];
				Arg11 = (T11)args[10];
				Arg12 = (T12)args[11];
				Arg13 = (T13)args[12];
				Arg14 = (T14)args[13];
				Arg15 = (T15)args[14];
			}
		}
		internal class _RemoteTargetAR<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16> : _RemoteTarget
		{
			public _RemoteTargetAR(ref _DelegateWrapper dw) : base(dw) {}
			public void Invoke(ref T1 Arg1, ref T2 Arg2, ref T3 Arg3, ref T4 Arg4, ref T5 Arg5, ref T6 Arg6, ref T7 Arg7, ref T8 Arg8, ref T9 Arg9, ref T10 Arg10, ref T11 Arg11, ref T12 Arg12, ref T13 Arg13, ref T14 Arg14, ref T15 Arg15, ref T16 Arg16)
			{
				object[] args = new object[]{Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15, Arg16};
				dw_.Invoke(args);
				// Slots map one to one: ArgN receives args[N - 1], the same slot it was packed
				// into.
				Arg1 = (T1)args[0];
				Arg2 = (T2)args[1];
				Arg3 = (T3)args[2];
				Arg4 = (T4)args[3];
				Arg5 = (T5)args[4];
				Arg6 = (T6)args[5];
				Arg7 = (T7)args[6];
				Arg8 = (T8)args[7];
				Arg9 = (T9)args[8];
				Arg10 = (T10)args[9];
				Arg11 = (T11)args[10];
				Arg12 = (T12)args[11];
				Arg13 = (T13)args[12];
				Arg14 = (T14)args[13];
				Arg15 = (T15)args[14];
				Arg16 = (T16)args[15];
			}
		}
		/// <summary>
		/// Generic type definitions indexed by parameter count plus band offset. Slot 0 is the
		/// non-generic void adapter, 1 to 16 the by-value band, 17 to 32 the last-ref band and 33
		/// to 48 the all-ref band.
		/// </summary>
		private static Type[] s_targetTypes;
		/// <summary>
		/// Maps a signature key built in CreateGenericDelegate to the closed adapter type, so
		/// MakeGenericType runs once per distinct key. Signatures that differ only in by-value
		/// reference types share one entry.
		/// </summary>
		private static Dictionary<string, Type> s_targetTypeCache;
		/// <summary>
		/// Runs once before the class is first used, so both statics are filled before
		/// CreateGenericDelegate can read them.
		/// </summary>
		static _DelegateRemoteTarget()
		{
			// 49 = 1 + 3 × 16: the parameterless slot plus three bands of maxparamcount entries
			// each.
			s_targetTypes = new Type[49];
			s_targetTypeCache = new Dictionary<string, Type>();
			// Slot 0 holds a closed type that is used directly. Every other slot holds an open
			// definition that needs MakeGenericType.
			s_targetTypes[0] = typeof(_RemoteTargetV);
			s_targetTypes[1] = typeof(_RemoteTargetV<>);
			s_targetTypes[2] = typeof(_RemoteTargetV<,>);
			s_targetTypes[3] = typeof(_RemoteTargetV<,,>);
			s_targetTypes[4] = typeof(_RemoteTargetV<,,,>);
			s_targetTypes[5] = typeof(_RemoteTargetV<,,,,>);
			s_targetTypes[6] = typeof(_RemoteTargetV<,,,,,>);
			s_targetTypes[7] = typeof(_RemoteTargetV<,,,,,,>);
			s_targetTypes[8] = typeof(_RemoteTargetV<,,,,,,,>);
			s_targetTypes[9] = typeof(_RemoteTargetV<,,,,,,,,>);
			s_targetTypes[10] = typeof(_RemoteTargetV<,,,,,,,,,>);
			s_targetTypes[11] = typeof(_RemoteTargetV<,,,,,,,,,,>);
			s_targetTypes[12] = typeof(_RemoteTargetV<,,,,,,,,,,,>);
			s_targetTypes[13] = typeof(_RemoteTargetV<,,,,,,,,,,,,>);
			s_targetTypes[14] = typeof(_RemoteTargetV<,,,,,,,,,,,,,>);
			s_targetTypes[15] = typeof(_RemoteTargetV<,,,,,,,,,,,,,,>);
			// Slot 16 ends the by-value band with the 16-argument definition.
			s_targetTypes[16] = typeof(_RemoteTargetV<,,,,,,,,,,,,,,,>);
			s_targetTypes[17] = typeof(_RemoteTargetR<>);
			s_targetTypes[18] = typeof(_RemoteTargetR<,>);
			s_targetTypes[19] = typeof(_RemoteTargetR<,,>);
			s_targetTypes[20] = typeof(_RemoteTargetR<,,,>);
			s_targetTypes[21] = typeof(_RemoteTargetR<,,,,>);
			s_targetTypes[22] = typeof(_RemoteTargetR<,,,,,>);
			s_targetTypes[23] = typeof(_RemoteTargetR<,,,,,,>);
			s_targetTypes[24] = typeof(_RemoteTargetR<,,,,,,,>);
			s_targetTypes[25] = typeof(_RemoteTargetR<,,,,,,,,>);
			s_targetTypes[26] = typeof(_RemoteTargetR<,,,,,,,,,>);
			s_targetTypes[27] = typeof(_RemoteTargetR<,,,,,,,,,,>);
			s_targetTypes[28] = typeof(_RemoteTargetR<,,,,,,,,,,,>);
			s_targetTypes[29] = typeof(_RemoteTargetR<,,,,,,,,,,,,>);
			s_targetTypes[30] = typeof(_RemoteTargetR<,,,,,,,,,,,,,>);
			s_targetTypes[31] = typeof(_RemoteTargetR<,,,,,,,,,,,,,,>);
			s_targetTypes[32] = typeof(_RemoteTargetR<,,,,,,,,,,,,,,,>);
			s_targetTypes[33] = typeof(_RemoteTargetAR<>);
			s_targetTypes[34] = typeof(_RemoteTargetAR<,>);
			s_targetTypes[35] = typeof(_RemoteTargetAR<,,>);
			s_targetTypes[36] = typeof(_RemoteTargetAR<,,,>);
			s_targetTypes[37] = typeof(_RemoteTargetAR<,,,,>);
			s_targetTypes[38] = typeof(_RemoteTargetAR<,,,,,>);
			s_targetTypes[39] = typeof(_RemoteTargetAR<,,,,,,>);
			s_targetTypes[40] = typeof(_RemoteTargetAR<,,,,,,,>);
			s_targetTypes[41] = typeof(_RemoteTargetAR<,,,,,,,,>);
			s_targetTypes[42] = typeof(_RemoteTargetAR<,,,,,,,,,>);
			s_targetTypes[43] = typeof(_RemoteTargetAR<,,,,,,,,,,>);
			s_targetTypes[44] = typeof(_RemoteTargetAR<,,,,,,,,,,,>);
			s_targetTypes[45] = typeof(_RemoteTargetAR<,,,,,,,,,,,,>);
			s_targetTypes[46] = typeof(_RemoteTargetAR<,,,,,,,,,,,,,>);
			s_targetTypes[47] = typeof(_RemoteTargetAR<,,,,,,,,,,,,,,>);
			// Index 48 is 16 + 16 + 16, the largest index CreateGenericDelegate can compute.
			s_targetTypes[48] = typeof(_RemoteTargetAR<,,,,,,,,,,,,,,,>);
		}
		/// <summary>
		/// Equals the width of each band in s_targetTypes, so adding it once or twice moves the
		/// index from one band to the next.
		/// </summary>
		private const int maxparamcount = 16;
		/// <summary>
		/// Returns a delegate of type handlertype, bound to a new adapter that forwards to target.
		/// methodinfo only supplies the signature and is never invoked here. Example: (string s,
		/// ref int n) gives the key "|&amp;" + Int32's AssemblyQualifiedName + "|", the index 2 +
		/// 16 = 18 and the type _RemoteTargetR&lt;object, int&gt;.
		/// </summary>
		public static Delegate CreateGenericDelegate(object target, Type handlertype, MethodInfo methodinfo)
		{
			// Any non-void return type leaves targetType null and ends in the exception below.
			Type rt = methodinfo.ReturnParameter.ParameterType;
			// Parameter types come from methodinfo, not from handlertype, so the two must line up
			// for CreateDelegate at the end to bind.
			ParameterInfo[] pa = methodinfo.GetParameters();
			// Stays null on every path that finds no adapter, and the check after the branches
			// turns that into an exception.
			Type targetType = null;
			if (rt == typeof(void))
			{
				// pn is both the arity and the starting value of the s_targetTypes index, before
				// band offsets are added.
				int pn = pa.Length;
				if (pn == 0)
				{
					// A parameterless void method needs no key and no cache lookup.
					targetType = s_targetTypes[0];
				}
				else if (pn <= maxparamcount)
				{
					// noneByRef stays true when no parameter before the last is by reference, and
					// allByRef stays true when every parameter before the last is by reference. The
					// last parameter is checked below and again when the index is chosen.
					bool noneByRef = true;
					bool allByRef = true;
					// With one parameter this loop does not run, so noneByRef and allByRef are both
					// true.
					for (int i = 0; i < pn - 1; ++i)
					{
						// Example: for (ref int a, int b), noneByRef turns false while allByRef
						// stays true. The last parameter is by value, so the test below fails and
						// the call throws.
						if (pa[i].ParameterType.IsByRef)
							noneByRef = false;
						else
							allByRef = false;
					}
					// A mix of by-ref and by-value parameters before the last one, or by-ref
					// parameters followed by a by-value last one, has no matching target type.
					if (noneByRef || (allByRef && pa[pn - 1].ParameterType.IsByRef))
					{
						// Type arguments for MakeGenericType, one per parameter in order.
						Type[] types = new Type[pn];
						// The key records what changes the closed type: a by-ref mark, a value
						// type's full name, or, for a by-value reference type, only a separator.
						System.Text.StringBuilder keyBuilder = new System.Text.StringBuilder();
						for (int i = 0; i < pn; ++i)
						{
							// Every parameter, the last included, adds to both the type list and
							// the key.
							Type ti = pa[i].ParameterType;
							// By-ref parameters are closed over their element type, reference
							// types included, because a delegate's ref parameter must match the
							// target's ref parameter type exactly.
							if (ti.IsByRef)
							{
								// GetElementType turns a type such as String& into String, the
								// type argument the adapter's ref parameter needs.
								ti = ti.GetElementType();
								// The & prefix keeps a by-ref int apart from a by-value int in the
								// key, so (int) and (ref int) never share a cache entry.
								keyBuilder.Append("&");
								keyBuilder.Append(ti.AssemblyQualifiedName);
							}
							else if (ti.IsValueType)
							{
								// Value types keep their own type, because delegate parameter
								// variance does not cover them. The boxing happens inside the
								// adapter instead.
								keyBuilder.Append(ti.AssemblyQualifiedName);
							}
							else
							{
								// A by-value reference type becomes object. CreateDelegate accepts
								// an object parameter for a handler parameter of any reference
								// type, so one closed adapter serves all such handlers.
								ti = typeof(System.Object);
							}
							types[i] = ti;
							// The separator keeps positions apart: (string, int) gives "|" + the
							// Int32 name + "|", while (int, string) gives the Int32 name + "||".
							keyBuilder.Append("|");
						}
						string key = keyBuilder.ToString();
						// On a hit, the cached closed type is used directly and the index
						// arithmetic below is skipped.
						if (!s_targetTypeCache.TryGetValue(key, out targetType))
						{
							// A by-ref last parameter moves the index into the last-ref band.
							// Example: (int, int, ref long) goes from 3 to 19, which is
							// _RemoteTargetR<,,>.
							if (pn > 0 && pa[pn - 1].ParameterType.IsByRef)
								pn += maxparamcount;
							// When all parameters are by ref, the index moves once more into the
							// third band. Example: three ref parameters give 3 + 16 + 16 = 35,
							// which is _RemoteTargetAR<,,>. With a single ref parameter, noneByRef
							// and allByRef are both true, so it lands at 33.
							if (allByRef && pa[pa.Length - 1].ParameterType.IsByRef)
								pn += maxparamcount;
							// The chosen definition's arity always equals types.Length, because
							// removing the band offsets from the index leaves the original
							// parameter count.
							targetType = s_targetTypes[pn].MakeGenericType(types);
							// Add runs only after TryGetValue missed for this key, so the entry is
							// new at this point.
							s_targetTypeCache.Add(key, targetType);
						}
					}
				}
			}

			// Reached for non-void methods, for more than 16 parameters, and for by-ref patterns
			// the bands cannot express. On these paths the cache is left unchanged.
			if (targetType == null)
				throw new SerializationException("Could not create a delegate to marshal the event between AppDomains.");

			// A fresh adapter is built on every call; only the closed type is cached. Its
			// constructor receives the original object as its single argument, and
			// Activator.CreateInstance throws if that object does not fit the _DelegateWrapper
			// parameter.
			target = Activator.CreateInstance(targetType, new object[] {target});
			// Each adapter class declares a single method named Invoke, so this lookup finds
			// exactly one method.
			MethodInfo invoke = targetType.GetMethod("Invoke");
			// handlertype must be a delegate type whose signature can bind to Invoke; otherwise
			// CreateDelegate throws ArgumentException.
			Delegate d = Delegate.CreateDelegate(handlertype, target, invoke);
			// The returned delegate's Target is the adapter, not the object the caller passed in.
			return d;
		}
	}
}
