/*
 * Collectible load context with a unique numbered name per instance; Load returns null, so
 * dependencies go through the runtime's default resolution.
 */
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;

namespace FendaLin.Basic
{
	internal class _ReferenceAssemblyLoadContext : AssemblyLoadContext
	{
		static int index_;

		public _ReferenceAssemblyLoadContext()
		   : base("FendaLinBasicIsolatedAssemblyLoadContext#" + Interlocked.Increment(ref index_), true)
		{
		}

		protected override Assembly Load(AssemblyName assemblyName)
		{
			return null;
		}
	}
}
