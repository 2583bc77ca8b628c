using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Mono.Security.X509;

namespace SMNativeUtils
{
    public class SMCertificateData
    {
        public byte[] X509Bytes;
        public RSAParameters KeyParams;
    }

    public static class SMNativeUtilities
    {
        /// <summary>
        /// The error code the last native call left behind.
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// A fresh self-signed certificate (DER) with its RSA key, private part included.
        /// </summary>
        public static SMCertificateData GeneratedCertificate()
        {
            // Mono's TLS takes the key through a PKCS#12 export, which loses a key whose private
            // parameters begin with a zero byte (the handshake then fails): such a key is made again
            RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);
            RSAParameters keyParams = key.ExportParameters(true);
            while (new[] { keyParams.D, keyParams.P, keyParams.Q, keyParams.DP, keyParams.DQ, keyParams.InverseQ }.Any(p => p[0] == 0))
            {
                key.Dispose();
                key = new RSACryptoServiceProvider(2048);
                keyParams = key.ExportParameters(true);
            }
            using (key)
            {
                byte[] serial = Guid.NewGuid().ToByteArray();
                serial[0] &= 0x7f;

                X509CertificateBuilder builder = new X509CertificateBuilder(3);
                builder.SerialNumber = serial;
                builder.IssuerName = builder.SubjectName = string.Format("CN={0}", Environment.MachineName);
                builder.NotBefore = DateTime.UtcNow.AddDays(-1);
                builder.NotAfter = DateTime.UtcNow.AddYears(10);
                builder.SubjectPublicKey = key;
                builder.Hash = "SHA256";

                SMCertificateData data = new SMCertificateData();
                data.X509Bytes = builder.Sign(key);
                data.KeyParams = keyParams;
                return data;
            }
        }
    }
}
