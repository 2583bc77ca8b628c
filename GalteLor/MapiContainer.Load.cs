/*
 * Loads one MAPI container on demand and tears it down again. LoadEntry opens a root object: for a
 * message store it first reads the store's properties and then opens the store's root folder,
 * otherwise it takes its own object with an added reference. It keeps that root in childRoot,
 * opens the root's hierarchy and contents tables, and builds a child MapiContainer for each
 * hierarchy row. ParseCTable reads msgContentsTable, which LoadEntry opens, so it needs a
 * successful LoadEntry first. ReleaseTablesAndChildren disposes the children, releases every table
 * and root reference, and clears the loaded flags so loading can start over.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GalteLor
{
	public partial class MapiContainer
	{
		private const uint BOOKMARK_BEGINNING = 0;

		/// <summary>
		/// Loads the name, the subfolders (opened from the hierarchy table, each with its row) and
		/// the contents table; for a message store first its properties, also kept by property id
		/// in msgStoreExtraProps, and its root folder, which holds the hierarchy.
		/// </summary>
		[return: MarshalAs( UnmanagedType.U1 )]
		public unsafe bool LoadEntry()
		{
			// isLoaded is set only at the very end, so a load that failed earlier runs again from
			// the start on the next call.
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
					// The key is the tag's upper half, the property id without its type; for
					// example, tag 0x3001001F is stored under 0x3001.
					this.msgStoreExtraProps[ props[ i ].ulPropTag >> 16 ] = prop;
					// A property the container already has is kept, so the store's value only
					// fills gaps.
					if ( !this.properties.ContainsKey( props[ i ].ulPropTag ) )
					{
						this.properties[ props[ i ].ulPropTag ] = prop;
					}
				}
				MAPI.MAPIFreeBuffer( props );

				// A zero-length, null entry ID asks the store for its root folder; that reference
				// is owned through childRoot and released in ReleaseTablesAndChildren.
				if ( this.msgDatabase->OpenEntry( 0, null, null, 0, &objType, &root ) < 0 )
				{
					return ( false );
				}
				this.childRootType = MapiRootObjectType.Folder;
			}
			else
			{
				root = this.mapiObject;
				// ReleaseTablesAndChildren releases childRoot on both paths, so this path takes
				// its own reference to match.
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
			// A row with no entry ID, or one that fails to open, is skipped; only a failure of the
			// table walk fails the load.
			bool listed = ForEachRow( hierarchy, row =>
			{
				MapiProperty entryId = new MapiRow( null, this.childRootType, row ).PropertyForKey( PR_ENTRYID );
				if ( entryId == null )
				{
					return;
				}
				byte[] id = (byte[])entryId.GetValue();
				uint subType;
				IUnknown* sub;
				// The ID array is pinned so the native OpenEntry reads memory that cannot move.
				fixed ( byte* lpb = id )
				{
					if ( folder->OpenEntry( (uint)id.Length, lpb, null, 0, &subType, &sub ) < 0 )
					{
						return;
					}
				}
				this.subcontainers.Add( new MapiContainer( sub, MapiRootObjectType.Folder, row ) );
				// The reference from OpenEntry is dropped as soon as the child has been built with
				// it.
				sub->Release();
			} );
			if ( !listed )
			{
				return ( false );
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
			// Rewinding lets a repeated call read every row again instead of continuing from where
			// the last walk stopped.
			if ( this.msgContentsTable->SeekRow( BOOKMARK_BEGINNING, 0, null ) < 0 )
			{
				return ( false );
			}
			return ( ForEachRow( this.msgContentsTable, row => this.rows.Add( new MapiRow( root, rootType, row ) ) ) );
		}

		/// <summary>
		/// Releases the tables and the children, subfolders and rows.
		/// </summary>
		protected unsafe void ReleaseTablesAndChildren()
		{
			// Children are disposed before the tables and the root they came from are released.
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
			// msgDatabase is the same pointer as mapiObject and took no reference of its own, so
			// it is only cleared.
			this.msgDatabase = null;
			this.isLoaded = false;
			this.rowsAreLoaded = false;
		}
	}
}
