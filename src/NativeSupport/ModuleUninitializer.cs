/*
 * Singleton stack of EventHandler callbacks that run when the application domain unloads or the
 * process exits. AddHandler pushes callbacks under a shared static lock. SingletonDomainUnload,
 * which the private constructor subscribes to both events, enumerates the stack under that same
 * lock, so callbacks run newest first.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Collections;
using System.Threading;

namespace NativeSupport
{
	internal class ModuleUninitializer : Stack
	{
		private static readonly object @lock;
		internal static ModuleUninitializer _ModuleUninitializer;
		
		[SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
				// Prepares the handler ahead of time so it can be invoked inside the constrained
				// region during unload. lockTaken makes the finally block call Monitor.Exit only
				// if the lock was really acquired.
				RuntimeHelpers.PrepareDelegate(handler);
				Push(handler);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(ModuleUninitializer.@lock);
				}
			}
		}

		[SecurityCritical]
		static ModuleUninitializer()
		{
			// The lock and the singleton are both set here, so the lock exists before any
			// AddHandler call can reach it.
			ModuleUninitializer.@lock = new object();
			ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
		}

		[SecuritySafeCritical]
		private ModuleUninitializer() : base()
		{
			EventHandler @class = new EventHandler(SingletonDomainUnload);
			AppDomain.CurrentDomain.DomainUnload += @class;
			AppDomain.CurrentDomain.ProcessExit += @class;
		}

		[SecurityCritical]
		[PrePrepareMethod]
		private void SingletonDomainUnload(object source, EventArgs arguments)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
				IEnumerator enumerator = GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						((EventHandler)enumerator.Current).Invoke(source, arguments);
					}
				}
				finally
				{
					IDisposable disposable = enumerator as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(ModuleUninitializer.@lock);
				}
			}
		}
	}
}
