/*
 * Enumerates a MAPI table's rows as MapiRows, with one QueryRows call per MoveNext. Each row is
 * copied before its row set is freed. The constructor adds a table reference, released in Dispose,
 * and seeks to the start; without a table MoveNext just returns false.
 */
using System.Collections;
using System.Collections.Generic;

namespace GalteLor
{
	/// <summary>
	/// The rows of a contents table, one at a time, from its start; empty without a table.
	/// </summary>
	public unsafe class MapiRowEnumerator : IEnumerator<MapiRow>
	{
		private const uint BOOKMARK_BEGINNING = 0;
		private IUnknown* mapiObject;
		private MapiRootObjectType rootObjectType;
		private IMAPITable* table;
		private MapiRow current;

		public MapiRowEnumerator()
		{
		}

		public MapiRowEnumerator( IUnknown* obj, MapiRootObjectType rootType, IMAPITable* contentsTable )
		{
			this.mapiObject = obj;
			this.rootObjectType = rootType;
			this.table = contentsTable;
			this.table->AddRef();
			Reset();
		}

		public MapiRow Current => this.current;

		object IEnumerator.Current => this.current;

		public bool MoveNext()
		{
			this.current = null;
			_SRowSet* rowSet;
			if ( this.table == null || this.table->QueryRows( 1, 0, &rowSet ) < 0 )
				return false;
			if ( rowSet->cRows > 0 )
				this.current = new MapiRow( this.mapiObject, this.rootObjectType, &rowSet->aRow );
			MAPI.FreeProws( rowSet );
			// False both at the table's end (zero rows) and on a failed query.
			return this.current != null;
		}

		public void Reset()
		{
			this.current = null;
			if ( this.table != null )
				this.table->SeekRow( BOOKMARK_BEGINNING, 0, null );
		}

		public void Dispose()
		{
			if ( this.table != null )
			{
				this.table->Release();
				this.table = null;
			}
		}
	}
}
