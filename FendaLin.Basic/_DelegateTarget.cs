/*
 * Pairs a handler type with a native pointer and caches the handler's Invoke method through
 * reflection. Equality and hashing use only that cached method and the pointer, so two targets
 * with the same Invoke method and the same pointer compare equal.
 */
using System;
using System.Reflection;
using FendaLin.Basic.VBNET;

namespace FendaLin.Basic
{
  internal struct _DelegateTarget
  {
    Type m_HandlerType;
    MethodInfo m_MethodInfo;
    IntPtr m_ComDelegate;

    public _DelegateTarget(
      Type HandlerType,
      IntPtr ComDelegate
      )
    {
      m_HandlerType = HandlerType;
      m_MethodInfo = HandlerType.GetMethod("Invoke");
      m_ComDelegate = ComDelegate;
    }

    public IntPtr ComDelegate
    {
      get
      {
        return m_ComDelegate;
      }
    }

    public Type HandlerType
    {
      get
      {
        return m_HandlerType;
      }
    }

    public MethodInfo MethodInfo
    {
      get
      {
        return m_MethodInfo;
      }
    }

    public override int GetHashCode()
    {
      // XOR of the same two fields that Equals compares, so equal targets always hash alike.
      return m_MethodInfo.GetHashCode() ^ m_ComDelegate.GetHashCode();
    }

    public override bool Equals(object obj)
    {
      return (obj is _DelegateTarget)
          && Equals((_DelegateTarget)obj);
    }

    public bool Equals(_DelegateTarget d)
    {
      return (m_MethodInfo.Equals(d.MethodInfo))
          && (m_ComDelegate.Equals(d.ComDelegate));
    }

    public override string ToString()
    {
      return m_MethodInfo.ToString() + " (0x" + Utility.Hex_(m_ComDelegate.ToInt64()) + ")";
    }
  }
}
