using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GalteLor
{
	/// <summary>
	/// What kind of MAPI object a row's object is (MAPI's object type numbers).
	/// </summary>
	public enum MapiRootObjectType
	{
		MsgStore = 1,
		Folder = 3,
		Message = 5
	}

	public unsafe delegate void MapiRowHandler( _SRow* row );

	/// <summary>
	/// One row of a MAPI table: its property values, copied, keyed by full property tag, and the
	/// object it belongs to (held with a reference of its own).
	/// </summary>
	public unsafe class MapiRow : IDisposable
	{
		private const uint PR_ENTRYID = 0x0FFF0102;

		public Dictionary<uint, MapiProperty> properties;
		protected bool isLoaded;
		protected IUnknown* mapiObject;
		protected MapiRootObjectType rootObjectType;

		public MapiRow( IUnknown* obj, MapiRootObjectType rootType, _SRow* row )
		{
			this.properties = new Dictionary<uint, MapiProperty>();
			this.mapiObject = obj;
			this.rootObjectType = rootType;

			if ( row != null )
			{
				for ( uint i = 0; i < row->cValues; ++i )
				{
					this.properties[ row->lpProps[ i ].ulPropTag ] = new MapiProperty( &row->lpProps[ i ] );
				}
			}

			if ( obj != null )
			{
				obj->AddRef();
			}
		}

		~MapiRow()
		{
			Dispose( false );
		}

		public MapiProperty PropertyForKey( uint tag )
		{
			MapiProperty prop;
			return this.properties.TryGetValue( tag, out prop ) ? prop : null;
		}

		[return: MarshalAs( UnmanagedType.U1 )]
		public virtual bool IsContainer() => ( false );

		/// <summary>
		/// Hands each row of the table, from where it stands, to handle; false when a query fails.
		/// </summary>
		[return: MarshalAs( UnmanagedType.U1 )]
		protected static unsafe bool ForEachRow( IMAPITable* table, MapiRowHandler handle )
		{
			while ( true )
			{
				_SRowSet* rowSet;
				if ( table->QueryRows( 50, 0, &rowSet ) < 0 )
				{
					return ( false );
				}
				uint rowCount = rowSet->cRows;
				for ( uint i = 0; i < rowCount; ++i )
				{
					handle( &( &rowSet->aRow )[ i ] );
				}
				MAPI.FreeProws( rowSet );
				if ( rowCount == 0 )
				{
					return ( true );
				}
			}
		}

		/// <summary>
		/// The message a row of the parent folder's contents table stands for, opened by the row's
		/// entry id; null when it can't be.
		/// </summary>
		protected static unsafe IMessage* OpenMessage( MapiContainer parent, MapiRow row )
		{
			MapiProperty entryId = row.PropertyForKey( PR_ENTRYID );
			if ( entryId == null )
			{
				return ( null );
			}
			byte[] id = (byte[])entryId.GetValue();
			uint objType;
			IUnknown* obj;
			fixed ( byte* lpb = id )
			{
				if ( ( (IMAPIFolder*)parent.GetParentObject() )->OpenEntry( (uint)id.Length, lpb, null, 0, &objType, &obj ) < 0 )
				{
					return ( null );
				}
			}
			return ( (IMessage*)obj );
		}

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		protected virtual void Dispose( [MarshalAs( UnmanagedType.U1 )] bool disposing )
		{
			if ( this.mapiObject != null )
			{
				this.mapiObject->Release();
				this.mapiObject = null;
			}
		}
	}
}
