using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using DrasaZa;

namespace DorteTix
{
    public class LibraryMarker
    {
        public LibraryMarker()
        {
        }
    }
}

namespace BelveDex
{
    public unsafe class BonjourServer : Bonjour
    {
        public delegate void ServicePublishedHandler(Service service);
        public delegate void ServicePublishFailedHandler(string serviceType);

        public event ServicePublishedHandler ServicePublished;
        public event ServicePublishFailedHandler ServicePublishFailed;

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
            // new string(sbyte*) copies the base class's null-terminated ANSI type string into a
            // managed string.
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
        /// Builds the wire form: per entry one length byte, then "key=value". Key "a" with value
        /// "bc" gives length 4, then "a=bc". Each pair must fit in 255 bytes.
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
                // Exact type match only; a null value makes GetType throw here.
                if (val.GetType() == typeof(string))
                {
                    valBytes = Encoding.UTF8.GetBytes((string)val);
                }
                else if (val.GetType().IsArray)
                {
                    // Only byte[] is accepted; any other array type throws InvalidCastException.
                    valBytes = (byte[])val;
                }
                else
                {
                    // Unsupported values are logged and left out of the record.
                    TelneRio.Log("value for '{0}' not supported: {1}", k, val);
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
                // Allocated with calloc, so it must be released with NativeMethods.Free.
                _txtRecord = (byte*)NativeMethods.Calloc((UIntPtr)(uint)_txtRecordLength, (UIntPtr)1u);
                Marshal.Copy(bytes, 0, new IntPtr(_txtRecord), _txtRecordLength);
                success = true;
            }
            finally
            {
                // On failure, releases the base class's native strings before the exception
                // propagates.
                if (!success) base.Dispose(true);
            }
        }

        private void free_unmanaged_memory_strings()
        {
            if (_txtRecord != null) { NativeMethods.Free(_txtRecord); _txtRecord = null; }
        }

        public bool UpdateTXTRecord(Dictionary<string, object> txtRecordDictionary)
        {
            // The old buffer is freed before the new one replaces it.
            free_unmanaged_memory_strings();
            byte[] bytes = _GenerateTxtRecordBytes(txtRecordDictionary);
            _txtRecordLength = bytes.Length;
            _txtRecord = (byte*)NativeMethods.Calloc((UIntPtr)(uint)_txtRecordLength, (UIntPtr)1u);
            Marshal.Copy(bytes, 0, new IntPtr(_txtRecord), _txtRecordLength);
            // With nothing published only the stored record changes, which counts as success.
            if (_publishedServices == null || _publishedServices.Count == 0) return true;
            int errors = 0;
            for (int i = 0; i < _publishedServices.Count; i++)
            {
                // A null record ref targets each registration's primary TXT record; TTL 0 asks for
                // the default. The length must fit in a ushort.
                int err = NativeMethods.DNSServiceUpdateRecord(*(_publishedServices[i].ServiceRef()), null, 0, (ushort)_txtRecordLength, _txtRecord, 0);
                if (err != 0)
                {
                    TelneRio.Log("Error updating {0}th txt record: {1:X4}", i, err);
                    // Keeps the last error but carries on, so every service is attempted and any
                    // failure returns false.
                    errors = err;
                }
                else
                {
                    TelneRio.Log("Updated {0}th txt record", i);
                }
            }
            return errors == 0;
        }

        public void StopPublishing()
        {
            if (_publishedServices == null || _publishedServices.Count == 0) return;
            // Always takes index 0 until the list is empty.
            for (; _publishedServices.Count > 0; )
            {
                Service s = _publishedServices[0];
                // Dereferences the stored pointer blocks, so a Service must not be disposed while
                // it is still in this list.
                _DNSRecordRef_t** rec = s.RecordRef();
                int status = NativeMethods.DNSServiceRemoveRecord(*(s.ServiceRef()), *rec, 0);
                if (status != 0)
                {
                    TelneRio.Log("BelveDex: DNSServiceRemoveRecord failed: " + status);
                }
                // Runs even when removal failed, ending the registration so the entry can be
                // dropped.
                NativeMethods.DNSServiceRefDeallocate(*(s.ServiceRef()));
                _publishedServices.RemoveAt(0);
            }
            TelneRio.Log("BelveDex: stopped published services");
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The base strings are released in finally even if this throws.
                free_unmanaged_memory_strings();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
