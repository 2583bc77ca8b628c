using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GalteLor
{
	/// <summary>
	/// An email row rendered as an RFC 822/MIME message: the headers from the row's fields, one
	/// part per body (plain text and HTML in the message's code page, RTF decompressed), inside
	/// multipart/alternative when the row is multipart, and the attachments inside multipart/mixed.
	/// Every part is base64; the boundaries begin with "=_", which base64 never holds.
	/// </summary>
	internal static class EMLStream
	{
		private const uint PR_BODY = 0x1000001F;
		private const uint PR_HTML = 0x10130102;
		private const uint PR_RTF_COMPRESSED = 0x10090102;
		private const string MixedBoundary = "=_mixed_part";
		private const string AlternativeBoundary = "=_alternative_part";

		// [MS-OXRTFCP]: the dictionary's first bytes, before any compressed data
		private const string RtfPrebuffer = "{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\\colortbl\\red0\\green0\\blue0\r\n\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx";
		private const uint RtfUncompressed = 0x414C454D; // "MELA"

		public static uint _LengthForConvertedMessage( MapiEmailRow row )
		{
			using ( MemoryStream eml = new MemoryStream() )
			{
				Write( row, eml );
				return (uint)eml.Length;
			}
		}

		private static void Write( MapiEmailRow row, Stream eml )
		{
			Header( eml, "From", Addresses( row.GetFromField() ) );
			Header( eml, "To", Addresses( row.GetToField() ) );
			Header( eml, "Cc", Addresses( row.GetCCField() ) );
			Header( eml, "Bcc", Addresses( row.GetBCCField() ) );
			Header( eml, "Subject", EncodedWord( row.GetSubjectField() ) );
			Header( eml, "Date", row.GetDateField() );
			Header( eml, "Message-ID", row.GetMessageID() );
			Header( eml, "MIME-Version", "1.0" );

			Encoding encoding = row.GetBodyEncoding();
			string charset = "; charset=\"" + encoding.WebName + "\"";
			List<KeyValuePair<string, byte[]>> bodies = new List<KeyValuePair<string, byte[]>>();
			if ( row.HasPlainText() )
				bodies.Add( new KeyValuePair<string, byte[]>( "text/plain" + charset, encoding.GetBytes( row.PropertyForKey( PR_BODY ).AsString() ) ) );
			if ( row.HasRTF() )
			{
				byte[] rtf = (byte[])row.PropertyForKey( PR_RTF_COMPRESSED ).GetValue();
				bodies.Add( new KeyValuePair<string, byte[]>( "text/rtf", row.HasCompressedRTF() ? DecompressRtf( rtf ) : rtf ) );
			}
			if ( row.HasHTML() )
				bodies.Add( new KeyValuePair<string, byte[]>( "text/html" + charset, (byte[])row.PropertyForKey( PR_HTML ).GetValue() ) );

			if ( row.HasAttachments() )
			{
				List<Action> parts = new List<Action>();
				if ( bodies.Count > 0 )
					parts.Add( () => Bodies( row, eml, bodies ) );
				foreach ( msg_attachment_t attachment in ( row.GetAttachmentInfo() ?? new msg_attachment_t[ 0 ] ).Where( a => a.isValid ) )
				{
					parts.Add( () =>
					{
						string name = "\"" + EncodedWord( attachment.filename ?? "attachment" ) + "\"";
						Header( eml, "Content-Disposition", "attachment; filename=" + name );
						Header( eml, "Content-ID", attachment.contentID == null ? null : "<" + attachment.contentID + ">" );
						Part( eml, ( attachment.mimeTag ?? "application/octet-stream" ) + "; name=" + name, row.ReadAttachment( attachment ) );
					} );
				}
				Multipart( eml, "mixed", MixedBoundary, parts );
			}
			else
			{
				Bodies( row, eml, bodies );
			}
		}

		private static void Bodies( MapiEmailRow row, Stream eml, List<KeyValuePair<string, byte[]>> bodies )
		{
			if ( row.IsMultipart() )
				Multipart( eml, "alternative", AlternativeBoundary, bodies.Select( body => (Action)( () => Part( eml, body.Key, body.Value ) ) ) );
			else
				Part( eml, bodies[ 0 ].Key, bodies[ 0 ].Value );
		}

		/// <summary>A multipart's type header, a blank line, each part after its boundary, then the closing boundary.</summary>
		private static void Multipart( Stream eml, string subtype, string boundary, IEnumerable<Action> parts )
		{
			Header( eml, "Content-Type", "multipart/" + subtype + "; boundary=\"" + boundary + "\"" );
			Text( eml, "\r\n" );
			foreach ( Action part in parts )
			{
				Text( eml, "--" + boundary + "\r\n" );
				part();
			}
			Text( eml, "--" + boundary + "--\r\n" );
		}

		/// <summary>The part's type and encoding headers, a blank line, then its data in base64 lines.</summary>
		private static void Part( Stream eml, string contentType, byte[] data )
		{
			Header( eml, "Content-Type", contentType );
			Header( eml, "Content-Transfer-Encoding", "base64" );
			Text( eml, "\r\n" + Convert.ToBase64String( data, Base64FormattingOptions.InsertLineBreaks ) + "\r\n" );
		}

		private static void Header( Stream eml, string name, string value )
		{
			if ( value != null )
				Text( eml, name + ": " + value + "\r\n" );
		}

		private static void Text( Stream eml, string text )
		{
			byte[] bytes = Encoding.ASCII.GetBytes( text );
			eml.Write( bytes, 0, bytes.Length );
		}

		/// <summary>Text with other than ASCII as one RFC 2047 encoded word in UTF-8.</summary>
		private static string EncodedWord( string text )
		{
			return ( text == null || text.All( c => c < 0x80 ) ) ? text : "=?utf-8?B?" + Convert.ToBase64String( Encoding.UTF8.GetBytes( text ) ) + "?=";
		}

		/// <summary>An address line with each name (a run between separators) encoded on its own.</summary>
		private static string Addresses( string line )
		{
			return ( line == null ) ? null : Regex.Replace( line, @"[^,;<>\s](?:[^,;<>]*[^,;<>\s])?", m => EncodedWord( m.Value ) );
		}

		/// <summary>
		/// RTF from PR_RTF_COMPRESSED per [MS-OXRTFCP]: after the 16-byte header (sizes, type, CRC),
		/// uncompressed ("MELA") data follows as is; compressed data is runs of a control byte whose
		/// bits, low first, each mark a literal byte (0) or a 2-byte dictionary reference (1): a
		/// 12-bit offset into a 4096-byte ring that starts with the prebuffer, and a 4-bit length
		/// less 2. A reference to the write position ends the data.
		/// </summary>
		private static byte[] DecompressRtf( byte[] data )
		{
			if ( data.Length < 16 )
				return new byte[ 0 ];
			int end = (int)Math.Min( data.Length, 4L + BitConverter.ToUInt32( data, 0 ) );
			int rawSize = (int)Math.Min( data.Length - 16, BitConverter.ToUInt32( data, 4 ) );
			if ( BitConverter.ToUInt32( data, 8 ) == RtfUncompressed )
				return data.Skip( 16 ).Take( rawSize ).ToArray();

			byte[] dictionary = new byte[ 4096 ];
			int write = Encoding.ASCII.GetBytes( RtfPrebuffer, 0, RtfPrebuffer.Length, dictionary, 0 );
			MemoryStream output = new MemoryStream();
			int pos = 16;
			while ( pos < end )
			{
				int control = data[ pos++ ];
				for ( int bit = 0; bit < 8 && pos < end; ++bit )
				{
					if ( ( control & ( 1 << bit ) ) == 0 )
					{
						output.WriteByte( dictionary[ write ] = data[ pos++ ] );
						write = ( write + 1 ) % 4096;
						continue;
					}
					if ( pos + 1 >= end )
						return output.ToArray();
					int reference = ( data[ pos ] << 8 ) | data[ pos + 1 ];
					pos += 2;
					int offset = reference >> 4;
					if ( offset == write )
						return output.ToArray();
					for ( int i = 0; i < ( reference & 0xF ) + 2; ++i )
					{
						output.WriteByte( dictionary[ write ] = dictionary[ ( offset + i ) % 4096 ] );
						write = ( write + 1 ) % 4096;
					}
				}
			}
			return output.ToArray();
		}
	}
}
