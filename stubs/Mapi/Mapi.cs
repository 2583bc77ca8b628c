// Stand-in for MAPI, the message-store subsystem that GalteLor reads and that can't be had
// here: an in-memory message store loaded from an XML file (see sample-store.xml), reached through
// MAPI's C structures and objects. The objects are unmanaged structs whose methods keep MAPI's
// names and its HRESULT, out-pointer style; only what GalteLor calls is here, plus
// MAPI.OpenStoreFile, which opens a store file for the caller.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace GalteLor
{
	[StructLayout( LayoutKind.Sequential )]
	public unsafe struct _SBinary
	{
		public uint cb;
		public byte* lpb;
	}

	/// <summary>
	/// The union holds only these members, while MAPI's also has floating-point, FILETIME and
	/// multi-valued members; a PT_SYSTIME value is therefore written through li here rather than a
	/// FILETIME field.
	/// </summary>
	[StructLayout( LayoutKind.Explicit )]
	public unsafe struct __UPV
	{
		[FieldOffset( 0 )] public short i;
		[FieldOffset( 0 )] public int l;
		[FieldOffset( 0 )] public ushort b;
		[FieldOffset( 0 )] public long li;
		[FieldOffset( 0 )] public sbyte* lpszA;
		[FieldOffset( 0 )] public char* lpszW;
		[FieldOffset( 0 )] public _SBinary bin;
		[FieldOffset( 0 )] public int err;
	}

	[StructLayout( LayoutKind.Sequential )]
	public struct _SPropValue
	{
		public uint ulPropTag;
		public uint dwAlignPad;
		public __UPV Value;
	}

	[StructLayout( LayoutKind.Sequential )]
	public unsafe struct _SRow
	{
		public uint ulAdrEntryPad;
		public uint cValues;
		public _SPropValue* lpProps;
	}

	/// <summary>cRows rows follow from aRow on.</summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct _SRowSet
	{
		public uint cRows;
		public _SRow aRow;
	}

	/// <summary>cValues tags follow from aulPropTag on.</summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct _SPropTagArray
	{
		public uint cValues;
		public uint aulPropTag;
	}

	public unsafe struct IUnknown
	{
		private IntPtr handle;
		public uint AddRef() => MapiHandle.Of( handle ).AddRef();
		public uint Release() => MapiHandle.Of( handle ).Release();
	}

	public unsafe struct IMsgStore
	{
		private IntPtr handle;
		/// <summary>
		/// ulFlags is ignored, so string properties come back with whatever type the store file
		/// tagged them with. In MAPI, a null tag array without the MAPI_UNICODE flag gives string
		/// properties as PT_STRING8.
		/// </summary>
		public int GetProps( _SPropTagArray* lpPropTagArray, uint ulFlags, uint* lpcValues, _SPropValue** lppPropArray ) => MapiHandle.Of( handle ).node.GetProps( lpPropTagArray, lpcValues, lppPropArray );
		public int OpenEntry( uint cbEntryID, byte* lpEntryID, Guid* lpInterface, uint ulFlags, uint* lpulObjType, IUnknown** lppUnk ) => MapiHandle.Of( handle ).node.OpenEntry( cbEntryID, lpEntryID, lpulObjType, lppUnk );
		public uint Release() => MapiHandle.Of( handle ).Release();
	}

	public unsafe struct IMAPIFolder
	{
		private IntPtr handle;
		/// <summary>
		/// ulFlags is ignored, so CONVENIENT_DEPTH still gives only the direct subfolders here,
		/// unlike MAPI, which then lists the whole subtree.
		/// </summary>
		public int GetHierarchyTable( uint ulFlags, IMAPITable** lppTable ) => MapiHandle.Of( handle ).node.OpenTable( n => n.folders, lppTable );
		/// <summary>
		/// MAPI_ASSOCIATED in ulFlags is ignored, so this always lists the normal messages, where
		/// MAPI would list the folder's associated contents.
		/// </summary>
		public int GetContentsTable( uint ulFlags, IMAPITable** lppTable ) => MapiHandle.Of( handle ).node.OpenTable( n => n.messages, lppTable );
		public int OpenEntry( uint cbEntryID, byte* lpEntryID, Guid* lpInterface, uint ulFlags, uint* lpulObjType, IUnknown** lppUnk ) => MapiHandle.Of( handle ).node.OpenEntry( cbEntryID, lpEntryID, lpulObjType, lppUnk );
		public uint Release() => MapiHandle.Of( handle ).Release();
	}

	public unsafe struct IMessage
	{
		private IntPtr handle;
		public int GetProps( _SPropTagArray* lpPropTagArray, uint ulFlags, uint* lpcValues, _SPropValue** lppPropArray ) => MapiHandle.Of( handle ).node.GetProps( lpPropTagArray, lpcValues, lppPropArray );
		public int GetRecipientTable( uint ulFlags, IMAPITable** lppTable ) => MapiHandle.Of( handle ).node.OpenTable( n => n.recipients, lppTable );
		public int GetAttachmentTable( uint ulFlags, IMAPITable** lppTable ) => MapiHandle.Of( handle ).node.OpenTable( n => n.attachments, lppTable );

		/// <summary>The attachment whose PR_ATTACH_NUM is ulAttachmentNum.</summary>
		public int OpenAttach( uint ulAttachmentNum, Guid* lpInterface, uint ulFlags, IAttach** lppAttach )
		{
			MapiNode attachment = MapiHandle.Of( handle ).node.attachments.Find( a => a.props.Exists( p => p.Key == MAPI.PR_ATTACH_NUM && (int)p.Value == ulAttachmentNum ) );
			*lppAttach = ( attachment == null ) ? null : (IAttach*)MapiHandle.Open( attachment, null );
			return ( attachment == null ) ? unchecked( (int)MAPI.MAPI_E_NOT_FOUND ) : MAPI.S_OK;
		}

		public uint Release() => MapiHandle.Of( handle ).Release();
	}

	public unsafe struct IAttach
	{
		private IntPtr handle;

		/// <summary>A binary property as a stream to read (lpiid IID_IStream).</summary>
		public int OpenProperty( uint ulPropTag, Guid* lpiid, uint ulInterfaceOptions, uint ulFlags, IUnknown** lppUnk )
		{
			List<KeyValuePair<uint, object>> props = MapiHandle.Of( handle ).node.props;
			int found = props.FindIndex( p => p.Key == ulPropTag && p.Value is byte[] );
			*lppUnk = ( found < 0 ) ? null : MapiHandle.Open( null, null, (byte[])props[ found ].Value );
			return ( found < 0 ) ? unchecked( (int)MAPI.MAPI_E_NOT_FOUND ) : MAPI.S_OK;
		}

		public uint Release() => MapiHandle.Of( handle ).Release();
	}

	/// <summary>A property's bytes, read from the start; cursor is the read position.</summary>
	public unsafe struct IStream
	{
		private IntPtr handle;

		public int Read( void* pv, uint cb, uint* pcbRead )
		{
			MapiHandle stream = MapiHandle.Of( handle );
			int count = (int)Math.Min( cb, (uint)( stream.data.Length - stream.cursor ) );
			Marshal.Copy( stream.data, stream.cursor, (IntPtr)pv, count );
			stream.cursor += count;
			*pcbRead = (uint)count;
			return MAPI.S_OK;
		}

		public uint Release() => MapiHandle.Of( handle ).Release();
	}

	public unsafe struct IMAPITable
	{
		private const uint BOOKMARK_BEGINNING = 0, BOOKMARK_CURRENT = 1;
		private IntPtr handle;
		public uint AddRef() => MapiHandle.Of( handle ).AddRef();
		public uint Release() => MapiHandle.Of( handle ).Release();

		/// <summary>
		/// ulFlags is ignored, so TBL_NOADVANCE still moves the cursor, and a negative lRowCount
		/// yields no rows, where MAPI reads backward from the cursor. Each row carries all of the
		/// object's properties rather than a chosen column set.
		/// </summary>
		public int QueryRows( int lRowCount, uint ulFlags, _SRowSet** lppRows )
		{
			MapiHandle table = MapiHandle.Of( handle );
			int count = Math.Max( 0, Math.Min( lRowCount, table.rows.Count - table.cursor ) );
			_SRowSet* rows = (_SRowSet*)MAPI.Allocate( sizeof( _SRowSet ) + Math.Max( 0, count - 1 ) * sizeof( _SRow ), IntPtr.Zero );
			rows->cRows = (uint)count;
			for ( int i = 0; i < count; ++i )
			{
				MapiNode node = table.rows[ table.cursor++ ];
				_SRow* row = &( &rows->aRow )[ i ];
				row->ulAdrEntryPad = 0;
				row->cValues = (uint)node.props.Count;
				row->lpProps = MAPI.ToNative( node.props );
			}
			*lppRows = rows;
			return MAPI.S_OK;
		}

		public int SeekRow( uint bkOrigin, int lRowCount, int* lplRowsSought )
		{
			MapiHandle table = MapiHandle.Of( handle );
			// Only BOOKMARK_BEGINNING and BOOKMARK_CURRENT are told apart. Any other value,
			// including a bookmark MAPI would seek from, starts at the end of the table.
			int origin = ( bkOrigin == BOOKMARK_BEGINNING ) ? 0 : ( bkOrigin == BOOKMARK_CURRENT ) ? table.cursor : table.rows.Count;
			table.cursor = Math.Max( 0, Math.Min( table.rows.Count, origin + lRowCount ) );
			if ( lplRowsSought != null )
				*lplRowsSought = table.cursor - origin;
			return MAPI.S_OK;
		}
	}

	/// <summary>
	/// One open object: its reference count and what it stands for, a node of the store, a table
	/// of nodes or a stream of bytes, with its cursor. The unmanaged struct holds only this object's
	/// GCHandle.
	/// </summary>
	internal sealed class MapiHandle
	{
		private static readonly object sLock = new object();
		private int refs = 1;
		private GCHandle self;
		private IntPtr native;
		internal MapiNode node;
		internal List<MapiNode> rows;
		internal byte[] data;
		internal int cursor;

		internal static unsafe IUnknown* Open( MapiNode node, List<MapiNode> rows, byte[] data = null )
		{
			MapiHandle h = new MapiHandle { node = node, rows = rows, data = data };
			h.self = GCHandle.Alloc( h );
			h.native = Marshal.AllocHGlobal( IntPtr.Size );
			Marshal.WriteIntPtr( h.native, GCHandle.ToIntPtr( h.self ) );
			return (IUnknown*)h.native;
		}

		internal static MapiHandle Of( IntPtr handle ) => (MapiHandle)GCHandle.FromIntPtr( handle ).Target;

		internal uint AddRef()
		{
			lock ( sLock )
				return (uint)++refs;
		}

		internal uint Release()
		{
			lock ( sLock )
			{
				if ( --refs == 0 )
				{
					self.Free();
					Marshal.FreeHGlobal( native );
				}
				return (uint)refs;
			}
		}
	}

	/// <summary>
	/// A store, folder, message, recipient or attachment of the in-memory store, with its properties.
	/// </summary>
	internal sealed class MapiNode
	{
		internal uint objType;
		internal MapiNode store;
		internal MapiNode rootFolder;
		internal Dictionary<string, MapiNode> byEntryId;
		internal readonly List<KeyValuePair<uint, object>> props = new List<KeyValuePair<uint, object>>();
		internal readonly List<MapiNode> folders = new List<MapiNode>();
		internal readonly List<MapiNode> messages = new List<MapiNode>();
		internal readonly List<MapiNode> recipients = new List<MapiNode>();
		internal readonly List<MapiNode> attachments = new List<MapiNode>();

		/// <summary>
		/// All properties without a tag array; with one, each asked for, or an error value
		/// (MAPI_E_NOT_FOUND) where the object has none.
		/// </summary>
		internal unsafe int GetProps( _SPropTagArray* tags, uint* count, _SPropValue** values )
		{
			List<KeyValuePair<uint, object>> list = props;
			if ( tags != null )
			{
				list = new List<KeyValuePair<uint, object>>();
				for ( uint i = 0; i < tags->cValues; ++i )
				{
					uint tag = ( &tags->aulPropTag )[ i ];
					int found = props.FindIndex( p => p.Key == tag );
					list.Add( found >= 0 ? props[ found ] : new KeyValuePair<uint, object>( ( tag & 0xFFFF0000 ) | MAPI.PT_ERROR, unchecked( (int)MAPI.MAPI_E_NOT_FOUND ) ) );
				}
			}
			*count = (uint)list.Count;
			*values = MAPI.ToNative( list );
			return list.Any( p => ( p.Key & 0xFFFF ) == MAPI.PT_ERROR ) ? MAPI.MAPI_W_ERRORS_RETURNED : MAPI.S_OK;
		}

		/// <summary>
		/// The object with this entry id anywhere in the store; without one, the root folder.
		/// </summary>
		internal unsafe int OpenEntry( uint cb, byte* entryId, uint* objTypeOut, IUnknown** obj )
		{
			MapiNode target = store.rootFolder;
			if ( cb != 0 && !store.byEntryId.TryGetValue( MAPI.Hex( entryId, cb ), out target ) )
			{
				*obj = null;
				return unchecked( (int)MAPI.MAPI_E_NOT_FOUND );
			}
			*objTypeOut = target.objType;
			*obj = MapiHandle.Open( target, null );
			return MAPI.S_OK;
		}

		internal unsafe int OpenTable( Func<MapiNode, List<MapiNode>> rows, IMAPITable** table )
		{
			*table = (IMAPITable*)MapiHandle.Open( null, rows( this ) );
			return MAPI.S_OK;
		}
	}

	public static unsafe class MAPI
	{
		internal const int S_OK = 0, MAPI_W_ERRORS_RETURNED = 0x00040380;
		internal const uint MAPI_E_NOT_FOUND = 0x8004010F, MAPI_E_CALL_FAILED = 0x80004005;
		internal const uint PT_I2 = 0x0002, PT_LONG = 0x0003, PT_ERROR = 0x000A, PT_BOOLEAN = 0x000B, PT_I8 = 0x0014,
			PT_STRING8 = 0x001E, PT_UNICODE = 0x001F, PT_SYSTIME = 0x0040, PT_BINARY = 0x0102;
		private const uint PR_ENTRYID = 0x0FFF0102, PR_DISPLAY_NAME_W = 0x3001001F;
		internal const uint PR_ATTACH_NUM = 0x0E210003;

		// MAPI's object types of the store file's elements
		private static readonly Dictionary<string, uint> sObjectTypes = new Dictionary<string, uint> { { "store", 1 }, { "folder", 3 }, { "message", 5 }, { "recipient", 6 }, { "attachment", 7 } };

		// each buffer handed out, with the blocks (strings, binary data) that hang from it
		private static readonly Dictionary<IntPtr, List<IntPtr>> sBuffers = new Dictionary<IntPtr, List<IntPtr>>();

		/// <summary>
		/// Loads a store from an XML file: &lt;store&gt; with &lt;folder&gt;s, which hold folders
		/// and &lt;message&gt;s, which hold &lt;recipient&gt;s and &lt;attachment&gt;s; each
		/// element's properties are &lt;prop tag="0x..."&gt;value&lt;/prop&gt; (an attachment's
		/// data is its PR_ATTACH_DATA_BIN, 0x37010102, in hex; its PR_ATTACH_NUM is its place), a
		/// name attribute is its display name, and an entryid attribute (hex) its entry id, else one
		/// is made.
		/// </summary>
		public static int OpenStoreFile( string path, IMsgStore** lppMDB )
		{
			try
			{
				MapiNode store = Load( XElement.Load( path ), null );
				*lppMDB = (IMsgStore*)MapiHandle.Open( store, null );
				return S_OK;
			}
			catch ( Exception e )
			{
				Console.Error.WriteLine( "OpenStoreFile {0}: {1}", path, e.Message );
				*lppMDB = null;
				return unchecked( (int)MAPI_E_CALL_FAILED );
			}
		}

		private static MapiNode Load( XElement element, MapiNode store )
		{
			MapiNode node = new MapiNode();
			node.objType = sObjectTypes[ element.Name.LocalName ];
			node.store = store ?? node;
			if ( store == null )
			{
				node.byEntryId = new Dictionary<string, MapiNode>();
				node.rootFolder = new MapiNode { objType = 3, store = node };
				AddEntryId( node.rootFolder, null );
			}
			if ( element.Attribute( "name" ) != null )
				node.props.Add( new KeyValuePair<uint, object>( PR_DISPLAY_NAME_W, element.Attribute( "name" ).Value ) );
			foreach ( XElement prop in element.Elements( "prop" ) )
			{
				uint tag = (uint)Number( prop.Attribute( "tag" ).Value );
				node.props.Add( new KeyValuePair<uint, object>( tag, Value( tag, prop.Value ) ) );
			}
			if ( node.objType < 6 )
				AddEntryId( node, (string)element.Attribute( "entryid" ) );

			MapiNode parent = node.rootFolder ?? node;
			foreach ( XElement child in element.Elements().Where( e => e.Name.LocalName != "prop" ) )
			{
				MapiNode loaded = Load( child, node.store );
				// an attachment is numbered by its place in the message
				if ( loaded.objType == 7 )
					loaded.props.Add( new KeyValuePair<uint, object>( PR_ATTACH_NUM, parent.attachments.Count ) );
				( loaded.objType == 3 ? parent.folders : loaded.objType == 5 ? parent.messages : loaded.objType == 6 ? parent.recipients : parent.attachments ).Add( loaded );
			}
			return node;
		}

		private static void AddEntryId( MapiNode node, string hex )
		{
			byte[] id = ( hex != null ) ? (byte[])Value( PR_ENTRYID, hex ) : Guid.NewGuid().ToByteArray();
			node.props.Add( new KeyValuePair<uint, object>( PR_ENTRYID, id ) );
			fixed ( byte* p = id )
				node.store.byEntryId[ Hex( p, (uint)id.Length ) ] = node;
		}

		private static long Number( string text )
		{
			text = text.Trim();
			return text.StartsWith( "0x" ) ? Convert.ToInt64( text.Substring( 2 ), 16 ) : long.Parse( text, CultureInfo.InvariantCulture );
		}

		private static object Value( uint tag, string text )
		{
			switch ( tag & 0xFFFF )
			{
				case PT_I2: return unchecked( (short)Number( text ) );
				case PT_LONG:
				case PT_ERROR: return unchecked( (int)Number( text ) );
				case PT_BOOLEAN: return text.Trim() == "true" || text.Trim() == "1";
				case PT_I8: return Number( text );
				case PT_SYSTIME: return DateTime.Parse( text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal ).ToFileTimeUtc();
				case PT_BINARY:
					string hex = new string( text.Where( Uri.IsHexDigit ).ToArray() );
					return Enumerable.Range( 0, hex.Length / 2 ).Select( i => Convert.ToByte( hex.Substring( i * 2, 2 ), 16 ) ).ToArray();
				default: return text;
			}
		}

		internal static string Hex( byte* bytes, uint count )
		{
			byte[] copy = new byte[ count ];
			Marshal.Copy( (IntPtr)bytes, copy, 0, (int)count );
			return BitConverter.ToString( copy );
		}

		internal static IntPtr Allocate( int size, IntPtr parent )
		{
			IntPtr block = Marshal.AllocHGlobal( size );
			lock ( sBuffers )
			{
				if ( parent == IntPtr.Zero )
					sBuffers[ block ] = new List<IntPtr>();
				else
					sBuffers[ parent ].Add( block );
			}
			return block;
		}

		internal static _SPropValue* ToNative( List<KeyValuePair<uint, object>> list )
		{
			_SPropValue* values = (_SPropValue*)Allocate( Math.Max( 1, list.Count ) * sizeof( _SPropValue ), IntPtr.Zero );
			for ( int i = 0; i < list.Count; ++i )
			{
				_SPropValue* v = &values[ i ];
				*v = default( _SPropValue );
				v->ulPropTag = list[ i ].Key;
				object value = list[ i ].Value;
				switch ( list[ i ].Key & 0xFFFF )
				{
					case PT_I2: v->Value.i = (short)value; break;
					case PT_LONG: v->Value.l = (int)value; break;
					case PT_ERROR: v->Value.err = (int)value; break;
					case PT_BOOLEAN: v->Value.b = (ushort)( (bool)value ? 1 : 0 ); break;
					case PT_I8:
					case PT_SYSTIME: v->Value.li = (long)value; break;
					case PT_BINARY:
						byte[] bytes = (byte[])value;
						v->Value.bin.cb = (uint)bytes.Length;
						v->Value.bin.lpb = (byte*)Allocate( Math.Max( 1, bytes.Length ), (IntPtr)values );
						Marshal.Copy( bytes, 0, (IntPtr)v->Value.bin.lpb, bytes.Length );
						break;
					case PT_STRING8:
					case PT_UNICODE:
						byte[] text = ( ( list[ i ].Key & 0xFFFF ) == PT_UNICODE ? System.Text.Encoding.Unicode : System.Text.Encoding.Default ).GetBytes( (string)value + "\0" );
						IntPtr p = Allocate( text.Length, (IntPtr)values );
						Marshal.Copy( text, 0, p, text.Length );
						v->Value.lpszW = (char*)p;
						break;
				}
			}
			return values;
		}

		public static int MAPIFreeBuffer( void* lpBuffer )
		{
			List<IntPtr> more;
			lock ( sBuffers )
			{
				if ( !sBuffers.TryGetValue( (IntPtr)lpBuffer, out more ) )
					return unchecked( (int)MAPI_E_CALL_FAILED );
				sBuffers.Remove( (IntPtr)lpBuffer );
			}
			more.ForEach( Marshal.FreeHGlobal );
			Marshal.FreeHGlobal( (IntPtr)lpBuffer );
			return S_OK;
		}

		public static void FreeProws( _SRowSet* lpRows )
		{
			for ( uint i = 0; i < lpRows->cRows; ++i )
				MAPIFreeBuffer( ( &lpRows->aRow )[ i ].lpProps );
			MAPIFreeBuffer( lpRows );
		}
	}
}
