using System;
using System.Reflection;

namespace FendaLin.Basic
{
	/// <summary>
	/// Key for a pair of event and script callback pointer. Equality and the hash both use both
	/// fields.
	/// </summary>
	internal struct _EventTarget
	{
		public _EventTarget(EventInfo ei, IntPtr ComDelegate)
		{
			this.m_EventInfo = ei;
			this.m_ComDelegate = ComDelegate;
		}

		public IntPtr ComDelegate
		{
			get
			{
				return this.m_ComDelegate;
			}
		}

		public EventInfo EventInfo
		{
			get
			{
				return this.m_EventInfo;
			}
		}

		public override int GetHashCode()
		{
			return this.m_EventInfo.GetHashCode() ^ this.m_ComDelegate.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			return obj is _EventTarget && this.Equals((_EventTarget)obj);
		}

		public bool Equals(_EventTarget d)
		{
			return this.m_EventInfo.Equals(d.EventInfo) && this.m_ComDelegate.Equals(d.ComDelegate);
		}

		public override string ToString()
		{
			return this.m_EventInfo.ToString() + " (0x" + VBNET.Utility.Hex_(this.m_ComDelegate.ToInt64()) + ")";
		}

		private EventInfo m_EventInfo;

		private IntPtr m_ComDelegate;
	}
}
