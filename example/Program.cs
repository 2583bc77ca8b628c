/*
 * Runs in one of two modes chosen by the arguments. serve starts an ALSession server that logs its
 * events; on a thread per incoming stream it answers the stream's length-prefixed text, then
 * opens, writes and closes a stream of its own. read opens a MAPI store file, walks its folder
 * tree printing each folder with its item count, and afterwards lists the notes and appointments
 * found as email and event summaries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using AutoLoader;
using GalteLor;

namespace Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "serve")
                return Serve(args[1]);
            if (args.Length == 2 && args[0] == "read")
                return Read(args[1]);
            // Exit codes are 2 for bad arguments; Read gives 1 when the store won't open and 0
            // otherwise.
            Console.Error.WriteLine("usage: Example serve TYPE | read STORE.xml");
            return 2;
        }

        // serve TYPE: an ALSession of that service type that answers each incoming stream's text on
        // the same stream, then opens a stream of its own, sends a line and closes it.
        static int Serve(string type)
        {
            ALSession session = new ALSession(type);
            session.ALSessionShouldAcceptPeerCertificatesEvent += (s, local, peer) =>
            {
                Console.WriteLine("peer certificate: {0}", peer[0].Subject);
                return true;
            };
            session.ALSessionIsActiveEvent += s => Console.WriteLine("session active");
            session.ALSessionInterruptedEvent += s => Console.WriteLine("session interrupted");
            session.ALSessionAuthenticationVersionMismatchEvent += s => Console.WriteLine("authentication version mismatch");
            session.ALSessionStreamClosingEvent += (s, stream) => Console.WriteLine("stream {0} closed by the peer", stream._StreamID);
            session.ALSessionNewIncomingStreamEvent += (s, stream) =>
            {
                Console.WriteLine("incoming stream {0}", stream._StreamID);
                // the muxer delivers the stream's data after this event returns
                new Thread(() => Answer(session, stream)).Start();
            };

            session.StartServer();
            Console.WriteLine("serving {0} as {1}; Ctrl-C ends", type, session.Name);
            // Sleep(Infinite) never returns, so the server runs until the process is ended and the
            // return below is not reached.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static void Answer(ALSession session, ALStream stream)
        {
            // ReadText blocks until the length and the text arrive and gives null if the stream
            // ends first; the reply is then just "you said: ".
            string text = ReadText(stream);
            Console.WriteLine("stream {0} says: {1}", stream._StreamID, text);
            WriteText(stream, "you said: " + text);

            ALStream mine = session.NewStreamWithName("example");
            WriteText(mine, "hello from " + session.Name);
            session.CloseStream(mine);
            Console.WriteLine("sent a line on stream {0} and closed it", mine._StreamID);
        }

        // one text message: its UTF-8 length (4 bytes), then the text
        static void WriteText(ALStream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            byte[] message = new byte[4 + bytes.Length];
            // The length is in BitConverter's machine byte order, so on a little-endian machine
            // "hi" becomes 02 00 00 00 68 69.
            BitConverter.GetBytes(bytes.Length).CopyTo(message, 0);
            bytes.CopyTo(message, 4);
            stream.WriteData(ref message);
        }

        static string ReadText(ALStream stream)
        {
            byte[] length = stream.ReadDataOfLength(4);
            // The length is read back in the same machine byte order that WriteText used.
            byte[] bytes = length == null ? null : stream.ReadDataOfLength(BitConverter.ToInt32(length, 0));
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }
    
        // read STORE.xml: the store's folder tree, then each email and each calendar event
        static unsafe int Read(string path)
        {
            IMsgStore* store;
            // A negative HRESULT means failure.
            if (MAPI.OpenStoreFile(path, &store) < 0)
                return 1;
            using (MapiContainer root = new MapiContainer((IUnknown*)store, MapiRootObjectType.MsgStore, null))
            {
                store->Release();
                List<string> emails = new List<string>();
                List<string> events = new List<string>();
                // Emails and events are collected during the walk and printed only after the whole
                // tree.
                PrintTree(root, 0, emails, events);
                Console.WriteLine();
                Console.WriteLine("Emails:");
                emails.ForEach(e => Console.WriteLine(e));
                Console.WriteLine("Calendar events:");
                events.ForEach(e => Console.WriteLine(e));
            }
            return 0;
        }

        static void PrintTree(MapiContainer folder, int depth, List<string> emails, List<string> events)
        {
            List<MapiContainer> subfolders = folder.GetSubContainers();
            List<MapiRow> rows = folder.GetRows();
            // The indent is two spaces per level, so a folder at depth 2 gets four.
            Console.WriteLine("{0}{1} ({2} items)", new string(' ', depth * 2), folder.GetContainerName(), rows.Count);
            foreach (MapiRow row in rows)
            {
                // The tag's low 16 bits, 0x001F, make it a Unicode string. Rows without it give
                // null and are skipped.
                string messageClass = row.PropertyForKey(0x001A001F)?.AsString();
                // The match is exact, so a longer class that begins with IPM.Note counts as
                // neither kind.
                if (messageClass == "IPM.Appointment")
                {
                    using (MapiEventRow item = new MapiEventRow())
                    {
                        // A row whose init fails is dropped without output; using still disposes
                        // the item.
                        if (item.InitWithRow(folder, row))
                            events.Add(item.ToString());
                    }
                }
                else if (messageClass == "IPM.Note")
                {
                    using (MapiEmailRow email = new MapiEmailRow())
                    {
                        if (email.Init(folder, row))
                            emails.Add(string.Format("From: {0}\nTo: {1}\nCc: {2}\nSubject: {3}\nDate: {4}\nEML length: {5} bytes\n",
                                email.GetFromField(), email.GetToField(), email.GetCCField(), email.GetSubjectField(), email.GetDateField(), email.GetEMLLength()));
                    }
                }
            }
            // Subfolders are walked depth first, after the folder's own items, so their emails and
            // events come later in the lists.
            subfolders.ForEach(f => PrintTree(f, depth + 1, emails, events));
        }
    }
}
