using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Dynamic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.VisualBasic;
using System.Data;
using System.Runtime.InteropServices;
using FendaLin.Basic.VBNET;
using static FendaLin.Basic._Constant;

namespace FendaLin.Basic
{
	// Must be declared public because passed to native code
	public class NetBox : NetDef, INetBox, IConvertible
	{
		private NetFactory factory_ = null;
		private object value_ = null;

		// Used by SetIndexed to fix struct indexing.
		Array indexedarray_ = null;
		int[] indexes_ = null;

		// No constructor visible to these callers.
		internal NetBox (NetFactory factory, object value)
		{
			factory_ = factory;
			SetValue(value);
		}

		// Create exception box, optionally replacing inner exception.
		internal NetBox (NetFactory factory, Exception excep, bool useInner)
		{
			factory_ = factory;
			if ( useInner)
				while ( excep.InnerException != null)
					excep = excep.InnerException;
			SetValue(excep);
		}

		// Define Equals so IndexOf will work on arrays of these boxes. 
		// Need helper to avoid passing this which will be an infinite loop.
		public override bool Equals (object obj)
		{
			NetBox box = obj as NetBox;
			
			if ( box != null)
				return Equals(box);
			return base.Equals(obj);
		}
		public bool Equals (NetBox box)
		{
			// Two boxes that both hold null count as equal, and so does a null box compared to a
			// box holding null.
			if ( value_ == null)
				return Value(box) == null;		// "= null"

			return value_.Equals(Value(box));	// Value type's Equals
		}

		/// <summary>
		/// Must agree with Equals: boxes holding equal values hash alike, and boxes holding null
		/// all hash to 0.
		/// </summary>
		public override int GetHashCode ()
		{
			if ( value_ == null)
				return 0;

			return value_.GetHashCode ();
		}

		// Use for debugging, not for general conversion.
		public override string ToString ()
		{
			if ( value_ == null)
				return null;
			return value_.ToString();
		}

		internal static object Value (INetBox box)
		{
			
			if ( box == null)
				return null;
			return box.GetValueRaw();
		}

		/// <summary>
		/// Returns null rather than an empty array for null or empty input.
		/// </summary>
		internal static object[] Values (INetBox[] boxes)
		{
			if ( boxes == null || boxes.Length == 0)
				return null;
			
			object[] values = new object[boxes.Length];
			for ( int i = 0 ; i < boxes.Length ; i++)
				values[i] = Value(boxes[i]);	// Write to array
			return values;
		}

		/// <summary>
		/// Puts box in slot 0, followed by the boxes. For example, two boxes give an array of 3. A
		/// null or empty boxes array gives an array of 1.
		/// </summary>
		internal static object[] Values (INetBox box, INetBox[] boxes)
		{
			object[] values = null;
			// max is -1 when boxes is null, so the loop below is skipped.
			int max = ( boxes == null ? -1 : boxes.Length-1);
			values = new object[max+1 + 1];
			values[0] = Value(box);			// Write to array
			for ( int i = 0 ; i <= max ; i++)
				values[i+1] = Value(boxes[i]);	// Write to array
			return values;
		}

		/// <summary>
		/// Chars go out as strings. Pointer-sized integers go out as Int32 or UInt32 in a 32-bit
		/// process and as Int64 or UInt64 in a 64-bit one, so native code gets a plain integer.
		/// </summary>
		public object GetValue ()
		{
			if ( value_ == null)
				return null;
			
			if ( GetTypeCode() == TypeCode.Char)	// WC-2513
				return value_.CStr_();

			// Convert pointers to longs
			if ( IntPtr.Size == 4)
			{
				if ( value_ is System.IntPtr)
					return ((System.IntPtr)value_).ToInt32();
				if ( value_ is System.UIntPtr)
					return ((System.UIntPtr)value_).ToUInt32();
			}
			else
			{
				if ( value_ is System.IntPtr)
					return ((System.IntPtr)value_).ToInt64();
				if ( value_ is System.UIntPtr)
					return ((System.UIntPtr)value_).ToUInt64();
			}
			return value_;
		}

		/// <summary>
		/// Only values whose type code is Object are converted, and only through a user-defined
		/// conversion operator to the requested type. An unknown VT or a missing operator leaves
		/// the value unchanged.
		/// </summary>
		public object GetValueVT (int VT)
		{
			if ( value_ == null)
				return null;
			
			object value = value_;

			// Only object types can be converted. Otherwise, leave as is.
			Type valueType = value_.GetType();
			if ( Type.GetTypeCode(valueType) == TypeCode.Object)
			{
				Type resType = null;

				switch ( VT)
				{
					case WW_BOOL : resType = typeof(System.Boolean);	break;
					case WW_INT8 : resType = typeof(System.SByte);		break;
					case WW_UINT8 : resType = typeof(System.Byte);		break;
					case WW_INT16 : resType = typeof(System.Int16);		break;
					case WW_UINT16 : resType = typeof(System.UInt16);	break;
					case WW_INT32 : resType = typeof(System.Int32);		break;
					case WW_UINT32 : resType = typeof(System.UInt32);	break;
					case WW_INT64 : resType = typeof(System.Int64);		break;
					case WW_UINT64 : resType = typeof(System.UInt64);	break;
					case WW_DEC : resType = typeof(System.Decimal);		break;
					case WW_SNG : resType = typeof(System.Single);		break;
					case WW_DBL : resType = typeof(System.Double);		break;
					case WW_DAT : resType = typeof(System.DateTime);	break;
					case WW_CHAR : resType = typeof(System.Char);		break;	// C# char.
					case WW_STR : resType = typeof(System.String);		break;
				}
				if ( resType != null)
				{
					// Get conversion operator.
					MethodInfo opMethod = NetType.GetConversionFromMethod(resType, valueType, false);
					if ( opMethod != null)
						value = opMethod.Invoke(null, new object[]{ value_});
				}
			}

			// Param is ByRef Object, so convert WC-2513 chars to VB6 strings here.
			if ( value != null && Type.GetTypeCode(value.GetType()) == TypeCode.Char)
				value = value.CStr_();

			return value;
		}

		// Can set value to null.
		public void SetValue (object value)
		{
			value_ = value;
		}

		// Value testers.

		public bool IsArray ()
		{
			return value_.IsArray_();
		}

		public bool IsComObject ()
		{
			return value_ != null && value_.GetType().IsCOMObject;
		}

		public bool IsError ()
		{
			return value_.IsError_();
		}

		public bool IsMissing ()
		{
			return ( value_ == Missing.Value);
		}

		public bool IsNothing ()
		{
			return value_.IsNothing_();
		}
		
		public bool IsReference ()
		{
			return value_.IsReference_();
		}

		/// <summary>
		/// Besides actual strings, a value counts as a string when its type can be converted to
		/// string.
		/// </summary>
		public bool IsString ()
		{
			return ( value_ != null &&
					 ( value_ is string || NetType.IsConvertableFrom(typeof(string), value_.GetType(), false)));
		}

		// Array helpers.

		// These are 1-based because they can be called from VBA or VB.NET.
		public int GetLBound (short i)
		{
			// Set first dimension which is one based.
			return VBNET.Utility.LBound_(AsArray_(), i + 1);
		}

		public int GetUBound (short i)
		{
			// Set first dimension which is one based.
			return VBNET.Utility.UBound_(AsArray_(), i + 1);
		}

		// Operators.

		// Same order as elMonadicOp.
		public INetBox ExecMonadicOp (short Opnum)
		{
			object result = null;
			switch ( Opnum)
			{
				case WW_OPNUM_ABS : result = value_.Abs_();					break;
				case WW_OPNUM_ASC : result = value_.Asc_();					break;
				case WW_OPNUM_ASCW : result = value_.AscW_();				break;
				case WW_OPNUM_ATN : result = value_.Atan_();				break;
				case WW_OPNUM_CBOOL : result = value_.CBool_();				break;
				case WW_OPNUM_CBYTE : result = value_.CByte_();				break;
				case WW_OPNUM_CHR : result = value_.Chr_();					break;
				case WW_OPNUM_CHRW : result = value_.ChrW_();				break;
				case WW_OPNUM_COS : result = value_.Cos_();					break;
				case WW_OPNUM_CSBYTE : result = value_.CSByte_();			break;
				case WW_OPNUM_CSHORT : result = value_.CShort_();			break;
				case WW_OPNUM_CUSHORT : result = value_.CUShort_();			break;
				case WW_OPNUM_CINT : result = value_.CInt_();				break;
				case WW_OPNUM_CUINT : result = value_.CUInt_();				break;
				case WW_OPNUM_CLNG : result = value_.CLng_();				break;
				case WW_OPNUM_CULNG : result = value_.CULng_();				break;
				case WW_OPNUM_CSNG : result = value_.CSng_();				break;
				case WW_OPNUM_CDBL : result = value_.CDbl_();				break;
				case WW_OPNUM_CDATE : result = value_.CDate_();				break;
				case WW_OPNUM_CDEC : result = value_.CDec_();				break;
				case WW_OPNUM_CCHAR : result = value_.CChar_();				break;
				case WW_OPNUM_CSTR : result = value_.CStr_();				break;
				case WW_OPNUM_EXP : result = value_.Exp_();					break;
				case WW_OPNUM_FIX : result = value_.Fix_();					break;
				case WW_OPNUM_HEX : result = value_.Hex_();					break;
				case WW_OPNUM_INT : result = value_.Int_();					break;
				case WW_OPNUM_ISARRAY : result = value_.IsArray_();			break;
				case WW_OPNUM_ISDATE : result = value_.IsDate_();			break;
				case WW_OPNUM_ISDBNULL : result = value_.IsDBNull_();		break;
				case WW_OPNUM_ISERROR : result = value_.IsError_();			break;
				case WW_OPNUM_ISNOTHING : result = value_.IsNothing_();		break;
				case WW_OPNUM_ISNUMERIC : result = value_.IsNumeric_();		break;
				case WW_OPNUM_ISREFERENCE : result = value_.IsReference_();	break;
				case WW_OPNUM_LCASE : result = value_.LCase_();				break;
				case WW_OPNUM_LEN : result = value_.Len_();					break;
				case WW_OPNUM_LOG : result = value_.Log_();					break;
				case WW_OPNUM_LTRIM : result = value_.LTrim_();				break;
				case WW_OPNUM_NEG : result = value_.Neg_();					break;
				case WW_OPNUM_NOT : result = value_.Not_();					break;
				case WW_OPNUM_OCT : result = value_.Oct_();					break;
				case WW_OPNUM_POS : result = value_.Pos_();					break;
				case WW_OPNUM_RTRIM : result = value_.RTrim_();				break;
				case WW_OPNUM_SGN : result = value_.Sgn_();					break;
				case WW_OPNUM_SIN : result = value_.Sin_();					break;
				case WW_OPNUM_SPACE : result = value_.Space_();				break;
				case WW_OPNUM_SQR : result = value_.Sqrt_();				break;
				case WW_OPNUM_STR : result = value_.Str_();					break;
				case WW_OPNUM_STRREVERSE : result = value_.StrReverse_();	break;
				case WW_OPNUM_SYSTEMTYPENAME : result = value_.SystemTypeName_();break;
				case WW_OPNUM_TAN : result = value_.Tan_();					break;
				case WW_OPNUM_TRIM : result = value_.Trim_();				break;
				case WW_OPNUM_TYPENAME : result = value_.TypeName_();		break;
				case WW_OPNUM_UCASE : result = value_.UCase_();				break;
				case WW_OPNUM_VAL : result = value_.Val_();					break;
				case WW_OPNUM_VARTYPE : result = value_.VarType_();			break;
				case WW_OPNUM_VBTYPENAME : result = value_.VBTypeName_();	break;
				default:
					throw new InvalidOperationException("Unknown monadic opnum.");
			}
			return factory_.CreateBox(result);
		}

		// Same order as elDyadicOp.
		public INetBox ExecDyadicOp (short Opnum, INetBox Box)
		{
			object value = Value(Box);

			object result = null;
			switch ( Opnum)
			{
				case WW_OPNUM_POW : result = value_.Pow_(value);			break;
				case WW_OPNUM_MUL : result = value_.Mul_(value);			break;
				case WW_OPNUM_DIV : result = value_.Div_(value);			break;
				case WW_OPNUM_IDV : result = value_.IDv_(value);			break;
				case WW_OPNUM_MOD : result = value_.Mod_(value);			break;
				case WW_OPNUM_ADD : result = value_.Add_(value);			break;
				case WW_OPNUM_SUB : result = value_.Sub_(value);			break;
				case WW_OPNUM_SHL : result = value_.Shl_(value);			break;
				case WW_OPNUM_SHR : result = value_.Shr_(value);			break;
				case WW_OPNUM_LT : result = value_.LT_(value);				break;
				case WW_OPNUM_LE : result = value_.LE_(value);				break;
				case WW_OPNUM_GT : result = value_.GT_(value);				break;
				case WW_OPNUM_GE : result = value_.GE_(value);				break;
				case WW_OPNUM_EQ : result = value_.EQ_(value);				break;
				case WW_OPNUM_NE : result = value_.NE_(value);				break;
				case WW_OPNUM_AND : result = value_.And_(value);			break;
				case WW_OPNUM_ANDALSO : result = value_.AndAlso_(value);	break;
				case WW_OPNUM_OR : result = value_.Or_(value);				break;
				case WW_OPNUM_ORELSE : result = value_.OrElse_(value);		break;
				case WW_OPNUM_XOR : result = value_.Xor_(value);			break;
				case WW_OPNUM_CAT : result = value_.Cat_(value);			break;
				case WW_OPNUM_IS : result = value_.Is_(value);				break;
				case WW_OPNUM_ISNOT : result = value_.IsNot_(value);		break;
				case WW_OPNUM_LIKE : result = value_.Like_(value);			break;
				default :
					throw new InvalidOperationException("Unknown dyadic opnum.");
			}
			return factory_.CreateBox(result);
		}
		/// <summary>
		/// Accepts only the dyadic opnums whose result is Boolean, using the same numbers as
		/// ExecDyadicOp. Any other number throws.
		/// </summary>
		public bool ExecBooleanOp (short Opnum, INetBox Box)
		{
			object value = Value(Box);
			bool result = false;

			switch ( Opnum)
			{
				case WW_OPNUM_LT : result = value_.LT_(value);				break;
				case WW_OPNUM_LE : result = value_.LE_(value);				break;
				case WW_OPNUM_GT : result = value_.GT_(value);				break;
				case WW_OPNUM_GE : result = value_.GE_(value);				break;
				case WW_OPNUM_EQ : result = value_.EQ_(value);				break;
				case WW_OPNUM_NE : result = value_.NE_(value);				break;
				case WW_OPNUM_ANDALSO : result = value_.AndAlso_(value);	break;
				case WW_OPNUM_ORELSE : result = value_.OrElse_(value);		break;
				case WW_OPNUM_IS : result = value_.Is_(value);				break;
				case WW_OPNUM_ISNOT : result = value_.IsNot_(value);		break;
				case WW_OPNUM_LIKE : result = value_.Like_(value);			break;
				default:
					throw new InvalidOperationException("Unknown boolean opnum.");
			}

			return result;
		}

		/// <summary>
		/// The compound assignment numbering has its own order, which differs from ExecDyadicOp:
		/// here 0 is Add, while there 0 is Pow. The result replaces the boxed value in place.
		/// </summary>
		public void ExecAssignOp (short Opnum, INetBox Box)
		{
			object value = Value(Box);
		
			// Left side compound operators.
			switch ( Opnum)
			{
				case WW_OPNUM_ASSIGN_ADD : value_ = value_.Add_(value);	break;
				case WW_OPNUM_ASSIGN_SUB : value_ = value_.Sub_(value);	break;
				case WW_OPNUM_ASSIGN_MUL : value_ = value_.Mul_(value);	break;
				case WW_OPNUM_ASSIGN_DIV : value_ = value_.Div_(value);	break;
				case WW_OPNUM_ASSIGN_IDV : value_ = value_.IDv_(value);	break;
				case WW_OPNUM_ASSIGN_POW : value_ = value_.Pow_(value);	break;
				case WW_OPNUM_ASSIGN_SHL : value_ = value_.Shl_(value);	break;
				case WW_OPNUM_ASSIGN_SHR : value_ = value_.Shr_(value);	break;
				case WW_OPNUM_ASSIGN_CAT : value_ = value_.Cat_(value);	break;
				default:
					throw new InvalidOperationException("Unknown assign opnum.");
			}
		}

		// ToString, but retain distinct object names for COM objects.
		public string ToString2 ()
		{
			if ( value_ == null)
				return "Nothing";
			else if ( IsComObject())
				return value_.TypeName_().ToString();
			
			return ToString();
		}

		public void Dispose ()
		{
			((IDisposable) value_).Dispose ();

			return;
		}
 
		// Type methods.
		// Get full type name of Box.
		public string GetTypeName (bool Raw)
		{
			if ( value_ == null)
				return "Nothing";
			else if ( !Raw)
				return value_.TypeName_().ToString();

			return value_.GetType().FullName;
		}

		// Array methods.
		// elIndexedOp
		public INetBox GetIndexed (int[] indexes)
		{
			return factory_.CreateBox (AsArray_().GetValue(indexes));
		}

		// Same as SetValue, but for putting to arrays.
		static void SetIndexed (Array a, int[] indexes, object value)
		{
			// For primitive types, convert value.
			Type elementType = a.GetType().GetElementType();
			if ( elementType.IsPrimitive)
				value = Convert.ChangeType(value, elementType);

			// Handles error cases.
			a.SetValue (value, indexes);
		}

		public void SetIndexed (int[] indexes, INetBox Box)
		{
			SetIndexed (AsArray_(), indexes, Value(Box));
		}
		public int GetRank ()
		{
			return AsArray_().Rank;
		}

		// Collection/GetEnumerator helpers.
		// Elements must be INetBox - provided by VB.NET extensions.
		public INetBox GetEnumerator ()
		{
			if ( IsComObject())
				return null;
			
			// Let this throw an exception if missing.
			IEnumerable enumerable = (IEnumerable) value_;
			return factory_.CreateBox  (enumerable.GetEnumerator());
		}

		public void EnumeratorReset ()
		{
			((IEnumerator) value_).Reset();
		}

		public bool EnumeratorMoveNext ()
		{
			return ( (IEnumerator) value_).MoveNext();
		}
		public INetBox EnumeratorCurrent ()
		{
			IEnumerator enumerator = ((IEnumerator) value_);
			return factory_.CreateBox (enumerator.Current);
		}

		// Copy object for by value passing.
		public INetBox Copy ()
		{
			return factory_.CreateBox (value_);
		}

		// Event/delegate handling.
		public void AddRemoveHandler (INetBox EventInfoBox, INetBox NetDelegateBox, bool Add)
		{
			_DelegateWrapper netDelegate = (_DelegateWrapper) Value(NetDelegateBox);
			EventInfo eventInfo = (EventInfo) Value(EventInfoBox);
			netDelegate.AddRemoveHandler (eventInfo, value_, Add);
		}

		// Works for COM if object not disposed.
		public INetType GetNetType ()
		{
			if ( value_ == null)
				return null;
				
			return factory_.GetNetType (value_.GetType());
		}
		
		// Factory methods.
		// Returns object even if not public. Throws an exception if not an event.
		public INetBox GetEventInfo (String EventName)
		{
			Type objType = value_.GetType();
			BindingFlags flags = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy;
			EventInfo eventInfo = objType.GetEvent(EventName, flags);
			if ( eventInfo != null && !factory_.IsMemberAllowed (objType, eventInfo))
			{
				throw new Exception ("Event not allowed");
			}

			return factory_.CreateBox (eventInfo);
		}

		// Only valid for NetDelegates box.
		public void ReleaseNetDelegates ()
		{
			// Blank out delegates so all the wrapper will release the COM objects.
			Dictionary<_DelegateTarget, _DelegateWrapper> delegates = (Dictionary<_DelegateTarget, _DelegateWrapper>) value_;
			
			// Remove from box.
			this.value_ = null;
			
			foreach ( _DelegateWrapper wrapper in delegates.Values)
			{
				wrapper.Disconnect ();
			}
		}

		// Only valid for DllName box.
		public string CallMain (INetDllName DllName, string Command)
		{
			return (DllName as NetDllName).CallMain (Command, (Assembly) value_);
		}
		
		// Only valid for exception box.
		public void ThrowException ()
		{
			throw (Exception) value_;
		}

		// Manage dictionaries of netDelegates in a netBox variable.
		// Create new dictionary or add NetDelegate or return NetDelegate for managed target.
		public INetBox ManageNetDelegates (ref INetBox Box, IntPtr ComDelegate, INetBox EventBox)
		{
			// value_ must be an EventInfo here, or the cast throws.
			Type delegateType = ((EventInfo) value_).EventHandlerType;
			Dictionary<_DelegateTarget, _DelegateWrapper> netDelegates = null;
			
			if ( Box == null)
			{
				// Create netDelegates Dictionary for Box.
				netDelegates = new Dictionary<_DelegateTarget, _DelegateWrapper>();
				Box = factory_.CreateBox (netDelegates);
			}
			else
				netDelegates = (Dictionary<_DelegateTarget, _DelegateWrapper>) Value(Box);
			
			// Add COM function to list of delegate targets.
			_DelegateTarget target = new _DelegateTarget (delegateType, ComDelegate);

			// Look up delegate target and return delegate.
			_DelegateWrapper netDelegate = null;
			if ( !netDelegates.TryGetValue(target, out netDelegate))
			{
				// Delegate not found so create it.
				object eventFactory = Value(EventBox);
					
				netDelegate = new _DelegateWrapper (factory_, target, eventFactory);
				netDelegates.Add (target, netDelegate);
			}
			
			return factory_.CreateBox(netDelegate);
		}

		// NetType methods.
		public INetType AsNetType ()
		{
			Type type = (Type) value_;
			return factory_.FindOrCreateNetType (type, null);
		}

		// Get element indexed as INetBox.
		// For struct arrays, set flag so modified value can be put back.
		// elIndexedOp
		public INetBox GetIndexed2 (int[] indexes)
		{
			NetBox box = (NetBox) GetIndexed(indexes);

			// A copy of a structure is put back on SetIndexed,
			// so set flag so the Indexed.
			if ( box != null && value_.GetType().GetElementType().IsValueType)
			{
				box.indexedarray_ = this.AsArray_();
				box.indexes_ = indexes;
			}

			return box;
		}

		// Dynamic methods.
		// Only valid for COM objects.

		// Works for all dynamically exposed types in VB.NET.
		// COM objects.
		// Except namespaces which are always invalid.
		// If these conditions are not met, return false.
		public bool IsDynamic ()
		{
			return ( value_ != null && value_ is IDynamicMetaObjectProvider);
		}

		// IDynamicMetaObjectProvider.
		// If not allowed, then return _DynamicStructure or IronPython wrapper.
		// Workaround - wraps the object inside a _DynamicStructure.
		public INetBox GetDynamic ()
		{
			if ( value_ == null)
				return null;

			IDictionary<string, object> ms = value_ as IDictionary<string, object>;
			object wrapped = null;
			if ( ms != null)
			{
				// IDictionary of MetaStructure names to values.
				wrapped =  new _DynamicStructure (factory_, ms);
			}
			else
				// Derives from IDynamicMetaObjectProvider (e.g. Python objects).
				wrapped = factory_.WrapObject (value_);
			
			return factory_.CreateBox (wrapped);
		}

		
		// Get COM dynamic functions and variables.
		// Just use CallByName in dynamic mode (see convertreflect.cs).
		public INetBox GetDynamicField (string FieldName)
		{
			// Create exception box.
			if ( !factory_.IsDynamicAllowed (value_.GetType(), FieldName))
				throw new Exception ("Dynamic method call not allowed.");

			return factory_.CreateBox (value_.CallByName_ (FieldName, CallType.Get, new object[]{}));
		}
		// Same for indexed item.
		public INetBox GetDynamicIndexed (int Index)
		{
			object value = null;
			
			// Let IronPython handle indexing before calling IDispatch.
			Array array = value_ as Array;
			if ( array != null)
				value = array.GetValue (Index);
			else
			{
				// Create exception box.
				if ( !factory_.IsDynamicAllowed (value_.GetType(), ""))
					throw new Exception ("Dynamic method call not allowed.");

				// Call indexed property on IDispatch.
				value = value_.CallByName_ ("", CallType.Get, new object[]{Index});
			}

			return factory_.CreateBox (value);
		}

		/// <summary>
		/// Returns -1 for null. Arrays answer directly. Any other value needs dynamic access
		/// allowed for "Length".
		/// </summary>
		public int GetDynamicLength ()
		{
			if ( value_ == null)
				return -1;

			Array array = value_ as Array;
			if ( array != null)
				return array.Length;

			// Create exception box.
			if ( !factory_.IsDynamicAllowed (value_.GetType(), "Length"))
				throw new Exception ("Dynamic method call not allowed.");

			return value_.CallByName_ ("Length", CallType.Get, new object[]{}).CInt_();
		}

		/// <summary>
		/// Returns null when the value is not a dynamic provider. Otherwise the member names are
		/// separated by CRLF, with a trailing CRLF when any names exist, so more names can be
		/// appended.
		/// </summary>
		public string GetDynamicNames ()
		{
			// Try to get names for IDynamicMetaObjectProvider (but just returns dispatch info for all.
			string names = null;
			IDynamicMetaObjectProvider metaProvider = value_ as IDynamicMetaObjectProvider;
			if ( metaProvider != null)
			{
				// The expression is needed only to obtain the meta object, which is asked for
				// member names and nothing else.
				Expression parameter = Expression.Parameter (typeof(int));
				DynamicMetaObject metaObject = metaProvider.GetMetaObject(parameter);
				names = String.Join("\r\n", metaObject.GetDynamicMemberNames());  // Use this so can add to names below.
				if ( !String.IsNullOrEmpty(names))
					names += "\r\n";
			}
			
			return names;
		}

		public void SetDynamicField (string FieldName, INetBox Box)
		{
			// Create exception box.
			if ( !factory_.IsDynamicAllowed (value_.GetType(), FieldName))
				throw new Exception ("Dynamic method call not allowed.");

			value_.CallByName_ (FieldName, CallType.Set, new object[]{Value(Box)});
		}
		
		public INetType GetElementNetType ()
		{
			if ( value_ == null)
				return null;

			return factory_.GetNetType(value_.GetType().GetElementType());
		}
		
		/// <summary>
		/// Arrays are returned as they are. Anything else goes through Convert.ChangeType, which
		/// throws if it cannot convert.
		/// </summary>
		public Array AsArray_ ()
		{
			Array array_ = value_ as Array;
			if ( array_ != null)
				return array_;

			return (Array) Convert.ChangeType(value_, typeof(Array));
		}
		
		private INetBox AsArray ()
		{
			return factory_.CreateBox (this.AsArray_());
		}

		// Used for potential conversion to string in WrapDyadicOp.
		public string AsString (bool @explicit, ref bool converted)
		{
			// Only convert char or String primitive types.
			converted = false;
			if ( value_ != null)
			{
				Type t = value_.GetType();

				switch ( Type.GetTypeCode(t) )
				{
					// Allow char or string.
					case TypeCode.Char:
					case TypeCode.String:
						converted = true;
						return value_.CStr_();

					case TypeCode.Object:
						// Check if custom conversion to string exists.
						MethodInfo method = NetType.GetConversionFromMethod (typeof(string), t, @explicit);
						if ( method != null)
						{
							converted = true;
							return (string) method.Invoke (null, new object[]{value_});
						}
						break;
				}
			}
			
			return null;
		}

		INetBox INetBox.AsArray ()
		{
			return this.AsArray();
		}

		// To be called after net.Execute.
		internal void FixIndexedArray ()
		{
			if ( indexedarray_ != null)
				SetIndexed (indexedarray_, indexes_, value_);
		}

		// Reveal value inside box to VBA.
		public object GetValueRaw ()
		{
			return value_;
		}

		// Convert exception to string appropriate for VB6 (innermost exception is the one shown). 
		public string GetExceptionDesc ()
		{
			Exception excep = value_ as Exception;
			if ( excep == null)
				return null;

			string description = excep.Message;
			while ( excep.InnerException != null)
			{
				excep = excep.InnerException;
				description += " // Inner Exception: " + excep.Message;
			}

			description = description.Replace ("\r\n", " ");
			return description;
		}
		
		// Return string builder capacity.
		public int GetStringBuilderCapacity ()
		{
			StringBuilder sb = value_ as StringBuilder;
			
			if ( sb != null)
				return sb.Capacity;

			return 0;
		}
	
		// Set string builder value.
		public void SetStringBuilderValue (String Value)
		{
			StringBuilder sb = value_ as StringBuilder;
			
			if ( sb != null)
			{
				sb.Clear();
				sb.Append (Value);
			}
		}

		public string Format (string Style, string LocaleName)
		{
			return VBNET.Utility.Format_(value_, Style, LocaleName);
		}
			
		// Get result from tasks or task as string.
		public INetBox TaskGetResult (ref INetBox Ex)
		{
			Task task = (Task) value_;

			if ( !task.IsFaulted)
			{
				// Return result (which will be null if just a Task).
				if ( task.GetType() == typeof(Task))
					return null;

				// Read Result from the run time type.
				object result = task.GetType().GetProperty("Result").GetValue(task, null);
				return factory_.CreateBox (result);
			}
			else
			{
				Exception taskException = null;
				if ( task.Exception == null)
					taskException = new Exception ("Task did Not run To completion.");
				else
				{
					// See WC-2778.
					// No Flatten because of problem in threads issue scenario.
					if ( task.Exception.InnerExceptions.Count == 1)
						taskException = task.Exception.InnerException;
					else
						taskException = task.Exception;
				}

				Ex = factory_.CreateBox (taskException);
				return null;
			}
		}
	
		// The standard check gives false for value types. Even if a value type (object with no value)
		// exists at run time, it can't possibly be Task.IsCompleted. So just test explicit types.
		public bool TaskIsCompleted ()
		{
			return ((Task) value_).IsCompleted;
		}
		
		/// <summary>
		/// Gives three CRLF-ended lines, listing fields, properties and methods in that order, each
		/// name followed by a tab. Special-name methods such as property accessors and operators
		/// are left out.
		/// </summary>
		public string GetNames ()
		{
			if ( value_ == null)
				return "";

			Type t = value_.GetType();
			StringBuilder sb = new StringBuilder();
					
			BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy;
			
			foreach ( FieldInfo field in t.GetFields(flags))
			{
				sb.Append (field.Name);
				sb.Append ('\t');
			}
			sb.Append ("\r\n");
			
			foreach ( PropertyInfo prop in t.GetProperties(flags))
			{
				sb.Append (prop.Name);
				sb.Append ('\t');
			}
			sb.Append ("\r\n");

			foreach ( MethodInfo method in t.GetMethods(flags))
			{
				if ( !method.IsSpecialName)
				{
					sb.Append (method.Name);
					sb.Append ('\t');
				}
			}
			sb.Append ("\r\n");
	
			return sb.ToString();
		}

		// The COM exception may be the boxed exception or one of its inner exceptions.
		public int GetCOMExceptionCode()
		{
			COMException exception = GetCOMException();
			if ( exception != null)
				return exception.ErrorCode;

			return 0;
		}
	
		public string GetCOMExceptionDescription()
		{
			COMException exception = GetCOMException();
			if ( exception != null)
				return exception.Message;

			return "";
		}

		public string GetCOMExceptionHelpFile()
		{
			COMException exception = GetCOMException();
			if ( exception != null)
				return exception.HelpLink;

			return "";
		}

		public string GetCOMExceptionSource()
		{
			COMException exception = GetCOMException();
			if ( exception != null)
				return exception.Source;

			return "";
		}
	
		// Return helper to allow Task to return a template.
		// ExecFunction detects that this is a task object.
		public class GetTaskResultHelper <T>
		{
			private Task<T> task_;
			
			public GetTaskResultHelper (Task<T> task)
			{
				task_ = task;
			}

			public object GetResult ()
			{
				return task_.Result;
			}
		}

		// IConvertible interface.

		public TypeCode GetTypeCode ()
		{
			if ( value_ == null)
				return TypeCode.Empty;

			return Type.GetTypeCode(value_.GetType());
		}

		public Boolean ToBoolean(IFormatProvider provider)
		{
			return (Boolean) Convert.ChangeType (value_, TypeCode.Boolean, provider);
		}
    		
		public Byte ToByte(IFormatProvider provider)
		{
			return (Byte) Convert.ChangeType (value_, TypeCode.Byte, provider);
		}
		    		
		public Char ToChar(IFormatProvider provider)
		{
			return (Char) Convert.ChangeType (value_, TypeCode.Char, provider);			
		}
		    		
		public System.DateTime ToDateTime(IFormatProvider provider)
		{
			return (DateTime) Convert.ChangeType (value_, TypeCode.DateTime, provider);			
		}
		    		
		public Decimal ToDecimal(IFormatProvider provider)
		{
			return (Decimal) Convert.ChangeType (value_, TypeCode.Decimal, provider);			
		}

		public Double ToDouble(IFormatProvider provider)
		{
			return (Double) Convert.ChangeType (value_, TypeCode.Double, provider);			
		}
		    		
		public Int16 ToInt16(IFormatProvider provider)
		{
			return (Int16) Convert.ChangeType (value_, TypeCode.Int16, provider);
		}
		    		
		public Int32 ToInt32(IFormatProvider provider)
		{
			return (Int32) Convert.ChangeType (value_, TypeCode.Int32, provider);
		}
		    		
		public Int64 ToInt64(IFormatProvider provider)
		{
			return (Int64) Convert.ChangeType (value_, TypeCode.Int64, provider);
		}
		    		
		public SByte ToSByte(IFormatProvider provider)
		{
			return (SByte) Convert.ChangeType (value_, TypeCode.SByte, provider);
		}
		    		
		public Single ToSingle(IFormatProvider provider)
		{
			return (Single) Convert.ChangeType (value_, TypeCode.Single, provider);
		}
		    		
		public String ToString1(IFormatProvider provider)
		{
			return (String) Convert.ChangeType (value_, TypeCode.String, provider);
		}

		String System.IConvertible.ToString(IFormatProvider provider)
		{
			return ToString1 (provider);
		}
    		
		public Object ToType(Type conversionType, IFormatProvider provider)
		{
			return Convert.ChangeType (value_, conversionType, provider);
		}
    		
		public UInt16 ToUInt16(IFormatProvider provider)
		{
			return (UInt16) Convert.ChangeType (value_, TypeCode.UInt16, provider);
		}
    		
		public UInt32 ToUInt32(IFormatProvider provider)
		{
			return (UInt32) Convert.ChangeType (value_, TypeCode.UInt32, provider);
		}
		    		
		public UInt64 ToUInt64(IFormatProvider provider)
		{
			return (UInt64) Convert.ChangeType (value_, TypeCode.UInt64, provider);
		}

		// Return COMException from within exception.
		private COMException GetCOMException ()
		{
			Exception excep = value_ as Exception;
			while ( excep != null)
			{
				COMException comException = excep as COMException;
				if ( comException != null)
					return comException;

				excep = excep.InnerException;
			}

			return null;
		}

		// Helper methods.

		// Apparently no predefined method for this.
		internal static bool IsNumeric (Type t)
		{
			TypeCode typcd =  Type.GetTypeCode(t);
			switch ( typcd)
			{
				case TypeCode.SByte :
				case TypeCode.Byte :
				case TypeCode.Int16 :
				case TypeCode.UInt16 :
				case TypeCode.Int32 :
				case TypeCode.UInt32 :
				case TypeCode.Int64 :
				case TypeCode.UInt64 :
				case TypeCode.Single :
				case TypeCode.Double :
				case TypeCode.Decimal :
					return true;
			}

			// But need code for nullable types.
			if ( NetType.IsNullableType(t))
				return IsNumeric (Nullable.GetUnderlyingType(t));
			return false;
		}

		/// <summary>
		/// Chars count as strings here, as they do in GetValue.
		/// </summary>
		internal static bool IsString (Type t)
		{
			TypeCode typcd = Type.GetTypeCode(t);
			if ( typcd == TypeCode.Char || typcd == TypeCode.String)
				return true;
			return false;
		}

	}	// Class NetBox
	
}	// Namespace FendaLin.Basic
