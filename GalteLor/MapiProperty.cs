/*
 * Copies one MAPI property value into managed memory and converts it on demand. The constructor
 * takes the type from the tag's low 16 bits and boxes the matching union member, with times as UTC
 * DateTime and binary data as a byte array. A type outside the enum leaves the value null.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace GalteLor
{
	/// <summary>
	/// The property types read, by their MAPI type numbers; dtype_ec is an error value.
	/// </summary>
	public enum MapiDataType : ushort
	{
		dtype_i2 = 0x0002,
		dtype_i4 = 0x0003,
		dtype_ec = 0x000A,
		dtype_bool = 0x000B,
		dtype_i8 = 0x0014,
		dtype_string8 = 0x001E,
		dtype_unicode = 0x001F,
		dtype_systime = 0x0040,
		dtype_binary = 0x0102
	}

	/// <summary>
	/// One property value, copied out of MAPI's memory.
	/// </summary>
	public class MapiProperty
	{
		private readonly MapiDataType type;
		private readonly object value;

		public unsafe MapiProperty( _SPropValue* prop )
		{
			// For tag 0x001A001F this gives 0x001F, dtype_unicode.
			this.type = (MapiDataType)( prop->ulPropTag & 0xFFFF );
			switch ( this.type )
			{
				case MapiDataType.dtype_i2: this.value = prop->Value.i; break;
				case MapiDataType.dtype_i4: this.value = prop->Value.l; break;
				case MapiDataType.dtype_ec: this.value = prop->Value.err; break;
				case MapiDataType.dtype_bool: this.value = prop->Value.b != 0; break;
				case MapiDataType.dtype_i8: this.value = prop->Value.li; break;
				case MapiDataType.dtype_string8: this.value = Marshal.PtrToStringAnsi( (IntPtr)prop->Value.lpszA ); break;
				case MapiDataType.dtype_unicode: this.value = Marshal.PtrToStringUni( (IntPtr)prop->Value.lpszW ); break;
				case MapiDataType.dtype_systime: this.value = DateTime.FromFileTimeUtc( prop->Value.li ); break;
				case MapiDataType.dtype_binary:
					byte[] bytes = new byte[ prop->Value.bin.cb ];
					// The bytes are copied so the array stays valid after the caller frees the row
					// set with MAPI.FreeProws.
					Marshal.Copy( (IntPtr)prop->Value.bin.lpb, bytes, 0, bytes.Length );
					this.value = bytes;
					break;
			}
		}

		public new MapiDataType GetType() => this.type;

		/// <summary>
		/// The value as text: a time as UTC time text (RFC 1123), binary data as hex.
		/// </summary>
		public string AsString()
		{
			if ( this.value is DateTime )
				return ( (DateTime)this.value ).ToString( "r", CultureInfo.InvariantCulture );
			if ( this.value is byte[] )
				return BitConverter.ToString( (byte[])this.value ).Replace( "-", "" );
			return Convert.ToString( this.value, CultureInfo.InvariantCulture );
		}

		/// <summary>
		/// Goes through Int64 and keeps the low 32 bits, so 0x100000002 gives 2. Null gives 0,
		/// while a DateTime or byte array throws InvalidCastException.
		/// </summary>
		public int AsInt() => unchecked( (int)Convert.ToInt64( this.value ) );

		public uint AsUInt() => unchecked( (uint)AsInt() );

		/// <summary>
		/// An i8 value of 0x100000000 gives false, since only its low 32 bits are tested.
		/// </summary>
		[return: MarshalAs( UnmanagedType.U1 )]
		public bool AsBool() => ( this.value is bool ) ? (bool)this.value : AsInt() != 0;

		public object GetValue() => this.value;
	}
}
