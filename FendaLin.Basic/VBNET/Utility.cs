/*
 * Wraps Visual Basic runtime conversions, operators, string and math functions as extension
 * methods on object, so values whose types are known only at run time get VB late-bound semantics.
 * Most members forward one or two boxed operands to the Microsoft.VisualBasic helpers and return
 * the boxed result. A few first turn enums into their underlying numbers or treat empty arrays as
 * Nothing. One shared NullableNothing instance marks an unassigned nullable value and is
 * recognised by reference in Not_ and TypeName_. SetOp_ performs a compound assignment chosen by
 * one of the _InvokeConstant kind codes.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Runtime.CompilerServices;

namespace FendaLin.Basic.VBNET
{
    /// <summary>
    /// Provides access to functions that are equivalent to language operators, built-in functions
    /// and helper functions exposed by the Visual Basic .NET runtime library.
    /// </summary>
    [StandardModule()]
    public static class Utility
    {
        /// <summary>
        /// The one sentinel instance, also exposed through the NullableNothing property; callers
        /// must pass this exact object for Not_ and TypeName_ to recognise it, because both compare
        /// by reference.
        /// </summary>
        private static NullableNothing NullableNothing_ = new NullableNothing();
        public static object Abs_(this object obj)
        {
            // Enums are reduced to their underlying number first, so the comparison and negation
            // below work on a plain numeric value and the result is that number rather than an
            // enum.
            obj = ConvertEnumToInt_(obj);
            // Anything not at least zero is negated, e.g. -5 gives 5 while 3 is returned as is;
            // false selects binary rather than text comparison when a string is compared.
            if (!Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectGreaterEqual(obj, 0, false))
                return (Microsoft.VisualBasic.CompilerServices.Operators.NegateObject(obj));
            else
                return obj;
        }

        public static object Asc_(this object obj)
        {
            var targetType = typeof(Strings);
            var targetMemberName = "Asc";
            var arguments = new object[1] { obj };
            var copyBack = new bool[1] { true };
            // Asc is found by name at run time, so the overload is chosen from the runtime type of
            // obj (string or char) rather than at compile time; the null instance makes the binder
            // call a shared member of Strings.
            var result = Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(null, targetType, targetMemberName, arguments, null, null, copyBack);
            if (copyBack[0]) {
                obj = arguments[0];
            }
            return result;
        }

        public static object AscW_(this object obj)
        {
            var targetType = typeof(Strings);
            var targetMemberName = "AscW";
            var arguments = new object[1] { obj };
            var copyBack = new bool[1] { true };
            // Same late-bound call as Asc_, but AscW returns the UTF-16 code unit instead of a
            // code-page value.
            var result = Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(null, targetType, targetMemberName, arguments, null, null, copyBack);
            if (copyBack[0]) {
                obj = arguments[0];
            }
            return result;
        }

        public static object Atan_(this object obj)
        {
            // The operand is converted with VB rules first, so a numeric string is accepted; the
            // result is an angle in radians.
            return Math.Atan(Conversions.ToDouble(obj));
        }

        public static bool CBool_(this object obj)
        {
            return Conversions.ToBoolean(obj);
        }

        public static byte CByte_(this object obj)
        {
            return Conversions.ToByte(obj);
        }

        public static char CChar_(this object obj)
        {
            return Conversions.ToChar(obj);
        }

        public static DateTime CDate_(this object obj)
        {
            return Conversions.ToDate(obj);
        }

        public static double CDbl_(this object obj)
        {
            return Conversions.ToDouble(obj);
        }

        public static decimal CDec_(this object obj)
        {
            return Conversions.ToDecimal(obj);
        }

        public static object Chr_(this object obj)
        {
            // Chr maps the code through the current ANSI code page for values above 127, while
            // ChrW_ treats it as a UTF-16 code unit.
            return Strings.Chr(Conversions.ToInteger(obj));
        }

        public static object ChrW_(this object obj)
        {
            return Strings.ChrW(Conversions.ToInteger(obj));
        }

        /// <summary>
        /// VB integer conversion rounds halves to even, e.g. 2.5 gives 2 and 3.5 gives 4, and fails
        /// when the value is outside the Int32 range.
        /// </summary>
        public static int CInt_(this object obj)
        {
            return Conversions.ToInteger(obj);
        }

        public static long CLng_(this object obj)
        {
            return Conversions.ToLong(obj);
        }

        public static object ConvertEnumToInt_(this object obj)
        {
            // Null and non-enum values pass through untouched, so callers can apply this to any
            // operand.
            if ((obj != null) && obj.GetType().IsEnum)
            {
                // ChangeType to the underlying type gives a boxed primitive of that exact width,
                // e.g. an enum backed by byte becomes a byte, not an int.
                return (Convert.ChangeType(obj, Enum.GetUnderlyingType(obj.GetType())));
            }
            else
                return obj;
        }

        public static object Cos_(this object obj)
        {
            return Math.Cos(Conversions.ToDouble(obj));
        }

        public static sbyte CSByte_(this object obj)
        {
            return Conversions.ToSByte(obj);
        }

        public static short CShort_(this object obj)
        {
            return Conversions.ToShort(obj);
        }

        public static float CSng_(this object obj)
        {
            return Conversions.ToSingle(obj);
        }

        public static string CStr_(this object obj)
        {
            return Conversions.ToString(obj);
        }

        /// <summary>
        /// Unlike the fixed-type C*_ converters, the target type is supplied at run time.
        /// </summary>
        public static object CTypeDynamic_(object obj, System.Type type)
        {
            return Conversion.CTypeDynamic(obj, type);
        }

        public static uint CUInt_(this object obj)
        {
            return Conversions.ToUInteger(obj);
        }

        public static ulong CULng_(this object obj)
        {
            return Conversions.ToULong(obj);
        }

        public static ushort CUShort_(this object obj)
        {
            return Conversions.ToUShort(obj);
        }

        public static object Exp_(this object obj)
        {
            return Math.Exp(Conversions.ToDouble(obj));
        }

        public static string Format_(object value, string Style, string LocaleName)
        {
            // The caller's culture is saved so the finally block can restore it after formatting.
            var OldCul = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                // Strings.Format reads number and date conventions from CurrentCulture, so the
                // requested locale is installed for the current thread only.
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo(LocaleName);
            }
            catch (Exception ex)
            {
                // An unknown or invalid LocaleName leaves the culture unchanged and formatting
                // falls back to the caller's culture; the error is recorded in, then cleared from,
                // the VB Err state.
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                return Strings.Format(value, Style);
            }
            finally
            {
                // Put back even when Strings.Format throws.
                System.Globalization.CultureInfo.CurrentCulture = OldCul;
            }
        }

        public static object Fix_(this object obj)
        {
            // Fix truncates toward zero whereas Int_ floors, e.g. -2.5 gives -2 here and -3 from
            // Int_; enums are reduced to numbers first in both.
            return Conversion.Fix(ConvertEnumToInt_(obj));
        }

        public static object Hex_(this object obj)
        {
            return Conversion.Hex(obj);
        }

        public static object Int_(this object obj)
        {
            return Conversion.Int(ConvertEnumToInt_(obj));
        }

        public static bool IsArray_(this object obj)
        {
            return Information.IsArray(obj);
        }

        public static bool IsDate_(this object obj)
        {
            return Information.IsDate(obj);
        }

        public static bool IsDBNull_(this object obj)
        {
            return Information.IsDBNull(obj);
        }

        public static bool IsError_(this object obj)
        {
            return Information.IsError(obj);
        }

        public static bool IsNothing_(this object obj)
        {
            return Information.IsNothing(obj);
        }

        public static bool IsNumeric_(this object obj)
        {
            return Microsoft.VisualBasic.CompilerServices.Versioned.IsNumeric(obj);
        }

        public static bool IsReference_(this object obj)
        {
            return Information.IsReference(obj);
        }

        /// <summary>
        /// rank is 1-based as in VB, so the first dimension is rank 1; UBound_ follows the same
        /// rule.
        /// </summary>
        public static int LBound_(System.Array a, int rank)
        {
            return Information.LBound(a, rank);
        }

        public static object LCase_(this object obj)
        {
            var targetType = typeof(Strings);
            var targetMemberName = "LCase";
            var arguments = new object[1] { obj };
            var copyBack = new bool[1] { true };
            // Late-bound like Asc_, so a char argument reaches the Char overload of LCase and a
            // string reaches the String overload.
            var result = Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(null, targetType, targetMemberName, arguments, null, null, copyBack);
            if (copyBack[0]) {
                obj = arguments[0];
            }
            return result;
        }

        public static object Len_(this object obj)
        {
            return Strings.Len(obj);
        }

        public static object Log_(this object obj)
        {
            return Math.Log(Conversions.ToDouble(obj));
        }

        public static object LTrim_(this object obj)
        {
            // The value is converted to its string form first, so a number is trimmed as text.
            return Strings.LTrim(Conversions.ToString(obj));
        }

        public static object Neg_(this object obj)
        {
            return Operators.NegateObject(obj);
        }

        public static object Not_(this object obj)
        {
            // The sentinel is handed back unchanged, so negating an unassigned nullable yields the
            // unassigned marker again; other values use VB Not, which is bitwise on integers and
            // logical on booleans.
            if (obj == NullableNothing_)
                return NullableNothing_;
            else
                return Operators.NotObject(obj);
        }

        public static object Oct_(this object obj)
        {
            return Conversion.Oct(obj);
        }

        public static object Pos_(this object obj)
        {
            return Operators.PlusObject(obj);
        }

        public static object RTrim_(this object obj)
        {
            return Strings.RTrim(Conversions.ToString(obj));
        }

        public static int Sgn_(this object obj)
        {
            // Uses the same binary comparison against zero as Abs_, but without converting enums;
            // a value neither below nor above zero, such as 0, gives 0, and -3.2 gives -1.
            if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectLess(obj, 0, false))
                return -1;
            else if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectGreater(obj, 0, false))
                return 1;
            else
                return 0;
        }

        public static object Sin_(this object obj)
        {
            return Math.Sin(Conversions.ToDouble(obj));
        }

        public static object Space_(this object obj)
        {
            // The count goes through CInt rules first, so Space_(3) gives three spaces.
            return Strings.Space(Conversions.ToInteger(obj));
        }

        public static object Sqrt_(this object obj)
        {
            return (Math.Sqrt(Conversions.ToDouble(obj)));
        }

        public static object Str_(this object obj)
        {
            // Str reserves a leading space for the sign of non-negative numbers, e.g. 5 gives "
            // 5".
            return (Conversion.Str(obj));
        }

        public static object StrReverse_(this object obj)
        {
            return Strings.StrReverse(Conversions.ToString(obj));
        }

        public static object SystemTypeName_(this object obj)
        {
            return Microsoft.VisualBasic.CompilerServices.Versioned.SystemTypeName(Conversions.ToString(obj));
        }

        public static object Tan_(this object obj)
        {
            return Math.Tan(Conversions.ToDouble(obj));
        }

        public static object Trim_(this object obj)
        {
            return Strings.Trim(Conversions.ToString(obj));
        }

        public static object TypeName_(this object obj)
        {
            // The shared sentinel is reported as if it were Nothing by passing null; the test is
            // reference identity.
            if (obj == NullableNothing)
                return Microsoft.VisualBasic.CompilerServices.Versioned.TypeName(null);
            else
                return Microsoft.VisualBasic.CompilerServices.Versioned.TypeName(obj);
        }

        public static int UBound_(System.Array a, int rank)
        {
            return Information.UBound(a, rank);
        }

        public static object UCase_(this object obj)
        {
            var targetType = typeof(Strings);
            var targetMemberName = "UCase";
            var arguments = new object[1] { obj };
            var copyBack = new bool[1] { true };
            // Late-bound for the same reason as LCase_, so char and string arguments keep their
            // own overloads.
            var result = Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(null, targetType, targetMemberName, arguments, null, null, copyBack);
            if (copyBack[0]) {
                obj = arguments[0];
            }
            return result;
        }

        public static double Val_(this object obj)
        {
            // Val reads the leading numeric part and stops at the first character it cannot use,
            // e.g. "12abc" gives 12.
            return Conversion.Val(obj);
        }

        public static object VarType_(this object obj)
        {
            return Information.VarType(obj);
        }

        public static object VBTypeName_(this object obj)
        {
            return Microsoft.VisualBasic.CompilerServices.Versioned.VbTypeName(Conversions.ToString(obj));
        }

        public static NullableNothing NullableNothing
        {
            get
            {
                return NullableNothing_;
            }
        }

        public static object Pow_(this object obj1, object obj2)
        {
            return Operators.ExponentObject(obj1, obj2);
        }

        public static object Mul_(this object obj1, object obj2)
        {
            return Operators.MultiplyObject(obj1, obj2);
        }

        public static object Div_(this object obj1, object obj2)
        {
            return Operators.DivideObject(obj1, obj2);
        }

        public static object IDv_(this object obj1, object obj2)
        {
            // Integer division truncates, e.g. 7 and 2 give 3.
            return Operators.IntDivideObject(obj1, obj2);
        }

        public static object Mod_(this object obj1, object obj2)
        {
            // The result takes the sign of the dividend, e.g. -7 Mod 3 gives -1.
            return Operators.ModObject(obj1, obj2);
        }

        public static object Add_(this object obj1, object obj2)
        {
            return Operators.AddObject(obj1, obj2);
        }

        public static object Sub_(this object obj1, object obj2)
        {
            return Operators.SubtractObject(obj1, obj2);
        }

        public static object Shl_(this object obj1, object obj2)
        {
            return Operators.LeftShiftObject(obj1, obj2);
        }

        public static object Shr_(this object obj1, object obj2)
        {
            return Operators.RightShiftObject(obj1, obj2);
        }

        /// <summary>
        /// All six comparisons pass false for text comparison, so strings compare by ordinal
        /// character value rather than culture-aware text order.
        /// </summary>
        public static bool LT_(this object obj1, object obj2)
        {
            return Operators.ConditionalCompareObjectLess(obj1, obj2, false);
        }

        public static bool LE_(this object obj1, object obj2)
        {
            return Operators.ConditionalCompareObjectLessEqual(obj1, obj2, false);
        }

        public static bool GT_(this object obj1, object obj2)
        {
            return Operators.ConditionalCompareObjectGreater(obj1, obj2, false);
        }

        public static bool GE_(this object obj1, object obj2)
        {
            return Operators.ConditionalCompareObjectGreaterEqual(obj1, obj2, false);
        }

        public static bool EQ_(this object obj1, object obj2)
        {
            return Operators.ConditionalCompareObjectEqual(obj1, obj2, false);
        }

        public static bool NE_(this object obj1, object obj2)
        {
            return Operators.ConditionalCompareObjectNotEqual(obj1, obj2, false);
        }

        public static object And_(this object obj1, object obj2)
        {
            // Unlike AndAlso_, integer operands are combined bitwise, e.g. 6 And 3 gives 2.
            return Operators.AndObject(obj1, obj2);
        }

        public static bool AndAlso_(this object obj1, object obj2)
        {
            // C# && skips converting obj2 when obj1 is False, so obj2 must be convertible only
            // when obj1 is True; VB rules apply, e.g. 0 converts to False.
            return Conversions.ToBoolean(Conversions.ToBoolean(obj1) && Conversions.ToBoolean(obj2));
        }

        public static object Or_(this object obj1, object obj2)
        {
            return Operators.OrObject(obj1, obj2);
        }

        public static bool OrElse_(this object obj1, object obj2)
        {
            // obj2 is converted only when obj1 is False, because || stops at the first True.
            return Conversions.ToBoolean(Conversions.ToBoolean(obj1) || Conversions.ToBoolean(obj2));
        }

        public static object Xor_(this object obj1, object obj2)
        {
            return Operators.XorObject(obj1, obj2);
        }

        public static object CallByName_(this object obj, string procname, int ct, params object[] args)
        {
            // The int is cast straight to CallType, so it must hold a CallType value such as
            // Method or Get.
            return Microsoft.VisualBasic.CompilerServices.Versioned.CallByName(obj, procname, (Microsoft.VisualBasic.CallType)ct, args);
        }

        public static object CallByName_(this object obj, string procname, CallType ct, params object[] args)
        {
            // Converts to int and forwards, so both overloads end up in the same call.
            return CallByName_(obj, procname, (int)ct, args);
        }

        public static object Cat_(this object obj1, object obj2)
        {
            // Both operands are converted to strings before joining, e.g. 1 and 2 give "12".
            return Operators.ConcatenateObject(obj1, obj2);
        }

        public static object Err_()
        {
            return Information.Err();
        }

        public static bool Is_(this object obj1, object obj2)
        {
            // An array whose Length is 0 counts as Nothing, so two empty arrays, or an empty array
            // and null, compare as the same; otherwise the result is reference identity through
            // object ==.
            if (obj1 is System.Array)
            {
                if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(obj1, null, "Length", new object[0], null, null, null), 0, false))
                {
                    obj1 = null;
                }
            }
            if (obj2 is System.Array)
            {
                if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(obj2, null, "Length", new object[0], null, null, null), 0, false))
                {
                    obj2 = null;
                }
            }
            return (obj1 == obj2);
        }

        public static bool IsNot_(this object obj1, object obj2)
        {
            // Same empty-array rule as Is_, with the result inverted.
            if (obj1 is System.Array)
            {
                if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(obj1, null, "Length", new object[0], null, null, null), 0, false))
                {
                    obj1 = null;
                }
            }
            if (obj2 is System.Array)
            {
                if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(obj2, null, "Length", new object[0], null, null, null), 0, false))
                {
                    obj2 = null;
                }
            }
            return !(obj1 == obj2);
        }

        public static bool Like_(this object obj1, object obj2)
        {
            // Binary comparison makes the pattern match case-sensitive, e.g. "abc" against "A*"
            // gives False.
            return Conversions.ToBoolean(Microsoft.VisualBasic.CompilerServices.LikeOperator.LikeObject(obj1, obj2, Microsoft.VisualBasic.CompareMethod.Binary));
        }

        public static void SetOp_(int kind, ref object obj1, object obj2)
        {
            // kind is one of the compound-assignment codes from _InvokeConstant; the result
            // replaces obj1 through the ref parameter, e.g. the add kind with obj1 = 2 and obj2 =
            // 3 leaves obj1 = 5.
            switch (kind)
            {
                case _InvokeConstant.WW_SetAddInvokeKind:
                    {
                        obj1 = Operators.AddObject(obj1, obj2);
                        break;
                    }
                case _InvokeConstant.WW_SetSubInvokeKind:
                    {
                        obj1 = Operators.SubtractObject(obj1, obj2);
                        break;
                    }
                case _InvokeConstant.WW_SetMulInvokeKind:
                    {
                        obj1 = Operators.MultiplyObject(obj1, obj2);
                        break;
                    }
                case _InvokeConstant.WW_SetDivInvokeKind:
                    {
                        obj1 = Operators.DivideObject(obj1, obj2);
                        break;
                    }
                case _InvokeConstant.WW_SetIdvInvokeKind:
                    {
                        obj1 = Operators.IntDivideObject(obj1, obj2);
                        break;
                    }
                case _InvokeConstant.WW_SetPowInvokeKind:
                    {
                        obj1 = Operators.ExponentObject(obj1, obj2);
                        break;
                    }
                case _InvokeConstant.WW_SetShlInvokeKind:
                    {
                        obj1 = Operators.LeftShiftObject(obj1, obj2);
                        break;
                    }
                case _InvokeConstant.WW_SetShrInvokeKind:
                    {
                        obj1 = Operators.RightShiftObject(obj1, obj2);
                        break;
                    }
                case _InvokeConstant.WW_SetCatInvokeKind:
                    {
                        obj1 = Operators.ConcatenateObject(obj1, obj2);
                        break;
                    }
                case _InvokeConstant.WW_SetRdpInvokeKind:
                    {
                        throw new NotImplementedException();
                    }
                case _InvokeConstant.WW_SetRdnInvokeKind:
                    {
                        throw new NotImplementedException();
                    }
                case _InvokeConstant.WW_SetEraInvokeKind:
                    {
                        // This kind ignores obj2 and clears the variable to null.
                        obj1 = null;
                        break;
                    }
                default:
                    {
                        // Any other code, including the non-assignment kinds, leaves obj1 as it
                        // was.
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// Distinct type used for unassigned Nullable(Of ) value
    /// </summary>
    public class NullableNothing
    {
    }//NullableNothing
}//FendaLin.Basic.VBNET
