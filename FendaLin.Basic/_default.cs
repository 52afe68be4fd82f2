/*
 * Provides the scripting runtime's dynamic wrappers and its source-position mapping. _DynamicArray
 * and _DynamicStructure expose arrays and name/value bags to dynamic binding, and pass values
 * through a NetFactory so stored elements get wrapped. _ImportDefs keeps import and alias lists
 * and shortens qualified names with them. _LineMap, _VbIndexMap and _ModuleInfo chain together to
 * turn a generated-VB line and offset into a position in the macro source: VB line start, then a
 * character-run map, then the macro's own line table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Reflection;


namespace FendaLin.Basic
{
public class NetDef: INetDef, INetCore
{
    public string RuntimeVersion
    {
        // Reports the CLR version string recorded in the assembly that defines INetDef, not the
        // version of the running process.
        get { return typeof(INetDef).Assembly.ImageRuntimeVersion; }
    }
}

}

namespace FendaLin.Basic {
	/// <summary>
	/// A .NET array-like object with single index access.
	/// Array elements are wrapped (if appropriate) when assigned through this class.
	/// </summary>
	internal class _DynamicArray: 
	   DynamicObject, 
    System.Collections.IEnumerable
	{
    private NetFactory factory_;
    /// <summary>
    /// Holds the caller's array by reference, so changes made here and changes made by the caller
    /// are seen by both.
    /// </summary>
    private object[] values_;

    public static object Create(NetFactory factory, object[] Args)
    {
      return factory.WrapArray(Args);
    }

	  public _DynamicArray(NetFactory factory, object[] Values)
	  {
       factory_ = factory;
	   values_ = Values;
	  }
     internal object[] Values { get { return values_; } }

		/// <summary>
		/// Reads return the stored element as is. Writes pass through factory_.WrapObject, so only
		/// elements assigned through this indexer are wrapped, not the ones present at
		/// construction.
		/// </summary>
		public object this[int index]
		{
			get
			{
				return values_[index];
			}
			set
			{
        values_[index] = factory_.WrapObject(value);
			}
		}

		/// <summary>
		/// Any target type that can hold an object[] (object[], Array, IEnumerable, object)
		/// receives the underlying array itself. Other types fall to the base class, which returns
		/// false and makes the binder throw.
		/// </summary>
		public override bool TryConvert(ConvertBinder binder, out object result)
		{
		  if ( binder.Type.IsAssignableFrom(values_.GetType()) )
		  {
		     result = values_;
		     return true;
		  }

			return base.TryConvert(binder, out result);
		}

		public int Length { get { return values_.Length; } }

		public override string ToString()
		{
			// Yields the array's type name rather than its elements.
			return values_.ToString();
		}

    // IEnumerable implementation
     public System.Collections.IEnumerator GetEnumerator()
     {
       return values_.GetEnumerator();
     }

    /// <summary>
    /// Both implicit conversions hand out the same array instance, so writes made through the
    /// result skip the wrapping done by the indexer.
    /// </summary>
    public static implicit operator Array( _DynamicArray obj )
    {
      return obj.values_;
    }

    public static implicit operator object[]( _DynamicArray obj )
    {
      return obj.values_;
    }
	}



/// <summary>
/// An object that supports properties defined at runtime.
/// </summary>
internal class _DynamicStructure: DynamicObject
{

	/// <summary>
	/// Keys compare case-insensitively, so obj.ID and obj.Id reach the same entry.
	/// </summary>
	private Dictionary<string, object> dict_ 
	         = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    private NetFactory factory_;

    public static object Create(NetFactory factory, string names, object[] Args)
    {
      return new _DynamicStructure( factory, names, factory.WrapArray(Args) );
    }

	public _DynamicStructure(NetFactory factory, string names, object[] Values)
	{
       factory_ = factory;
		// Names like ID/Description/URL
		string[] _names = names.Split(' ');
		for (int i = 0; i < _names.Length; i++)
		{
			dict_[_names[i]] = Values[i];
		}
	}

	/// <summary>
	/// Keys that differ only in case collapse into one entry, and the last one enumerated wins.
	/// </summary>
	public _DynamicStructure(NetFactory factory, IDictionary<string, object> dict)
	{
       factory_ = factory;
	   // Wrap all objects
	   foreach( KeyValuePair<string, object> kvp in dict )
	      dict_[kvp.Key] = factory.WrapObject( kvp.Value );
	}
	
   /*
	 * Allow the names of the properties to be seen in the debugger
	 */
	public override IEnumerable<string> GetDynamicMemberNames()
	{
		return dict_.Keys; 
	}

	private string GetName(object[] indexes)
	{
	  // Only single-index access is supported. With more indexes the name is null, so reads give
	  // null and writes do nothing; a null single index throws on ToString.
	  if ( indexes.Length != 1 ) return null;
	  return indexes[0].ToString();
	}

	/// <summary>
	/// A missing, null or empty name reads as null rather than failing.
	/// </summary>
	private object GetValue(string name)
	{
		object result = null;
		if (! String.IsNullOrEmpty(name) )
		{
			dict_.TryGetValue(name, out result);
		}
		return result;
	}

	private void SetValue(string name, object value)
	{
		if (! String.IsNullOrEmpty(name) )
		{
			dict_[name] = value; 
		}
	}


	/// <summary>
	/// Always reports success, so unknown keys read as null instead of raising a binder error.
	/// </summary>
	public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out Object result)
	{
		result = GetValue(GetName(indexes));
		return true;
	}

	/// <summary>
	/// Try to get the member.
	/// </summary>
	/// <param name="binder">Provides the name of the property.</param>
	/// <param name="result">The result of the get.</param>
	/// <returns>true.</returns>
	/// <remarks>If we return false, we will get an exception.  But it may not make sense to return false.</remarks>
	public override bool TryGetMember(GetMemberBinder binder, out Object result)
	{
		result = GetValue(binder.Name);
		return true;
	}

	/// <summary>
	/// Values set after construction are stored unwrapped, unlike those passed to the constructors.
	/// </summary>
	public override bool TrySetIndex(SetIndexBinder binder, object[] indexes, Object value)
	{
		SetValue(GetName(indexes), value);
		return true;
	}

	public override bool TrySetMember(SetMemberBinder binder, Object value)
	{
		SetValue(binder.Name, value);
		return true;
	}

	/// <summary>
	/// List the name/value pairs.
	/// </summary>
	/// <returns>A string list of the name/value pairs.</returns>
	public override string  ToString()
	{
		StringBuilder sb = new StringBuilder();
		sb.Append("{");
		foreach (string key in dict_.Keys)
		{
			// A length above 1 means an entry already follows "{", giving output such as "{ID=1,
			// Name=x}" in dictionary enumeration order.
			if (sb.Length > 1)
			{
				sb.Append(", ");
			}
			sb.Append(key);
			sb.Append("=");
			object o = dict_[key];
			sb.Append(o == null ? "null" : o.ToString());
		}
		sb.Append("}");
		return sb.ToString();
	}
}



/// <summary>
/// Utility class for working with any imported imports and the set of generated aliases.
/// </summary>
internal class _ImportDefs
{
	private List<string> imps_ = new List<string>();
	private List<string> aliases_ = new List<string>();
	public List<string> Aliases { get { return aliases_;} }
	public List<string> Imps { get  { return imps_;} }
	/// <summary>
	/// Lazily built reverse lookup from full name to alias, reset to null whenever aliases_
	/// changes.
	/// </summary>
	private Dictionary<string, string> revaliases_;

	public _ImportDefs(string Imports = "", bool AddDefault = false) {
		AddMultiple(Imports);
		if (AddDefault) {
			this.AddDefault();
		}
	}

    /// <summary>
    /// Derives imports by appending the suffix to each existing import, and the empty default
    /// import becomes the bare suffix: {"System", ""} with "IO" gives {"System.IO", "IO"}. Aliases
    /// are not carried over.
    /// </summary>
    public _ImportDefs( _ImportDefs importdefs, string suffix )
    {
       for( int i=0; i < importdefs.imps_.Count; i++ )
       {
          if ( string.IsNullOrEmpty(importdefs.imps_[i]) )
          {
            Add( suffix );
          }
          else
          {
            Add( importdefs.imps_[i] + "." + suffix );
          }
       }
    }

	private void AddMultiple(string Imports)
	{
		if (!string.IsNullOrEmpty(Imports))
		{
			// Splits only on CRLF, so lines separated by a lone LF stay together as one import.
			string[] lines = Imports.Split(new string[] { "\r\n" }, StringSplitOptions.None);
			if (lines.Length != 0)
			{
				foreach (string import in lines)
				{
					Add(import);  // Handles empty lines
				}
			}
		}
	}

	/// <summary>
	/// Empty entries are skipped. Aliases are de-duplicated case-sensitively, while imports are
	/// de-duplicated case-insensitively by the Exists check.
	/// </summary>
	public void Add(string import)
	{
		if (!string.IsNullOrEmpty(import))
		{
		   // Certain imports are aliases, which we save separately
	      if ( IsAnAlias(import) )
		  {
		     if ( !aliases_.Contains(import) )
		     {
		       aliases_.Add(import);
		       revaliases_ = null;  // flush
		     }
		  }
		  else if ( ! Imps.Exists(value => string.Compare(value, import, /*ignore case*/true) == 0) )
		  {
		     if ( ! imps_.Contains(import) )
		     {
		        imps_.Add(import);
		     }
		  }
		}
	}

	public void Add(_ImportDefs importdefs)
	{
		// Merges through text, so the other set's non-empty imports and aliases go through Add's
		// usual rules, and its empty default import is not carried over.
		AddMultiple(importdefs.AsString());
		revaliases_ = null;  // flush
	}

  public void AddDefault() {
		// Bypasses Add, so repeated calls add more empty entries. UseAlias and AsString skip empty
		// entries.
		imps_.Add("");  // Allow default import to import everything
	}

	public void Clear()
	{
		imps_.Clear();
		aliases_.Clear();
		revaliases_ = null;
	}

	/// <summary>
	/// Shortens "name" by a matching import, or else replaces its prefix by a matching alias.
	/// </summary>
	/// <param name="comcallback"></param>
	/// <param name="name"></param>
	/// <returns></returns>
	public string UseAlias(ICOMCallback comcallback, string name )
	{
		// With no name there is nothing to shorten, so it is returned unchanged.
		if ( String.IsNullOrEmpty(name))
		   return name;    // No Alias possible, can't attempt extensions
	   
     string shortest = name;
	   string fullname;
	   // use the longest possible match
	   foreach (string import in imps_) 
	   {
			if (! String.IsNullOrEmpty(import) )
			{
			  // The import must be a proper dotted prefix, matched case-insensitively, and the
			  // length test keeps Substring in range. Import "System.IO" turns "System.IO.File"
			  // into "File". The shortest remainder wins, and a remainder that comcallback reports
			  // as a COM type is rejected.
			  if ( import.Length < name.Length
			     && string.Compare(name.Substring(0, import.Length + 1), import + ".", /*ignore case*/true) == 0)
			  {
			     fullname = name.Substring(import.Length+1);  // rest of name?
			     if ( !String.IsNullOrEmpty(fullname) && fullname.Length < shortest.Length 
                    && !comcallback.IsComType(fullname))
			        shortest = fullname;
			  }
			}
	   }
    // The alias path runs only when no import shortened the name.
    if ( shortest.Length < name.Length )
       return shortest;

		if ( revaliases_ == null )
		{
		  revaliases_ = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			// "Xl=Some.Lib" maps "Some.Lib" to "Xl". The first alias for a given target wins, and
			// only the first two '='-separated parts are used.
			foreach (string alias in aliases_)
			{
				string[] splits = alias.Split('=');
				if (splits.Length >= 2 && !revaliases_.ContainsKey(splits[1]))
				{
					revaliases_.Add(splits[1], splits[0]);
				}
			}
		}

	   fullname = name;
	   int curlen = name.Length;
	   // Search for matches, where we search for shortest (innermost) imports
	   do
	   {
		   fullname = fullname.Substring(0, curlen);
		   string aliasname = null;
		   if (revaliases_.TryGetValue(fullname, out aliasname))
		   {
			   name = aliasname + name.Substring(curlen);
			   break;
		   }
		  curlen = fullname.LastIndexOf('.', curlen-1);
	   } while(curlen!= -1);

    return name;
	}

    public override string ToString()
    {
       // Gives one VB-style statement per line, with imports first and then aliases such as
       // "Imports Xl=Some.Lib".
       return AsString("Imports ");
    }

	private string AsString(string prefix = null)
	{
		StringBuilder sb = new StringBuilder();
		foreach (List<string> list in new List<string>[] { imps_, aliases_ })
		{
			foreach (string import in list)
			{
				if (!string.IsNullOrEmpty(import))
				{
					sb.AppendLine(prefix + import);
				}
			}
		}
		return sb.ToString();
	}

	private static bool IsAnAlias(string import)
	{
	    // An entry containing '=' counts as an alias unless it also contains '['.
	    return import.Contains("=") && !import.Contains("[");
	}

}




/// <summary>
/// Basically a Path and in which module the macro is loaded.
/// </summary>
internal class _MappedLocation
{
    private string macro_name_;
    private int line_;
    private int visible_line_;
    private int offset_;

    /// <summary>
    /// Plain immutable record; the values are set only here.
    /// </summary>
    public _MappedLocation( string macroname, int line, int visible_line, int offset )
    {
        macro_name_ = macroname;
        line_ = line;
        visible_line_ = visible_line;
        offset_ = offset;
    }

    public string _MacroName{ get { return macro_name_; } }
    public int _Line{ get { return line_; } }
    public int _VisibleLine { get { return visible_line_; } }
    public int _Offset{ get { return offset_; } }

}


internal class _LineMap
{
  int[] line_starts_;
  int line_hint_;  // speed things up

  public _LineMap( int[] line_starts )
  {
     line_starts_ = line_starts;
  }

  public int _Lookup( int index )
  {

    int lower = 0;
    int upper = line_starts_.Length - 1;
    int partition = line_hint_;
    while (lower <= upper)
    {
       int diff = index - line_starts_[partition];

       if (diff == 0 || ( diff > 0 && partition + 1 < line_starts_.Length && index < line_starts_[partition+1]) )
	     {
	        // Done
	        line_hint_ = partition;    // Next hit might be on the same line!
	        return partition; 
       }

       if (diff < 0)
	       upper = partition - 1;
       else
       {
          if ( partition == upper )
          {
	         line_hint_ = upper;
             return upper;
          }

          lower = partition + 1;
       }

       partition = (lower + upper) / 2;
    }
    return -1;
  }

  public int _Start(int line)
  {
    if ( line < 1 || line >= line_starts_.Length )
         return -1;
    return line_starts_[line];
  }
}

internal class _VbIndexMap
{
  /// <summary>
  /// Flat triples of (vb_first, first, span): span characters from vb_first in the VB text
  /// correspond to text starting at first. _Lookup's search assumes the triples are ordered by
  /// vb_first.
  /// </summary>
  private int[] vb_index_map_;
  private _LineMap vb_line_map_;

  private int vb_index_hint_;  // speed things up

  public _VbIndexMap(int[] index_map, _LineMap line_map)
  {
     vb_index_map_ = index_map;
     vb_line_map_ = line_map;
  }

  private const int step = 3;  // stride is 3 ints!!
  private int _vb_first(int index) { return vb_index_map_[index]; }
  private int _first(int index) { return vb_index_map_[index + 1]; }
  private int _span(int index) { return vb_index_map_[index + 2]; }

  private int _index(int index, int vb_index) {
    // Triple (100, 40, 20) with vb_index 105 gives 105 - 100 + 40 = 45.
    return vb_index - _vb_first(index) + _first(index);
  }

  public string ApplyReverseEdits(string vb_source)
  {
    // Orders the triples by target offset and concatenates each one's VB run in that order,
    // dropping unmapped gaps. Triples sharing a target offset keep only the last, and a run past
    // the end of vb_source makes Substring throw.
    SortedDictionary<int, int> first_map = new SortedDictionary<int, int>();
    for (int i = 0; i < vb_index_map_.Length; i += step)
    {
      first_map[_first(i)] = i;
    }

    StringBuilder stringBuilder = new StringBuilder();
    foreach (int i in first_map.Values)
    {
      stringBuilder.Append(vb_source.Substring(_vb_first(i), _span(i)));
    }
    return stringBuilder.ToString();
  }

  /// <summary>
  /// An index inside a triple's [vb_first, vb_first+span) is translated. One in the gap after a
  /// triple, or past the last triple, returns -1.
  /// </summary>
  public int _Lookup( int vb_index )
  {
    int lower = 0;
    int upper = vb_index_map_.Length - step;
    int partition = vb_index_hint_;
    while (lower <= upper)
    {
       int diff = vb_index - _vb_first(partition);
       if ( diff == 0 )
       {  
	        vb_index_hint_ = partition;
	        return _index( partition, vb_index);
       }

       if ( diff > 0) {
         if (diff < _span(partition))
         {
            vb_index_hint_ = partition;
            return _index(partition, vb_index);
         }
         // after start of last entry?
         if (partition == upper || vb_index < _vb_first(partition + step))
         {
           vb_index_hint_ = partition;
           return -1;  // nothing found
         }
       }

       if ( diff < 0)
	     upper = partition - step;
       else
	     lower = partition + step;

        // lower and upper are multiples of 3, so halving their sum and rounding down to a multiple
        // of 3 keeps the probe on a triple boundary: lower 3 and upper 12 give 15/6 = 2, so the
        // probe is at 6.
        partition = ((lower + upper) / 6) * step; // rounding!
    }
    return -1;  // not found?
  }

  public int _MapIndex(int vb_line, int vb_offset) {
    // Returns -1 when the VB line is outside the line table; otherwise it maps the line start plus
    // the offset through the triples.
    int vb_line_start = vb_line_map_._Start(vb_line);
    if (vb_line_start == -1)
      return -1;
    int vb_index = vb_line_start + vb_offset;
    return _Lookup(vb_index);
  }
}


internal class _ModuleInfo: _IModuleInfo
{
	  private int module_number_;  /* Used as handle */
    private string macro_name_;

    /* Used to convert positions */
    private int hidden_lines_;

    _LineMap line_map_;  // Line start map

    _VbIndexMap vb_index_map_;
	
    public string MacroName { get { return macro_name_; } }
    public int ModuleNumber { get { return module_number_; } }

    public _ModuleInfo(int module_number, string macro_name, int hidden_lines, int[] line_starts, int[] vb_line_starts, int[] vb_index_map)
    {
       module_number_ = module_number;
       macro_name_ = macro_name;
       hidden_lines_ = hidden_lines;

       line_map_ = new _LineMap(line_starts);
       _LineMap vb_line_map = new _LineMap(vb_line_starts);
     
       vb_index_map_ = new _VbIndexMap(vb_index_map, vb_line_map);
    }

    public _ModuleInfo(int module_number, string macro_name, string source)
    {
       module_number_ = module_number;
       macro_name_ = macro_name;

       // Get the lines from _zCreateModuleInfo
       int idx = source.LastIndexOf("__zCreateModuleInfo(\r\n");
       string[] lines = source.Substring(idx).Split(new string[] { "\r\n" }, StringSplitOptions.None);

       // Remove trailing ',', except last entry
       for (idx = 3; idx <= 6; idx++)
       {
         lines[idx] = lines[idx].Substring(0, lines[idx].Length - 1);
       }

       hidden_lines_ = int.Parse(lines[3]);
       line_map_ = new _LineMap(ParseArray(lines[4]));

       vb_index_map_ = new _VbIndexMap(ParseArray(lines[6]), new _LineMap(ParseArray(lines[5])));
    }

  private static int[] ParseArray(string s){  // Format is "{a,b,c,d,...,n}"
    List<int> array = new List<int>();
    // Strips the first and last characters and parses the comma-separated parts, so "{1,2,3}"
    // gives [1,2,3]; "{}" leaves one empty part and int.Parse throws.
    string[] splits = s.Substring(1, s.Length - 2).Split(',');
    foreach (string split in splits)
    {
      array.Add(int.Parse(split));
    }
    return array.ToArray();
  }


    public string ApplyReverseEdits(string vb_source)
    {
		return vb_index_map_.ApplyReverseEdits(vb_source);
    }

  public int MapLocation(ref int Line, ref int Offset)
  {
    int result = vb_index_map_._MapIndex(Line, Offset);
    if ( result >= 0) {
      int mappedLine = line_map_._Lookup(result);
      if (mappedLine != -1) {
        Offset = result - line_map_._Start(mappedLine);
        Line = mappedLine + hidden_lines_;
        return hidden_lines_;
      }
    }
    Line = 0;
    Offset = 0;
    return 0;
  }

}
}
namespace FendaLin.Basic {
internal class _AmbiguousType
{
}
}
