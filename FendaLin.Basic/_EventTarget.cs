/*
 * Pairs an event with a native delegate pointer and compares by value, so one event connected to
 * two pointers gives two distinct keys.
 */
using System;
using System.Reflection;
using FendaLin.Basic.VBNET;

namespace FendaLin.Basic
{
  /// <summary>
  /// Helper structure to store information for a connection to an Event ComDelegate. 
  /// </summary>
  internal struct _EventTarget {
    public _EventTarget(EventInfo ei, IntPtr ComDelegate) {
     m_EventInfo = ei;
     m_ComDelegate = ComDelegate;
    }
    public IntPtr ComDelegate {
      get {
        return m_ComDelegate;
      }
    }
    public EventInfo EventInfo {
      get {
        return m_EventInfo;
      }
    }
    public override int GetHashCode() {
      // XOR of both hashes, so values that Equals treats as equal always hash the same.
      return m_EventInfo.GetHashCode() ^ m_ComDelegate.GetHashCode();
    }
    public override bool Equals(object obj) {
      return obj is _EventTarget && Equals((_EventTarget)obj);
    }
    public bool Equals(_EventTarget d) {
      return m_EventInfo.Equals(d.EventInfo) && m_ComDelegate.Equals(d.ComDelegate);
    }
    public override string ToString() {
      // Renders the event followed by the pointer in hex, in parentheses.
      return m_EventInfo.ToString()+" (0x"+Utility.Hex_(m_ComDelegate.ToInt64())+")";
    }
    #region **** private stuff ****
    private EventInfo m_EventInfo;
    private IntPtr m_ComDelegate;
    #endregion
  }
}
