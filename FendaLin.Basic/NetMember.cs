using System;
using System.Reflection;

namespace FendaLin.Basic
{
  /// <summary>
  /// A member (a group of overloaded methods).
  /// This is the main class that needs to be extended for a new backend.
  /// </summary>
  public class NetMember : NetDef, INetMember
  {
    // What types/VTs should be used instead of the defaults in this type.
    private int[] typemap_;

    // Some methods are really properties, return something, are static,
    // or require a different this argument.
    private MemberInfo memberinfo1_;

    // The actual memberinfo item
    private MemberInfo memberinfo2_;

    // Is this an extension method?
    private bool extension_;

    // What primary factory does this belong to
    private NetFactory factory_;

    // The number of unnamed arguments.
    private int unnamed_;

    // A map of parameters to arguments
    private int[] param2arg_;

    // The type of the result (or null if unknown)
    private Type resulttype_;

    // If not null, a type map to use with the result
    private int[] resulttypemap_;

    // True if supports set.
    private bool settingallowed_ = false;

    // Dimensions of the array result, 0 is not an array.
    short dim_ = 0;

    /// <summary>
    /// Create a NetMember from a NetMethod/Constructor.
    /// </summary>
    /// <param name="factory">The NetFactory.</param>
    /// <param name="type">The type these methods are in (the method may come from another class, like an extension method).</param>
    /// <param name="typemap">A type map (for use for builtins, otherwise null).</param>
    /// <param name="memberinfo2">The method/constructor.</param>
    /// <param name="extension">True if the first argument is the "this" of an extension method.</param>
    /// <param name="unnamed">The number of unnamed arguments (typically zero).</param>
    /// <param name="names">The names of the arguments (or null).</param>
    internal NetMember(NetFactory factory, Type type, int[] typemap, MemberInfo memberinfo2, bool extension, int unnamed, string[] names)
    {
      factory_ = factory;
      memberinfo2_ = memberinfo2;
      typemap_ = typemap;
      extension_ = extension;
      unnamed_ = unnamed;

      // For an extension method the instance is passed as argument 0, so it counts as one more
      // leading positional argument.
      if(extension_)
        unnamed_++;

      Type resulttype = null; // Set later

      // The check comes before any parsing, so a disallowed member never produces an object.
      if(!factory_.IsMemberAllowed(type, memberinfo2))
      {
        if(memberinfo2.MemberType==MemberTypes.Constructor)
          throw new Exception("New not allowed.");
        else
          throw new Exception("Call not allowed.");
      }

      // Parse the members
      ParameterInfo[] parameters = null;
      switch(memberinfo2_.MemberType)
      {
      case MemberTypes.Constructor:
        resulttype = ((ConstructorInfo)memberinfo2_).DeclaringType;
        parameters = ((ConstructorInfo)memberinfo2_).GetParameters();
        break;
      case MemberTypes.Method:
        resulttype = ((System.Reflection.MethodInfo)memberinfo2_).ReturnType;
        parameters = ((System.Reflection.MethodInfo)memberinfo2_).GetParameters();
        break;
      case MemberTypes.Field:
        resulttype = ((FieldInfo)memberinfo2_).FieldType;
        break;
      case MemberTypes.Property:
        resulttype = ((PropertyInfo)memberinfo2_).PropertyType;
        break;
      }

      // Build named to arguments
      if(parameters!=null && names!=null && names.Length>0)
      {
        // Map VB argument names to positions (they can be different for each named instance)
        // The result can be applied to any method because it is Type independant.

        // Entry i gives the argument index for parameter i, or -1 if none. Unnamed arguments keep
        // their positions and named ones follow them: with unnamed_=1 and names {"b"}, a parameter
        // called b maps to argument 1.
        param2arg_ = new int[parameters.Length];

        // Default first arguments
        for(int i=0;i<unnamed_;i++)
          param2arg_[i] = i;

        // Set unnamed to -1
        for(int i=unnamed_;i<parameters.Length;i++)
          param2arg_[i] = -1;

        // Now override known names (stopping at the first match) - slow but obvious
        for(int i=unnamed_;i<parameters.Length;i++)
        {
          // Each parameter takes the first name that matches, ignoring case; if nothing matches it
          // stays -1 and later becomes Type.Missing.
          for(int j=0;j<names.Length;j++)
          {
            if(param2arg_[i]!=-1)
              break;
            if(String.Compare(parameters[i].Name, names[j], true)==0)
              param2arg_[i] = unnamed_ + j;
          }
        }
        
      }

      // Need the actual resolved memberinfo, to match the build in the binder.
      memberinfo2_ = NetType.Deproxy(memberinfo2, typemap_, extension_);

      // A void result leaves resulttype_ null, so ResultNetType returns null.
      if(resulttype!=typeof(void))
        InitResultType(resulttype);
    }

    /// <summary>
    /// Create a NetMember from a Property get/set.
    /// </summary>
    /// <param name="factory">The NetFactory.</param>
    /// <param name="type">The type these methods are in (the method may come from another class, like an extension method).</param>
    /// <param name="typemap">A type map (for use for builtins, otherwise null).</param>
    /// <param name="pi">The Property.</param>
    internal NetMember(NetFactory factory, Type type, int[] typemap, PropertyInfo pi)
    {
      factory_ = factory;
      typemap_ = typemap;

      if(!factory_.IsMemberAllowed(type, pi))
        throw new Exception("Call not allowed.");

      // Need the actual resolved memberinfo, to match the build in the binder.
      memberinfo2_ = NetType.Deproxy(pi, typemap_, false);

      InitResultType(pi.PropertyType);
    }

    /// <summary>
    /// Create a NetMember from a Field.
    /// </summary>
    /// <param name="factory">The NetFactory.</param>
    /// <param name="type">The type these methods are in (the method may come from another class, like an extension method).</param>
    /// <param name="typemap">A type map (for use for builtins, otherwise null).</param>
    /// <param name="fi">The Field.</param>
    internal NetMember(NetFactory factory, Type type, int[] typemap, FieldInfo fi)
    {
      factory_ = factory;
      typemap_ = typemap;

      if(!factory_.IsMemberAllowed(type, fi))
        throw new Exception("Call not allowed.");

      // Need the actual resolved memberinfo, to match the build in the binder.
      memberinfo2_ = NetType.Deproxy(fi, typemap_, false);

      InitResultType(fi.FieldType);
    }

    /// <summary>
    /// The type of the result.
    /// Used to create the NetType on first access.
    /// </summary>
    /// <param name="t">The type of the result.</param>
    private void InitResultType(Type t)
    {
      resulttype_ = t;
      // The result type map is kept only when the result is a proxy type that the type map
      // actually changes.
      if(NetType.Deproxy(resulttype_, typemap_)!=resulttype_)
        resulttypemap_ = typemap_;

      // Arrays are described by element type plus rank: int[,] gives Int32 with dim_ 2.
      if(t.IsArray)
      {
        resulttype_ = t.GetElementType();
        dim_ = (short)t.GetArrayRank();
      }

      // This uses memberinfo2_, so it must already be set before InitResultType runs.
      if(memberinfo2_.MemberType==MemberTypes.Property)
      {
        PropertyInfo pi = (System.Reflection.PropertyInfo)memberinfo2_;
        settingallowed_ = pi.GetSetMethod()!=null;
      }
    }

    /// <summary>
    /// The actual member item, for private/global methods.
    /// This is a method that can be called as though it is a member of the class.
    /// </summary>
    internal MemberInfo MemberInfo1
    {
      set
      {
        memberinfo1_ = NetType.Deproxy(value, typemap_, false);
      }
    }

    /// <summary>
    /// Return the name of the member
    /// </summary>
    /// <returns>The name of the member.</returns>
    public string Name()
    {
      if(memberinfo1_!=null)
        return memberinfo1_.Name;
      else
        return memberinfo2_.Name;
    }

    /// <summary>
    /// Return the type of the results.
    /// Will be null if there is no result.
    /// </summary>
    /// <param name="IsSet">True if this is setting a field only, false otherwise.</param>
    /// <returns>The NetType or null if not known.</returns>
    public INetType ResultNetType(bool IsSet, ref short Dim_, ref int VT)
    {
      // Only a property is checked here; a read-only field is not caught at this point.
      if(IsSet && !settingallowed_ && memberinfo2_.MemberType==MemberTypes.Property)
          throw new Exception("Property is read only.");

      Dim_ = dim_;

      // Builtins return proxy types
      if(resulttypemap_!=null && resulttype_!=null && resulttype_.BaseType==typeof(_TypeProxy))
      {
        // Process a proxy
        int index = int.Parse( resulttype_.Name.Substring(10) );
        VT = resulttypemap_[index];
        return null;
      }

      if(resulttype_!=null)
        return factory_.FindOrCreateNetType(resulttype_, resulttypemap_);
      else
        return null;
    }

    /// <summary>
    /// Invoke the given member, or set, get or call it. Most parameters are optional.
    /// </summary>
    /// <param name="Box">The instance to call against, or null for a class method.</param>
    /// <param name="invokekind">The invoke type: 2 = set (1 = normal method, 256 = get for properties).</param>
    /// <param name="Args">The arguments.</param>
    /// <param name="ByRefs">One-bit per by ref argument.</param>
    /// <param name="Ex">Return an exception here.</param>
    /// <returns>The result, or null if the method returns nothing or the value is being set.</returns>
    public INetBox InvokeMember(INetBox Box, short invokekind, ref INetBox[] Args, ref int ByRefs, ref INetBox Ex)
    {
      // Args are effectively guaranteed to be non-null, but if not check the result...
      object[] values = extension_ ? NetBox.Values(Box, Args) : NetBox.Values(Args);
      object result = null;

      NetBox box = (NetBox)Box;

      try
      {
        result = InvokeMember_(box, invokekind, ref values, ref ByRefs);
        // Runs only after the call succeeds; on an exception CopyBack is skipped and the
        // by-reference arguments keep their old values.
        if(Box!=null)
          box.FixIndexedArray();
        if(ByRefs!=0)
          factory_.CopyBack(Args, values, ByRefs, extension_);
      }
      catch(Exception e)
      {
        // Failures are returned through Ex and not thrown; the returned box then holds a null
        // result.
        Ex = factory_.CreateBox(e);
      }

      return factory_.CreateBox(result);
    }

    // 2 = vbLet
    // 4 = vbSet
    // 8 = in addition to 1
    // 16 = late call on function (no set?)
    // 256 = property get (?)
    /// <summary>
    /// Implementation of InvokeMember.
    /// </summary>
    /// <param name="invokekind">The invoke type: 2 = set (1 = normal method, 256 = get for properties).</param>
    /// <param name="Values">The arguments.</param>
    /// <param name="ByRefs">One-bit per by ref value touched</param>
    /// <returns>The result.</returns>
    public object InvokeMember_(NetBox box, short invokekind, ref object[] Values, ref int ByRefs)
    {
      // Map function arguments to parameters if any are named. Do backwards since we create a new array.
      object[] mappedValues = null;
      int valueslen = Values==null ? 0 : Values.Length;
      if(param2arg_ != null)
      {
        mappedValues = new object[param2arg_.Length];
        for(int ix=0;ix<param2arg_.Length;ix++)
        {
          int arg = param2arg_[ix];
          if(arg==-1)
            mappedValues[ix]=Type.Missing;
          else
            mappedValues[ix] = Values[arg];
        }

        Values = mappedValues;
      }

      ByRefs = 0;
      // Reset before filling in: only bits set by the by-reference scan below reach the caller, so
      // a parameter-array call reports no by-reference arguments.
      object result = null;

      // 2 = vbLet
      bool settingValue = false;
      // Only the low four bits pick the kind; 2 means assign, other bits such as
      // WW_StaticInvokeKind are flags.
      if( (invokekind & 15) == _Constant.WW_SetInvokeKind)
        settingValue = true;

      // Handle null's by throwing exceptions ourselves
      object instanceValue = null;
      // WW_StaticInvokeKind marks a call with no instance; otherwise a missing instance fails
      // here as a NullReferenceException before any reflection call.
      if( !extension_ && (invokekind & _Constant.WW_StaticInvokeKind) == 0)
      {
        if(box!=null)
          instanceValue = box.GetValueRaw();
        if(instanceValue == null)
          throw new NullReferenceException();
      }
      
      try
      {
        // The value of memberinfo1_, read with no arguments, takes the place of the instance that
        // memberinfo2_ is called on.
        if(memberinfo1_!=null)
        {
          // private or global vb methods can also act like members.
          // E.g. if the member's instance's class has a private method, it takes
          // precedence over the global method of the same name. (That is the case
          // for private methods, which have no class, so matching can only apply
          // to the instance passed in into this method.)
          instanceValue = NetType.TryComCast(instanceValue, memberinfo1_.DeclaringType);
          // Value-type instances are passed in boxed form so any change the call makes can be read
          // back from that same box.
          ValueType newinstance = instanceValue as ValueType;
          switch(memberinfo1_.MemberType)
          {
          case MemberTypes.Method:
            System.Reflection.MethodInfo method = (System.Reflection.MethodInfo)memberinfo1_;
            if(newinstance==null)
              instanceValue = method.Invoke(instanceValue, null);
            else
              instanceValue = method.Invoke(newinstance, null);
            break;

          case MemberTypes.Property:
            method = ((System.Reflection.PropertyInfo)memberinfo1_).GetGetMethod();
            if(newinstance==null)
              instanceValue = method.Invoke(instanceValue, null);
            else
              instanceValue = method.Invoke(newinstance, null);
            break;

          case MemberTypes.Field:
            FieldInfo field = (System.Reflection.FieldInfo)memberinfo1_;
            if(newinstance==null)
              instanceValue = field.GetValue(instanceValue);
            else
              instanceValue = field.GetValue(newinstance);
            break;
          }

          // Make sure we don't return a type that is not allowed.
          if(!factory_.IsResultAllowed(instanceValue))
            throw new Exception("Type "+instanceValue.GetType().FullName + " is not allowed.");
        }

        // Handle method and constructors
        Binder binder = new _Binder(factory_, memberinfo2_.DeclaringType, typemap_);

        switch(memberinfo2_.MemberType)
        {
        case MemberTypes.Constructor:
        case MemberTypes.Method:
        case MemberTypes.Property:

          // Change the values to match the parameters ParamterArray if required.
          ConstructorInfo ci = null;
          MethodInfo mi = null;
          ParameterInfo[] parameterinfo = null;
          switch(memberinfo2_.MemberType)
          {
          case MemberTypes.Constructor:
            ci = (ConstructorInfo)memberinfo2_;
            parameterinfo = ci.GetParameters();
            break;
          case MemberTypes.Method:
            mi = (MethodInfo)memberinfo2_;
            parameterinfo = mi.GetParameters();
            break;
          case MemberTypes.Property:
            PropertyInfo pi = (PropertyInfo)memberinfo2_;
            mi = settingValue ? pi.GetSetMethod() : pi.GetGetMethod();

            if(mi==null)
              throw new Exception(settingValue ? "Property is read only." : "Property is write only.");

            parameterinfo = mi.GetParameters();
            break;
          }

          bool copyback = true;
          int valuescount = Values==null ? 0 : Values.Length;

          // Optional ParamterArray parameters
          if(NetType.IsParamArray(memberinfo2_))
          {
            // It it is not assignment compatible (Object() or Array VT for Object!), or it is the wrong type or number, convert it.
            if(valuescount!=parameterinfo.Length || Values[Values.Length-1]==null || !Values[Values.Length-1].GetType().IsArray
            || ( parameterinfo[parameterinfo.Length-1].ParameterType!=typeof(object[]) && Values[Values.Length-1].GetType()!=parameterinfo[parameterinfo.Length-1].ParameterType))
            {
              // The packed array no longer maps one to one onto the caller's arguments, so no
              // padding, trimming or by-reference copy back is done.
              copyback = false;

              // Create a new parameter array
              Type ptype = parameterinfo[parameterinfo.Length-1].ParameterType.GetElementType();
              // All values from the parameter array's position on are gathered: 5 values for 3
              // parameters make an array of 3 elements.
              Array at = Array.CreateInstance(ptype, valuescount-parameterinfo.Length+1);
              for(int i=0;i<at.Length;i++)
              {
                object ot = Values[parameterinfo.Length-1 + i];
                if(ot!=null && !NetType.IsAssignableFrom(ptype, ot.GetType()))
                  ot = binder.ChangeType(ot, ptype, null);
                at.SetValue(ot, i);
              }

              // Create new values for a copy back
              if(Values==null)
                Values = new object[parameterinfo.Length];
              // Cut down to exactly the declared parameters; the last slot then holds the packed
              // array.
              Array.Resize<object>(ref Values, parameterinfo.Length);
              Values[parameterinfo.Length-1] = at;
            }
          }

          // Fill in null's and grow the array for get's. We can resize with Resize later, as the memory is pinned by COM.
          if(copyback && valuescount!=parameterinfo.Length)
          {
            if(Values==null)
              Values = new object[parameterinfo.Length];

            // Padded so every declared parameter has a slot; new slots start as null until
            // optional defaults are filled in.
            Array.Resize<object>(ref Values, parameterinfo.Length);
          }

          // Fill in optional's
          // e.g.
          // public void Cunk(object optional1=null, object optional=null)
          // { This only happens when optional1 is set but not optional2
          if(copyback && settingValue && valuescount<parameterinfo.Length)
          {
            // This does mean we have to gix up the last item each time, and we can't just use InvokeMember on a set.
            Values[parameterinfo.Length-1] = Values[valuescount-1];
            // Slot valuescount-1 now holds no argument; it is set to null and then given its
            // default by the loop below if that parameter is optional.
            Values[valuescount-1] = null;

            // All remaining required arguments on the right must be set (defaults).
            for(int i=valuescount-1;i<parameterinfo.Length-1;i++)
            {
              if(parameterinfo[i].IsOptional)
                Values[i] = parameterinfo[i].DefaultValue;
            }

          }
          else if(copyback)
          {
            // Fill in the right hand side of the arry so we can call optionals.
            // Note that the array was resized to the correct length, and any extra optional values are null (not DBNult.Value).
            for(int i=valuescount;i<parameterinfo.Length;i++)
            {
              if(parameterinfo[i].IsOptional)
                Values[i] = parameterinfo[i].DefaultValue;
            }
          }

          // Swap the instance if needed.
          instanceValue = NetType.TryComCast(instanceValue, memberinfo2_.DeclaringType);

          // Now invoke
          if(ci!=null)
          {
            result = ci.Invoke(BindingFlags.Default, binder, Values, null);
          }
          else
          {
            ValueType newinstance = instanceValue as ValueType;
            if(newinstance==null)
              result = mi.Invoke(instanceValue, BindingFlags.Default, binder, Values, null);
            else
            {
              result = mi.Invoke(newinstance, BindingFlags.Default, binder, Values, null);
              // The method may have changed the boxed struct, so the box is updated with it;
              // otherwise that change would be lost. A struct read through memberinfo1_ is not
              // the box's own value and is not written back.
              if(memberinfo1_==null)
                box.SetValue(instanceValue);
            }

            // Make sure we don't return a type that is not allowed.
            if(mi.ReturnType == typeof(Object) && !factory_.IsResultAllowed(result))
              throw new Exception("Type "+mi.DeclaringType.FullName + " is not allowed.");
          }

          // Make sure optional parameters do not get added.
          // The means we can use MissingMethodException to see if an optional matched or not.
          if(copyback && valuescount!=parameterinfo.Length)
          {
            // Trim back to what the caller passed, so filled-in defaults are never copied back as
            // if they were arguments.
            if(valuescount==0)
              Values = null;
            else
              Array.Resize<object>(ref Values, valuescount);
          }

          // Handle ByRef, assume all ByVal exist (e.g. Optional Dim A As Integer = 5) and Copy back will remove them if they should not be copied.
          if(copyback)
          {
            int len = parameterinfo.Length;
            if(extension_)
              len--;
            // ByRefs has 32 bits; the sign bit flags that there were more than 31 parameters, and
            // only the first 31 are tracked.
            if(len>31)
            {
              len = 31;
              ByRefs = Int32.MinValue;
            }

            int overhead = extension_ ? 1 : 0;
            for(int i=0;i<len;i++)
            {
              // overhead skips the extension "this" parameter, so bit i matches script argument i:
              // with an extension and parameters (this, ref a), bit 0 is for a. With named
              // arguments the bit is that of the argument the parameter was given by.
              int bit = param2arg_==null ? i : param2arg_[overhead] - (extension_ ? 1 : 0);
              if(parameterinfo[overhead].ParameterType.IsByRef && bit>=0 && bit<31)
                ByRefs |= 1<<bit;
              overhead++;
            }
          }
          break;

        case MemberTypes.Field:
          FieldInfo fi = (FieldInfo)memberinfo2_;
          if(settingValue)
          {
            ValueType newinstance = instanceValue as ValueType;
            if(newinstance==null)
              // No need to fix up DBNull values, fld.SetValue does not convert them
              fi.SetValue(instanceValue, Values[0], BindingFlags.Default, binder, null);
            else
            {
              fi.SetValue(newinstance, Values[0], BindingFlags.Default, binder, null);
              // Same as for methods: a field set on a struct changes only the boxed copy, so it is
              // written back to the box, unless the struct came through memberinfo1_.
              if(memberinfo1_==null)
                box.SetValue(instanceValue);
            }
          }
          else
            result = fi.GetValue(instanceValue);

          break;
        }
      }
      catch(TargetInvocationException e)
      {
        // Don't throw non-public exceptions
        if(e.InnerException!=null)
          throw e.InnerException;
        else
          throw;
      }

      // Reoder the parameters back into the right order.
      if(param2arg_ != null)
      {
        // Sized to the caller's original argument count, so arguments that were filled in for
        // missing parameters are dropped on the way back.
        mappedValues = new object[valueslen];
        for(int ix=0;ix<param2arg_.Length;ix++)
        {
          int arg = param2arg_[ix];
          if(arg!=-1)
            mappedValues[arg] = Values[ix];
        }

        Values = mappedValues;
      }

      // A function or getter. (Not a setter or void function.)
      return result;
    }

    /// <summary>
    /// Is this a method (rather than a field or property). Used for definitions of
    /// the property/method type and Q/Qapp commands, which show methods but
    /// not fields or methods. Not important for anything else.
    /// </summary>
    /// <returns></returns>
    public bool IsMethod()
    {
      return memberinfo2_.MemberType==MemberTypes.Method;
    }

    /// <summary>
    /// Return the NetType of a specific parameter, or null if unknown.
    /// </summary>
    /// <param name="Index">The parameter index, zero being the first parameter.</param>
    /// <returns>The NetType or null.</returns>
    public INetType ParamterNetType(short Index)
    {
      Type t = GetParameterType(Index);
      return t == null ? null : factory_.FindOrCreateNetType(t, resulttypemap_);
    }

    /// <summary>
    /// Implementation of ParamterNetType.
    /// </summary>
    /// <param name="Index">The parameter index, zero being the first parameter.</param>
    /// <returns>The NetType or null.</returns>
    private Type GetParameterType(short Index)
    {
      // An extension's hidden "this" parameter moves every script index up by one.
      if(extension_)
        Index++;

      // Get arguments to paramters
      if(param2arg_ != null)
      {
        for(int i=0;i<param2arg_.Length;i++)
        {
          // Converts the argument index back to a parameter index; if no entry matches, the index
          // is used as it stands.
          if(param2arg_[i]==Index)
          {
            Index = (short)i;
            break;
          }
        }
      }

      // Parse the members
      ParameterInfo[] parameters = null;
      switch(memberinfo2_.MemberType)
      {
      case MemberTypes.Constructor:
        parameters = ((ConstructorInfo)memberinfo2_).GetParameters();
        break;

      case MemberTypes.Method:
        parameters = ((System.Reflection.MethodInfo)memberinfo2_).GetParameters();
        break;

      case MemberTypes.Property:

        // setter not getter parameters
        PropertyInfo pi = (PropertyInfo)memberinfo2_;
        // The setter goes first because its parameters include the assigned value.
        System.Reflection.MethodInfo mi = pi.GetSetMethod();
        if(mi==null)
          mi = pi.GetGetMethod();
        if(mi!=null)
          parameters = mi.GetParameters();
        break;

      default:
        return null;
      }

      // Look for overrun paramarray (may be null too)
      if(parameters!=null && parameters.Length > (extension_ ? 1 : 0))
      {
        if(Index<parameters.Length)
          return parameters[Index].ParameterType;
        else if(NetType.IsParamArray(memberinfo2_))
          return parameters[parameters.Length-1].ParameterType;
      }

      return null;
    }
  }
}
