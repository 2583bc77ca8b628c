using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GalteLor
{
	public partial class MapiContainer
	{
		private const uint BOOKMARK_BEGINNING = 0;
		private const int ROWS_PER_QUERY = 50;

		/// <summary>
		/// Loads the name, the subfolders (opened from the hierarchy table, each with its row) and
		/// the contents table; for a message store first its properties, also kept by property id
		/// in msgStoreExtraProps, and its root folder, which holds the hierarchy.
		/// </summary>
		[return: MarshalAs( UnmanagedType.U1 )]
		public unsafe bool LoadEntry()
		{
			if ( this.isLoaded )
			{
				return ( true );
			}

			uint objType;
			IUnknown* root;
			if ( this.rootObjectType == MapiRootObjectType.MsgStore )
			{
				this.msgDatabase = (IMsgStore*)this.mapiObject;

				uint count;
				_SPropValue* props;
				if ( this.msgDatabase->GetProps( null, 0, &count, &props ) < 0 )
				{
					return ( false );
				}
				this.msgStoreExtraProps = new Dictionary<uint, MapiProperty>();
				for ( uint i = 0; i < count; ++i )
				{
					MapiProperty prop = new MapiProperty( &props[ i ] );
					this.msgStoreExtraProps[ props[ i ].ulPropTag >> 16 ] = prop;
					if ( !this.properties.ContainsKey( props[ i ].ulPropTag ) )
					{
						this.properties[ props[ i ].ulPropTag ] = prop;
					}
				}
				MAPI.MAPIFreeBuffer( props );

				if ( this.msgDatabase->OpenEntry( 0, null, null, 0, &objType, &root ) < 0 )
				{
					return ( false );
				}
				this.childRootType = MapiRootObjectType.Folder;
			}
			else
			{
				root = this.mapiObject;
				root->AddRef();
				this.childRootType = this.rootObjectType;
			}
			this.childRoot = root;

			FillContainerName();

			IMAPIFolder* folder = (IMAPIFolder*)root;
			IMAPITable* hierarchy;
			IMAPITable* contents;
			if ( folder->GetHierarchyTable( 0, &hierarchy ) < 0 || folder->GetContentsTable( 0, &contents ) < 0 )
			{
				return ( false );
			}
			this.msgContainerTable = hierarchy;
			this.msgContentsTable = contents;

			this.subcontainers = new List<MapiContainer>();
			while ( true )
			{
				_SRowSet* rowSet;
				if ( hierarchy->QueryRows( ROWS_PER_QUERY, 0, &rowSet ) < 0 )
				{
					return ( false );
				}
				uint rowCount = rowSet->cRows;
				for ( uint i = 0; i < rowCount; ++i )
				{
					_SRow* row = &( &rowSet->aRow )[ i ];
					MapiProperty entryId = new MapiRow( null, this.childRootType, row ).PropertyForKey( PR_ENTRYID );
					if ( entryId == null )
					{
						continue;
					}
					byte[] id = (byte[])entryId.GetValue();
					IUnknown* sub;
					fixed ( byte* lpb = id )
					{
						if ( folder->OpenEntry( (uint)id.Length, lpb, null, 0, &objType, &sub ) < 0 )
						{
							continue;
						}
					}
					this.subcontainers.Add( new MapiContainer( sub, MapiRootObjectType.Folder, row ) );
					sub->Release();
				}
				MAPI.FreeProws( rowSet );
				if ( rowCount == 0 )
				{
					break;
				}
			}

			this.isLoaded = true;
			return ( true );
		}

		/// <summary>
		/// The contents table's rows, from its start, into rows.
		/// </summary>
		[return: MarshalAs( UnmanagedType.U1 )]
		protected unsafe bool ParseCTable( IUnknown* root, MapiRootObjectType rootType )
		{
			this.rows = new List<MapiRow>();
			if ( this.msgContentsTable->SeekRow( BOOKMARK_BEGINNING, 0, null ) < 0 )
			{
				return ( false );
			}
			while ( true )
			{
				_SRowSet* rowSet;
				if ( this.msgContentsTable->QueryRows( ROWS_PER_QUERY, 0, &rowSet ) < 0 )
				{
					return ( false );
				}
				uint rowCount = rowSet->cRows;
				for ( uint i = 0; i < rowCount; ++i )
				{
					this.rows.Add( new MapiRow( root, rootType, &( &rowSet->aRow )[ i ] ) );
				}
				MAPI.FreeProws( rowSet );
				if ( rowCount == 0 )
				{
					return ( true );
				}
			}
		}

		/// <summary>
		/// Releases the tables and the children, subfolders and rows.
		/// </summary>
		protected unsafe void aax()
		{
			if ( this.subcontainers != null )
			{
				this.subcontainers.ForEach( c => c.Dispose() );
				this.subcontainers = null;
			}
			if ( this.rows != null )
			{
				this.rows.ForEach( r => r.Dispose() );
				this.rows = null;
			}
			if ( this.msgContainerTable != null )
			{
				this.msgContainerTable->Release();
				this.msgContainerTable = null;
			}
			if ( this.msgContentsTable != null )
			{
				this.msgContentsTable->Release();
				this.msgContentsTable = null;
			}
			if ( this.childRoot != null )
			{
				this.childRoot->Release();
				this.childRoot = null;
			}
			this.msgDatabase = null;
			this.isLoaded = false;
			this.rowsAreLoaded = false;
		}
	}
}
