using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalteLor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Folders, rows and calendar events of stores made here, read through the MAPI stand-in.
    /// </summary>
    public unsafe class GalteLorTests
    {
        private const string Recurrence = "043004300A200000000000000000A005000000000000222000000A000000010000000000000000000000604E9A0D907E9A0D06300000093000001C0200003A02000000000000000000000000";

        private static MapiContainer Open(string storeXml)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, storeXml);
            IMsgStore* store;
            Assert.Equal(0, MAPI.OpenStoreFile(path, &store));
            File.Delete(path);
            MapiContainer root = new MapiContainer((IUnknown*)store, MapiRootObjectType.MsgStore, null);
            store->Release();
            return root;
        }

        private static string P(string tag, string value) => $"<prop tag=\"{tag}\">{value}</prop>";

        private static MapiContainer SampleTree() => Open(
            "<store name=\"Mail\">" + P("0x36D00102", "0C01") + P("0x36D70102", "0D01") +
            P("0x3FFA000A", "0x8007000E") + P("0x3FFB000A", "0x8004010F") +
            "<folder name=\"Top\" entryid=\"0A01\">" +
            "  <folder name=\"Inbox\" entryid=\"0B01\">" +
            "    <message>" + P("0x0037001F", "first") + "</message>" +
            "    <message>" + P("0x0037001F", "second") + "</message>" +
            "    <folder name=\"Projects\" entryid=\"0B0101\"/>" +
            "  </folder>" +
            "  <folder entryid=\"0E01\">" + P("0x3001001E", "Archive") + "</folder>" +
            "  <folder name=\"Calendar\" entryid=\"0C01\"/>" +
            "  <folder name=\"Drafts\" entryid=\"0D01\"/>" +
            "</folder></store>");

        /// <summary>One event in a calendar folder, read as the program reads it; null when dropped.</summary>
        private static MapiEventRow Event(string props, string recipients = "")
        {
            // a container disposes its subfolders when it is finalized: the store stays referenced
            using (MapiContainer root = Open("<store><folder name=\"Calendar\"><message>" + props + recipients + "</message></folder></store>"))
            {
                MapiContainer calendar = root.GetSubContainers()[0];
                MapiEventRow item = new MapiEventRow();
                return item.InitWithRow(calendar, calendar.GetRows().Single()) ? item : null;
            }
        }

        private static string Times(string start = "2026-12-07T09:00:00Z", string end = "2026-12-07T09:30:00Z") => P("0x820D0040", start) + P("0x820E0040", end);

        [Fact]
        public void Folders_NamesSubfoldersPathsEntryIdsAndStoreProperties()
        {
            using MapiContainer root = SampleTree();
            MapiContainer top = root.GetSubContainers().Single();
            Assert.Equal("Mail", root.GetContainerName());
            Assert.Equal("Not Loaded", top.GetContainerName());
            Assert.Equal(new[] { "Inbox", "Error", "Calendar", "Drafts" }, top.GetSubContainers().Select(c => { c.GetSubContainers(); return c.GetContainerName(); }));

            MapiContainer projects = root.ContainerWithPath("Top/Inbox/Projects");
            Assert.Same(top.GetSubContainers()[0].GetSubContainers()[0], projects);

            MapiContainer calendar = top.SubcontainerWithEntryId(root._GetCalendarsEntryId());
            Assert.Equal("Calendar", calendar.GetContainerName());
            Assert.Equal("Drafts", top.SubcontainerWithEntryId(root._GetDraftsEntryId()).GetContainerName());
            Assert.Null(root._GetTrashEntryId());

            Assert.Equal("Mail", root.MsgStorePropertyForKey(0x3001001F).AsString());
            // by property id, whatever type is asked for
            Assert.Equal("Mail", root.MsgStorePropertyForKey(0x3001001E).AsString());
        }

        [Fact]
        public void ContainerWithPath_UnknownSegmentGivesNull_AnsiNameMatches()
        {
            using MapiContainer root = SampleTree();
            Assert.Null(root.ContainerWithPath("Top/Nowhere"));
            Assert.Null(root.ContainerWithPath("Top/Inbox/Projects/Deeper"));
            Assert.Null(root.ContainerWithPath("Nowhere/Inbox"));
            Assert.Same(root.GetSubContainers()[0].GetSubContainers()[1], root.ContainerWithPath("Top/Archive"));
        }

        [Fact]
        public void SubcontainerWithEntryId_ComparesWholeIds()
        {
            using MapiContainer root = SampleTree();
            MapiContainer inbox = root.ContainerWithPath("Top/Inbox");
            MapiContainer top = root.GetSubContainers().Single();
            // Inbox's id is a prefix of Projects' id, and neither matches the other
            MapiProperty inboxId = inbox.PropertyForKey(0x0FFF0102);
            Assert.Null(inbox.SubcontainerWithEntryId(inboxId));
            Assert.Same(top.GetSubContainers()[0], top.SubcontainerWithEntryId(inboxId));
            Assert.Null(top.SubcontainerWithEntryId(null));
        }

        [Fact]
        public void MsgStorePropertyForKey_OnlyNotEnoughMemoryErrorsAreReturned()
        {
            using MapiContainer root = SampleTree();
            root.LoadEntry();
            MapiProperty tooBig = root.MsgStorePropertyForKey(0x3FFA001F);
            Assert.Equal(MapiDataType.dtype_ec, tooBig.GetType());
            Assert.Equal(0x8007000Eu, tooBig.AsUInt());
            Assert.Null(root.MsgStorePropertyForKey(0x3FFB001F));
            Assert.Null(root.MsgStorePropertyForKey(0x3FFC001F));
        }

        [Fact]
        public void Rows_GetRowsAndTheEnumeratorListTheContents()
        {
            using MapiContainer root = SampleTree();
            MapiContainer inbox = root.ContainerWithPath("Top/Inbox");
            Assert.Equal(new[] { "first", "second" }, inbox.GetRows().Select(r => r.PropertyForKey(0x0037001F).AsString()));

            MapiRowEnumerator rows = inbox.GetRowEnumerator();
            List<string> subjects = new List<string>();
            while (rows.MoveNext())
                subjects.Add(rows.Current.PropertyForKey(0x0037001F).AsString());
            rows.Reset();
            Assert.True(rows.MoveNext());
            Assert.Equal(new[] { "first", "second" }, subjects);
            Assert.False(inbox.ContainerWithPath("Projects").GetRowEnumerator().MoveNext());
        }

        [Fact]
        public void Event_GettersAttendeesBodyAndToString()
        {
            MapiEventRow item = Event(
                P("0x0037001F", "Plain subject") + P("0x0E1D001F", "Stand-up") + P("0x8208001F", "Room 4") + P("0x82050003", "2") + Times() +
                P("0x8503000B", "true") + P("0x85600040", "2026-12-07T08:45:00Z") + P("0x1000001F", "Every day."),
                "<recipient>" + P("0x3001001F", "Ada") + P("0x3003001F", "ada@example.org") + "</recipient>" +
                "<recipient>" + P("0x3001001F", "sam@example.org") + P("0x3003001F", "sam@example.org") + "</recipient>" +
                "<recipient>" + P("0x0C150003", "1") + "</recipient>");
            Assert.Equal("Stand-up", item.GetTitle());
            Assert.Equal("Room 4", item.GetLocation());
            Assert.True(item.ShowAsBusy());
            Assert.Equal("Mon, 07 Dec 2026 09:00:00 GMT", item.GetStartTimeUTC());
            Assert.Equal("Every day.", item.GetBody());
            Assert.False(item.GetEventRepeats());
            // an attendee whose name is the address keeps the address alone; one with neither is left out
            Assert.Equal(new[] { "Ada/ada@example.org", "/sam@example.org" }, item.GetAttendees().Select(a => a.name + "/" + a.email));
            Assert.Equal("Event Title: Stand-up\nLocation Name: Room 4\nStart Time UTC: Mon, 07 Dec 2026 09:00:00 GMT\n" +
                         "End Time UTC: Mon, 07 Dec 2026 09:30:00 GMT\nEvent has a reminder\nEvent has audio alarm\n" +
                         "Reminder Time UTC: Mon, 07 Dec 2026 08:45:00 GMT,\n", item.ToString());
            item.Dispose();
            item.Dispose();
        }

        [Fact]
        public void Event_DroppedWithoutTitleStartEndOrReminderTime()
        {
            Assert.Equal("Fallback", Event(P("0x0037001F", "Fallback") + Times()).GetTitle());
            Assert.Null(Event(Times()));
            Assert.Null(Event(P("0x0037001F", "t") + P("0x820D0040", "2026-12-07T09:00:00Z")));
            Assert.Null(Event(P("0x0037001F", "t") + P("0x820E0040", "2026-12-07T09:00:00Z")));
            Assert.Null(Event(P("0x0037001F", "t") + Times() + P("0x8503000B", "true")));
            Assert.False(Event(P("0x0037001F", "t") + Times() + P("0x8503000B", "false")).GetHasReminder());
        }

        [Fact]
        public void Event_SoundFlagIsOffOnlyWhenOverriddenAndNotPlayed()
        {
            string reminder = P("0x0037001F", "t") + Times() + P("0x8503000B", "true") + P("0x85600040", "2026-12-07T08:45:00Z");
            Assert.False(Event(reminder + P("0x851C000B", "true") + P("0x851E000B", "false")).GetReminderPlaysSound());
            Assert.True(Event(reminder + P("0x851C000B", "true") + P("0x851E000B", "true")).GetReminderPlaysSound());
            Assert.True(Event(reminder + P("0x851C000B", "false") + P("0x851E000B", "false")).GetReminderPlaysSound());
            Assert.True(Event(reminder).GetReminderPlaysSound());
        }

        [Fact]
        public void Event_AllDayToStringHasNoTimes()
        {
            Assert.Equal("Event Title: Holiday\nLocation Name: \nEvent is all day.\n",
                         Event(P("0x0037001F", "Holiday") + P("0x8215000B", "true") + Times()).ToString());
        }

        [Fact]
        public void Event_RecurringNeedsAWellFormedPatternAndTimeZone()
        {
            string recurring = P("0x0037001F", "Daily") + Times() + P("0x8223000B", "true");
            Assert.True(Event(recurring + P("0x82160102", Recurrence)).GetEventRepeats());
            Assert.Contains("Event Recurs\n", Event(recurring + P("0x82160102", Recurrence)).ToString());
            Assert.True(Event(recurring + P("0x82160102", Recurrence) + P("0x82330102", new string('0', 96))).GetEventRepeats());
            Assert.Null(Event(recurring + P("0x82160102", Recurrence) + P("0x82330102", "C4FFFFFF")));
            Assert.Null(Event(recurring));
            Assert.Null(Event(recurring + P("0x82160102", Recurrence.Substring(0, 60))));
            Assert.Null(Event(recurring + P("0x82160102", "0530" + Recurrence.Substring(4))));
        }
    }
}
