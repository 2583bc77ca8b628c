/*
 * BonjourServer publishes one DNS-SD service type under chosen names with a shared TXT record. The
 * constructor encodes a dictionary into a calloc'd TXT buffer. Publish registers a name and pumps
 * the daemon connection on the calling thread until the reply arrives. It then stores the result
 * as a Service and raises ServicePublished, or raises ServicePublishFailed. UpdateTXTRecord swaps
 * the buffer and pushes it to each published service, StopPublishing tears them all down, and
 * Dispose frees the buffer before the base frees the type string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using SMUtilities;
using Mono.Unix.Native;

namespace BelveDex
{
    public unsafe class BonjourServer : Bonjour
    {
        public delegate void ServicePublishedHandler(Service service);
        public delegate void ServicePublishFailedHandler(string serviceType);

        public event ServicePublishedHandler ServicePublished;
        public event ServicePublishFailedHandler ServicePublishFailed;

        /// <summary>
        /// This list is created on the first AddPublishedService; null or empty means nothing is
        /// published.
        /// </summary>
        private List<Service> _publishedServices;
        private sbyte* _serviceName;
        private byte* _txtRecord;
        private int _txtRecordLength;

        protected void raise_ServicePublished(Service service)
        {
            ServicePublishedHandler handler = ServicePublished;
            if (handler != null) handler(service);
        }

        protected void raise_ServicePublishFailed(string serviceType)
        {
            ServicePublishFailedHandler handler = ServicePublishFailed;
            if (handler != null) handler(serviceType);
        }

        public void AddPublishedService(_DNSServiceRef_t** sdRef, _DNSRecordRef_t** rdRef, string serviceName, string replyDomain)
        {
            if (_publishedServices == null) _publishedServices = new List<Service>();
            // new string(sbyte*) reads the base's ANSI type back into a managed copy for the
            // Service.
            _publishedServices.Add(new Service(sdRef, rdRef, serviceName, new string(_serviceType), replyDomain));
        }

        public byte* txtRecord()
        {
            return _txtRecord;
        }
        public int txtRecordLength()
        {
            return _txtRecordLength;
        }

        /// <summary>
        /// Builds the TXT wire format, where each entry is a length byte followed by key=value; for
        /// example, "id" mapped to "ab" gives 5, 'i', 'd', '=', 'a', 'b'. Strings are UTF-8
        /// encoded, arrays are taken as raw bytes, and other values are logged and dropped.
        /// </summary>
        private byte[] _GenerateTxtRecordBytes(Dictionary<string, object> txtRecordDict)
        {
            MemoryStream txtRecord = new MemoryStream();
            foreach (string k in txtRecordDict.Keys)
            {
                object val = txtRecordDict[k];
                byte[] valBytes;
                // prepend the key to the record
                string s = k + "=";
                byte[] keyBytes = Encoding.UTF8.GetBytes(s);
                if (val.GetType() == typeof(string))
                {
                    valBytes = Encoding.UTF8.GetBytes((string)val);
                }
                else if (val.GetType().IsArray)
                {
                    valBytes = (byte[])val;
                }
                else
                {
                    SMLogging.Log("value for '{0}' not supported: {1}", k, val);
                    continue;
                }
                txtRecord.WriteByte((byte)(valBytes.Length + keyBytes.Length));
                txtRecord.Write(keyBytes, 0, keyBytes.Length);
                txtRecord.Write(valBytes, 0, valBytes.Length);
            }
            return txtRecord.ToArray();
        }

        public BonjourServer(string serviceType, Dictionary<string, object> txtRecordDictionary) : base(serviceType)
        {
            bool success = false;
            try
            {
                byte[] bytes = _GenerateTxtRecordBytes(txtRecordDictionary);
                _txtRecordLength = bytes.Length;
                // Calloc with an element size of 1 allocates exactly the record's length in bytes;
                // the buffer is later released with NativeMethods.Free.
                _txtRecord = (byte*)NativeMethods.Calloc((UIntPtr)(uint)_txtRecordLength, (UIntPtr)1u);
                Marshal.Copy(bytes, 0, new IntPtr(_txtRecord), _txtRecordLength);
                success = true;
            }
            finally
            {
                // If building or copying the TXT record throws, the base's type string is freed
                // before the exception leaves the constructor.
                if (!success) base.Dispose(true);
            }
        }

        private void free_unmanaged_memory_strings()
        {
            if (_txtRecord != null) { NativeMethods.Free(_txtRecord); _txtRecord = null; }
        }

        // Kept in a field: the native side calls it for as long as a registration lives.
        private NativeMethods.DNSServiceRegisterReply _registerReply;
        private bool _registerReplied;
        private int _registerError;
        private string _registeredName, _registeredDomain;

        /// <summary>
        /// Registers name with this object's type and TXT record on port, and waits for the daemon's
        /// reply: ServicePublished on success, ServicePublishFailed on any error.
        /// </summary>
        public void Publish(string name, int port)
        {
            // Calloc, as Service releases both blocks with NativeMethods.Free.
            _DNSServiceRef_t** sdRef = (_DNSServiceRef_t**)NativeMethods.Calloc((UIntPtr)1u, (UIntPtr)(uint)sizeof(_DNSServiceRef_t*));
            _DNSRecordRef_t** rdRef = (_DNSRecordRef_t**)NativeMethods.Calloc((UIntPtr)1u, (UIntPtr)(uint)sizeof(_DNSRecordRef_t*));
            if (_registerReply == null) _registerReply = RegisterReply;
            _registerReplied = false;
            // DNSServiceRegister takes the port in network byte order, so on a little-endian host
            // 8080 (0x1F90) becomes 0x901F. Ports above 32767 come through unchanged because both
            // casts keep the bit pattern.
            ushort networkPort = (ushort)System.Net.IPAddress.HostToNetworkOrder((short)port);
            // A null domain and null host let the daemon use its defaults. A nonzero result means
            // nothing was registered, so the socket and the loop below are skipped.
            int err = NativeMethods.DNSServiceRegister(sdRef, 0, 0, name, _serviceType, null, null, networkPort, (ushort)_txtRecordLength, _txtRecord, _registerReply, null);
            // Avahi's DNSServiceProcessResult blocks its own worker unless the socket is readable first.
            Pollfd[] ready = { new Pollfd { fd = err == 0 ? NativeMethods.DNSServiceRefSockFD(*sdRef) : -1, events = PollEvents.POLLIN } };
            // Each pass waits with no timeout until the socket is readable;
            // DNSServiceProcessResult then runs RegisterReply on this thread. The loop ends when
            // the flag is set or a call fails, and a failed poll just retries.
            while (err == 0 && !_registerReplied)
            {
                if (Syscall.poll(ready, 1, -1) < 0) continue;
                err = NativeMethods.DNSServiceProcessResult(*sdRef);
            }
            // The calls can return zero while the reply itself carries a failure code.
            if (err == 0) err = _registerError;
            if (err != 0)
            {
                SMLogging.Log("BelveDex: publishing {0} failed: {1}", name, err);
                // The slot came from Calloc, so it is still null if registration never filled it.
                if (*sdRef != null) NativeMethods.DNSServiceRefDeallocate(*sdRef);
                NativeMethods.Free(sdRef);
                NativeMethods.Free(rdRef);
                raise_ServicePublishFailed(new string(_serviceType));
                return;
            }
            // Ownership of both slots passes to the Service, and the event receives that entry,
            // which is the last one added.
            AddPublishedService(sdRef, rdRef, _registeredName, _registeredDomain);
            raise_ServicePublished(_publishedServices[_publishedServices.Count - 1]);
        }

        private void RegisterReply(_DNSServiceRef_t* sdRef, uint flags, int errorCode, sbyte* name, sbyte* regtype, sbyte* domain, void* context)
        {
            _registerError = errorCode;
            if (errorCode == 0)
            {
                _registeredName = new string(name);
                _registeredDomain = new string(domain);
            }
            _registerReplied = true;
        }

        /// <summary>
        /// Returns true when nothing is published or every update succeeds; the new buffer stays in
        /// place even if some updates fail.
        /// </summary>
        public bool UpdateTXTRecord(Dictionary<string, object> txtRecordDictionary)
        {
            // The new record is generated first, so a dictionary it can't take leaves the old one in
            // place; the old buffer is freed before the new one replaces it.
            byte[] bytes = _GenerateTxtRecordBytes(txtRecordDictionary);
            free_unmanaged_memory_strings();
            _txtRecordLength = bytes.Length;
            _txtRecord = (byte*)NativeMethods.Calloc((UIntPtr)(uint)_txtRecordLength, (UIntPtr)1u);
            Marshal.Copy(bytes, 0, new IntPtr(_txtRecord), _txtRecordLength);
            if (_publishedServices == null || _publishedServices.Count == 0) return true;
            int errors = 0;
            for (int i = 0; i < _publishedServices.Count; i++)
            {
                // A null record reference tells DNS-SD to replace the service's primary TXT
                // record.
                int err = NativeMethods.DNSServiceUpdateRecord(*(_publishedServices[i].ServiceRef()), null, 0, (ushort)_txtRecordLength, _txtRecord, 0);
                if (err != 0)
                {
                    SMLogging.Log("Error updating {0}th txt record: {1:X4}", i, err);
                    errors = err;
                }
                else
                {
                    SMLogging.Log("Updated {0}th txt record", i);
                }
            }
            return errors == 0;
        }

        /// <summary>
        /// Services are removed from the front until the list is empty. A failed record removal is
        /// logged, but the connection is still deallocated and the entry dropped, so the loop
        /// always finishes.
        /// </summary>
        public void StopPublishing()
        {
            if (_publishedServices == null || _publishedServices.Count == 0) return;
            for (; _publishedServices.Count > 0; )
            {
                Service s = _publishedServices[0];
                _DNSRecordRef_t** rec = s.RecordRef();
                int status = NativeMethods.DNSServiceRemoveRecord(*(s.ServiceRef()), *rec, 0);
                if (status != 0)
                {
                    SMLogging.Log("BelveDex: DNSServiceRemoveRecord failed: " + status);
                }
                NativeMethods.DNSServiceRefDeallocate(*(s.ServiceRef()));
                _publishedServices.RemoveAt(0);
            }
            SMLogging.Log("BelveDex: stopped published services");
        }

        /// <summary>
        /// The TXT buffer is freed first, and the finally makes sure the base frees the type string
        /// even if that step throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                free_unmanaged_memory_strings();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
