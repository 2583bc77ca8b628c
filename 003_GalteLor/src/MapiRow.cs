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

	/// <summary>
	/// One row of a MAPI table: its property values, copied, keyed by full property tag, and the
	/// object it belongs to (held with a reference of its own).
	/// </summary>
	public unsafe class MapiRow : IDisposable
	{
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
