/*
 * Wraps a native MAPI container as a row that can also hold child containers and content rows,
 * loading both lazily. GetSubContainers and GetRows call LoadEntry when isLoaded is false; GetRows
 * then calls LoadRows, which parses the contents table once and sets rowsAreLoaded.
 * ContainerWithPath and SubcontainerWithEntryId search the loaded children by display name or by
 * entry ID bytes. MsgStorePropertyForKey checks the row's own properties first, then
 * msgStoreExtraProps. Disposal releases tables and children before the base row is released.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using SMUtilities;
namespace GalteLor
{
	public partial class MapiContainer : MapiRow
	{
		private const uint PR_DISPLAY_NAME = 0x3001001F;
		private const uint PR_DISPLAY_NAME_A = 0x3001001E;
		private const uint PR_ENTRYID = 0x0FFF0102;
		private const uint PR_VALID_FOLDER_MASK = 0x35DF0003;
		private const uint PR_IPM_SUBTREE_ENTRYID = 0x35E00102;
		private const uint PR_IPM_DRAFTS_ENTRYID = 0x36D70102;
		private const uint PR_IPM_OUTBOX_ENTRYID = 0x35E20102;
		private const uint PR_IPM_SENTMAIL_ENTRYID = 0x35E40102;
		private const uint PR_IPM_WASTEBASKET_ENTRYID = 0x35E30102;
		private const uint PR_IPM_CONTACT_ENTRYID = 0x36D10102;
		private const uint PR_IPM_APPOINTMENT_ENTRYID = 0x36D00102;
		private const uint MAPI_E_NOT_ENOUGH_MEMORY = 0x8007000E;

		/// <summary>
		/// Filled by LoadEntry; GetSubContainers returns it as is, so it can be null if loading did
		/// not set it.
		/// </summary>
		protected List<MapiContainer> subcontainers;
		protected List<MapiRow> rows;
		protected String containerName;
		protected unsafe IMAPITable *msgContainerTable;
		protected unsafe IMAPITable *msgContentsTable;
		protected unsafe IMsgStore *msgDatabase;
		protected unsafe IUnknown *childRoot;
		protected MapiRootObjectType childRootType;
		/// <summary>
		/// Guards LoadRows so the contents table is parsed at most once per container.
		/// </summary>
		protected bool rowsAreLoaded;
		protected MapiProperty ipmValidFolderMask;
		protected MapiProperty ipmSubtreeEntryId;
		protected MapiProperty draftsEntryId;
		protected MapiProperty outboxEntryId;
		protected MapiProperty sentEntryId;
		protected MapiProperty trashEntryId;
		/// <summary>
		/// Keyed by property ID (the upper 16 bits of a tag), not by the full tag, as the lookup in
		/// MsgStorePropertyForKey shows.
		/// </summary>
		protected Dictionary<uint, MapiProperty> msgStoreExtraProps;
		protected object map;
		protected MapiContainer ipmRoot;


		unsafe public MapiContainer( IUnknown *folder, MapiRootObjectType rootType, 	_SRow *row ) : base( folder, rootType, row )
		{
			// If any step below throws, success stays false and the finally block disposes the
			// base, so a half-built object does not keep the native folder.
			bool success = false;
			try
			{
				this.mapiObject = folder;
				this.msgContainerTable = null;
				this.msgContentsTable = null;
				this.rootObjectType = rootType;
				// Stays "Not Loaded" until FillContainerName replaces it with the display name or
				// "Error".
				this.containerName = "Not Loaded";
				this.isLoaded = false;
				this.rowsAreLoaded = false;
				this.msgDatabase = null;
				this.ipmRoot = null;
				
				success = true;
			}
			finally
			{
				if ( !success )
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// Called only from the disposing path of Dispose; the finalizer path calls
		/// ReleaseTablesAndChildren directly.
		/// </summary>
		private void DisposeContainer()
		{
			this.ReleaseTablesAndChildren();
		}

		public string GetContainerName()
		{
			return ( this.containerName );
		}

		public List<MapiContainer> GetSubContainers()
		{
			if ( !(this.isLoaded) )
			{
				LoadEntry();
			}
			
			return ( this.subcontainers );
		}

		public List<MapiRow> GetRows()
		{
			if ( !(this.isLoaded) )
			{
				LoadEntry();
			}
			
			if ( !this.rowsAreLoaded )
			{
				LoadRows();
			}

			return ( this.rows );
		}


		/// <summary>
		/// Walks down one level per '/'-separated segment, matching each segment exactly against a
		/// child's display name, so "Inbox/Work" finds the child "Work" of the child "Inbox".
		/// Returns null as soon as a segment has no match; a trailing '/' adds an empty segment
		/// that only matches a child with an empty name.
		/// </summary>
		public MapiContainer ContainerWithPath( String path )
		{
			MapiContainer current = this;
			char[] charSeparatorArray = new char[] { '/' };

			String[] pathIndices = path.Split( charSeparatorArray );

			for ( int levelIndex = 0; levelIndex < pathIndices.Length; ++levelIndex )
			{
				String indexString = pathIndices[ levelIndex ];



				List<MapiContainer> subcontainerList = current.GetSubContainers();

				MapiContainer thisLevel = current;
				
				int i = 0;

				for ( ; i < subcontainerList.Count; ++i )
				{
					MapiContainer subcontainer = subcontainerList[ i ];

					MapiProperty theProp = subcontainer.PropertyForKey( PR_DISPLAY_NAME );


					// Falls back to the ANSI display name; children with neither name are skipped.
					if ( theProp == null )
					{
						theProp = subcontainer.PropertyForKey( PR_DISPLAY_NAME_A );

						if ( theProp == null )
						{
							continue;
						}
					}					

					if ( theProp.AsString().Equals( indexString ) )
					{
						current = subcontainer;
						break;
					}

				}

				
				// current is only reassigned on a match, so an unchanged reference means this
				// segment was not found.
				if ( thisLevel == current )
				{
					return ( null );
				}


				if ( levelIndex == pathIndices.Length - 1 )
				{
					return ( current );
				}
			}
			
			return (null);
		}

		public MapiContainer SubcontainerWithEntryId( MapiProperty entryID )
		{

			List<MapiContainer> subcontainerList = this.GetSubContainers();


			for ( int i = 0; i < subcontainerList.Count; ++i)
				{
				MapiContainer subcontainer = subcontainerList[ i ];
				MapiProperty subEntryID = subcontainer.PropertyForKey( PR_ENTRYID );

				
				// Children without an entry ID are skipped; the first child whose ID bytes match
				// is returned.
				if ((subEntryID != null) && (EntryIdsEqual( entryID, subEntryID )))
				{
					return ( subcontainer );
				}
			}

			return ( null );
		}

		public MapiProperty MsgStorePropertyForKey( uint key )
		{
			MapiProperty staticProp = this.PropertyForKey( key );
			if ( staticProp != null )
			{
				return ( staticProp );
			}
			
			Dictionary<uint, MapiProperty> extraProps = this.msgStoreExtraProps;
			if ( extraProps != null )
			{
				// Drops the type half of the tag, e.g. 0x35E00102 >> 16 gives 0x35E0, so any type
				// variant of the same property ID finds the same entry.
				uint tag = key >> 16;
				

				if ( extraProps.ContainsKey( tag ) )
				{
					MapiProperty prop = extraProps[tag];

					// An error-code entry is returned only when its code equals
					// MAPI_E_NOT_ENOUGH_MEMORY; any other error code gives null.
					if ( prop.GetType() == MapiDataType.dtype_ec )
					{
						if ( prop.AsUInt() != MAPI_E_NOT_ENOUGH_MEMORY)
						{
							return ( null );
						}
					}

					return ( prop );
				}
			}

			return ( null );
		}


		public unsafe MapiRowEnumerator GetRowEnumerator()
		{
			// A null contents table triggers LoadEntry; if loading fails the caller gets null
			// rather than an enumerator.
			if ( this.msgContentsTable == null )
			{
				if ( !this.LoadEntry() )
				{
					return ( null );
				}
			}

			IMAPITable *table = this.msgContentsTable;
			// Loading can succeed without producing a contents table, in which case an empty
			// enumerator is returned.
			if ( table == null )
			{
				return ( new MapiRowEnumerator() );
			}

			return ( new MapiRowEnumerator( this.mapiObject, this.rootObjectType, table ) );
		}

		[return: MarshalAs( UnmanagedType.U1 )] public override bool IsContainer() => ( true );

		unsafe public IUnknown *GetParentObject() => this.mapiObject;

		public MapiProperty _GetIPMValidFolderMask() => this.PropertyForKey( PR_VALID_FOLDER_MASK );
		public MapiProperty _GetIPMSubtreeEntryId() => this.PropertyForKey( PR_IPM_SUBTREE_ENTRYID );

		public MapiProperty _GetDraftsEntryId() => this.PropertyForKey( PR_IPM_DRAFTS_ENTRYID );

		public MapiProperty _GetOutboxEntryId() => this.PropertyForKey( PR_IPM_OUTBOX_ENTRYID );

		public MapiProperty _GetSentEntryId() => this.PropertyForKey( PR_IPM_SENTMAIL_ENTRYID );

		public MapiProperty _GetTrashEntryId() => this.PropertyForKey( PR_IPM_WASTEBASKET_ENTRYID );

		public MapiProperty _GetContactsEntryId() => this.PropertyForKey( PR_IPM_CONTACT_ENTRYID );

		public MapiProperty _GetCalendarsEntryId() => this.PropertyForKey( PR_IPM_APPOINTMENT_ENTRYID );

		[return: MarshalAs( UnmanagedType.U1 )]
		unsafe protected bool LoadRows()
		{
			if ( this.rowsAreLoaded )
			{
				return ( true );
			}
			

			// With no contents table there is nothing to parse, yet rowsAreLoaded is still set, so
			// rows keeps whatever value it already had.
			if ( this.msgContentsTable != null)
			{
				if ( !(this.ParseCTable( this.childRoot, this.childRootType )) )
				{
					return ( false );
				}

			}

			this.rowsAreLoaded = true;
			
			return ( true );
		}
		
		protected void FillContainerName()
		{
			MapiProperty prop = this.PropertyForKey( PR_DISPLAY_NAME );
			if ( prop != null )
			{
				this.containerName = prop.AsString();
			}
			else
			{
				this.containerName = "Error";
			}
		}

		[return: MarshalAs( UnmanagedType.U1 )]
		protected bool EntryIdsEqual( MapiProperty entryIdA, MapiProperty entryIdB )
		{

			// Two null arguments compare as unequal, as do two properties whose values are null.
			if ( (entryIdA != null) && (entryIdB != null) )
			{
				try
				{
					// A value that is not a byte array makes the cast throw; the catch logs it and
					// reports the IDs as unequal.
					byte[] idA = (byte[])entryIdA.GetValue();
					byte[] idB = (byte[])entryIdB.GetValue();

					
					if ( ( idA == null ) || (idB == null ) )
					{
						return ( false );
					}

					int sizeA = idA.Length;

					// IDs of different lengths differ without comparing bytes; otherwise every
					// byte must match.
					if ( sizeA != idB.Length )
					{
						return ( false );
					}

					for ( int i = 0; i < sizeA; ++i )
					{
						if ( idA[ i ] != idB[ i ] )
						{
							return ( false );
						}
					}

					 
					return ( true );
				}
				catch ( Exception e )
				{
					SMLogging.Log( "Exception in EntryIdsEqual: {0}", e );
					return ( false );
				}
			}
			
			return ( false );
		}



		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose( [MarshalAs( UnmanagedType.U1 )] bool disposing )
		{
			// Both paths run ReleaseTablesAndChildren before the base dispose, and finally makes
			// sure the base is released even if it throws.
			if ( disposing )
			{
				try
				{
					this.DisposeContainer();
				}
				finally
				{
					base.Dispose( true );
				}
			}
			else
			{
				try
				{
					this.ReleaseTablesAndChildren();
				}
				finally
				{
					base.Dispose( false );
				}
			}
		}
	}
}
