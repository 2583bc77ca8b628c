using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

namespace GalteLor
{
	public partial class MapiEmailRow : MapiRow
	{
		/// <summary>
		/// Message's recipient fields, per RFC 2822/822.
		/// </summary>
		protected string toField;
		protected string fromField;
		protected string ccField;
		protected string bccField;
		protected string subjectField;

		/// <summary>
		/// Original arrival time
		/// </summary>
		protected string dateField;

		/// <summary>
		/// Unique Message IDs
		/// </summary>
		protected string messageID;
		protected string remoteID;

		/// <summary>
		/// Message's encoding
		/// </summary>
		protected int bodyCodepageID;

		/// <summary>
		/// Message Flags etc.
		/// </summary>
		protected uint attributes;

		/// <summary>
		/// We use these to help select how we output message parts
		/// </summary>
		protected bool hasAttachments;
		protected bool haveHTMLSection;
		protected bool haveRTFSection;
		protected bool haveCompressedRTF;
		protected bool havePlainTextSection;
		protected bool isMultipart;

		/// <summary>
		/// Array of attachment structs\n Used by both the sniffer and the client accessors
		/// </summary>
		protected msg_attachment_t[] attachmentList;

		/// <summary>
		/// EML file length includes boundaries and MIME tagging and body part conversion to RTF
		/// </summary>
		protected uint emlLength;
		protected bool emlSized;

		private static Dictionary<string, Encoding> sSharedEncodings = new Dictionary<string, Encoding>();
		private unsafe IMessage* lpMessageObj;

		private msg_attachment_t openAttachmentStruct;
		private unsafe IAttach* lpOpenAttachment;
		private unsafe IStream* lpAttachmentStream;
		public unsafe MapiEmailRow()
		: base(null, default(MapiRootObjectType), null)
		{
			try
			{
				// Initialize
				lpMessageObj = null;
				bodyCodepageID = Encoding.UTF8.CodePage;
				toField = null;
				fromField = null;
				ccField = null;
				bccField = null;
				subjectField = null;
				dateField = null;
				attachmentList = null;
				hasAttachments = false;
				haveHTMLSection = false;
				haveRTFSection = false;
				// Starts true and is only cleared by LoadMessageParts when RTF is present but
				// flagged uncompressed.
				haveCompressedRTF = true;
				havePlainTextSection = false;
				isMultipart = false;
				// 0xFFFFFFFF marks the EML length as not yet computed.
				emlLength = 0xFFFFFFFF;
			}
			catch
			{
				base.Dispose(true);
				throw;
			}
		}


		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// On explicit disposal, _Dispose runs and the base is always disposed in the finally;
			// on finalization, only ReleaseMessage runs before the base.
			if (disposing)
			{
				try
				{
					_Dispose();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				try
				{
					ReleaseMessage();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}
		private void _Dispose()
		{
			ReleaseMessage();
		}

		/// <summary>
		/// INITIALIZATION AND CLEANUP METHODS
		/// </summary>
		/// <returns>true on sucess</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool Init(MapiContainer parent, MapiRow row)
		{
			// PR_ENTRYID is requested from the source row before its property set is shared with
			// this row.
			row.PropertyForKey(PR_ENTRYID);

			// The base class clones the data row from the parent.
			this.properties = row.properties;
			this.isLoaded = true;

			// Order matters: the container must load before properties are read, and each step
			// short-circuits, so a failing step leaves later fields null. Only the subject, the
			// message class and the body-part checks can fail here; the other loaders always
			// return true.
			if (LoadEmailContainer(parent, row) && IsValidMessageType() && LoadMessageParts() && LoadToField() && LoadFromField() && LoadCCField() && LoadBCCField() && LoadSubjectField() && LoadRecvDate() && LoadAttachments())
			{
				// Only Additive properties - the data are loaded and final at this point.
				LoadMessageEncoding();
				LoadMessageAttributes();
				LoadMessageID();
				LoadRemoteID();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Return the length of the converted EML file this row represents
		/// </summary>
		/// <returns>file length in bytes</returns>
		public uint GetEMLLength()
		{
			// The converted length is computed once and cached; emlSized, not the 0xFFFFFFFF
			// sentinel in emlLength, decides whether the cache is valid.
			if (emlSized)
				return emlLength;

			emlLength = EMLStream._LengthForConvertedMessage(this);
			emlSized = true;


			return emlLength;
		}
		/// <summary>
		/// Return the struct that contains the message attachment metadata
		/// </summary>
		/// <returns>pointer to the list of attachment structs and the length of the list</returns>
		public msg_attachment_t[] GetAttachmentInfo()
		{
			return attachmentList;
		}

		public string GetToField()
		{
			return toField;
		}

		public string GetFromField()
		{
			return fromField;
		}

		public string GetCCField()
		{
			return ccField;
		}

		public string GetBCCField()
		{
			return bccField;
		}

		public string GetSubjectField()
		{
			return subjectField;
		}

		public string GetDateField()
		{
			return dateField;
		}

		public string GetMessageID()
		{
			return messageID;
		}

		public string GetRemoteID()
		{
			return remoteID;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool HasPlainText()
		{
			return havePlainTextSection;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool HasHTML()
		{
			return haveHTMLSection;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool HasRTF()
		{
			return haveRTFSection;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool HasAttachments()
		{
			return hasAttachments;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsMultipart()
		{
			return isMultipart;
		}

		public uint GetMessageAttributes()
		{
			return attributes;
		}

		/// <summary>
		/// All valid email message rows have one of these classes
		/// </summary>
		/// <returns></returns>
		[return: MarshalAs(UnmanagedType.U1)]
		private bool IsValidMessageType()
		{
			var msgClass = "IPM.Note";
			var msgClassProp = PropertyForKey(0x001A001Fu);
			// A row with no message class property is treated as IPM.Note; any other class,
			// including variants with a suffix, is rejected.
			if (msgClassProp != null)
			{
				msgClass = msgClassProp.AsString();
			}
			if (!msgClass.Equals("IPM.Note"))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Determine how we should treat the message contents\n i.e., Is it multipart altenative\n Mutlipart mixed\n With or without attachments
		/// </summary>
		/// <returns></returns>
		[return: MarshalAs(UnmanagedType.U1)]
		private bool LoadMessageParts()
		{
			var isMP = 0;
			var attProp = PropertyForKey(0x0E1B000Bu);
			var htmlProp = PropertyForKey(0x10130102u);
			var rtfProp = PropertyForKey(0x10090102u);
			var rtfCompressedProp = PropertyForKey(0x340D0003u);
			var plainTextProp = PropertyForKey(0x1000001Fu);
			if (htmlProp != null)
			{
				haveHTMLSection = true;
				isMP = 1;
			}
			if (rtfProp != null)
			{
				haveRTFSection = true;
				// A missing compressed-RTF property or one with bit 0x8000 set marks the RTF as
				// not compressed; the flag otherwise stays at its constructor default of true.
				if (rtfCompressedProp == null || (rtfCompressedProp.AsInt() & 0x8000) != 0)
					haveCompressedRTF = false;
				isMP += 1;
			}
			if (plainTextProp != null)
			{
				havePlainTextSection = true;
				isMP++;
			}
			if (attProp != null && attProp.AsBool())
			{
				hasAttachments = true;
				isMP++;
			}
			// A message with no body format and no attachments has nothing to export, so loading
			// fails.
			if (isMP == 0)
				return false;
			// Attachments add one to the count without adding a body format, so one body plus
			// attachments is still a single body, e.g. HTML + attachments gives 2 and stays
			// non-multipart, while HTML + plain text gives 2 and is multipart.
			if (isMP == 1 || hasAttachments && isMP == 2)
			{
				isMultipart = false;
			}
			else
			{
				isMultipart = true;
			}

			return (true);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool LoadToField()
		{
			var toProp = PropertyForKey(0x0E04001Fu);
			if (toProp == null)
				return LoadToFromRecipientTable();

			toField = toProp.AsString();
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool LoadFromField()
		{
			MapiProperty addressProp = PropertyForKey(0x0065001Fu);
			MapiProperty nameProp = PropertyForKey(0x0042001Fu);
			MapiProperty senderAddressProp = PropertyForKey(0x0C1F001Fu);
			// With a display name, the sender is "Name <address>", using property 0x0065001F first
			// and falling back to 0x0C1F001F; with neither address it is the name alone, and with
			// no sender property at all it stays null.
			if (nameProp != null)
			{
				if (addressProp != null)
					fromField = nameProp.AsString() + " <" + addressProp.AsString() + ">";
				else if (senderAddressProp != null)
					fromField = nameProp.AsString() + " <" + senderAddressProp.AsString() + ">";
				else
					fromField = nameProp.AsString();
			}
			else if (addressProp != null)
				fromField = addressProp.AsString();
			else if (senderAddressProp != null)
				fromField = senderAddressProp.AsString();
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool LoadCCField()
		{
			var ccProp = PropertyForKey(0x0E03001Fu);
			if (ccProp != null)
			{
				var strProp = ccProp.AsString();
				// An empty string leaves the field null rather than empty.
				if (!strProp.Equals(""))
					ccField = strProp;
			}
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool LoadBCCField()
		{
			var bccProp = PropertyForKey(0x0E02001Fu);
			if (bccProp != null)
			{
				var strProp = bccProp.AsString();
				if (!strProp.Equals(""))
					bccField = strProp;
			}
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool LoadSubjectField()
		{
			var subjectProp = PropertyForKey(0x0E1D001Fu);
			if (subjectProp == null)
			{
				// Without 0x0E1D001F the subject is built from 0x003D001F followed by 0x0037001F;
				// if either is absent the row fails to load.
				var prefixProp = PropertyForKey(0x003D001Fu);
				subjectProp = PropertyForKey(0x0037001Fu);
				if (prefixProp != null && subjectProp != null)
					subjectField = prefixProp.AsString() + subjectProp.AsString();
				else
					return false;
			}
			else
				subjectField = subjectProp.AsString();
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool LoadMessageEncoding()
		{
			var codepageProp = PropertyForKey(0x3FDE0003u);
			if (codepageProp == null)
			{
				// Without a codepage property, the body is assumed to be UTF-8.
				bodyCodepageID = Encoding.UTF8.CodePage;
				return true;
			}
			bodyCodepageID = codepageProp.AsInt();
			return true;

		}

		/// <summary>
		/// The struct is passed by value, so these assignments change only the local copy, not the
		/// caller's attachment.
		/// </summary>
		private void MakeVoidAttachment(msg_attachment_t attach)
		{
			attach.isValid = false;
			attach.filename = null;
			attach.mimeTag = null;
			attach.filenumber = 0;
			attach.filesize = 0;
			attach.contentID = null;
		}
	}
}
