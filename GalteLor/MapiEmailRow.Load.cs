/*
 * Loads the parts of an email row that the EML writer reads. Message flags, message ID, entry ID
 * and date come from the row's own properties. The To line and the attachment list come from the
 * message object that LoadEmailContainer opens into lpMessageObj, and those loaders do nothing
 * when it is null. ReadAttachment streams one attachment through the fields lpOpenAttachment and
 * lpAttachmentStream, which CloseAttachment releases on every exit. Each Load method here returns
 * true even when its data is missing, and leaves its field unchanged, null or zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GalteLor
{
	/// <summary>
	/// One attachment of a message, from its row of the attachment table; only valid attachments
	/// (stored by value, so their data can be read) go into the EML.
	/// </summary>
	public struct msg_attachment_t
	{
		/// <summary>
		/// True only when the attachment has a number and its method is by value.
		/// </summary>
		public bool isValid;
		public string filename;
		public string mimeTag;
		/// <summary>
		/// PR_ATTACH_NUM, passed to OpenAttach; 0 when the row lacks it.
		/// </summary>
		public uint filenumber;
		public uint filesize;
		/// <summary>
		/// Kept without angle brackets; the EML writer adds them.
		/// </summary>
		public string contentID;
	}

	public partial class MapiEmailRow
	{
		/// <summary>
		/// A tag's high 16 bits are the property id and its low 16 bits the type: 0x001F is a
		/// Unicode string, 0x0102 binary, 0x0003 a 32-bit integer and 0x0040 a time.
		/// </summary>
		private const uint PR_ENTRYID = 0x0FFF0102;
		private const uint PR_MESSAGE_DELIVERY_TIME = 0x0E060040;
		private const uint PR_CLIENT_SUBMIT_TIME = 0x00390040;
		private const uint PR_MESSAGE_FLAGS = 0x0E070003;
		private const uint PR_INTERNET_MESSAGE_ID = 0x1035001F;
		private const uint PR_RECIPIENT_TYPE = 0x0C150003;
		private const uint PR_DISPLAY_NAME = 0x3001001F;
		private const uint PR_EMAIL_ADDRESS = 0x3003001F;
		private const uint PR_ATTACH_NUM = 0x0E210003;
		private const uint PR_ATTACH_SIZE = 0x0E200003;
		private const uint PR_ATTACH_METHOD = 0x37050003;
		private const uint PR_ATTACH_LONG_FILENAME = 0x3707001F;
		private const uint PR_ATTACH_FILENAME = 0x3704001F;
		private const uint PR_ATTACH_MIME_TAG = 0x370E001F;
		private const uint PR_ATTACH_CONTENT_ID = 0x3712001F;
		private const uint PR_ATTACH_DATA_BIN = 0x37010102;
		private const int MAPI_TO = 1;
		private const int ATTACH_BY_VALUE = 1;
		/// <summary>
		/// The standard COM IStream interface ID, so OpenProperty returns the binary property as a
		/// stream.
		/// </summary>
		private static readonly Guid IID_IStream = new Guid( "0000000C-0000-0000-C000-000000000046" );

		[return: MarshalAs( UnmanagedType.U1 )]
		private unsafe bool LoadEmailContainer( MapiContainer parent, MapiRow row )
		{
			// A null message is not a failure here; the later loaders test lpMessageObj and skip
			// their work.
			lpMessageObj = OpenMessage( parent, row );
			return true;
		}

		/// <summary>
		/// The To line from the recipient table's MAPI_TO recipients, each "Name &lt;address&gt;"
		/// (or the one of them it has), joined by commas; left null when there are none.
		/// </summary>
		[return: MarshalAs( UnmanagedType.U1 )]
		private unsafe bool LoadToFromRecipientTable()
		{
			IMAPITable* table;
			if ( lpMessageObj == null || lpMessageObj->GetRecipientTable( 0, &table ) < 0 )
			{
				return true;
			}
			List<string> recipients = new List<string>();
			ForEachRow( table, row =>
			{
				MapiRow recipient = new MapiRow( null, MapiRootObjectType.Message, row );
				MapiProperty type = recipient.PropertyForKey( PR_RECIPIENT_TYPE );
				string name = recipient.PropertyForKey( PR_DISPLAY_NAME )?.AsString();
				string address = recipient.PropertyForKey( PR_EMAIL_ADDRESS )?.AsString();
				// Cc and Bcc recipients are skipped, as are recipients with neither a name nor an
				// address.
				if ( type == null || type.AsInt() != MAPI_TO || ( name == null && address == null ) )
				{
					return;
				}
				// Name N and address A give "N <A>"; if the name equals the address, or only one
				// of them exists, that single value is used.
				recipients.Add( ( name != null && address != null && name != address ) ? name + " <" + address + ">" : address ?? name );
			} );
			// The table is released whatever the row walk returned; that result is ignored.
			table->Release();
			if ( recipients.Count > 0 )
			{
				// With no To recipients, any toField already set is kept.
				toField = string.Join( ", ", recipients );
			}
			return true;
		}

		[return: MarshalAs( UnmanagedType.U1 )]
		private bool LoadRecvDate()
		{
			// Delivery time is preferred and submit time is the fallback; with neither, dateField
			// is left as it was.
			MapiProperty prop = PropertyForKey( PR_MESSAGE_DELIVERY_TIME ) ?? PropertyForKey( PR_CLIENT_SUBMIT_TIME );
			if ( prop != null )
			{
				dateField = prop.AsString();
			}
			return true;
		}

		[return: MarshalAs( UnmanagedType.U1 )]
		private unsafe bool LoadAttachments()
		{
			IMAPITable* table;
			if ( !hasAttachments || lpMessageObj == null || lpMessageObj->GetAttachmentTable( 0, &table ) < 0 )
			{
				return true;
			}
			List<msg_attachment_t> attachments = new List<msg_attachment_t>();
			ForEachRow( table, row =>
			{
				MapiRow attachment = new MapiRow( null, MapiRootObjectType.Message, row );
				MapiProperty number = attachment.PropertyForKey( PR_ATTACH_NUM );
				MapiProperty method = attachment.PropertyForKey( PR_ATTACH_METHOD );
				msg_attachment_t attach = new msg_attachment_t();
				// Attachments that are not valid are still listed; the EML writer filters them
				// out.
				attach.isValid = number != null && method != null && method.AsInt() == ATTACH_BY_VALUE;
				// The name falls back from the long filename to the short filename to the display
				// name, and is null when none exists.
				attach.filename = ( attachment.PropertyForKey( PR_ATTACH_LONG_FILENAME ) ?? attachment.PropertyForKey( PR_ATTACH_FILENAME ) ?? attachment.PropertyForKey( PR_DISPLAY_NAME ) )?.AsString();
				attach.mimeTag = attachment.PropertyForKey( PR_ATTACH_MIME_TAG )?.AsString();
				attach.filenumber = number?.AsUInt() ?? 0;
				attach.filesize = attachment.PropertyForKey( PR_ATTACH_SIZE )?.AsUInt() ?? 0;
				attach.contentID = attachment.PropertyForKey( PR_ATTACH_CONTENT_ID )?.AsString();
				attachments.Add( attach );
			} );
			table->Release();
			attachmentList = attachments.ToArray();
			return true;
		}

		[return: MarshalAs( UnmanagedType.U1 )]
		private bool LoadMessageAttributes()
		{
			attributes = PropertyForKey( PR_MESSAGE_FLAGS )?.AsUInt() ?? 0;
			return true;
		}

		[return: MarshalAs( UnmanagedType.U1 )]
		private bool LoadMessageID()
		{
			messageID = PropertyForKey( PR_INTERNET_MESSAGE_ID )?.AsString();
			return true;
		}

		[return: MarshalAs( UnmanagedType.U1 )]
		private bool LoadRemoteID()
		{
			remoteID = PropertyForKey( PR_ENTRYID )?.AsString();
			return true;
		}

		[return: MarshalAs( UnmanagedType.U1 )]
		internal bool HasCompressedRTF()
		{
			return haveCompressedRTF;
		}

		/// <summary>
		/// The encoding of the message's code page, shared between rows; UTF-8 for a code page this
		/// machine doesn't know.
		/// </summary>
		internal Encoding GetBodyEncoding()
		{
			string key = bodyCodepageID.ToString();
			// sSharedEncodings is static and shared by all rows, so lookups and inserts happen
			// under its lock.
			lock ( sSharedEncodings )
			{
				Encoding encoding;
				if ( !sSharedEncodings.TryGetValue( key, out encoding ) )
				{
					try
					{
						// GetEncoding throws for a code page this runtime doesn't support; the
						// UTF-8 fallback is cached too, so the failing lookup happens only once
						// per code page.
						encoding = Encoding.GetEncoding( bodyCodepageID );
					}
					catch ( Exception )
					{
						encoding = Encoding.UTF8;
					}
					sSharedEncodings[ key ] = encoding;
				}
				return encoding;
			}
		}

		/// <summary>
		/// An attachment's data, read from its PR_ATTACH_DATA_BIN stream; empty when it can't be
		/// opened.
		/// </summary>
		internal unsafe byte[] ReadAttachment( msg_attachment_t attachment )
		{
			MemoryStream data = new MemoryStream();
			try
			{
				openAttachmentStruct = attachment;
				IAttach* attach;
				IUnknown* stream;
				Guid iid = IID_IStream;
				if ( lpMessageObj == null || lpMessageObj->OpenAttach( attachment.filenumber, null, 0, &attach ) < 0 )
				{
					// Failure paths return an empty array, and the finally block still releases
					// whatever was opened.
					return data.ToArray();
				}
				// Stored in fields so that CloseAttachment can release them on every exit,
				// including an exception.
				lpOpenAttachment = attach;
				if ( lpOpenAttachment->OpenProperty( PR_ATTACH_DATA_BIN, &iid, 0, 0, &stream ) < 0 )
				{
					return data.ToArray();
				}
				lpAttachmentStream = (IStream*)stream;
				byte[] buffer = new byte[ 65536 ];
				uint read;
				fixed ( byte* pv = buffer )
				{
					// Reading stops at a failing HRESULT or a zero-byte read, and the bytes read
					// so far are kept; for example, 150000 bytes arrive as 65536, 65536 and 18928.
					while ( lpAttachmentStream->Read( pv, (uint)buffer.Length, &read ) >= 0 && read > 0 )
					{
						data.Write( buffer, 0, (int)read );
					}
				}
				return data.ToArray();
			}
			finally
			{
				CloseAttachment();
			}
		}

		private unsafe void CloseAttachment()
		{
			if ( lpAttachmentStream != null )
			{
				lpAttachmentStream->Release();
				lpAttachmentStream = null;
			}
			if ( lpOpenAttachment != null )
			{
				lpOpenAttachment->Release();
				lpOpenAttachment = null;
			}
			// Resetting to default leaves isValid false.
			openAttachmentStruct = default( msg_attachment_t );
		}

		private unsafe void ReleaseMessage()
		{
			// The attachment is closed before the message it was opened from is released.
			CloseAttachment();
			if ( lpMessageObj != null )
			{
				lpMessageObj->Release();
				lpMessageObj = null;
			}
		}
	}
}
