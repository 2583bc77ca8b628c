/*
 * Service records one published registration. It keeps the name, type and reply domain as managed
 * strings, makes ANSI copies in unmanaged memory the first time each is asked for, and owns two
 * native pointer slots that it releases when disposed or finalized. Bonjour keeps a service type
 * as an ANSI unmanaged string that subclasses hand to native calls, and frees it the same way.
 * Both follow the dispose pattern, and Dispose suppresses the finalizer once the memory is
 * released.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BelveDex
{
    public unsafe class Service : IDisposable
    {
        /// <summary>
        /// These slots hold the native handles and are released with NativeMethods.Free, so callers
        /// must allocate them with NativeMethods.Calloc.
        /// </summary>
        private _DNSServiceRef_t** _sdRef;
        private _DNSRecordRef_t** _rdRef;
        private string _serviceName, _serviceType, _replyDomain;
        /// <summary>
        /// Each stays null until its matching Unmanaged* accessor is first called.
        /// </summary>
        private sbyte* _unmanagedName, _unmanagedType, _unmanagedDomain;

        public Service(_DNSServiceRef_t** sdRef, _DNSRecordRef_t** rdRef, string serviceName, string serviceType, string _replyDomain)
        {
            _sdRef = sdRef; _rdRef = rdRef; _serviceName = serviceName; _serviceType = serviceType; this._replyDomain = _replyDomain;
        }

        /// <summary>
        /// Each pointer is set to null after it is released, so a repeated Dispose frees nothing
        /// twice.
        /// </summary>
        private void free_unmanaged_memory_strings()
        {
            if (_unmanagedName != null) { Marshal.FreeHGlobal(new IntPtr(_unmanagedName)); _unmanagedName = null; }
            if (_unmanagedType != null) { Marshal.FreeHGlobal(new IntPtr(_unmanagedType)); _unmanagedType = null; }
            if (_unmanagedDomain != null) { Marshal.FreeHGlobal(new IntPtr(_unmanagedDomain)); _unmanagedDomain = null; }

            if (_sdRef != null) { NativeMethods.Free(_sdRef); _sdRef = null; }
            if (_rdRef != null) { NativeMethods.Free(_rdRef); _rdRef = null; }
        }

        public string Name() { return _serviceName; }
        public string ServiceType() { return _serviceType; }
        public string ReplyDomain() { return _replyDomain; }
        public _DNSServiceRef_t** ServiceRef() { return _sdRef; }
        public _DNSRecordRef_t** RecordRef() { return _rdRef; }

        /// <summary>
        /// The first call allocates the ANSI copy; later calls return the same pointer, which stays
        /// valid until Dispose.
        /// </summary>
        public sbyte* UnmanagedName()
        {
            if (_unmanagedName == null) _unmanagedName = (sbyte*)Marshal.StringToHGlobalAnsi(_serviceName).ToPointer();
            return _unmanagedName;
        }
        public sbyte* UnmanagedServiceType()
        {
            if (_unmanagedType == null) _unmanagedType = (sbyte*)Marshal.StringToHGlobalAnsi(_serviceType).ToPointer();
            return _unmanagedType;
        }
        public sbyte* UnmanagedReplyDomain()
        {
            if (_unmanagedDomain == null) _unmanagedDomain = (sbyte*)Marshal.StringToHGlobalAnsi(_replyDomain).ToPointer();
            return _unmanagedDomain;
        }

        ~Service()
        {
            Dispose(false);
        }

        /// <summary>
        /// The Dispose and finalizer paths free the same unmanaged memory, whatever the value of
        /// disposing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            free_unmanaged_memory_strings();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public unsafe partial class Bonjour : IDisposable
    {
        protected sbyte* _serviceType;
        private void* _eventThread;

        public static readonly List<Bonjour> sBonjours = new List<Bonjour>();

        public Bonjour(string serviceType)
        {
            // free_unmanaged_memory_strings releases this allocation, so the pointer stays valid
            // while the object is undisposed.
            _serviceType = (sbyte*)Marshal.StringToHGlobalAnsi(serviceType).ToPointer();
        }

        private void free_unmanaged_memory_strings()
        {
            if (_serviceType != null) { Marshal.FreeHGlobal(new IntPtr(_serviceType)); _serviceType = null; }
        }

        public sbyte* ServiceType()
        {
            return _serviceType;
        }

        ~Bonjour()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            free_unmanaged_memory_strings();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
