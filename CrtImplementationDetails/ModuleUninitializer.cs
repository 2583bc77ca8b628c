using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Runtime.Versioning;
using System.Threading;

namespace CrtImplementationDetails
{
    /// <summary>
    /// Handlers sit on a Stack, so enumeration runs them in reverse order: the last handler added
    /// runs first.
    /// </summary>
    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// This object allows only one thread at a time to access the
        /// ModuleUninitializer instance.  This prevents one thread from
        /// modifying the ModuleUninitializer while another thread is
        /// using it.
        /// </summary>
        ///
        static private object @lock = new object();

        /// <summary>
        /// This instance holds the EventHandler delegates of all
        /// DomainUnload event handlers.
        /// </summary>
        ///
        internal static ModuleUninitializer _ModuleUninitializer;

        /// <summary>
        /// This method adds an EventHandler to the list of DomainUnload
        /// event handlers.
        /// </summary>
        ///
        /// <param name="handler">The EventHandler delegate to add.</param>
        ///
        [SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
            bool lockTaken = false;
            // Prepares the finally block in advance so the lock release cannot be skipped by an
            // out-of-band failure.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // Acquire the lock and prepare the delegate.
                RuntimeHelpers.PrepareConstrainedRegions();
                // lockTaken is set together with acquiring the lock, so finally only exits a lock
                // actually held.
                Monitor.Enter(@lock, ref lockTaken);
                // Compiled ahead of time so the handler can run during unload without needing JIT
                // compilation.
                RuntimeHelpers.PrepareDelegate(handler);

                // Add the EventHandler when the lock has been acquired.
                Push(handler);
            }
            finally
            {
                // Release the lock if it has been acquired.
                if (lockTaken)
                    Monitor.Exit(@lock);
            }
        }

        /// <summary>
        /// This constructor is private to prevent more than one
        /// ModuleUninitializer from being created.
        /// </summary>
        ///
        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // Create a reference to the DomainUnload event handler.
            EventHandler handler = SingletonDomainUnload;

            // Register DomainUnload and ProcessExit event handlers
            // that call the registered DomainUnload event handlers
            // from the ModuleUninitializer instance.
            AppDomain.CurrentDomain.DomainUnload += handler;
            // The default domain never raises DomainUnload, so ProcessExit is also hooked to reach
            // it.
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        /// <summary>
        /// This static constructor initializes the
        /// ModuleUninitializer instance.
        /// </summary>
        ///
        [SecurityCritical]
        static ModuleUninitializer()
        {
            // Create the ModuleUninitializer instance.
            _ModuleUninitializer = new ModuleUninitializer();
        }

        /// <summary>
        /// This is a wrapper for calling the registered DomainUnload
        /// event handlers from the ModuleUninitializer instance.
        /// </summary>
        ///
        [PrePrepareMethod]
        [SecurityCritical]
		private void SingletonDomainUnload(Object source, EventArgs arguments)
		{
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // Acquire the lock when inside an exception region.
                RuntimeHelpers.PrepareConstrainedRegions();
                // Holding the lock keeps AddHandler from changing the stack while it is
                // enumerated.
                Monitor.Enter(@lock, ref lockTaken);

                // Call all the registered DomainUnload event handlers
                // when the lock has been acquired.
                foreach (EventHandler handler in this)
                    handler(source, arguments);
            }
            finally
            {
                // Release the lock when inside an exception region.
                if (lockTaken)
                    Monitor.Exit(@lock);
            }
        }
    }
}
