/*
 * Runs the server side of a TLS handshake over a caller-supplied stream, requiring a client
 * certificate, and then exchanges a four-byte acknowledgement value in each direction before the
 * stream is used for reads and writes. InitializeSecurityOnStream starts asynchronous
 * authentication and blocks on authorizationLock until ClientAuthorized records the outcome and
 * signals it. Whether the peer certificate is accepted is left to subscribers of
 * ALSSLProviderShouldAcceptPeerCertificatesEvent. When the AuthRoot stores' issuer names are
 * estimated to be too large, those certificates are taken out of the stores for the handshake and
 * put back after it, coordinated through a named wait handle and a per-instance one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SMNativeUtils;
using SMUtilities;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AutoLoader
{
	public class ALSSLProvider : ISecurityProvider
	{
		/// <summary>
		/// Sent after the handshake and expected back from the peer; it is compared as a whole uint
		/// after BitConverter conversion, so both ends must use the same byte order.
		/// </summary>
		const uint kALSSLProviderAcknowledgement = 0xBEEFFEED;
		const string kALSSLProviderAuthorizationLock = "ALSSLProviderAuthorizationLock";
		const string kCROverflowWorkaroundLock = "CROverflowWorkaroundLock";
		const string kCROverflowWorkaroundLockInstance = "CROverflowWorkaroundLockInstance";
		/// <summary>
		/// Upper bound, in bytes, on the summed raw issuer-name lengths of both AuthRoot stores;
		/// above it _CheckWorkaroundRequired turns the store workaround on.
		/// </summary>
		const int kEstimatedMinimumOpMicrosoftBigSSLV3Threshold = 14384;
		
		/// <summary>
		/// Handlers receive single-element arrays holding the session certificate and the peer's
		/// certificate; returning true accepts the peer.
		/// </summary>
		public delegate bool ALSSLProviderShouldAcceptPeerCertificatesHandler (ALSSLProvider sslProvider, X509Certificate[] localCertificates, X509Certificate[] peerCertificates);
		
		public event ALSSLProviderShouldAcceptPeerCertificatesHandler ALSSLProviderShouldAcceptPeerCertificatesEvent;
		
		/// <summary>
		/// Assigned in ClientAuthorized from the async state before EndAuthenticateAsServer runs;
		/// reads and writes only make sense after InitializeSecurityOnStream has returned true.
		/// </summary>
		System.Net.Security.SslStream currentStream;
		/// <summary>
		/// Written on the authentication callback thread and read only after authorizationLock has
		/// been signalled.
		/// </summary>
		bool authorizationOK;
		
		public ALSSLProvider()
		{
		}
		
		public override bool InitializeSecurityOnStream (System.IO.Stream stream, AutoLoader.ALSecurityRole role)
		{
			// leaveInnerStreamOpen is true, so disposing the SslStream leaves the caller's stream
			// open; ValidateRemoteCertificate decides on the client certificate.
			System.Net.Security.SslStream sslStream = new System.Net.Security.SslStream (stream, true, ValidateRemoteCertificate);
			
			// Does its work at most once per process because of a static flag; it decides whether
			// the certificate-store workaround is needed.
			_CheckWorkaroundRequired ();
			
			// Certificates must be out of the stores before the handshake starts; the revert call
			// below puts them back once it ends.
			__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_enable ();
			
			// Reset so that a result from an earlier handshake on this instance cannot be mistaken
			// for success.
			authorizationOK = false;
			
			// The callback runs once the authentication has completed.
			sslStream.BeginAuthenticateAsServer (SessionCertificate (), true, System.Security.Authentication.SslProtocols.Tls, false, 
			                                     ClientAuthorized, sslStream);
			
			
			SMLogging.Log ("Handshaking");
			
			// Blocks, with no timeout, until ClientAuthorized sets the auto-reset event on success
			// or on failure.
			authorizationLock.WaitOne ();
			
			// Passing false keeps the workaround enabled for later handshakes; stores are only
			// restored if this instance's enable step set certPurgatoryLock.
			__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_revert (false);
			
			if (!authorizationOK)
			{
				SMLogging.Log ("Handshaking failed");
				
				return false;
			}
			
			SMLogging.Log ("Handshaking complete");
			
			// The acknowledgement is written first and the peer's is read second; either step
			// failing makes the whole setup return false.
			if (!_SendAcknowledgement ())
				return false;
			
			if (!_ReceiveAcknowledgement ())
				return false;
			
			return true;
		}
		
		bool _SendAcknowledgement ()
		{
			// BitConverter uses the machine's native byte order for these four bytes.
			byte[] ackBytes = BitConverter.GetBytes (kALSSLProviderAcknowledgement);
			
			return WriteData (ref ackBytes);
		}
		
		/// <summary>
		/// Reads exactly four bytes and succeeds only when they convert back to the same constant;
		/// a short read or any other value yields false.
		/// </summary>
		bool _ReceiveAcknowledgement ()
		{
			byte[] ackBytes = new byte[4];
			
			if (!ReadData (ref ackBytes, ackBytes.Length))
				return false;
			
			uint uintAck = BitConverter.ToUInt32 (ackBytes, 0);
			
			return uintAck == kALSSLProviderAcknowledgement;
		}
		
		/// <summary>
		/// Called by SslStream during authentication. No event subscribers, no client certificate,
		/// or a failure while building the session certificate all reject the peer; otherwise the
		/// event's return value decides.
		/// </summary>
		bool ValidateRemoteCertificate (object sender, X509Certificate remoteCertificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)            
		{
			X509Certificate localCertificate = null;
			
			try
			{
				if (ALSSLProviderShouldAcceptPeerCertificatesEvent == null)
					throw new Exception ("no validation observers");
				
				if (remoteCertificate == null)
					throw new Exception ("remote certificate not specified");
				
				localCertificate = SessionCertificate ();
			}
			catch (Exception e)
			{
				SMLogging.Log ("Exception in ValidateRemoteCertificate: {0}", e);
				
				// If we failed to access some value here, we'll fail authentication, and ClientAuthorized
				// signals the waiting handshake.
				
				return false;
			}
			
			// With several subscribers, a multicast delegate returns only the value of the last
			// one invoked.
			return ALSSLProviderShouldAcceptPeerCertificatesEvent (this, new X509Certificate[] { localCertificate }, 
			                                                  new X509Certificate[] { remoteCertificate });
		}
		
		/// <summary>
		/// Completes the server authentication and signals the waiting handshake.
		/// </summary>
		void ClientAuthorized (IAsyncResult result)
		{
			// EndAuthenticateAsServer rethrows any handshake failure, which leaves authorizationOK
			// false.
			try
			{
				currentStream = (System.Net.Security.SslStream)(result.AsyncState);
				currentStream.EndAuthenticateAsServer (result);
				
				authorizationOK = true;
			}
			catch (Exception e)
			{
				SMLogging.Log ("*** Exception in ClientAuthorized:\n\n{0}\n\nLast Win32 Error: {1}",
				               e, SMNativeUtils.SMNativeUtilities.GetLastError());
			}
			
			// Set outside the try so the waiting InitializeSecurityOnStream is released on failure
			// as well as on success.
			authorizationLock.Set ();
		}
		
		/// <summary>
		/// Loops because Stream.Read may return fewer bytes than asked; for example, length 4
		/// arriving as 3 then 1 takes two calls. A zero return before length bytes arrive, or any
		/// exception, gives false, and bytes must hold at least length elements.
		/// </summary>
		public override bool ReadData (ref byte[] bytes, int length)
		{
			int bytesRead = 0;
			
			try
			{
				while (bytesRead < length)
				{
					int incrementalRead = currentStream.Read (bytes, bytesRead, length - bytesRead);
					
					if (incrementalRead <= 0)
					{
						SMLogging.Log ("ReadData failed prematurely ({0}/{1})", bytesRead, length);
						return false;
					}
					
					bytesRead += incrementalRead;
				}
			}
			catch (Exception e)
			{
				SMLogging.Log ("ReadData exception: {0}: {1}", length, e);
				return false;
			}
			
			return bytesRead == length;
		}

		public override bool WriteData (ref byte[] bytes)
		{
			return WriteData (ref bytes, bytes.Length);
		}

		/// <summary>
		/// Writes length bytes from offset zero. Any exception, including one from currentStream
		/// still being null before a handshake, is logged and returned as false.
		/// </summary>
		public override bool WriteData (ref byte[] bytes, int length)
		{
			try
			{
				currentStream.Write (bytes, 0, length);
			}
			catch (Exception e)
			{
				SMLogging.Log ("WriteData exception: {0}: {1}", bytes.Length, e);
				return false;
			}
			
			return true;
		}

		/// <summary>
		/// Null until a handshake has reached ClientAuthorized.
		/// </summary>
		public override System.IO.Stream _Stream ()
		{
			return currentStream;
		}
		
		/// <summary>
		/// Builds the certificate once from natively generated certificate bytes and RSA key
		/// parameters, imports the key into a named CSP key container, and caches the result in
		/// sSessionCert for every instance.
		/// </summary>
		public static X509Certificate SessionCertificate ()
		{
			if (sSessionCert == null)
			{
				SMCertificateData certData = SMNativeUtilities.GeneratedCertificate ();
				X509Certificate2 cert = new X509Certificate2 (certData.X509Bytes);
				
				CspParameters cspParams = new CspParameters (12, "Microsoft RSA SChannel Cryptographic Provider", "SystemMigrationWin");
				RSACryptoServiceProvider rsaKey = new RSACryptoServiceProvider (cspParams);
				rsaKey.ImportParameters (certData.KeyParams);
				// CopyWithPrivateKey returns a new certificate carrying the key, which SslStream
				// needs to authenticate as server.
				sSessionCert = cert.CopyWithPrivateKey (rsaKey);
			}
			
			return sSessionCert;
		}

        #region Passcode

        /// <summary>
        /// Computes a 6-digit confirmation code by repeatedly hashing both clients' certificate bytes.
        /// </summary>
        /// <returns>A six-digit string representing a confirmation code.</returns>
		static string ComputePasscode (byte[] localBytes, byte[] remoteBytes)
		{
			const uint kComputePasscodeIterationCount = 300000;
			const uint kComputePasscodeCharacterRange = 999999;
			
			// The local bytes followed by the remote bytes.
			byte[] combinedBytes = new byte[localBytes.Length + remoteBytes.Length];
			
			Buffer.BlockCopy (localBytes, 0, combinedBytes, 0, localBytes.Length);
			Buffer.BlockCopy (remoteBytes, 0, combinedBytes, localBytes.Length, remoteBytes.Length);
			
			// The first iteration is a prehash
			SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider ();
			// This first hash counts as one iteration, which is why the loop counter starts at 1.
			byte[] lastHash = sha.ComputeHash (combinedBytes);
			
			// Iterate the hash a number of times, feeding back the last hash
			for (uint hashIter = 1; hashIter < kComputePasscodeIterationCount; hashIter++)
			{
				SHA1CryptoServiceProvider pshash = new SHA1CryptoServiceProvider ();
				
				// Each round hashes the combined bytes followed by the previous hash; the output
				// copy overwrites combinedBytes with identical data at the same offset.
				pshash.TransformBlock (combinedBytes, 0, combinedBytes.Length, combinedBytes, 0);
				pshash.TransformFinalBlock (lastHash, 0, lastHash.Length);
				lastHash = pshash.Hash;
			}
			
			// The first four hash bytes form a uint, which is reduced modulo 999999 to 0..999998
			// and then left-padded with zeros, so 4271 becomes 004271.
			string returnString = Convert.ToString (BitConverter.ToUInt32 (lastHash, 0) % kComputePasscodeCharacterRange);
			while (returnString.Length < 6)
				returnString = returnString.Insert (0, "0");
			
			return returnString;
		}
		
        #endregion

        #region VERY Hackish Workaround

        /// <summary>
        /// Shared by all instances and filled on the first SessionCertificate call.
        /// </summary>
        static X509Certificate2 sSessionCert = null;
		
		/// <summary>
		/// Auto-reset, so each Set releases exactly one WaitOne: the handshake wait in
		/// InitializeSecurityOnStream.
		/// </summary>
		EventWaitHandle authorizationLock = new EventWaitHandle (false, EventResetMode.AutoReset);
        #region OP_MICROSOFT_BIG_SSLV3_BUFFER workaround
        
        // The sCertPurgatoryLock is held while the AuthRoot certificates have been removed from
        // the store.
        
        static EventWaitHandle sCertPurgatoryLock = new EventWaitHandle (true, EventResetMode.AutoReset, 
                                                                        kCROverflowWorkaroundLock);
        /// <summary>
        /// Set only after this instance has taken sCertPurgatoryLock; revert tests it without
        /// waiting, so only the instance holding the global handle restores the stores and releases
        /// that handle.
        /// </summary>
        EventWaitHandle certPurgatoryLock = new EventWaitHandle (false, EventResetMode.AutoReset);
        
        // Store these certs globally (in the same application instance).
        // The user list holds only certificates that are not in the machine AuthRoot store.
        
        static X509Certificate2[] sMachineCerts = null;
        /// <summary>
        /// Both snapshots are written only by _CheckWorkaroundRequired and reused by every later
        /// enable and revert.
        /// </summary>
        static X509Certificate2[] sJustUserCerts = null;
        
        /// <summary>
        /// Static, so the registry check and store scan happen at most once per process.
        /// </summary>
        static bool __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_checked = false;
        static bool __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = false;
        
		/// <summary>
		/// A registry value of 1 forces the workaround without scanning. Otherwise both AuthRoot
		/// stores are snapshotted, user certificates also present in the machine snapshot are
		/// dropped, and the summed issuer-name lengths are compared with the threshold.
		/// </summary>
		void _CheckWorkaroundRequired ()
		{
			if (__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_checked)
				return;
			
			// Marked before any work, so an exception later in this method is not retried on the
			// next handshake.
			__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_checked = true;
			
			// Check the registry for a setting that forces the workaround on
			Microsoft.Win32.RegistryKey bsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey ("Software\\Apple Inc.\\Migration Assistant");
			object workaroundSetting = (bsKey != null) ? bsKey.GetValue ("SSLOverflowWorkaroundEnabled") : null;
			if (bsKey != null)
				bsKey.Close ();
			
			// SSLOverflowWorkaroundEnabled = 1 to Enable; otherwise Check
			if ((workaroundSetting as int?) == 1)
			{
				__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = true;
				return;
			}
			
			X509Store machineStore = new X509Store (StoreName.AuthRoot, StoreLocation.LocalMachine);
			machineStore.Open (OpenFlags.ReadOnly);
			
			if (machineStore.Certificates != null)
			{
				sMachineCerts = new X509Certificate2[machineStore.Certificates.Count];
				machineStore.Certificates.CopyTo (sMachineCerts, 0);
			}
			
			X509Store userStore = new X509Store (StoreName.AuthRoot, StoreLocation.CurrentUser);
			userStore.Open (OpenFlags.ReadOnly);
			
			if (userStore.Certificates != null)
			{
				sJustUserCerts = new X509Certificate2[userStore.Certificates.Count];
				userStore.Certificates.CopyTo (sJustUserCerts, 0);
			}
			
			if (sMachineCerts != null && sJustUserCerts != null)
			{
				X509Certificate2Collection collMachineCerts = new X509Certificate2Collection (sMachineCerts);
				X509Certificate2Collection collUserCerts = new X509Certificate2Collection (sJustUserCerts);
				
				// Dropping machine duplicates means a certificate visible in both stores is
				// counted, removed and re-added only once.
				collUserCerts.RemoveRange (collMachineCerts);
				
				X509Certificate2[] reducedUserCerts = new X509Certificate2[collUserCerts.Count];
				collUserCerts.CopyTo (reducedUserCerts, 0);
				
				sJustUserCerts = reducedUserCerts;
			}
			
			int machineCertCount = 0;
			int userCertCount = 0;
			int machineIssuerLength = 0, userIssuerLength = 0;
			int estimatedIssuerLength = 0;
		
			if (sMachineCerts != null)
			{
				machineCertCount = sMachineCerts.Length;
				
				foreach (X509Certificate2 cert in sMachineCerts)
					machineIssuerLength += cert.IssuerName.RawData.Length;
			}
			
			if (sJustUserCerts != null)
			{
				userCertCount = sJustUserCerts.Length;
				
				foreach (X509Certificate2 cert in sJustUserCerts)
					userIssuerLength += cert.IssuerName.RawData.Length;
			}
			
			// Example: 10000 machine bytes plus 5000 user bytes give 15000, which exceeds 14384
			// and enables the workaround.
			estimatedIssuerLength = machineIssuerLength + userIssuerLength;
			SMLogging.Log ("Estimated certificate request to {0} ({1}/{2}) for {3} ({4}/{5}) certs",
			               estimatedIssuerLength, machineIssuerLength, userIssuerLength,
			               machineCertCount + userCertCount, machineCertCount, userCertCount);
			
			if (estimatedIssuerLength > kEstimatedMinimumOpMicrosoftBigSSLV3Threshold)
			{
				SMLogging.Log ("SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER workaround enabled");
				__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = true;
			}
			
			machineStore.Close ();
			userStore.Close ();
		}

		/// <summary>
		/// Takes the named global handle first, so only one holder at a time has the certificates
		/// out of the stores; the handle stays taken until a revert restores them.
		/// </summary>
		void __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_enable ()
        {
			if (!__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled)
				return;
			
            // Waits, with no timeout, while any holder of the same named handle still has the
            // certificates removed.
            sCertPurgatoryLock.WaitOne ();

			if (sMachineCerts != null)
			{
				// Failures are logged and ignored for each store, so the handshake goes ahead
				// either way.
				try
				{
					X509Store store = new X509Store (StoreName.AuthRoot, StoreLocation.LocalMachine);
					
					store.Open (OpenFlags.MaxAllowed);
					
					foreach (X509Certificate2 cert in sMachineCerts)
						store.Remove (cert);
					
					SMLogging.Log ("{0} Machine\\AuthRoot certs now in holding", sMachineCerts.Length);
					
					store.Close ();
				}
				catch (Exception e)
				{
					SMLogging.Log (" Failed to apply machine cert workaround: {0}", e);
				}
			}
			
			if (sJustUserCerts != null)
			{
				try
				{
					X509Store store = new X509Store (StoreName.AuthRoot, StoreLocation.CurrentUser);
					
					store.Open (OpenFlags.MaxAllowed);
					
					foreach (X509Certificate2 cert in sJustUserCerts)
						store.Remove (cert);
					
					SMLogging.Log ("{0} User\\AuthRoot certs now in holding", sJustUserCerts.Length);
					
					store.Close ();
				}
				catch (Exception e)
				{
					SMLogging.Log ("Failed to apply user cert workaround: {0}", e);
				}
			}
			
			// Marks this instance as holder of the global handle, so its revert restores the
			// stores; it is set even if removal failed.
			certPurgatoryLock.Set ();
        }

		/// <summary>
		/// andDisable true turns the workaround off for the whole process. The zero-timeout WaitOne
		/// consumes the per-instance signal, so a second revert does nothing, and an instance that
		/// never ran enable leaves the stores and the global handle alone.
		/// </summary>
		void __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_revert (bool andDisable)
        {
			if (!__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled)
				return;
			
			if (andDisable)
				__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = false;
			
			if (certPurgatoryLock.WaitOne (0, false))
			{
				if (sMachineCerts != null)
				{
					try
					{
						X509Store store = new X509Store (StoreName.AuthRoot, StoreLocation.LocalMachine);
						
						store.Open (OpenFlags.MaxAllowed);
						
						foreach (X509Certificate2 cert in sMachineCerts)
						{
							// Adds back from the earlier snapshot, so certificates added to the
							// store after that snapshot were never removed and are unaffected.
							store.Add (cert);
						}
						
						store.Close ();
						
						SMLogging.Log ("{0} Machine\\AuthRoot certs replaced", sMachineCerts.Length);
					}
					catch (Exception e)
					{
						SMLogging.Log ("Failed to revert machine cert workaround: {0}", e);
					}
				}
				
				if (sJustUserCerts != null)
				{
					try
					{
						X509Store store = new X509Store (StoreName.AuthRoot, StoreLocation.CurrentUser);
						
						store.Open (OpenFlags.MaxAllowed);
						
						foreach (X509Certificate2 cert in sJustUserCerts)
						{
							store.Add (cert);
						}
						
						store.Close ();
						
						SMLogging.Log ("{0} User\\AuthRoot certs replaced", sJustUserCerts.Length);
					}
					catch (Exception e)
					{
						SMLogging.Log ("Failed to revert machine cert workaround: {0}", e);
					}
				}
				
				// Release the global certificate lock
				
				sCertPurgatoryLock.Set ();
			}
        }
		
		/// <summary>
		/// Restores the stores if this instance still holds them and disables the workaround for
		/// every later handshake in the process.
		/// </summary>
		public void _JoinOnBigSSLV3BufferReversion ()
		{
			// Indicate that the workaround is fully disabled.
			
			__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_revert (true);
		}
		
		#endregion
        
        #endregion
	}
}
