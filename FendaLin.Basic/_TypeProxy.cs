/*
 * Provides a fixed pool of eight distinct empty subclasses that callers draw by index.
 * GetNextProxyType returns the type at the caller's index and then advances it, and every index
 * past the pool yields object.
 */
using System;

namespace FendaLin.Basic
{
  internal class _TypeProxy
  {
    static readonly Type[] proxytypes_ = new Type[]{
      typeof(_TypeProxy0),
      typeof(_TypeProxy1),
      typeof(_TypeProxy2),
      typeof(_TypeProxy3),
      typeof(_TypeProxy4),
      typeof(_TypeProxy5),
      typeof(_TypeProxy6),
      typeof(_TypeProxy7),
    };

    internal static Type GetNextProxyType(ref int proxyindex)
    {
      var proxytype = GetProxyType(ref proxyindex);
      ++proxyindex;
      return proxytype;
    }
    internal static Type GetProxyType(ref int proxyindex)
    {
      // Indexes 8 and above all map to object, so from there the returned types are no longer
      // distinct.
      if (proxyindex >= proxytypes_.Length)
        return typeof(object);

      return proxytypes_[proxyindex];
    }
  }

  internal class _TypeProxy0 : _TypeProxy
  {
  }

  internal class _TypeProxy1 : _TypeProxy
  {
  }

  internal class _TypeProxy2 : _TypeProxy
  {
  }

  internal class _TypeProxy3 : _TypeProxy
  {
  }

  internal class _TypeProxy4 : _TypeProxy
  {
  }

  internal class _TypeProxy5 : _TypeProxy
  {
  }

  internal class _TypeProxy6 : _TypeProxy
  {
  }

  internal class _TypeProxy7 : _TypeProxy
  {
  }
}
