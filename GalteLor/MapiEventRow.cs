using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using SMUtilities;
using Logging = SMUtilities.SMLogging;
using NativeMethods = SMNativeUtils.SMNativeUtilities;

namespace GalteLor
{
	public partial class MapiEventRow : MapiRow
	{
		private string title;

		private string location;

		private string body;

		private bool allDay;

		private bool iAmBusy;

		private string startTimeUTC;

		private string endTimeUTC;

		private bool recurs;

		private bool hasReminder;

		private bool playSoundForReminder;

		private string reminderTime;

		private List<EventAttendee> attendees;

		private unsafe IMessage* lpEventObj;

		private unsafe _TimeZoneStruct_s* tzTranslation;

		private unsafe _AppointmentRecurrencePattern_s* recurInformation;

		private static unsafe _TimeZoneStruct_s* sMapiEventRowSharedTimeZone;

		public unsafe MapiEventRow()
			: base(null, default(MapiRootObjectType), null)
		{
		}

		private void Destroy()
		{
			ReleaseNativeResources();
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool InitWithRow(MapiContainer parent, MapiRow row)
		{
			try
			{
				// Fetches this property on the source row before its property set is shared; the
				// return value is not used.
				row.PropertyForKey(268370178u);
				// This row shares the source row's property collection rather than copying it.
				properties = row.properties;
				isLoaded = true;
				// Flags are reset before loading because each loader below sets its flag only on
				// some paths.
				lpEventObj = null;
				allDay = false;
				iAmBusy = false;
				recurs = false;
				hasReminder = false;
				playSoundForReminder = false;
				bool result;
				// Loaders run in a fixed order and stop at the first failure; later loaders log
				// the title, so LoadTitle must succeed before them.
				if (!LoadEventContainer(parent, row))
				{
					object[] array = new object[1] { NativeMethods.GetLastError() };
					Logging.Log("Dropping event row because LoadEventContainer failed: {0}", array);
					result = false;
				}
				else if (!LoadTitle())
				{
					object[] array2 = new object[1] { NativeMethods.GetLastError() };
					Logging.Log("Dropping event row because LoadTitle failed: {0}", array2);
					result = false;
				}
				else if (!LoadLocation())
				{
					// GetLastError is read right after the failing step so no later native call
					// overwrites it.
					object[] array3 = new object[2] { title, NativeMethods.GetLastError() };
					Logging.Log("Dropping event row '{0}' because LoadLocation failed: {1}", array3);
					result = false;
				}
				else if (!LoadIsAllDay())
				{
					object[] array4 = new object[2] { title, NativeMethods.GetLastError() };
					Logging.Log("Dropping event row '{0}' because LoadIsAllDay failed: {1}", array4);
					result = false;
				}
				else if (!LoadIsBusy())
				{
					object[] array5 = new object[2] { title, NativeMethods.GetLastError() };
					Logging.Log("Dropping event row '{0}' because LoadIsBusy failed: {1}", array5);
					result = false;
				}
				else if (!LoadStartAndEndTime())
				{
					object[] array6 = new object[2] { title, NativeMethods.GetLastError() };
					Logging.Log("Dropping event row '{0}' because LoadStartAndEndTime failed: {1}", array6);
					result = false;
				}
				else if (!LoadRecurrence())
				{
					object[] array7 = new object[2] { title, NativeMethods.GetLastError() };
					Logging.Log("Dropping event row '{0}' because LoadRecurrence failed: {1}", array7);
					result = false;
				}
				else if (!LoadReminders())
				{
					object[] array8 = new object[2] { title, NativeMethods.GetLastError() };
					Logging.Log("Dropping event row '{0}' because LoadReminders failed: {1}", array8);
					result = false;
				}
				else if (!LoadAttendees())
				{
					object[] array9 = new object[2] { title, NativeMethods.GetLastError() };
					Logging.Log("Dropping event row '{0}' because LoadAttendees failed: {1}", array9);
					result = false;
				}
				else if (!LoadBody())
				{
					object[] array10 = new object[2] { title, NativeMethods.GetLastError() };
					Logging.Log("Dropping event row '{0}' because LoadBody failed: {1}", array10);
					result = false;
				}
				else
				{
					result = true;
				}
				return result;
			}
			catch (Exception ex)
			{
				object[] array11 = new object[1] { ex.Message };
				Logging.Log("Exception adding event row: {0}", array11);
				return false;
			}
		}

		public string GetTitle()
		{
			return title;
		}

		public string GetLocation()
		{
			return location;
		}

		public string GetBody()
		{
			return body;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetIsAllDay()
		{
			return allDay;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool ShowAsBusy()
		{
			return iAmBusy;
		}

		public string GetStartTimeUTC()
		{
			return startTimeUTC;
		}

		public string GetEndTimeUTC()
		{
			return endTimeUTC;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetEventRepeats()
		{
			return recurs;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetHasReminder()
		{
			return hasReminder;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetReminderPlaysSound()
		{
			return playSoundForReminder;
		}

		public string GetReminderTimeUTC()
		{
			return reminderTime;
		}

		public override string ToString()
		{
			string text = title;
			string result = $"Event Title: {text}\n";
			string text2 = location;
			result += $"Location Name: {text2}\n";
			// All-day events print no start or end time, even though both were loaded.
			if (allDay)
			{
				result += "Event is all day.\n";
			}
			else
			{
				string text3 = startTimeUTC;
				result += $"Start Time UTC: {text3}\n";
				string text4 = endTimeUTC;
				result += $"End Time UTC: {text4}\n";
			}
			if (recurs)
			{
				result += "Event Recurs\n";
			}
			if (hasReminder)
			{
				result += "Event has a reminder\n";
				if (playSoundForReminder)
				{
					result += "Event has audio alarm\n";
				}
				string text5 = reminderTime;
				result += $"Reminder Time UTC: {text5},\n";
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool LoadTitle()
		{
			MapiProperty mapiProperty = PropertyForKey(0xE1D001Fu);
			if (mapiProperty == null)
			{
				// Falls back to a second title property when the first is absent; only when both
				// are missing is the row rejected.
				mapiProperty = PropertyForKey(3604511u);
				if (mapiProperty == null)
				{
					return false;
				}
			}
			title = mapiProperty.AsString();
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool LoadLocation()
		{
			MapiProperty mapiProperty = PropertyForKey(0x8208001Fu);
			if (mapiProperty != null)
			{
				location = mapiProperty.AsString();
			}
			else
			{
				location = "";
			}
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool LoadIsAllDay()
		{
			MapiProperty mapiProperty = PropertyForKey(0x8215000Bu);
			if (mapiProperty == null)
			{
				allDay = false;
			}
			else
			{
				allDay = mapiProperty.AsBool();
			}
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool LoadIsBusy()
		{
			MapiProperty mapiProperty = PropertyForKey(0x82050003u);
			if (mapiProperty == null)
			{
				iAmBusy = false;
			}
			else if (mapiProperty.AsInt() != 0)
			{
				iAmBusy = true;
			}
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool LoadStartAndEndTime()
		{
			MapiProperty mapiProperty = PropertyForKey(0x820D0040u);
			MapiProperty mapiProperty2 = PropertyForKey(0x820E0040u);
			// Unlike the optional properties, start and end are both required; if either is
			// missing the row is dropped.
			if (mapiProperty != null && mapiProperty2 != null)
			{
				startTimeUTC = mapiProperty.AsString();
				endTimeUTC = mapiProperty2.AsString();
				return true;
			}
			return false;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool LoadRecurrence()
		{
			MapiProperty mapiProperty = PropertyForKey(0x8223000Bu);
			if (mapiProperty != null && mapiProperty.AsBool())
			{
				// The time zone is loaded before the recurrence structure, and recurs is set only
				// after both succeed, so a partial load never reports a repeating event.
				if (!LoadTimeZone())
				{
					return false;
				}
				if (!LoadRecurrenceStruct())
				{
					return false;
				}
				recurs = true;
			}
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool LoadReminders()
		{
			MapiProperty mapiProperty = PropertyForKey(0x8503000Bu);
			if (mapiProperty != null && mapiProperty.AsBool())
			{
				// A reminder flag without this time property fails the whole row, while a missing
				// or false reminder flag leaves hasReminder false and still succeeds.
				MapiProperty mapiProperty2 = PropertyForKey(2237661248u);
				if (mapiProperty2 == null)
				{
					return false;
				}
				MapiProperty mapiProperty3 = PropertyForKey(2233335819u);
				MapiProperty mapiProperty4 = PropertyForKey(2233204747u);
				// The sound flag defaults to true; it becomes false only when the property read at
				// 346 is present and true and the property read at 345 is present and false.
				if (mapiProperty4 != null && mapiProperty4.AsBool())
				{
					if (mapiProperty3 != null && !mapiProperty3.AsBool())
					{
						playSoundForReminder = false;
					}
					else
					{
						playSoundForReminder = true;
					}
				}
				else
				{
					playSoundForReminder = true;
				}
				reminderTime = mapiProperty2.AsString();
				hasReminder = true;
			}
			return true;
		}

		private EventAttendee RowToAttendee(MapiRow row)
		{
			MapiProperty mapiProperty = row.PropertyForKey(805371935u);
			MapiProperty mapiProperty2 = row.PropertyForKey(805503007u);
			EventAttendee eventAttendee = new EventAttendee();
			// A recipient row with neither a display name nor an address yields null instead of an
			// empty attendee.
			if (mapiProperty == null && mapiProperty2 == null)
			{
				return null;
			}
			if (mapiProperty != null)
			{
				eventAttendee.name = mapiProperty.AsString();
			}
			if (mapiProperty2 != null)
			{
				// An attendee whose display name equals its address keeps only the address, so the
				// name is cleared to an empty string rather than repeated.
				if (mapiProperty2.AsString().Equals(eventAttendee.name))
				{
					eventAttendee.name = "";
				}
				eventAttendee.email = mapiProperty2.AsString();
			}
			return eventAttendee;
		}

		/// <summary>
		/// Divides 100-ns ticks by 10,000,000 to get seconds, then by 60 to get whole minutes,
		/// truncating toward zero; 864,000,000,000 ticks gives 1,440 minutes.
		/// </summary>
		private uint FileTimeToMapiTime(long mapiTime)
		{
			return (uint)(mapiTime / 10000000L / 60);
		}

		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				try
				{
					ReleaseNativeResources();
					return;
				}
				finally
				{
					base.Dispose(true);
				}
			}
			try
			{
				ReleaseNativeResources();
			}
			finally
			{
				base.Dispose(false);
			}
		}

		/// <summary>
		/// The shared time zone pointer starts null for every instance until some code sets it.
		/// </summary>
		static unsafe MapiEventRow()
		{
			sMapiEventRowSharedTimeZone = null;
		}
	}
}
