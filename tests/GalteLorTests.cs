/*
 * Exercises the GalteLor readers against small message stores written as XML, opened with
 * MAPI.OpenStoreFile and wrapped in a root MapiContainer. Folder tests walk the SampleTree
 * hierarchy by subfolder list, path and entry id, and read store-level properties; row tests list
 * a folder's messages. The Event and Email helpers each build a one-folder, one-message store and
 * hand the row to MapiEventRow.InitWithRow or MapiEmailRow.Init, returning null when that call
 * rejects it. Most assertions check which property combinations get a row dropped and how kept
 * rows render, down to the exact length of the exported EML text.
 */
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
        /// <summary>
        /// Hex recurrence pattern stored under 0x82160102; the recurrence test uses it as is and,
        /// for rejected rows, cut to its first 60 hex digits or with its first two bytes replaced.
        /// </summary>
        private const string Recurrence = "043004300A200000000000000000A005000000000000222000000A000000010000000000000000000000604E9A0D907E9A0D06300000093000001C0200003A02000000000000000000000000";

        /// <summary>
        /// Writes the XML to a temporary file, opens it and deletes the file right away, so later
        /// reads in a test go through the opened store. OpenStoreFile must return 0; Release then
        /// drops the reference it handed out, and the returned root is what callers dispose.
        /// </summary>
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

        /// <summary>
        /// Tag and value are pasted in unescaped, so a value holding markup characters must be
        /// escaped by the caller, as the Message-ID value is.
        /// </summary>
        private static string P(string tag, string value) => $"<prop tag=\"{tag}\">{value}</prop>";

        /// <summary>
        /// Store-level 0x36D00102 and 0x36D70102 hold the entry ids of the Calendar and Drafts
        /// folders, which the entry-id lookups read back; 0x3FFA000A and 0x3FFB000A hold two error
        /// codes for the error test. The folder 0E01 has no name attribute and is named only by its
        /// 0x3001001E property.
        /// </summary>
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
                // The store holds one folder with one message, which Single asserts.
                MapiContainer calendar = root.GetSubContainers()[0];
                MapiEventRow item = new MapiEventRow();
                return item.InitWithRow(calendar, calendar.GetRows().Single()) ? item : null;
            }
        }

        /// <summary>
        /// Start under 0x820D0040 and end under 0x820E0040, half an hour apart by default; tests
        /// that need one missing write the single property themselves.
        /// </summary>
        private static string Times(string start = "2026-12-07T09:00:00Z", string end = "2026-12-07T09:30:00Z") => P("0x820D0040", start) + P("0x820E0040", end);

        [Fact]
        public void Folders_NamesSubfoldersPathsEntryIdsAndStoreProperties()
        {
            using MapiContainer root = SampleTree();
            MapiContainer top = root.GetSubContainers().Single();
            Assert.Equal("Mail", root.GetContainerName());
            // Top has not yet had its own GetSubContainers call here and reports "Not Loaded"; the
            // next line loads each child before asking its name.
            Assert.Equal("Not Loaded", top.GetContainerName());
            // The 0E01 folder, with no name attribute, reports "Error" even once loaded, while
            // path lookup still finds it as Archive.
            Assert.Equal(new[] { "Inbox", "Error", "Calendar", "Drafts" }, top.GetSubContainers().Select(c => { c.GetSubContainers(); return c.GetContainerName(); }));

            MapiContainer projects = root.ContainerWithPath("Top/Inbox/Projects");
            // Same, not Equal: the path walk hands back the very object that the subfolder lists
            // hold.
            Assert.Same(top.GetSubContainers()[0].GetSubContainers()[0], projects);

            // The root's calendar id (0C01) is matched against top's direct children.
            MapiContainer calendar = top.SubcontainerWithEntryId(root._GetCalendarsEntryId());
            Assert.Equal("Calendar", calendar.GetContainerName());
            Assert.Equal("Drafts", top.SubcontainerWithEntryId(root._GetDraftsEntryId()).GetContainerName());
            // The store has no trash id property, so the lookup gives null.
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
            // A path running past a leaf folder fails like an unknown segment, and so does an
            // unknown first segment.
            Assert.Null(root.ContainerWithPath("Top/Inbox/Projects/Deeper"));
            Assert.Null(root.ContainerWithPath("Nowhere/Inbox"));
            // Archive is matched through the 0x3001001E property, since that folder has no name
            // attribute.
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
            // Inbox's only child, Projects, has an id starting with these bytes, so null here
            // shows the lengths are compared too.
            Assert.Null(inbox.SubcontainerWithEntryId(inboxId));
            Assert.Same(top.GetSubContainers()[0], top.SubcontainerWithEntryId(inboxId));
            // A null id finds nothing rather than throwing.
            Assert.Null(top.SubcontainerWithEntryId(null));
        }

        [Fact]
        public void MsgStorePropertyForKey_OnlyNotEnoughMemoryErrorsAreReturned()
        {
            using MapiContainer root = SampleTree();
            root.LoadEntry();
            // Asked with string type 001F, the 0x3FFA property comes back as the stored error:
            // type dtype_ec, value 0x8007000E.
            MapiProperty tooBig = root.MsgStorePropertyForKey(0x3FFA001F);
            Assert.Equal(MapiDataType.dtype_ec, tooBig.GetType());
            Assert.Equal(0x8007000Eu, tooBig.AsUInt());
            // The 0x3FFB property holds 0x8004010F, another error code, and gives null just as the
            // absent 0x3FFC property does.
            Assert.Null(root.MsgStorePropertyForKey(0x3FFB001F));
            Assert.Null(root.MsgStorePropertyForKey(0x3FFC001F));
        }

        [Fact]
        public void Rows_GetRowsAndTheEnumeratorListTheContents()
        {
            using MapiContainer root = SampleTree();
            MapiContainer inbox = root.ContainerWithPath("Top/Inbox");
            // GetRows lists the messages in the order the store file gives them.
            Assert.Equal(new[] { "first", "second" }, inbox.GetRows().Select(r => r.PropertyForKey(0x0037001F).AsString()));

            MapiRowEnumerator rows = inbox.GetRowEnumerator();
            List<string> subjects = new List<string>();
            while (rows.MoveNext())
                subjects.Add(rows.Current.PropertyForKey(0x0037001F).AsString());
            // Reset rewinds the enumerator, so MoveNext succeeds again after the first pass ran
            // out.
            rows.Reset();
            Assert.True(rows.MoveNext());
            Assert.Equal(new[] { "first", "second" }, subjects);
            // An empty folder's enumerator reports no row on the first MoveNext.
            Assert.False(inbox.ContainerWithPath("Projects").GetRowEnumerator().MoveNext());
        }

        [Fact]
        public void Event_GettersAttendeesBodyAndToString()
        {
            // Title comes from 0x0E1D001F over 0x0037001F, busy from 0x82050003 of 2, the reminder
            // from 0x8503000B plus its time in 0x85600040, the body from 0x1000001F; attendee name
            // and address come from 0x3001001F and 0x3003001F.
            MapiEventRow item = Event(
                P("0x0037001F", "Plain subject") + P("0x0E1D001F", "Stand-up") + P("0x8208001F", "Room 4") + P("0x82050003", "2") + Times() +
                P("0x8503000B", "true") + P("0x85600040", "2026-12-07T08:45:00Z") + P("0x1000001F", "Every day."),
                "<recipient>" + P("0x3001001F", "Ada") + P("0x3003001F", "ada@example.org") + "</recipient>" +
                "<recipient>" + P("0x3001001F", "sam@example.org") + P("0x3003001F", "sam@example.org") + "</recipient>" +
                "<recipient>" + P("0x0C150003", "1") + "</recipient>");
            Assert.Equal("Stand-up", item.GetTitle());
            Assert.Equal("Room 4", item.GetLocation());
            Assert.True(item.ShowAsBusy());
            // Times come out in RFC 1123 form: weekday, day, month, year, time and GMT.
            Assert.Equal("Mon, 07 Dec 2026 09:00:00 GMT", item.GetStartTimeUTC());
            Assert.Equal("Every day.", item.GetBody());
            Assert.False(item.GetEventRepeats());
            // an attendee whose name is the address keeps the address alone; one with neither is left out
            Assert.Equal(new[] { "Ada/ada@example.org", "/sam@example.org" }, item.GetAttendees().Select(a => a.name + "/" + a.email));
            // ToString has one line each for title, location, start and end, then the reminder and
            // alarm lines, and ends the reminder time with a comma; body and attendees are not
            // part of it.
            Assert.Equal("Event Title: Stand-up\nLocation Name: Room 4\nStart Time UTC: Mon, 07 Dec 2026 09:00:00 GMT\n" +
                         "End Time UTC: Mon, 07 Dec 2026 09:30:00 GMT\nEvent has a reminder\nEvent has audio alarm\n" +
                         "Reminder Time UTC: Mon, 07 Dec 2026 08:45:00 GMT,\n", item.ToString());
            item.Dispose();
            // A second Dispose must not throw.
            item.Dispose();
        }

        [Fact]
        public void Event_DroppedWithoutTitleStartEndOrReminderTime()
        {
            // Without 0x0E1D001F the title falls back to 0x0037001F; with neither, the event is
            // dropped.
            Assert.Equal("Fallback", Event(P("0x0037001F", "Fallback") + Times()).GetTitle());
            Assert.Null(Event(Times()));
            // Missing end, then missing start: either drops the event.
            Assert.Null(Event(P("0x0037001F", "t") + P("0x820D0040", "2026-12-07T09:00:00Z")));
            Assert.Null(Event(P("0x0037001F", "t") + P("0x820E0040", "2026-12-07T09:00:00Z")));
            // A reminder flag set without a reminder time drops the event, while a cleared flag
            // keeps it with no reminder.
            Assert.Null(Event(P("0x0037001F", "t") + Times() + P("0x8503000B", "true")));
            Assert.False(Event(P("0x0037001F", "t") + Times() + P("0x8503000B", "false")).GetHasReminder());
        }

        [Fact]
        public void Event_SoundFlagIsOffOnlyWhenOverriddenAndNotPlayed()
        {
            string reminder = P("0x0037001F", "t") + Times() + P("0x8503000B", "true") + P("0x85600040", "2026-12-07T08:45:00Z");
            // Sound is off only when 0x851C000B is true and 0x851E000B false; the other pairs, and
            // neither property, leave it on.
            Assert.False(Event(reminder + P("0x851C000B", "true") + P("0x851E000B", "false")).GetReminderPlaysSound());
            Assert.True(Event(reminder + P("0x851C000B", "true") + P("0x851E000B", "true")).GetReminderPlaysSound());
            Assert.True(Event(reminder + P("0x851C000B", "false") + P("0x851E000B", "false")).GetReminderPlaysSound());
            Assert.True(Event(reminder).GetReminderPlaysSound());
        }

        [Fact]
        public void Event_AllDayToStringHasNoTimes()
        {
            // The all-day flag 0x8215000B replaces the start and end lines with "Event is all
            // day.", and a missing location still prints an empty Location Name line.
            Assert.Equal("Event Title: Holiday\nLocation Name: \nEvent is all day.\n",
                         Event(P("0x0037001F", "Holiday") + P("0x8215000B", "true") + Times()).ToString());
        }

        [Fact]
        public void Event_RecurringNeedsAWellFormedPatternAndTimeZone()
        {
            string recurring = P("0x0037001F", "Daily") + Times() + P("0x8223000B", "true");
            // The recurrence flag 0x8223000B with the well-formed pattern makes the event repeat
            // and adds an "Event Recurs" line to ToString.
            Assert.True(Event(recurring + P("0x82160102", Recurrence)).GetEventRepeats());
            Assert.Contains("Event Recurs\n", Event(recurring + P("0x82160102", Recurrence)).ToString());
            // A 0x82330102 value of 48 zero bytes keeps the event, while the four-byte value on
            // the next line drops it.
            Assert.True(Event(recurring + P("0x82160102", Recurrence) + P("0x82330102", new string('0', 96))).GetEventRepeats());
            Assert.Null(Event(recurring + P("0x82160102", Recurrence) + P("0x82330102", "C4FFFFFF")));
            // A flag without a pattern, a pattern cut to 30 bytes, or one with altered leading
            // bytes each drop the event.
            Assert.Null(Event(recurring));
            Assert.Null(Event(recurring + P("0x82160102", Recurrence.Substring(0, 60))));
            Assert.Null(Event(recurring + P("0x82160102", "0530" + Recurrence.Substring(4))));
        }

        /// <summary>One email in a folder, read as the program reads it; null when dropped.</summary>
        private static MapiEmailRow Email(string props, string children = "")
        {
            // The message's entryid AB01 is what GetRemoteID returns as hex.
            using (MapiContainer root = Open("<store><folder name=\"Inbox\"><message entryid=\"AB01\">" + props + children + "</message></folder></store>"))
            {
                MapiContainer inbox = root.GetSubContainers()[0];
                MapiEmailRow email = new MapiEmailRow();
                return email.Init(inbox, inbox.GetRows().Single()) ? email : null;
            }
        }

        private const string Sender = "<prop tag=\"0x0065001F\">ada@example.org</prop>";
        /// <summary>
        /// Subject carries Sender, so every email built from it has a sender address.
        /// </summary>
        private const string Subject = "<prop tag=\"0x0E1D001F\">Report</prop>" + Sender;
        private const string PlainText = "<prop tag=\"0x1000001F\">All green.</prop>";
        private const string Html = "<prop tag=\"0x10130102\">3C703E48693C2F703E</prop>";
        /// <summary>
        /// 0x0E1B000B true marks the message as having attachments, which lets a message with no
        /// body still be exported.
        /// </summary>
        private const string Attached = "<prop tag=\"0x0E1B000B\">true</prop>";

        /// <summary>
        /// The recipient type goes in 0x0C150003; the name is optional so the To line can be tested
        /// with address-only entries.
        /// </summary>
        private static string Recipient(string type, string name, string address) =>
            "<recipient>" + P("0x0C150003", type) + (name == null ? "" : P("0x3001001F", name)) + P("0x3003001F", address) + "</recipient>";

        private static string B64(byte[] data) => System.Convert.ToBase64String(data);

        [Fact]
        public void Email_ReadsFieldsAttachmentsAndEmlLength()
        {
            MapiEmailRow email = Email(
                P("0x001A001F", "IPM.Note") + Subject + P("0x0042001F", "Ada") +
                P("0x0E04001F", "Sam") + P("0x0E03001F", "Bob") + P("0x0E02001F", "Eve") +
                P("0x0E060040", "2026-12-01T08:30:00Z") + P("0x00390040", "2026-11-30T08:30:00Z") +
                P("0x1035001F", "&lt;r1@example.org&gt;") + P("0x0E070003", "1") + PlainText + Attached,
                "<attachment>" + P("0x3707001F", "report.txt") + P("0x370E001F", "text/plain") + P("0x37050003", "1") +
                P("0x0E200003", "3") + P("0x3712001F", "r1") + P("0x37010102", "414243") + "</attachment>" +
                "<attachment>" + P("0x3704001F", "inner.msg") + P("0x37050003", "5") + "</attachment>");
            // From joins the 0x0042001F name and the 0x0065001F address as Name <address>.
            Assert.Equal("Ada <ada@example.org>", email.GetFromField());
            Assert.Equal(new[] { "Sam", "Bob", "Eve", "Report" }, new[] { email.GetToField(), email.GetCCField(), email.GetBCCField(), email.GetSubjectField() });
            // Date comes from 0x0E060040 ahead of 0x00390040; the fallback test uses the latter
            // alone.
            Assert.Equal("Tue, 01 Dec 2026 08:30:00 GMT", email.GetDateField());
            // The value was written escaped in the XML and comes back with plain angle brackets.
            Assert.Equal("<r1@example.org>", email.GetMessageID());
            Assert.Equal("AB01", email.GetRemoteID());
            Assert.Equal(1u, email.GetMessageAttributes());
            Assert.True(email.HasPlainText() && email.HasAttachments());
            Assert.False(email.HasHTML() || email.HasRTF() || email.IsMultipart());
            msg_attachment_t[] attachments = email.GetAttachmentInfo();
            // Attachments are numbered in order whether valid or not: method 1 with data is valid
            // as file 0, sized from 0x0E200003; method 5 is invalid as file 1, named from
            // 0x3704001F since it has no 0x3707001F, with no MIME type, size or content id.
            Assert.Equal(new[] { "True report.txt text/plain 0 3 r1", "False inner.msg  1 0 " },
                         attachments.Select(a => $"{a.isValid} {a.filename} {a.mimeTag} {a.filenumber} {a.filesize} {a.contentID}"));

            // the embedded message, not stored by value, is left out
            string eml =
                "From: Ada <ada@example.org>\r\nTo: Sam\r\nCc: Bob\r\nBcc: Eve\r\nSubject: Report\r\n" +
                "Date: Tue, 01 Dec 2026 08:30:00 GMT\r\nMessage-ID: <r1@example.org>\r\nMIME-Version: 1.0\r\n" +
                "Content-Type: multipart/mixed; boundary=\"=_mixed_part\"\r\n\r\n" +
                "--=_mixed_part\r\nContent-Type: text/plain; charset=\"utf-8\"\r\nContent-Transfer-Encoding: base64\r\n\r\nQWxsIGdyZWVuLg==\r\n" +
                "--=_mixed_part\r\nContent-Disposition: attachment; filename=\"report.txt\"\r\nContent-ID: <r1>\r\n" +
                "Content-Type: text/plain; name=\"report.txt\"\r\nContent-Transfer-Encoding: base64\r\n\r\nQUJD\r\n--=_mixed_part--\r\n";
            // The expected text has the content id wrapped in angle brackets and the body and
            // attachment bytes in base64; asking twice must give the same length.
            Assert.Equal((uint)eml.Length, email.GetEMLLength());
            Assert.Equal((uint)eml.Length, email.GetEMLLength());
            email.Dispose();
            email.Dispose();
        }

        [Fact]
        public void Email_RejectedForAnotherClassOrNothingToExport()
        {
            // A message class other than plain IPM.Note drops the email, even one that starts with
            // it; a missing class is accepted.
            Assert.Null(Email(P("0x001A001F", "IPM.Note.SMIME") + Subject + PlainText));
            Assert.Null(Email(P("0x001A001F", "IPM.Appointment") + Subject + PlainText));
            Assert.NotNull(Email(Subject + PlainText));
            // A body or a true attachment flag is needed: subject alone, or the flag set false,
            // drops the email.
            Assert.Null(Email(Subject));
            Assert.Null(Email(Subject + P("0x0E1B000B", "false")));
            Assert.NotNull(Email(Subject + Attached));
        }

        [Fact]
        public void Email_MultipartOnlyWithTwoBodies()
        {
            // IsMultipart needs both an HTML and a plain-text body; an attachment next to one body
            // does not make it true.
            Assert.False(Email(Subject + Html + Attached).IsMultipart());
            Assert.True(Email(Subject + Html + PlainText).IsMultipart());
            Assert.True(Email(Subject + Html + PlainText + Attached).IsMultipart());
            Assert.False(Email(Subject + Html).IsMultipart());
        }

        [Fact]
        public void Email_FromSubjectCcAndDateFallbacks()
        {
            string subject = P("0x0E1D001F", "Report") + PlainText;
            // A 0x0042001F name with the 0x0C1F001F address gives Name <address>, but 0x0065001F
            // wins over 0x0C1F001F and, with no name, stands alone; with neither name nor address
            // the field is null yet the email is kept.
            Assert.Equal("Ada <ada@x.org>", Email(subject + P("0x0042001F", "Ada") + P("0x0C1F001F", "ada@x.org")).GetFromField());
            Assert.Equal("ada@example.org", Email(subject + Sender + P("0x0C1F001F", "ada@x.org")).GetFromField());
            Assert.Equal("ada@x.org", Email(subject + P("0x0C1F001F", "ada@x.org")).GetFromField());
            Assert.Equal("Ada", Email(subject + P("0x0042001F", "Ada")).GetFromField());
            Assert.Null(Email(subject).GetFromField());

            // Without 0x0E1D001F the subject is the 0x003D001F prefix plus 0x0037001F, and missing
            // either part drops the email.
            Assert.Equal("RE: Report", Email(Sender + PlainText + P("0x003D001F", "RE: ") + P("0x0037001F", "Report")).GetSubjectField());
            Assert.Null(Email(Sender + PlainText + P("0x0037001F", "Report")));
            Assert.Null(Email(Sender + PlainText + P("0x003D001F", "RE: ")));

            // Empty CC and BCC strings read as null, and the date falls back to 0x00390040.
            MapiEmailRow email = Email(Subject + PlainText + P("0x0E03001F", "") + P("0x0E02001F", "") + P("0x00390040", "2026-11-30T08:30:00Z"));
            Assert.Null(email.GetCCField());
            Assert.Null(email.GetBCCField());
            Assert.Equal("Mon, 30 Nov 2026 08:30:00 GMT", email.GetDateField());
        }

        [Fact]
        public void Email_ToLineFromTheRecipientTableWhenNoDisplayTo()
        {
            string recipients = Recipient("1", "Grace", "grace@example.org") + Recipient("2", "Ada", "ada@example.org") +
                                Recipient("1", null, "sam@example.org") + Recipient("1", "bob@example.org", "bob@example.org");
            // Only type 1 recipients join, comma-separated, in table order: no name, or a name
            // equal to the address, leaves the bare address, and the type 2 entry is skipped.
            Assert.Equal("Grace <grace@example.org>, sam@example.org, bob@example.org", Email(Subject + PlainText, recipients).GetToField());
            // A 0x0E04001F display string wins over the table, and with only type 2 recipients the
            // field is null.
            Assert.Equal("Team", Email(Subject + PlainText + P("0x0E04001F", "Team"), recipients).GetToField());
            Assert.Null(Email(Subject + PlainText, Recipient("2", "Ada", "ada@example.org")).GetToField());
        }

        [Fact]
        public void EmlLength_FollowsHeaderPartAndAttachmentEncoding()
        {
            System.Text.Encoding cp1252 = System.Text.Encoding.GetEncoding(1252);
            // Header tail shared by the plain and HTML parts, which both go out in the code page
            // that 0x3FDE0003 names.
            string charset = "; charset=\"" + cp1252.WebName + "\"\r\nContent-Transfer-Encoding: base64\r\n\r\n";
            // the RTF example of [MS-OXRTFCP]
            string rtf = "2D0000002B0000004C5A4675F1C5C7A703000A007263706731323542320AF32068656C090020627705B06C647D0A800FA0";
            // The non-ASCII subject and sender name go out as UTF-8 base64 encoded words, and
            // 0x340D0003 of 0 has the stored RTF decompressed to the text in rtfText.
            string props = P("0x0E1D001F", "Café") + P("0x0042001F", "Zoë Ng") + P("0x0065001F", "zoe@example.org") + P("0x3FDE0003", "1252") +
                           P("0x1000001F", "Crème brûlée") + P("0x10130102", "3C4E9672529B29A074BD") + P("0x10090102", rtf) + P("0x340D0003", "0") + Attached;
            string rtfText = B64(System.Text.Encoding.ASCII.GetBytes("{\\rtf1\\ansi\\ansicpg1252\\pard hello world}\r\n"));
            string fileName = "=?utf-8?B?" + B64(System.Text.Encoding.UTF8.GetBytes("Ünïcode.bin")) + "?=";
            // The file name is non-ASCII, so both the filename and name parameters carry it as a
            // UTF-8 encoded word; its three bytes encode to AP8Q.
            string attachment = "<attachment>" + P("0x3707001F", "Ünïcode.bin") + P("0x37050003", "1") + P("0x37010102", "00FF10") + "</attachment>";
            // Three bodies and an attachment give multipart/mixed around multipart/alternative,
            // whose parts run plain, RTF, HTML; no To, Date or Message-ID lines appear because
            // none are set.
            string eml =
                "From: =?utf-8?B?" + B64(System.Text.Encoding.UTF8.GetBytes("Zoë Ng")) + "?= <zoe@example.org>\r\n" +
                "Subject: =?utf-8?B?" + B64(System.Text.Encoding.UTF8.GetBytes("Café")) + "?=\r\nMIME-Version: 1.0\r\n" +
                "Content-Type: multipart/mixed; boundary=\"=_mixed_part\"\r\n\r\n--=_mixed_part\r\n" +
                "Content-Type: multipart/alternative; boundary=\"=_alternative_part\"\r\n\r\n" +
                "--=_alternative_part\r\nContent-Type: text/plain" + charset + B64(cp1252.GetBytes("Crème brûlée")) + "\r\n" +
                "--=_alternative_part\r\nContent-Type: text/rtf\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
                rtfText + "\r\n" +
                "--=_alternative_part\r\nContent-Type: text/html" + charset + B64(cp1252.GetBytes("<b>Cée</b>")) + "\r\n" +
                "--=_alternative_part--\r\n" +
                "--=_mixed_part\r\nContent-Disposition: attachment; filename=\"" + fileName + "\"\r\n" +
                "Content-Type: application/octet-stream; name=\"" + fileName + "\"\r\n" +
                "Content-Transfer-Encoding: base64\r\n\r\nAP8Q\r\n--=_mixed_part--\r\n";
            Assert.Equal((uint)eml.Length, Email(props, attachment).GetEMLLength());

            // RTF the store keeps uncompressed goes out as it is
            int rawPart = B64(new byte[rtf.Length / 2]).Length;
            Assert.Equal((uint)(eml.Length - rtfText.Length + rawPart), Email(props.Replace(P("0x340D0003", "0"), P("0x340D0003", "0x8000")), attachment).GetEMLLength());

            // base64 in lines of 76 characters: 800 make 11 lines
            string single = "From: ada@example.org\r\nSubject: Report\r\nMIME-Version: 1.0\r\n" +
                            "Content-Type: text/plain; charset=\"utf-8\"\r\nContent-Transfer-Encoding: base64\r\n\r\n";
            // 600 ASCII bytes make 600 / 3 * 4 = 800 base64 characters; 10 lines of 76 hold 760,
            // the last 40 form the 11th, and each line ends in CRLF. With one body and no
            // attachment the message is a single text/plain part.
            Assert.Equal((uint)(single.Length + 800 + 11 * 2), Email(Subject + P("0x1000001F", new string('a', 600))).GetEMLLength());
        }
    }
}
