/*
 * Declares the native entry points used for publishing: calloc and free from the C runtime, and
 * the DNS-SD calls that register, pump, update and tear down a service. The empty structs are
 * opaque handle types, used only through pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace BelveDex
{
    [StructLayout(LayoutKind.Sequential)]
    public struct _DNSServiceRef_t
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct _DNSRecordRef_t
    {
    }

    internal static unsafe class NativeMethods
    {
        /// <summary>
        /// The allocation is zero-filled, and callers rely on this so that an unfilled handle slot
        /// reads as null.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "calloc", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void* Calloc(UIntPtr count, UIntPtr size);

        [DllImport("msvcrt.dll", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Free(void* memory);

        /// <summary>
        /// Called from DNSServiceProcessResult with the outcome of a DNSServiceRegister.
        /// </summary>
        internal delegate void DNSServiceRegisterReply(_DNSServiceRef_t* sdRef, uint flags, int errorCode, sbyte* name, sbyte* regtype, sbyte* domain, void* context);

        /// <summary>
        /// port is in network byte order.
        /// </summary>
        [DllImport("dnssd.dll")]
        internal static extern int DNSServiceRegister(_DNSServiceRef_t** sdRef, uint flags, uint interfaceIndex, string name, sbyte* regtype, sbyte* domain, sbyte* host, ushort port, ushort txtLen, void* txtRecord, DNSServiceRegisterReply callBack, void* context);

        /// <summary>
        /// Returns the socket of the daemon connection, which Publish polls for readability.
        /// </summary>
        [DllImport("dnssd.dll")]
        internal static extern int DNSServiceRefSockFD(_DNSServiceRef_t* sdRef);

        /// <summary>
        /// Reads one reply from the daemon and runs its callback on the calling thread; it blocks
        /// if nothing has arrived yet.
        /// </summary>
        [DllImport("dnssd.dll")]
        internal static extern int DNSServiceProcessResult(_DNSServiceRef_t* sdRef);

        [DllImport("dnssd.dll")]
        internal static extern int DNSServiceUpdateRecord(_DNSServiceRef_t* sdRef, _DNSRecordRef_t* recordRef, uint flags, ushort rdlen, void* rdata, uint ttl);

        [DllImport("dnssd.dll")]
        internal static extern int DNSServiceRemoveRecord(_DNSServiceRef_t* sdRef, _DNSRecordRef_t* recordRef, uint flags);

        /// <summary>
        /// Ends whatever the reference registered and releases it; the reference must not be used
        /// afterwards.
        /// </summary>
        [DllImport("dnssd.dll")]
        internal static extern void DNSServiceRefDeallocate(_DNSServiceRef_t* sdRef);
    }
}
