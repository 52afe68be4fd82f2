/*
 * Wraps Type.DefaultBinder so script values can reach .NET members: each binding is tried on the
 * default binder first, and only after it throws or returns null are argument values or types
 * coerced toward the first candidate's parameters before a retry. When the default binder reports
 * an ambiguous match, members with open generic parameters are dropped and binding recurses.
 * ChangeType handles numeric and Boolean values, one-character strings, delegates, interfaces and
 * conversion methods itself before deferring. CoerceArgs and CoerceTypes accept or reject a
 * candidate through IsTypeCompatible, and factory_ with typemap_ supplies interface casts and
 * script-to-delegate adaptors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using FendaLin.Basic.VBNET;

namespace FendaLin.Basic
{
  /// <summary>
  /// Wraps the default binder and only steps in after it fails, coercing script values to the
  /// parameter types.
  /// </summary>
  internal class _Binder : Binder
  {
    /// <summary>
    /// Shared across all instances; every fallback path ends in a call to this default binder.
    /// </summary>
    static readonly Binder binder_ = Type.DefaultBinder;
    NetFactory factory_;
    Type type_;
    /// <summary>
    /// Not read here except to be passed unchanged to factory_.ModuleCast.
    /// </summary>
    int[] typemap_;

    public _Binder(NetFactory factory,
                   Type type,
                   int[] typemap)
    {
      factory_ = factory;
      type_ = type;
      typemap_ = typemap;
    }

    public override FieldInfo BindToField(BindingFlags bindingAttr,
                                          FieldInfo[] match,
                                          object value,
                                          System.Globalization.CultureInfo culture)
    {
      try
      {
        // Fields get no coercion; the default binder's result or exception is passed straight
        // through.
        return binder_.BindToField(bindingAttr, match, value, culture);
      }
      catch (MissingFieldException)
      {
        throw;
      }
    }

    public override MethodBase BindToMethod(BindingFlags bindingAttr,
                                            MethodBase[] match,
                                            ref object[] args,
                                            ParameterModifier[] modifiers,
                                            System.Globalization.CultureInfo culture,
                                            string[] names,
                                            out object state)
    {
      try
      {
        // First attempt uses the arguments exactly as given.
        return binder_.BindToMethod(bindingAttr, match, ref args, modifiers, culture, names, out state);
      }
      catch (MissingMethodException)
      {
        // Coercion uses only the first candidate's parameters; if it fails the original exception
        // is rethrown.
        if (CoerceArgs(match[0].GetParameters(), args, culture) == false)
          throw;

        // CoerceArgs has rewritten the elements of args in place, so this retry sees values
        // already converted to the parameter types. An InvalidCastException from CoerceTypes is
        // not caught here and escapes to the caller.
        return binder_.BindToMethod(bindingAttr, match, ref args, modifiers, culture, names, out state);
      }
      catch (AmbiguousMatchException)
      {
        // discount methods with generic parametes
        var nonambig = RemoveMethodsWithGenericParameters(match);
        // Retries with generic-parameter methods removed; returns null when none or all are
        // generic, which rethrows.
        if (nonambig != null)
          return this.BindToMethod(bindingAttr, nonambig, ref args, modifiers, culture, names, out state);

        throw;
      }
      catch
      {
        throw;
      }
    }

    public override object ChangeType(object value,
                                      Type type,
                                      System.Globalization.CultureInfo culture)
    {
      try
      {
        if (value != null)
        {
          Type valuetype = value.GetType();
          // A Nullable target is unwrapped only for value-type values, e.g. an Int32 value bound
          // for Int32? is converted as Int32.
          if (valuetype.IsValueType == true)
          {
            Type nullabletype = Nullable.GetUnderlyingType(type);
            if (nullabletype != null)
              type = nullabletype;
          }
          // For a numeric target, Booleans and numeric values are converted here; any other value
          // type falls through to the default binder.
          if (NetBox.IsNumeric(type) == true)
          {
            // Change VB6 booleans to True instead of VB6 -1
            if (Type.GetTypeCode(valuetype) == TypeCode.Boolean)
            {
              // True converted to Double gives -1.0, False gives 0.
              return System.Convert.ChangeType((bool)value ? -1 : 0, type);
            }
            if (NetBox.IsNumeric(valuetype))
            {
              return System.Convert.ChangeType(value, type);
            }
          }
          else if (Type.GetTypeCode(type) == TypeCode.Char)
          {
            if (Type.GetTypeCode(valuetype) == TypeCode.String)
            {
              String svalue = Utility.CStr_(value);
              // A string converts to Char only when it has exactly one character; others fall to
              // the default binder.
              if (svalue.Length == 1)
              {
                return svalue[0];
              }
            }
          }
          else
          {
            // Early-bound calls reach a script object passed for a delegate here.
            if (NetType.IsDelegate(type))
              return CoerceArg(value, type, culture);
            // ModuleCast returning null lets the interface target fall on to the conversion-method
            // lookup below.
            if (type.IsInterface)
            {
              var instance = factory_.ModuleCast(value, type, typemap_, true);
              if (instance != null)
                return instance;
            }
            var convertfrom = NetType.GetConversionFromMethod(type, valuetype, false);
            if (convertfrom != null)
            {
              // The conversion method is invoked as static, with the value as its only argument.
              return convertfrom.Invoke(null, new object[]{value});
            }
          }
        }
        // Reached by null values and by every case not returned above.
        return binder_.ChangeType(value, type, culture);
      }
      catch (NotSupportedException ex)
      {
        // Keeps the original message and adds the source and target type names, using "Nothing"
        // for null.
        throw new NotSupportedException(ex.Message + " Can't convert " + (value != null ? value.GetType().FullName : "Nothing") + " to " + type.FullName + ".");
      }
    }

    public override void ReorderArgumentArray(ref object[] args,
                                              object state)
    {
      binder_.ReorderArgumentArray(ref args, state);
    }

    public override MethodBase SelectMethod(BindingFlags bindingAttr,
                                            MethodBase[] match,
                                            Type[] argtypes,
                                            ParameterModifier[] modifiers)
    {
      // Stays null if the default binder finds nothing applicable, which triggers the delegate and
      // coercion passes below.
      MethodBase selected = null;
      try
      {
        selected = binder_.SelectMethod(bindingAttr, match, argtypes, modifiers);
      }
      catch (AmbiguousMatchException)
      {
        // discount methods with generic parametes
        var nonambig = RemoveMethodsWithGenericParameters(match);
        if (nonambig != null)
          return this.SelectMethod(bindingAttr, nonambig, argtypes, modifiers);
        throw;
      }

      if (selected == null)
      {
        // See if we can to it with delegates first
        for (int i = 0; i < match.Length; i++)
        {
          // targs is argtypes with each _Delegate entry replaced by the delegate type the
          // candidate expects.
          Type[] targs = new Type[argtypes.Length];
          bool delegateconvert = false;

          // A candidate with fewer parameters than argtypes is passed over.
          if (match[i].GetParameters().Length < argtypes.Length)
            continue;

          for (int j = 0; j < argtypes.Length; j++)
          {
            var ptype = match[i].GetParameters()[j].ParameterType;
            // A script _Delegate argument stands in for whatever delegate type the parameter
            // needs.
            if (argtypes[j] == typeof(_Delegate))
            {
              if (NetType.IsDelegate(ptype)==true)
              {
                delegateconvert = true;
                targs[j] = ptype;
                continue;
              }
            }
            targs[j] = argtypes[j];
          }
          if (delegateconvert == true)
          {
            // Only this one candidate is offered, so a non-null result is match[i]. Example:
            // argtypes (_Delegate, Int32) against parameters (Action, Int32) retries with (Action,
            // Int32).
            selected = binder_.SelectMethod(bindingAttr, new MethodBase[] { match[i] }, targs, modifiers);
            if (selected != null)
              return selected;
          }
        }

        // Type coercion is tried only against the first candidate, and CoerceTypes may throw
        // InvalidCastException instead of returning false.
        if (CoerceTypes(match[0].GetParameters(), ref argtypes) == false)
          return null;
        // argtypes now equals match[0]'s full parameter list, optional ones included, so the
        // default binder can match it exactly.
        return binder_.SelectMethod(bindingAttr, match, argtypes, modifiers);
      }
      return selected;
    }

    public override PropertyInfo SelectProperty(BindingFlags bindingAttr,
                                                PropertyInfo[] match,
                                                Type returnType,
                                                Type[] indexes,
                                                ParameterModifier[] modifiers)
    {
      PropertyInfo selected = null;
      try
      {
        // Same pattern as SelectMethod, but ambiguity is rethrown and there is no delegate pass.
        selected = binder_.SelectProperty(bindingAttr, match, returnType, indexes, modifiers);
      }
      catch (AmbiguousMatchException)
      {
        throw;
      }

      if (selected == null)
      {
        // Index types are coerced against the first property's index parameters.
        if (CoerceTypes(match[0].GetIndexParameters(), ref indexes) == false)
          return null;
        return binder_.SelectProperty(bindingAttr, match, returnType, indexes, modifiers);
      }

      return selected;
    }

    bool CoerceArgs(ParameterInfo[] @params,
                    object[] args,
                    System.Globalization.CultureInfo culture)
    {
      // args may omit trailing optional params; CoerceTypes checks the count.
      var argtypes = new Type[Math.Min(args.Length, @params.Length)];

      // A null argument leaves its slot null, so CoerceTypes sees no type for it.
      for (int i = 0; i < argtypes.Length; ++i)
      {
        if (args[i] != null)
          argtypes[i] = args[i].GetType();
      }

      // Only the success of CoerceTypes matters here; the resized type array is discarded, and the
      // values are converted one by one below.
      if (CoerceTypes(@params, ref argtypes) == false)
        return false;

      int ii = 0;
      foreach (ParameterInfo param in @params)
      {
        // Omitted optional parameters have no argument to coerce.
        if (ii == args.Length)
          break;
        // Writes into the caller's array, which is the ref args of BindToMethod.
        args[ii] = CoerceArg(args[ii], param.ParameterType, culture);
        ++ii;
      }
      return true;
    }

    object CoerceArg(object value,
                     Type targettype,
                     System.Globalization.CultureInfo culture)
    {
      // A null value is treated as Object, so the Boolean-to-minus-one step below never fires for
      // null.
      Type valuetype = typeof(object);
      if (value != null)
        valuetype = value.GetType();

      if (targettype.IsEnum)
      {
        // Maps a numeric value onto the enum, e.g. 2 becomes the member whose value is 2.
        value = Enum.ToObject(targettype, value);
      }
      else if (targettype.IsValueType)
      {
        if (NetType.IsNullableType(targettype))
          targettype = Nullable.GetUnderlyingType(targettype);
        // For an Int32? target, the conversion is done to Int32.
        value = Convert.ChangeType(value, targettype, culture);
        // Convert.ChangeType maps True to 1; this restores -1 for numeric targets.
        if (((NetBox.IsNumeric(targettype))       // ChangeType will change VB6 -1 to 1
        & (valuetype == typeof(bool))) &&
         (Utility.CLng_(value) == 1))
          value = -1;
      }
      else if (NetType.IsDelegate(targettype))
      {
        // Hands the script object's IUnknown to the factory. value is replaced only when the
        // result wraps a _DelegateWrapper; otherwise the original value goes on unchanged.
        var iunknown = Marshal.GetIUnknownForObject(value);
        var @delegate = factory_.CreateNetDelegate(iunknown, targettype);
        // CreateNetDelegate holds its own reference, so this one is released.
        Marshal.Release(iunknown);      // adaptor will AddRef, so release  will prevent a leak
        if (@delegate != null)
        {
          var wrapper = @delegate.GetValueRaw() as _DelegateWrapper;
          if (wrapper != null)
            value = wrapper.GetDelegate();
        }
      }
      else if (targettype.IsInterface)
      {
        // If ModuleCast returns null, the value is passed on unconverted.
        var instance = factory_.ModuleCast(value, targettype, typemap_, true);
        if (instance != null)
          value = instance;
      }

      // Reference types that are neither delegates nor interfaces return unchanged.
      return value;
    }

    bool CoerceTypes(ParameterInfo[] @params,
                     ref Type[] argtypes)
    {
      // Last non-optional parameter defines how many parameters we really need
      int n = @params.Length;
      // Drops trailing optional parameters only while there are more parameters than arguments.
      // Example: (a, b optional, c optional) with 1 argument gives n = 1, a match. With 0
      // arguments n stops at 1 on the required a, and the method fails.
      while ((n > 0)
      && ((n > argtypes.Length) && @params[n - 1].IsOptional))
        --n;
      if (n != argtypes.Length)
        return false;

      for (int i = 0; i < n; ++i)
      {
        // An incompatible type throws rather than returning false, so binding stops instead of
        // trying other candidates.
        if (IsTypeCompatible(@params[i].ParameterType, argtypes[i]) == false)
          throw new InvalidCastException();
      }

      // Argument types are replaced with the parameter types, so the later SelectMethod matches
      // exactly.
      Array.Resize(ref argtypes, @params.Length);
      for (int i = 0; i < argtypes.Length; ++i)
        argtypes[i] = @params[i].ParameterType;

      return true;
    }

    bool IsTypeCompatible(Type toType,
                          Type fromType)
    {
      // Cheap accepts first: identical types, Object targets and any delegate target.
      if (toType == fromType)
        return true;
      if (toType == typeof(object))
        return true;
      if (NetType.IsDelegate(toType))
        return true;
      // Argument order is swapped here: it checks whether toType is assignable to IEnumerable.
      if (fromType == typeof(Array))
        return IsTypeCompatible(typeof(IEnumerable), toType);

      // If no conversion exists, reference types need assignability in either direction, so
      // down-casts pass too.
      if (NetType.IsConvertableFrom(toType, fromType, true))
        return true;
      else
      {
        if (fromType.IsValueType != toType.IsValueType)
          return false;
        else
        {
          if (fromType.IsValueType == false)
          {
            if ((NetType.IsAssignableFrom(toType, fromType) == false)
            && (NetType.IsAssignableFrom(fromType, toType) == false))
            {
              return false;
            }
          }
          else
          {
            // Numeric and Boolean types accept each other, e.g. Int32 to Boolean passes but Int32
            // to DateTime fails.
            if ((NetBox.IsNumeric(fromType) == true)
            ||  (fromType == typeof(bool)))
            {
              if ((NetBox.IsNumeric(toType) == false)
              &&  (toType != typeof(bool)))
                return false;
            }
            else
            {
              bool nullable = false;
              if (NetType.IsNullableType(fromType))
              {
                nullable = true;
                fromType = Nullable.GetUnderlyingType(fromType);
              }
              if (NetType.IsNullableType(toType))
              {
                nullable = true;
                toType = Nullable.GetUnderlyingType(toType);
              }
              if (nullable == true)
              {
                // After unwrapping, the underlying types are rechecked, e.g. Int32? against Int64
                // becomes Int32 against Int64.
                return IsTypeCompatible(toType, fromType);
              }
              else
              {
                return false;
              }
            }
          }
        }
      }
      // Reached by convertible pairs, related reference types and numeric or Boolean pairs.
      return true;
    }

    private MethodBase[] RemoveMethodsWithGenericParameters(MethodBase[] match)
    {
      // Counting first lets the result array be sized exactly.
      int nmethods = 0;
      foreach (var method in match)
      {
        if (method.ContainsGenericParameters == false)
          ++nmethods;
      }
      // Returning null when nothing would change means the recursive callers always get a strictly
      // smaller set, so the recursion ends.
      if ((nmethods == 0) || (nmethods == match.Length))
        return null;

      // The second pass keeps the candidates in their original order.
      var nonambigs = new MethodBase[nmethods];
      nmethods = 0;
      foreach (var method in match)
      {
        if (method.ContainsGenericParameters == false)
        {
          nonambigs[nmethods] = method;
          ++nmethods;
        }
      }
      return nonambigs;
    }
  }
}
