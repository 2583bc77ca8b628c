/*
 * Loads the calendar parts of an event row. LoadEventContainer opens the event's message into
 * lpEventObj; LoadAttendees and LoadBody dereference it, so they need that call to have succeeded.
 * LoadTimeZone copies PidLidTimeZoneStruct into HGlobal memory, or else points at one static
 * struct built from this machine's zone and shared by every such row. ReleaseNativeResources frees
 * tzTranslation only when it isn't that shared struct. LoadRecurrenceStruct parses
 * PidLidAppointmentRecur field by field, skips the deleted and modified instance date lists, and
 * keeps the result only when both reader versions match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace GalteLor
{
	/// <summary>
	/// Windows' SYSTEMTIME, as time zone rules use it: the month, the week (wDay, 5 = last) and the
	/// day of the week of a transition.
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct _SYSTEMTIME
	{
		/// <summary>
		/// The same field order as Win32 SYSTEMTIME, 16 bytes in all.
		/// </summary>
		public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
	}

	/// <summary>
	/// PidLidTimeZoneStruct as [MS-OXOCAL] lays it out (48 bytes).
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct _TimeZoneStruct_s
	{
		/// <summary>
		/// Minutes to add to local time to get UTC; for example, UTC+1 gives -60.
		/// </summary>
		public int lBias;
		public int lStandardBias;
		public int lDaylightBias;
		public ushort wStandardYear;
		/// <summary>
		/// Sequential layout gives 4+4+4+2+16+2+16 = 48 bytes, the size LoadTimeZone checks for and
		/// copies.
		/// </summary>
		public _SYSTEMTIME stStandardDate;
		public ushort wDaylightYear;
		public _SYSTEMTIME stDaylightDate;
	}

	/// <summary>
	/// The fixed fields of PidLidAppointmentRecur: the RecurrencePattern, then the
	/// AppointmentRecurrencePattern's own, as [MS-OXOCAL] lays them out.
	/// </summary>
	public struct _AppointmentRecurrencePattern_s
	{
		/// <summary>
		/// Filled one field at a time by LoadRecurrenceStruct, not copied from the bytes, so its
		/// layout need not match the stream.
		/// </summary>
		public ushort readerVersion, writerVersion, recurFrequency, patternType, calendarType;
		public uint firstDateTime, period, slidingFlag;
		public uint patternTypeSpecific1, patternTypeSpecific2;
		public uint endType, occurrenceCount, firstDOW, deletedInstanceCount, modifiedInstanceCount;
		public uint startDate, endDate;
		public uint readerVersion2, writerVersion2, startTimeOffset, endTimeOffset;
		/// <summary>
		/// The last value read; the exception data after it is not parsed.
		/// </summary>
		public ushort exceptionCount;
	}

	public class EventAttendee
	{
		public string name;
		public string email;
	}

	public partial class MapiEventRow
	{
		private const uint PR_BODY = 0x1000001F;
		private const uint PidLidTimeZoneStruct = 0x82330102;
		private const uint PidLidAppointmentRecur = 0x82160102;
		/// <summary>
		/// The reader versions [MS-OXOCAL] requires; a pattern carrying any other value is
		/// rejected.
		/// </summary>
		private const ushort RecurrenceReaderVersion = 0x3004;
		private const uint RecurrenceReaderVersion2 = 0x3006;

		public List<EventAttendee> GetAttendees()
		{
			// Returns the list itself, which is null until LoadAttendees runs.
			return attendees;
		}

		[return: MarshalAs( UnmanagedType.U1 )]
		private unsafe bool LoadEventContainer( MapiContainer parent, MapiRow row )
		{
			lpEventObj = OpenMessage( parent, row );
			// Unlike the email row, an event whose message won't open fails to load.
			return lpEventObj != null;
		}

		[return: MarshalAs( UnmanagedType.U1 )]
		private unsafe bool LoadTimeZone()
		{
			MapiProperty prop = PropertyForKey( PidLidTimeZoneStruct );
			if ( prop == null )
			{
				// Built once, then reused by every row that has no time zone property.
				if ( sMapiEventRowSharedTimeZone == null )
				{
					sMapiEventRowSharedTimeZone = MachineTimeZone();
				}
				tzTranslation = sMapiEventRowSharedTimeZone;
				return true;
			}

			byte[] bytes = (byte[])prop.GetValue();
			// Fewer than 48 bytes fails the load; bytes beyond 48 are ignored.
			if ( bytes.Length < sizeof( _TimeZoneStruct_s ) )
			{
				return false;
			}
			// The copy lives in its own HGlobal block, which ReleaseNativeResources frees.
			tzTranslation = (_TimeZoneStruct_s*)Marshal.AllocHGlobal( sizeof( _TimeZoneStruct_s ) );
			Marshal.Copy( bytes, 0, (IntPtr)tzTranslation, sizeof( _TimeZoneStruct_s ) );
			return true;
		}

		/// <summary>
		/// This machine's time zone as a PidLidTimeZoneStruct: biases in minutes west of UTC and the
		/// transitions of this year's daylight saving rule, if any.
		/// </summary>
		private static unsafe _TimeZoneStruct_s* MachineTimeZone()
		{
			TimeZoneInfo local = TimeZoneInfo.Local;
			_TimeZoneStruct_s* tz = (_TimeZoneStruct_s*)Marshal.AllocHGlobal( sizeof( _TimeZoneStruct_s ) );
			*tz = default( _TimeZoneStruct_s );
			// Biases count minutes west of UTC: an offset of +05:30 is 330 minutes, so lBias is
			// -330.
			tz->lBias = -(int)local.BaseUtcOffset.TotalMinutes;
			// Every rule that covers today overwrites the daylight fields, so the last one wins;
			// with none, they stay zero.
			foreach ( TimeZoneInfo.AdjustmentRule rule in local.GetAdjustmentRules() )
			{
				if ( rule.DateStart <= DateTime.Today && DateTime.Today <= rule.DateEnd )
				{
					// A one-hour DaylightDelta gives -60; lStandardBias stays 0.
					tz->lDaylightBias = -(int)rule.DaylightDelta.TotalMinutes;
					// Standard time begins where daylight time ends.
					tz->stStandardDate = TransitionTime( rule.DaylightTransitionEnd );
					tz->stDaylightDate = TransitionTime( rule.DaylightTransitionStart );
				}
			}
			return tz;
		}

		private static _SYSTEMTIME TransitionTime( TimeZoneInfo.TransitionTime transition )
		{
			_SYSTEMTIME time = default( _SYSTEMTIME );
			time.wMonth = (ushort)transition.Month;
			time.wDayOfWeek = (ushort)transition.DayOfWeek;
			// A floating rule stores its week, 1 to 5 with 5 meaning last; for example, the last
			// Sunday of March gives wMonth 3, wDayOfWeek 0, wDay 5.
			time.wDay = (ushort)( transition.IsFixedDateRule ? transition.Day : transition.Week );
			// wYear stays 0, which marks a yearly recurring rule; seconds are not copied.
			time.wHour = (ushort)transition.TimeOfDay.Hour;
			time.wMinute = (ushort)transition.TimeOfDay.Minute;
			return time;
		}

		[return: MarshalAs( UnmanagedType.U1 )]
		private unsafe bool LoadRecurrenceStruct()
		{
			MapiProperty prop = PropertyForKey( PidLidAppointmentRecur );
			if ( prop == null )
			{
				return false;
			}

			_AppointmentRecurrencePattern_s pattern = default( _AppointmentRecurrencePattern_s );
			try
			{
				// BinaryReader reads little-endian, the byte order of this property.
				using ( BinaryReader reader = new BinaryReader( new MemoryStream( (byte[])prop.GetValue() ) ) )
				{
					pattern.readerVersion = reader.ReadUInt16();
					pattern.writerVersion = reader.ReadUInt16();
					pattern.recurFrequency = reader.ReadUInt16();
					pattern.patternType = reader.ReadUInt16();
					pattern.calendarType = reader.ReadUInt16();
					pattern.firstDateTime = reader.ReadUInt32();
					pattern.period = reader.ReadUInt32();
					pattern.slidingFlag = reader.ReadUInt32();
					// the pattern-specific part: none for daily, a day mask or day of month, or a
					// day mask and the week of the month
					switch ( pattern.patternType )
					{
						case 0x0000:
							break;
						case 0x0004:
						case 0x000B:
							pattern.patternTypeSpecific1 = reader.ReadUInt32();
							pattern.patternTypeSpecific2 = reader.ReadUInt32();
							break;
						// Every other pattern type, known or not, reads a single value.
						default:
							pattern.patternTypeSpecific1 = reader.ReadUInt32();
							break;
					}
					pattern.endType = reader.ReadUInt32();
					pattern.occurrenceCount = reader.ReadUInt32();
					pattern.firstDOW = reader.ReadUInt32();
					pattern.deletedInstanceCount = reader.ReadUInt32();
					// Each instance date is 4 bytes, so a count of 3 skips 12; a count over
					// int.MaxValue throws OverflowException, and data cut short makes a later read
					// throw, and both end in false.
					reader.ReadBytes( checked( (int)pattern.deletedInstanceCount * 4 ) );
					pattern.modifiedInstanceCount = reader.ReadUInt32();
					reader.ReadBytes( checked( (int)pattern.modifiedInstanceCount * 4 ) );
					pattern.startDate = reader.ReadUInt32();
					pattern.endDate = reader.ReadUInt32();
					pattern.readerVersion2 = reader.ReadUInt32();
					pattern.writerVersion2 = reader.ReadUInt32();
					pattern.startTimeOffset = reader.ReadUInt32();
					pattern.endTimeOffset = reader.ReadUInt32();
					pattern.exceptionCount = reader.ReadUInt16();
				}
			}
			catch ( Exception )
			{
				return false;
			}
			// The versions are checked only after the whole fixed part has parsed.
			if ( pattern.readerVersion != RecurrenceReaderVersion || pattern.readerVersion2 != RecurrenceReaderVersion2 )
			{
				return false;
			}

			recurInformation = (_AppointmentRecurrencePattern_s*)Marshal.AllocHGlobal( sizeof( _AppointmentRecurrencePattern_s ) );
			*recurInformation = pattern;
			return true;
		}

		[return: MarshalAs( UnmanagedType.U1 )]
		private unsafe bool LoadAttendees()
		{
			// Reset before the table is opened, so after a failure GetAttendees gives an empty
			// list rather than null.
			attendees = new List<EventAttendee>();
			IMAPITable* table;
			if ( lpEventObj->GetRecipientTable( 0, &table ) < 0 )
			{
				return false;
			}
			bool listed = ForEachRow( table, row =>
			{
				// Rows for which RowToAttendee returns null are dropped.
				EventAttendee attendee = RowToAttendee( new MapiRow( null, MapiRootObjectType.Message, row ) );
				if ( attendee != null )
				{
					attendees.Add( attendee );
				}
			} );
			table->Release();
			// The table has already been released whatever the walk returned.
			return listed;
		}

		[return: MarshalAs( UnmanagedType.U1 )]
		private unsafe bool LoadBody()
		{
			_SPropTagArray tags;
			tags.cValues = 1;
			tags.aulPropTag = PR_BODY;
			uint count;
			_SPropValue* props;
			if ( lpEventObj->GetProps( &tags, 0, &count, &props ) < 0 )
			{
				return false;
			}
			// A missing property comes back with an error type in its tag, which then differs from
			// PR_BODY, so the body becomes empty.
			body = ( props->ulPropTag == PR_BODY ) ? new MapiProperty( props ).AsString() : "";
			MAPI.MAPIFreeBuffer( props );
			return true;
		}

		private unsafe void ReleaseNativeResources()
		{
			if ( lpEventObj != null )
			{
				lpEventObj->Release();
				lpEventObj = null;
			}
			if ( recurInformation != null )
			{
				Marshal.FreeHGlobal( (IntPtr)recurInformation );
				recurInformation = null;
			}
			// The shared machine zone is never freed, because other rows still point at it.
			if ( tzTranslation != null && tzTranslation != sMapiEventRowSharedTimeZone )
			{
				Marshal.FreeHGlobal( (IntPtr)tzTranslation );
			}
			// The pointer is cleared in both cases.
			tzTranslation = null;
		}
	}
}
