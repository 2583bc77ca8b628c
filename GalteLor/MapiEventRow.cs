/*
 * Turns a property row into an event record. InitWithRow takes over the row's property set, then
 * runs a fixed chain of loaders that copy tagged properties into fields. It stops at the first
 * loader that fails, logs why and returns false. The getters and ToString only read those fields,
 * so they are meaningful only after InitWithRow has returned true. Recurrence and reminder data
 * are read only when their flag properties are true, and native resources are released through
 * ReleaseNativeResources from both Destroy and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using SMUtilities;
using SMNativeUtils;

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

		/// <summary>
		/// Cleared to null by InitWithRow before the loaders run.
		/// </summary>
		private unsafe IMessage* lpEventObj;

		private unsafe _TimeZoneStruct_s* tzTranslation;

		private unsafe _AppointmentRecurrencePattern_s* recurInformation;

		/// <summary>
		/// Static, so a single value is shared by every instance.
		/// </summary>
		private static unsafe _TimeZoneStruct_s* sMapiEventRowSharedTimeZone;

		/// <summary>
		/// The base is built with null and default values, so an instance holds no event data until
		/// InitWithRow succeeds.
		/// </summary>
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
				row.PropertyForKey(268370178u);
				// The row's property collection is taken over here, so the PropertyForKey calls in
				// the loaders read the same properties as row.
				properties = row.properties;
				isLoaded = true;
				lpEventObj = null;
				// The flags are reset first because LoadIsBusy, LoadRecurrence and LoadReminders
				// only ever set them to true; otherwise a reused instance would keep values from
				// an earlier row.
				allDay = false;
				iAmBusy = false;
				recurs = false;
				hasReminder = false;
				playSoundForReminder = false;
				bool result;
				// Order matters: LoadTitle runs before the other field loaders so their failure
				// logs can name the event, and the first loader that returns false stops the rest
				// of the chain.
				if (!LoadEventContainer(parent, row))
				{
					SMLogging.Log("Dropping event row because LoadEventContainer failed: {0}", SMNativeUtilities.GetLastError());
					result = false;
				}
				else if (!LoadTitle())
				{
					SMLogging.Log("Dropping event row because LoadTitle failed: {0}", SMNativeUtilities.GetLastError());
					result = false;
				}
				else if (!LoadLocation())
				{
					SMLogging.Log("Dropping event row '{0}' because LoadLocation failed: {1}", title, SMNativeUtilities.GetLastError());
					result = false;
				}
				else if (!LoadIsAllDay())
				{
					SMLogging.Log("Dropping event row '{0}' because LoadIsAllDay failed: {1}", title, SMNativeUtilities.GetLastError());
					result = false;
				}
				else if (!LoadIsBusy())
				{
					SMLogging.Log("Dropping event row '{0}' because LoadIsBusy failed: {1}", title, SMNativeUtilities.GetLastError());
					result = false;
				}
				else if (!LoadStartAndEndTime())
				{
					SMLogging.Log("Dropping event row '{0}' because LoadStartAndEndTime failed: {1}", title, SMNativeUtilities.GetLastError());
					result = false;
				}
				else if (!LoadRecurrence())
				{
					SMLogging.Log("Dropping event row '{0}' because LoadRecurrence failed: {1}", title, SMNativeUtilities.GetLastError());
					result = false;
				}
				else if (!LoadReminders())
				{
					SMLogging.Log("Dropping event row '{0}' because LoadReminders failed: {1}", title, SMNativeUtilities.GetLastError());
					result = false;
				}
				else if (!LoadAttendees())
				{
					SMLogging.Log("Dropping event row '{0}' because LoadAttendees failed: {1}", title, SMNativeUtilities.GetLastError());
					result = false;
				}
				else if (!LoadBody())
				{
					SMLogging.Log("Dropping event row '{0}' because LoadBody failed: {1}", title, SMNativeUtilities.GetLastError());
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
				SMLogging.Log("Exception adding event row: {0}", ex.Message);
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

		/// <summary>
		/// All-day events print no start or end time, and the reminder lines appear only when
		/// hasReminder is true.
		/// </summary>
		public override string ToString()
		{
			string result = $"Event Title: {title}\n";
			result += $"Location Name: {location}\n";
			if (allDay)
			{
				result += "Event is all day.\n";
			}
			else
			{
				result += $"Start Time UTC: {startTimeUTC}\n";
				result += $"End Time UTC: {endTimeUTC}\n";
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
				result += $"Reminder Time UTC: {reminderTime},\n";
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool LoadTitle()
		{
			// The second tag is a fallback, read only when the first is absent, so the title load
			// fails only when both are missing.
			MapiProperty mapiProperty = PropertyForKey(0xE1D001Fu);
			if (mapiProperty == null)
			{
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
				// A missing location is not an error; it becomes an empty string and the load
				// still succeeds.
				location = "";
			}
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool LoadIsAllDay()
		{
			// An absent property means not all day, so this loader never fails.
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
			MapiProperty startProp = PropertyForKey(0x820D0040u);
			MapiProperty endProp = PropertyForKey(0x820E0040u);
			// Both times are required, and if either one is missing the event row is dropped.
			if (startProp != null && endProp != null)
			{
				startTimeUTC = startProp.AsString();
				endTimeUTC = endProp.AsString();
				return true;
			}
			return false;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool LoadRecurrence()
		{
			MapiProperty mapiProperty = PropertyForKey(0x8223000Bu);
			// The time zone is loaded before the recurrence structure, and recurs becomes true
			// only after both succeed, so a failure leaves it false and drops the row.
			if (mapiProperty != null && mapiProperty.AsBool())
			{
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
			MapiProperty reminderProp = PropertyForKey(0x8503000Bu);
			// A set reminder flag with no reminder time drops the row, while an absent or false
			// flag leaves hasReminder false and succeeds.
			if (reminderProp != null && reminderProp.AsBool())
			{
				MapiProperty reminderTimeProp = PropertyForKey(2237661248u);
				if (reminderTimeProp == null)
				{
					return false;
				}
				MapiProperty playSoundProp = PropertyForKey(2233335819u);
				MapiProperty overrideProp = PropertyForKey(2233204747u);
				// The sound flag defaults to true; it becomes false only when the override property
				// is present and true and the play-sound property is present and false.
				if (overrideProp != null && overrideProp.AsBool())
				{
					if (playSoundProp != null && !playSoundProp.AsBool())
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
				reminderTime = reminderTimeProp.AsString();
				hasReminder = true;
			}
			return true;
		}

		private EventAttendee RowToAttendee(MapiRow row)
		{
			MapiProperty nameProp = row.PropertyForKey(805371935u);
			MapiProperty emailProp = row.PropertyForKey(805503007u);
			EventAttendee eventAttendee = new EventAttendee();
			// Returns null when neither name nor email is present, and the EventAttendee created
			// above is then discarded.
			if (nameProp == null && emailProp == null)
			{
				return null;
			}
			if (nameProp != null)
			{
				eventAttendee.name = nameProp.AsString();
			}
			if (emailProp != null)
			{
				if (emailProp.AsString().Equals(eventAttendee.name))
				{
					eventAttendee.name = "";
				}
				eventAttendee.email = emailProp.AsString();
			}
			return eventAttendee;
		}

		private uint FileTimeToMapiTime(long mapiTime)
		{
			// Divides 100-nanosecond ticks by ten million to get seconds, then by 60 to get whole
			// minutes, truncating: 1,200,000,000 ticks are 120 seconds, which gives 2.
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
		/// Sets the shared time-zone pointer to null before any instance uses it.
		/// </summary>
		static unsafe MapiEventRow()
		{
			sMapiEventRowSharedTimeZone = null;
		}
	}
}
