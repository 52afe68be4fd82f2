/*
 * Scores reflected constructors, methods, fields and properties against a call's argument types,
 * optional generic type arguments and named arguments, so overload resolution can pick the closest
 * member. Search fetches members by name and keeps those scoring above zero, closing generic
 * methods when generic arguments are given. FindBest returns the highest-scoring member with its
 * score. CalcMatchScore starts from a large value and deducts a penalty for each conversion, so a
 * higher score is a better match and zero means none; the static tables give one-step numeric
 * widenings and narrowings for IntrinsicScore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FendaLin.Basic.VBNET;

namespace FendaLin.Basic
{
  internal class _SearchCriteria
  {
    readonly Type[] argtypes_;
    readonly Type[] generictypes_;
    readonly bool extension_;
    readonly string[] names_;
    readonly bool strictenum_;
    readonly bool needparams_;
    /// <summary>
    /// Set by Match when a member fails and needparams_ is false; it is never reset to false.
    /// </summary>
    bool anypossible_;

    /// <summary>
    /// All five tables are indexed by (int)TypeCode, and 19 slots cover Empty through String. Unset
    /// slots stay TypeCode.Empty, which PromoteScore treats as the end of a chain.
    /// </summary>
    static readonly TypeCode[] promote_ = new TypeCode[19];     // the gets 19 entries allocated
    static readonly TypeCode[] upromote_ = new TypeCode[19];
    static readonly TypeCode[] demote_ = new TypeCode[19];
    static readonly TypeCode[] udemote_ = new TypeCode[19];
    /// <summary>
    /// Used when the argument type is object: a larger value gives the parameter type a higher
    /// score. Codes not listed, such as Object or DateTime, score 0.
    /// </summary>
    static readonly int[] typecodescore_ = new int[19];
    static _SearchCriteria()
    {
      promote_[(int)TypeCode.Boolean] = TypeCode.SByte;
      promote_[(int)TypeCode.Char] = TypeCode.String;
      promote_[(int)TypeCode.SByte] = TypeCode.Int16;
      promote_[(int)TypeCode.Byte] = TypeCode.Int16;
      promote_[(int)TypeCode.Int16] = TypeCode.Int32;
      promote_[(int)TypeCode.UInt16] = TypeCode.Int32;
      promote_[(int)TypeCode.Int32] = TypeCode.Int64;
      promote_[(int)TypeCode.UInt32] = TypeCode.Int64;
      promote_[(int)TypeCode.Int64] = TypeCode.Decimal;
      promote_[(int)TypeCode.UInt64] = TypeCode.Decimal;
      promote_[(int)TypeCode.Single] = TypeCode.Double;
      promote_[(int)TypeCode.Decimal] = TypeCode.Double;

      upromote_[(int)TypeCode.Byte] = TypeCode.UInt16;
      upromote_[(int)TypeCode.UInt16] = TypeCode.UInt32;
      upromote_[(int)TypeCode.UInt32] = TypeCode.UInt64;

      demote_[(int)TypeCode.Byte] = TypeCode.SByte;
      demote_[(int)TypeCode.Int16] = TypeCode.SByte;
      demote_[(int)TypeCode.UInt16] = TypeCode.Int16;
      demote_[(int)TypeCode.Int32] = TypeCode.Int16;
      demote_[(int)TypeCode.UInt32] = TypeCode.Int32;
      demote_[(int)TypeCode.Int64] = TypeCode.Int32;
      demote_[(int)TypeCode.UInt64] = TypeCode.Int64;
      demote_[(int)TypeCode.Single] = TypeCode.Int64;
      demote_[(int)TypeCode.Double] = TypeCode.Single;
      demote_[(int)TypeCode.Decimal] = TypeCode.Int64;
      demote_[(int)TypeCode.String] = TypeCode.Char;

      udemote_[(int)TypeCode.SByte] = TypeCode.Byte;
      udemote_[(int)TypeCode.Int16] = TypeCode.UInt16;
      udemote_[(int)TypeCode.UInt16] = TypeCode.Byte;
      udemote_[(int)TypeCode.Int32] = TypeCode.UInt32;
      udemote_[(int)TypeCode.UInt32] = TypeCode.UInt16;
      udemote_[(int)TypeCode.Int64] = TypeCode.UInt64;
      udemote_[(int)TypeCode.UInt64] = TypeCode.UInt32;
      udemote_[(int)TypeCode.Single] = TypeCode.UInt64;
      udemote_[(int)TypeCode.Double] = TypeCode.UInt64;
      udemote_[(int)TypeCode.Decimal] = TypeCode.UInt64;

      typecodescore_[(int)TypeCode.Boolean] = 100;
      typecodescore_[(int)TypeCode.Char] = 25;       // lowest since this can be converted to strings and numbers
      typecodescore_[(int)TypeCode.SByte] = 200;
      typecodescore_[(int)TypeCode.Byte] = 200;
      typecodescore_[(int)TypeCode.Int16] = 300;
      typecodescore_[(int)TypeCode.UInt16] = 300;
      typecodescore_[(int)TypeCode.Int32] = 400;
      typecodescore_[(int)TypeCode.UInt32] = 400;
      typecodescore_[(int)TypeCode.Int64] = 500;
      typecodescore_[(int)TypeCode.UInt64] = 500;
      typecodescore_[(int)TypeCode.Single] = 700;
      typecodescore_[(int)TypeCode.Double] = 800;
      typecodescore_[(int)TypeCode.Decimal] = 600;
      typecodescore_[(int)TypeCode.String] = 50;
    }

    public bool AnyPossible
    {
      get
      {
        return anypossible_;
      }
    }
    public Type[] ArgTypes
    {
      get
      {
        return argtypes_;
      }
    }
    public bool NeedGeneric
    {
      get
      {
        return generictypes_ != null;
      }
    }

    public _SearchCriteria(Type[] argtypes,
                           Type[] generictypes,
                           bool Extension,
                           string[] Names,
                           bool StrictEnum,
                           bool NeedParams)
    {
      argtypes_ = argtypes;
      generictypes_ = generictypes;
      extension_ = Extension;
      names_ = Names;
      strictenum_ = StrictEnum;
      needparams_ = NeedParams;
    }

    public Tuple<MemberInfo, int> FindBest(MemberInfo[] mis)
    {
      return FindBest(mis, argtypes_);
    }

    /// <summary>
    /// matchscore starts at 0 and must be strictly exceeded, so zero-scoring members are never
    /// chosen and on a tie the earlier member stays.
    /// </summary>
    public Tuple<MemberInfo, int> FindBest(MemberInfo[] mis,
                                           Type[] argtypes)
    {
      int matchscore = 0;
      MemberInfo match = null;

      foreach (MemberInfo mi in mis)
      {
        int score = MatchScore(mi, null, argtypes);
        if (score > matchscore)
        {
          matchscore = score;
          match = mi;
        }
      }
      // Fallback pass treats every argument as Object; again the highest score wins.
      if ((match == null) && (generictypes_ == null))
      {
        // Try again with all delegates and object
        Type[] targs = new Type[argtypes.Length];
        for (int i = 0; i < targs.Length; i++)
          targs[i] = typeof(object);
        foreach (MemberInfo mi in mis)
        {
          int score = MatchScore(mi, null, targs);
          if (score > matchscore)
          {
            matchscore = score;
            match = mi;
          }
        }
      }
      return new Tuple<MemberInfo, int>(match, matchscore);
    }

    /// <summary>
    /// Unlike FindBest, this passes the caller's generic arguments into the scoring.
    /// </summary>
    public bool Match(MemberInfo mi,
                      Type[] generictypes,
                      Type[] argtypes)
    {
      if (MatchScore(mi, generictypes, argtypes) > 0)
        return true;
      else
      {
        if (needparams_ == true)
          return false;
        else
        {
          anypossible_ = true;
          return false;
        }
      }
    }

    private int MatchScore(MemberInfo mi,
                           Type[] generictypes,
                           Type[] argtypes)
    {
      // CalcMatchScore takes argument types before generic types, the reverse of this method's
      // order.
      return CalcMatchScore(mi,
                            argtypes,
                            generictypes,
                            extension_,
                            names_,
                            strictenum_,
                            needparams_);
    }

    private static int CalcMatchScore(MemberInfo mi,
                                      Type[] argtypes,
                                      Type[] generictypes,
                                      bool extension,
                                      string[] names,
                                      bool strictenum = false,
                                      bool needparams = false)
    {
      ParameterInfo[] @params = null;

      // Member kinds not handled here, such as events or nested types, leave @params null and
      // score 0.
      switch (mi.MemberType)
      {
        case MemberTypes.Constructor:
          // Constructors, fields and properties can take neither generic arguments nor an
          // extension target.
          if ((generictypes != null) || extension)
            return 0;
          @params = ((ConstructorInfo)mi).GetParameters();
          break;

        case MemberTypes.Method:
          MethodInfo method = (MethodInfo)mi;
          // Special-name methods, such as property accessors and operators, are never matched
          // directly.
          if (method.IsSpecialName == true)
            return 0;
          if (generictypes != null)
          {
            if ((method.IsGenericMethodDefinition == false) && (method.GetParameters().Length != generictypes.Length))
              return 0;
            // MakeGenericMethod throws when the method is not a generic definition or the
            // arguments break its arity or constraints, and the catch turns that into no match.
            try
            {
              method = method.MakeGenericMethod(generictypes);
            }
            catch
            {
              return 0;
            }
          }
          else
          {
            // Without generic arguments, an open generic method cannot be called.
            if (method.ContainsGenericParameters == true)
              return 0;
          }
          @params = method.GetParameters();
          break;

        case MemberTypes.Field:
          if ((generictypes != null) || extension)
            return 0;
          @params = new ParameterInfo[] { };
          break;

        case MemberTypes.Property:
          if ((generictypes != null) || extension)
            return 0;
          PropertyInfo pi = (PropertyInfo)mi;
          if (pi.IsSpecialName == true)
            return 0;
          // Index parameters make an indexer behave like a method; a plain property has none.
          @params = pi.GetIndexParameters();
          break;
      }

      if (@params == null)
        return 0;

      if (extension)
      {
        // If the match method is an extension method then we need to 'skip' the target parameter
        // This is because when actually invoking the target parameter will be bound to some value
        // defined elsewhere. Yes, this is sloppy to have to make this adjustment here.
        var bump = new ParameterInfo[@params.Length - 1];
        for (int i = 1; i < @params.Length; i++)
          bump[i - 1] = @params[i];
        @params = bump;
      }

      //check parameter count
      if (needparams == true)
      {
        if (@params.Length > 0)
          return 1;
        else
          return 0;
      }

      // Without a param array, more arguments than parameters can never match.
      var paramarray = (@params.Length > 0) && NetType.IsParamArray(@params[@params.Length - 1]);
      if (paramarray == false)
      {
        if (argtypes.Length > @params.Length)
          return 0;
      }

      // Handle named arguments
      if ((names != null) && (names.Length > 0))
      {
        // named parameters and optional parameters are not allowed in a param array
        if (paramarray)
          return 0;
        // Example: three arguments with names ["b"] gives namedfrom 2, so the first two bind by
        // position and the third binds to the parameter named b.
        int namedfrom = argtypes.Length - names.Length;
        if (namedfrom < 0)
          return 0;

        var namedargs = new ParameterInfo[@params.Length];

        // first handle unnamed arguments
        for (int i = 0; i < namedfrom; i++)
        {
          namedargs[i] = @params[i];
          @params[i] = null;
        }
        // next known named parameters
        for (int i = 0; i < names.Length; i++)
        {
          int from = -1;
          // The search starts at namedfrom, so a name cannot bind a parameter already filled by
          // position. Matched slots are nulled, so a name repeated in names fails on its second
          // use.
          for (int j = namedfrom; j < @params.Length; j++)
          {
            if (@params[j] != null)
            {
              // The comparison ignores case.
              if (string.Compare(@params[j].Name, names[i], true) == 0)
              {
                from = j;
                break;
              }
            }
          }
          if (from == -1)
            return 0;
          namedargs[i + namedfrom] = @params[from];
          @params[from] = null;
        }
        // verify any unmatched parameters are all optional
        foreach (ParameterInfo pi in @params)
        {
          if (pi != null)
            if (pi.IsOptional == false)
              return 0;
        }

        // copy over arguments
        Array.Resize<ParameterInfo>(ref namedargs, namedfrom + names.Length);
        // After this, @params lines up one-to-one with argtypes in call order.
        @params = namedargs;
      }

      int nparms = @params.Length;
      if (paramarray)
        --nparms;

      // With fewer arguments than fixed parameters, the check looks at the parameter right after
      // the last argument.
      if (argtypes.Length < nparms)
      {
        if (@params[argtypes.Length].IsOptional == false)
          return 0;
      }

      // These locals shadow the field of the same name: one slot per argument, with ptypes_
      // holding the type each argument must convert to.
      Type[] argtypes_ = new Type[argtypes.Length];
      Type[] ptypes_ = new Type[argtypes_.Length];
      int nmatch = Math.Min(argtypes_.Length, nparms);
      for (int i = 0; i < nmatch; ++i)
      {
        argtypes_[i] = argtypes[i];
        ptypes_[i] = @params[i].ParameterType;
        // A by-ref parameter is unwrapped to its element type unless the argument is itself
        // by-ref, so an int argument can match a ref int parameter.
        if (ptypes_[i].IsByRef == true)
        {
          if (argtypes_[i].IsByRef == false)
            ptypes_[i] = ptypes_[i].GetElementType();
        }
      }

      // 2,000,000,000 minus the penalties below; the result is compared only against other
      // members' scores.
      int matchscore = (int)2e9;

      if (paramarray == true)
      {
        // Check for explicit array argument
        if (((argtypes_.Length - 1) == nparms) && (argtypes[nparms].IsArray == true))
        {
          // A single array in the param-array slot binds directly to the array parameter and adds
          // no expansion penalty.
          argtypes_[nparms] = argtypes[nparms];
          ptypes_[nparms] = @params[nparms].ParameterType;
        }
        else
        {
          // The expanded form costs 10,000,000, so a direct array argument always ranks above it.
          matchscore -= 10000000;

          // multiple conversions needed
          if ((argtypes_.Length - 1) >= nparms)
          {
            Type ptype = @params[nparms].ParameterType.GetElementType();
            for (int i = nparms; i < argtypes.Length; ++i)
            {
              argtypes_[i] = argtypes[i];
              ptypes_[i] = ptype;
            }
          }
        }
      }

      // Check range of parameter types and args
      for (int i = 0; i < argtypes_.Length; ++i)
      {
        Type ptype = ptypes_[i];
        Type argtype = argtypes_[i];

        // Identical argument and parameter types cost nothing.
        if ((argtype != ptype) ||
            ((argtype != typeof(object)) && (ptype == typeof(object))))
        {
          // With strictenum, an enum parameter accepts only its exact enum type.
          if (strictenum && ptype.IsEnum)
            return 0;         // Enums strictly required

          // A delegate parameter accepts a delegate, object or _Delegate argument, and scoring
          // below still applies on top of the 3,000,000 cost.
          if (NetType.IsDelegate(ptype))
          {
            if ((argtype != typeof(object)) && NetType.IsDelegate(argtype) == false)
            {
              // Accept any delegate or basic delegate
              if(argtype.FullName != typeof(_Delegate).FullName)
                return 0;
            }
            matchscore -= 3000000;      // we like this... :-)
          }
          else
          {
            // Types are compared by FullName, and a _Delegate argument fits nothing but a delegate
            // parameter.
            if (argtype.FullName == typeof(_Delegate).FullName)       // cannot pass _Delegate unless delegate param
              return 0;
          }

          if (argtype == typeof(object))
          {
            // Hold in account the target parameter type, let smaller types score better
            int score = typecodescore_[(int)Type.GetTypeCode(ptype)];
            // Example: an object argument against a Double parameter scores 800 minus 1,000,000,
            // and against a String parameter 50 minus 1,000,000, so the Double overload wins by
            // 750.
            matchscore += score - 1000000;
          }
          else
          {
            // Penalties grow as the conversion gets looser: assignable 100, convertible 20,000,
            // Array to array 1,000,000, to object 2,000,000.
            if ((ptype != typeof(object)) && NetType.IsAssignableFrom(ptype, argtype))
            {
              matchscore += -100;
            }
            else
            {
              if (NetType.IsConvertableFrom(ptype, argtype, true))
              {
                matchscore += -20000;
              }
              else
              {
                if ((argtype == typeof(Array)) && ptype.IsArray)
                {
                  matchscore += -1000000;
                }
                else
                {
                  if (ptype == typeof(object))
                  {
                    matchscore += -2000000;
                  }
                  else
                  {
                    // Numeric and character conversions come last; IntrinsicScore returns 0 when
                    // none exists.
                    int score = IntrinsicScore(ptype, argtype);
                    if (score == 0)
                      return 0;   // no match

                    matchscore += score;
                    if (ptype.IsEnum != argtype.IsEnum)
                      matchscore += -20000;     // prefer match of argtype
                  }
                }
              }
            }
          }
        }
      }
      // With equal conversion costs, the overload with fewer parameters wins by the difference in
      // parameter count.
      matchscore -= @params.Length;

      return matchscore;
    }

    /// <summary>
    /// Returns a negative penalty for a numeric widening or narrowing, or 0 when no such path
    /// exists. Nullable types are first reduced to their underlying types.
    /// </summary>
    private static int IntrinsicScore(Type paramtype,
                                      Type argtype)
    {
      if (NetType.IsNullableType(paramtype))
        paramtype = Nullable.GetUnderlyingType(paramtype);
      if (NetType.IsNullableType(argtype))
        argtype = Nullable.GetUnderlyingType(argtype);

      TypeCode ptypecodex = Type.GetTypeCode(paramtype);
      TypeCode atypecodex = Type.GetTypeCode(argtype);
      // The parameter's signedness picks the table, so an unsigned parameter only follows unsigned
      // chains.
      bool unsigned = IsUnsigned(ptypecodex);

      // Example: a Byte argument for an Int32 parameter walks Byte, Int16, Int32 for -200,
      // returned as -10200.
      int score = PromoteScore(unsigned ? upromote_ : promote_, atypecodex, ptypecodex);
      if (score < 0)    // no promotion needed, exact or closest lower type match
        return score - (10000);
      
      // Example: an Int64 argument for an Int32 parameter takes one demotion step for -100,
      // returned as -100100.
      score = PromoteScore(unsigned ? udemote_ : demote_, atypecodex, ptypecodex);
      if (score < 0)    // no demotion needed, loses precision
        return score - (100000);

      // score is 0 here, because neither chain reached the parameter type.
      switch (atypecodex)
      {
        case TypeCode.Char:
          break;
          
        case TypeCode.String:
          // All parameters but numeric and character option last choice
          break;

        default:
          // The code's guaranteed to be different from Char and String above
          switch (ptypecodex)
          {
            case TypeCode.Single:
            case TypeCode.Double:
              // Choosing a numeric as the lowest choice but closest to a match
              return score - (101000);
          }
          break;
      }

      return 0;     // no match
    }

    private static bool IsUnsigned(TypeCode typecodex)
    {
      switch (typecodex)
      {
        case TypeCode.Byte:
        case TypeCode.UInt16:
        case TypeCode.UInt32:
        case TypeCode.UInt64:
          return true;
      }
      return false;
    }
    /// <summary>
    /// Walks the table from the argument code, costing 100 per step, until it reaches the target.
    /// It returns 0 when a chain hits Empty, and -1 when the codes are already equal, so that case
    /// still counts as a match. Each chain ends at an unset entry, so the loop always stops.
    /// </summary>
    static int PromoteScore(TypeCode[] promote, TypeCode fromtypecode, TypeCode totypecode)
    {
      if (fromtypecode == totypecode)
        return -1;

      int score = 0;
      while (totypecode != fromtypecode)
      {
        fromtypecode = promote[(int)fromtypecode];
        if (fromtypecode == TypeCode.Empty)
          return 0;
        score -= 100;
      }
      return score;
    }

    public MemberInfo[] Search(Type t,
                               string MemberName,
                               BindingFlags bf)
    {
      // CreateInstance forces the constructor name.
      if ((bf & BindingFlags.CreateInstance) != 0)
        MemberName = ".ctor";

      if (string.IsNullOrEmpty(MemberName))
      {
        if ( t.IsArray)
          MemberName = "GetValue";
      }
      
      // filter based on added rules
      var filtered = Array.FindAll(t.GetMember(MemberName, bf), mi => Match(mi, generictypes_, argtypes_));
      if (generictypes_ == null)
        return filtered;

      var ret = new List<MemberInfo>();
      for (int i = 0; i < filtered.Length; ++i)
      {
        // Only methods can score above zero when generic arguments are set, so this cast holds.
        // Scoring closed a copy but kept the open member, so it is closed again here; members that
        // throw are dropped.
        var method = (MethodInfo)filtered[i];
        try
        {
          method = method.MakeGenericMethod(generictypes_);
          ret.Add(method);
        }
        catch
        {
        }
      }
      return ret.ToArray();
    }
  }
}
