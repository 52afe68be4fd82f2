using System;
using System.Runtime.InteropServices;

namespace FendaLin.Basic
{
	/// <summary>
	/// The class a host starts: it checks the versions and creates the factory.
	/// </summary>
	public class NetUtil : NetDef, INetUtil
	{
		public string Version()
		{
			return typeof(NetUtil).Assembly.GetName().Version!.ToString();
		}

		/// <summary>
		/// The host and this library are compatible when they share their major version.
		/// </summary>
		public bool CompatibilityCheck(string FendaLinBasicVersion)
		{
			System.Version? version;
			return System.Version.TryParse(FendaLinBasicVersion, out version) &&
				version.Major == typeof(NetUtil).Assembly.GetName().Version!.Major;
		}

		/// <summary>
		/// falc is a GCHandle of the host's ICOMCallback, so the callback crosses without COM
		/// marshalling.
		/// </summary>
		public INetFactory CreateNetFactory(IntPtr falc)
		{
			return new NetFactory((ICOMCallback)GCHandle.FromIntPtr(falc).Target!);
		}

		/// <summary>
		/// eh is a function pointer that gets the text of any exception nothing else caught.
		/// </summary>
		public void SetUnhandledExceptionNotice(IntPtr eh)
		{
			if ( eh == IntPtr.Zero )
				return;
			var notice = Marshal.GetDelegateForFunctionPointer<UnhandledExceptionNotice>(eh);
			AppDomain.CurrentDomain.UnhandledException += (sender, e) => notice(e.ExceptionObject.ToString()!);
		}

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private delegate void UnhandledExceptionNotice([MarshalAs(UnmanagedType.LPWStr)] string Message);
	}
}
