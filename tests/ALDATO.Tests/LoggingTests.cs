using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALDATO.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// A packet of a log file: its type, and for log entries the entry type, source and title;
        /// for watches the watch type in Entry, the name in Title and the value in Source.
        /// </summary>
        public class Packet
        {
            /// <summary>
            /// Field meanings depend on Type; see the summary above.
            /// </summary>
            public SiPacketType Type; public int Entry; public string Source; public string Title;
        }

        /// <summary>
        /// A listener set up as the app config sets it: through its attributes.
        /// </summary>
        public static TraceListenerSIFile NewListener(string dir, int fileSize = 1048576, int fileCount = 10)
        {
            var listener = new TraceListenerSIFile();
            listener.Attributes["basefilename"] = Path.Combine(dir, "Test.sil");
            listener.Attributes["filesize"] = fileSize.ToString();
            listener.Attributes["filecount"] = fileCount.ToString();
            return listener;
        }

        public static string NewDir()
        {
            // A new temp folder named by a GUID on each call, so tests never share files.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "aldato-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        public static List<Packet> ReadPackets(string file)
        {
            var packets = new List<Packet>();
            // FileShare.ReadWrite lets the file be read while the listener still holds it open for
            // writing.
            using (var r = new BinaryReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // Every file starts with the 4-byte "SILF" header, then packets up to the end.
                Assert.Equal("SILF", Encoding.ASCII.GetString(r.ReadBytes(4)));
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    // A packet is a 2-byte type and a 4-byte body length, then the body.
                    var p = new Packet { Type = (SiPacketType)r.ReadUInt16() };
                    var body = new BinaryReader(new MemoryStream(r.ReadBytes(r.ReadInt32())));
                    if (p.Type == SiPacketType.Watchv2)
                    {
                        // Watch body: name length, value length and watch type, then 8 bytes that
                        // are skipped, then the name and the value text.
                        int nameLength = body.ReadInt32(), valueLength = body.ReadInt32();
                        p.Entry = body.ReadInt32();
                        body.ReadDouble();
                        p.Title = Encoding.UTF8.GetString(body.ReadBytes(nameLength));
                        p.Source = Encoding.UTF8.GetString(body.ReadBytes(valueLength));
                    }
                    else
                    {
                        // Log entry body: entry type, one skipped int and five string lengths,
                        // then 20 skipped bytes (4+4+8+4). Only the second and third strings are
                        // read, as source and title.
                        p.Entry = body.ReadInt32();
                        body.ReadInt32();
                        int[] lengths = Enumerable.Range(0, 5).Select(i => body.ReadInt32()).ToArray();
                        body.ReadBytes(4 + 4 + 8 + 4);
                        body.ReadBytes(lengths[0]);
                        p.Source = Encoding.UTF8.GetString(body.ReadBytes(lengths[1]));
                        p.Title = Encoding.UTF8.GetString(body.ReadBytes(lengths[2]));
                    }
                    packets.Add(p);
                }
            }
            return packets;
        }

        [Fact]
        public void TraceEventsBecomeLogEntriesOfTheirLevel()
        {
            string dir = NewDir();
            using (var listener = NewListener(dir))
            {
                foreach (var type in new[] { TraceEventType.Critical, TraceEventType.Error, TraceEventType.Warning, TraceEventType.Information, TraceEventType.Verbose, TraceEventType.Start, TraceEventType.Stop })
                    listener.TraceEvent(null, "Src", type, 1, "{0} event", type);
                listener.Fail("failed");
                listener.Write("written");
                listener.WriteLine("line", "Category");
                listener.Flush();
                List<Packet> packets = ReadPackets(listener.GetLogFiles().Single());

                // The seven event types map in order; then Fail gives Error, and Write and
                // WriteLine give Verbose, as packets 7 to 9.
                Assert.Equal("Fatal Error Warning Message Verbose EnterMethod LeaveMethod Error Verbose Verbose",
                    string.Join(" ", packets.Select(p => (SiLogEntryType)p.Entry)));
                Assert.All(packets, p => Assert.Equal(SiPacketType.LogEntryv2, p.Type));
                Assert.Equal("Critical event", packets[0].Title);
                Assert.Equal("Src", packets[0].Source);
                Assert.Equal("failed", packets[7].Title);
                // WriteLine's category becomes the source of the entry.
                Assert.Equal("Category", packets[9].Source);
            }
        }

        [Fact]
        public void WatchSeparatorSystemInfoAndClearingTheLog()
        {
            string dir = NewDir();
            using (var listener = NewListener(dir))
            {
                listener.TraceData(null, "Src", TraceEventType.Information, TraceListenerBase.idDataWatch, 42, "count");
                listener.TraceData(null, "Src", TraceEventType.Information, TraceListenerBase.idDataWatch, "text", "name");
                listener.TraceData(null, "Src", TraceEventType.Information, TraceListenerBase.idLogSeparator, new object[0]);
                listener.TraceData(null, "Src", TraceEventType.Information, TraceListenerBase.idSystemInfo, new object[] { "System" });
                listener.Flush();
                string file = listener.GetLogFiles().Single();
                List<Packet> packets = ReadPackets(file);

                Assert.Equal(SiPacketType.Watchv2, packets[0].Type);
                Assert.Equal((int)SiWatchType.Integer, packets[0].Entry);
                Assert.Equal("count", packets[0].Title);
                // An integer watch shows its value with its hex form: 42 gives "42 (0x0000002a)".
                Assert.Equal("42 (0x0000002a)", packets[0].Source);
                Assert.Equal((int)SiWatchType.String, packets[1].Entry);
                Assert.Equal((int)SiLogEntryType.Separator, packets[2].Entry);
                Assert.Equal((int)SiLogEntryType.System, packets[3].Entry);
                Assert.Equal("System", packets[3].Title);

                // Clearing deletes the files; the next event starts a new file.
                listener.TraceData(null, "Src", TraceEventType.Information, TraceListenerBase.idClearLog, new object[0]);
                Assert.Empty(listener.GetLogFiles());
                listener.TraceEvent(null, "Src", TraceEventType.Information, 0, "after clearing");
                listener.Flush();
                Assert.Equal("after clearing", ReadPackets(listener.GetLogFiles().Single()).Single().Title);
            }
        }

        [Fact]
        public void FilesRotatePastTheSizeKeepTheCountAndResume()
        {
            string dir = NewDir();
            string message = new string('x', 350);
            using (var listener = NewListener(dir, fileSize: 1000, fileCount: 2))
            {
                for (int i = 0; i < 8; i++)
                    listener.TraceEvent(null, "Src", TraceEventType.Information, 0, message);
            }
            IList<string> files = Directory.GetFiles(dir).OrderBy(f => f).ToList();
            // With a count of two, only the newest two files are kept, and the first, full file is
            // deleted.
            Assert.Equal(2, files.Count);
            // A packet is about 420 bytes, so a file takes three before it passes 1000: 3, 3, 2.
            Assert.Equal(new[] { 3, 2 }, files.Select(f => ReadPackets(f).Count));

            // A new listener on the same folder appends to the newest file instead of starting
            // another: it grows from 2 to 3 packets, and the file list stays the same.
            using (var listener = NewListener(dir, fileSize: 1000, fileCount: 2))
            {
                listener.TraceEvent(null, "Src", TraceEventType.Information, 0, "resumed");
                listener.Flush();
                Assert.Equal(files, listener.GetLogFiles());
                Assert.Equal(3, ReadPackets(files[1]).Count);
            }
        }

        /// <summary>
        /// The packets of the newest file of the listener that the test config registers.
        /// </summary>
        public static List<Packet> ConfiguredLogPackets()
        {
            // Flushed first so that entries written through Trace are in the file before it is
            // read.
            Trace.Flush();
            return ReadPackets(TraceListenerSIFile.GetLogFilesFromTraceInstance().Last());
        }

        [Fact]
        public void LogFacadeReachesTheConfiguredListenerUnderTheTypeName()
        {
            // A unique marker picks this test's entries out of the shared configured log.
            string marker = Guid.NewGuid().ToString();
            Log<LoggingTests>.LogInfo("info {0}", marker);
            Log<LoggingTests>.LogError("error {0}", marker);
            Log<LoggingTests>.LogException(new InvalidOperationException("boom"), marker, TraceEventType.Warning);
            Log<LoggingTests>.DataVerbose(marker, 1);

            List<Packet> packets = ConfiguredLogPackets().Where(p => p.Title.Contains(marker)).ToList();
            Assert.All(packets, p => Assert.Equal("LoggingTests", p.Source));
            // The verbose data call leaves no matching entry, so exactly three are expected.
            Assert.Equal("Message Error Warning", string.Join(" ", packets.Select(p => (SiLogEntryType)p.Entry)));
            Assert.Equal("info " + marker, packets[0].Title);
            // The exception entry takes the level passed in (Warning). Its title is the message,
            // then the exception's type and text.
            Assert.StartsWith(marker + ": System.InvalidOperationException: boom", packets[2].Title);
        }
    }
}
