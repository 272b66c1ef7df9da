/*
 * Writes trace output to rotating binary log files that begin with an ASCII magic header and then
 * hold a run of packets, each framed as a ushort packet type, an Int32 body length and the body
 * bytes. Calls from TraceListenerBase reach HandleTraceData or HandleTraceEvent, which choose an
 * entry type and viewer, turn the payload into bytes, build a body with WriteLogEntry or
 * WriteWatchEntry, and pass it to WritePackage. WritePackage calls EnsureWriter first, so the file
 * is opened lazily and rotated once it grows past FileSize. File names are BaseFilename plus a
 * timestamp under the user app-data path, and rotation deletes the oldest files so that at most
 * FileCount remain. The bw and fs fields hold the single open file, and EnsureWriter, Flush,
 * Dispose, the clear-log case and GetLogFiles lock on the instance around it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Logging
{
    public class TraceListenerSIFile : TraceListenerBase
    {
        #region constants

        /// <summary>
        /// Written only at the start of an empty file, so appending to an existing log never adds a
        /// second header.
        /// </summary>
        const string HSmartInspectMagic = @"SILF";
        const string KeyBaseFilename = @"basefilename";
        const string KeyFileCount = @"filecount";
        const string KeyFileSize = @"filesize";
        /// <summary>
        /// Used both to build and to parse the file-name suffix. The leading underscore separates
        /// it from the base name, and it uses underscores instead of colons so the result is a
        /// valid Windows file name.
        /// </summary>
        const string DateFormat = @"_yyyy-MM-dd HH_mm_ss";

        #endregion


        #region private fields

        /// <summary>
        /// Both stay null while no file is open; EnsureWriter opens them on the first write and
        /// _CloseWriter sets them back to null.
        /// </summary>
        BinaryWriter bw = null;
        FileStream fs = null;
        /// <summary>
        /// Directory that a relative BaseFilename is expanded against in _GetLogFiles and
        /// _NextFile.
        /// </summary>
        string basePath = @"";

        string _BaseFilename = @"Log.sil";
        /// <summary>
        /// These flags mark that a value is settled, whether set in code or read from Attributes on
        /// first access. Once a flag is set, Attributes is no longer consulted for that value.
        /// </summary>
        bool _BaseFilenamePropSet = false;
        int _FileCount = 10;
        bool _FileCountPropSet = false;
        /// <summary>
        /// 1048576 bytes is 1 MiB, the default size at which EnsureWriter rotates to a new file.
        /// </summary>
        int _FileSize = 1048576;
        bool _FileSizePropSet = false;


        #endregion


        #region constructors


        public TraceListenerSIFile()
            : base()
        {
            basePath = PathEx.GetUserAppDataPath(false);
        }

        #endregion

        /// <summary>
        /// The base class is disposed first; the open file is then flushed and closed under the
        /// same lock that writers use.
        /// </summary>
        protected override void Dispose(bool disposing)
        {

            base.Dispose(disposing);

            lock (this)
            {
                _CloseWriter();
            }
        }


        public override void Close()
        {
            base.Close();
        }

        /// <summary>
        /// Flushes the open writer under the lock, if there is one, so a partly written packet is
        /// not flushed while another thread holds the lock.
        /// </summary>
        public override void Flush()
        {
            lock (this)
                if (bw != null)
                    bw.Flush();

            base.Flush();
        }

        /// <summary>
        /// Lists camel-case spellings so config files may use them. The getters look up only the
        /// lowercase keys, which still works because TraceListener.Attributes is a StringDictionary
        /// with case-insensitive keys.
        /// </summary>
        protected override string[] GetSupportedAttributes()
        {
            return new string[]{ KeyBaseFilename , @"baseFileName" , @"baseFilename", KeyFileCount , @"fileCount", KeyFileSize, @"fileSize" };
        }

        /// <summary>
        /// Checks if a BinaryWriter object exists, checks existence of directory structure and
        /// creates a new log file as necessary (Filesize reached, none existing, ...
        /// </summary>
        protected void EnsureWriter()
        {
            lock (this)
            {
                // The first write after startup, a clear or a close appends to the newest existing
                // file instead of always starting a new one.
                if (bw == null)
                {
                    _OpenWriter(_GetLatestFileName());
                }

                // The size is checked before each write, so a file can exceed FileSize by up to
                // one packet. For example, with FileSize 1000 and the position at 990, a 50-byte
                // packet leaves 1046, and the next write rotates. Reopening an already large file
                // in append mode also rotates at once.
                if (bw.BaseStream.Position > FileSize)
                {
                    // The current file is closed before rotation, which may delete it (FileCount 1).
                    _CloseWriter();
                    _OpenWriter(_NextFile());
                }
            }
        }

        /// <summary>
        /// Closes any open file first, creates the target directory if needed, and opens the file
        /// for appending.
        /// </summary>
        private void _OpenWriter(string filename)
        {
            _CloseWriter();

            var dir = Path.GetDirectoryName(filename);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // FileMode.Append creates a missing file and places the position at its end, so the
            // Position check below tells a new file from an existing one.
            fs = new FileStream(filename, FileMode.Append);
            bw = new BinaryWriter(fs);

            if (fs.Position == 0)
                bw.Write(Encoding.ASCII.GetBytes(HSmartInspectMagic));
        }

        /// <summary>
        /// Flushes and disposes the writer before the stream and sets both to null, so EnsureWriter
        /// knows it must reopen.
        /// </summary>
        private void _CloseWriter()
        {
            if (bw != null)
            {
                bw.Flush();
                bw.Dispose();
                bw = null;
            }

            if (fs != null)
            {
                fs.Dispose();
                fs = null;
            }
        }

        /// <summary>
        /// Get Date of Log File from Log Filename
        /// </summary>
        /// <param name="logFileName"></param>
        /// <returns></returns>
        private DateTime GetDateTimeFromLogFileName(string logFileName)
        {
            // Cuts the base name off the front to leave only the timestamp. With BaseFilename
            // "Log.sil", a file named "Log_yyyy-MM-dd HH_mm_ss.sil" leaves "_yyyy-MM-dd HH_mm_ss".
            var fn = Path.GetFileNameWithoutExtension(logFileName).Remove(0, Path.GetFileNameWithoutExtension(BaseFilename).Length);
            DateTime d = DateTime.Now;
            // When parsing fails, TryParseExact sets d to DateTime.MinValue. Files with names that
            // don't parse therefore sort as the oldest and are the first to be deleted during
            // rotation.
            DateTime.TryParseExact(fn, DateFormat, null, DateTimeStyles.None, out d);
            return d;
        }

        /// <summary>
        /// Helper Method to enumerate existing log files sorted by date
        /// </summary>
        /// <returns></returns>
        private IList<string> _GetLogFiles()
        {
            // Turns "Log.sil" into the wildcard "Log*.sil" in the resolved directory, so every
            // timestamped variant and the bare base file match.
            string baseFn = PathEx.ExpandRelativePath(basePath, BaseFilename);
            string newFn = Path.GetFileNameWithoutExtension(baseFn) + @"*" + Path.GetExtension(baseFn);
            string path = Path.GetDirectoryName(baseFn);
            if (Directory.Exists(path))
            {
                // Sorts by the timestamp parsed from each name rather than by file time, oldest
                // first; callers rely on this order, First being the oldest and Last the newest.
                return Directory.EnumerateFiles(path, newFn)
                    .Select(s => new Tuple<DateTime, string>(GetDateTimeFromLogFileName(s), s))
                    .OrderBy(t => t.Item1)
                    .Select(t => t.Item2)
                    .ToList();
            }
            else
            {
                // A missing directory means there are no logs yet; _OpenWriter creates it later.
                return new List<string>();
            }
        }

        private string _GetLatestFileName()
        {
            // The newest file by name timestamp is reused; if there is none, a new timestamped
            // name is made.
            var filename = _GetLogFiles().LastOrDefault();
            if (filename == null) filename = _NextFile();
            return filename;
        }

        /// <summary>
        /// Deletes the oldest files until fewer than FileCount remain, so the file about to be
        /// created brings the total up to FileCount. With FileCount 10 and 10 files, one is
        /// deleted. With clearAll, or with FileCount 0 or less, every match is deleted. The method
        /// only returns a name; _OpenWriter creates the file.
        /// </summary>
        private string _NextFile(bool clearAll = false)
        {
            var logFiles = _GetLogFiles();
            while ((logFiles.Count >= FileCount || clearAll) && logFiles.Count > 0)
            {
                File.Delete(logFiles.First());
                logFiles.RemoveAt(0);
            }
            
            string signedFileName;
            // The name has one-second resolution, so if a file for the current second already
            // exists the loop repeats until the clock reaches a new second.
            do
            {
                // Recomputed on each pass so DateTime.Now moves forward between attempts.
                signedFileName = PathEx.ExpandRelativePath(basePath, BaseFilename);

                // {Logfilename}_yyyy-MM-dd HH_mm_ss.<fileext>
                var dir = Path.GetDirectoryName(signedFileName);
                var ext = Path.GetExtension(signedFileName);
                var fn = Path.GetFileNameWithoutExtension(signedFileName);

                // The timestamp holds no dot, so ChangeExtension then appends the original
                // extension, giving "Log" + "_yyyy-MM-dd HH_mm_ss" + ".sil".
                signedFileName = Path.Combine(dir, fn + DateTime.Now.ToString(DateFormat));
                if (!string.IsNullOrEmpty(ext))
                    signedFileName = Path.ChangeExtension(signedFileName, ext);
            } while (File.Exists(signedFileName));
            return signedFileName;
        }
      

        #region public properties

        /// <summary>
        /// Log Filename
        /// </summary>
        public string BaseFilename
        {
            get
            {
                // The first read takes the config attribute if there is one and stores it through
                // the setter, so later reads ignore Attributes.
                if (!_BaseFilenamePropSet && Attributes.ContainsKey(KeyBaseFilename))
                {
                    BaseFilename = Attributes[KeyBaseFilename];
                }

                return _BaseFilename;
            }
            set
            {
                _BaseFilename = value;
                _BaseFilenamePropSet = true;
            }
        }

        /// <summary>
        /// Maximum Filecount for Filesystem Logging, rotate to oldest....
        /// </summary>
        public int FileCount
        {
            get
            {
                if (!_FileCountPropSet && Attributes.ContainsKey(KeyFileCount))
                {
                    // int.Parse throws FormatException for a non-numeric attribute. The flag is
                    // set only after a successful parse, so every read throws again.
                    FileCount = int.Parse(Attributes[KeyFileCount]);
                }

                return _FileCount;

            }
            set
            {
                _FileCount = value;
                _FileCountPropSet = true;
            }
        }

        /// <summary>
        /// Filesize for New Log File
        /// </summary>
        public int FileSize
        {
            get
            {
                if (!_FileSizePropSet && Attributes.ContainsKey(KeyFileSize))
                {
                    // An attribute below 1000 makes the setter throw, and because the flag stays
                    // unset, every later read throws too.
                    FileSize = int.Parse(Attributes[KeyFileSize]);
                }

                return _FileSize;

            }
            set
            {
                // Sets a lower bound for rotation, so each file may hold at least 1000 bytes
                // before it is rotated.
                if (value < 1000) throw new Exception(@"Min Filesize is 1000");

                _FileSize = value;
                _FileSizePropSet = true;
            }
        }

        /// <summary>
        /// Cached on first use and shared by all instances; its bytes go into every log entry.
        /// </summary>
        private static string _hostName = null;

        private static string HostName
        {
            get
            {
                if (_hostName == null)
                    _hostName = Environment.MachineName;

                return _hostName;
            }
        }

        #endregion // Properties

        #region Trace Method Overrides
        /// <summary>
        /// Dispatches on id. The negative ids defined in TraceListenerBase expect data to be an
        /// object[]: [value, title] for annotated data, watches and stack traces, and [title] for
        /// system info. A wrong shape throws an invalid cast or index exception.
        /// </summary>
        protected override void HandleTraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            object value = null;
            string title;
            OperatingSystem osv;
            string systemInfo;

            switch (id)
            {
                case idDataLogWithAnnotation:
                    value = ((object[])data)[0];
                    title = (string)((object[])data)[1];
                    LogObject(eventCache, source, title, eventType, id, value);
                    break;
                case idDataWatch:
                    value = ((object[])data)[0];
                    title = (string)((object[])data)[1];
                    WatchObject(eventCache, source, title, eventType, value);
                    break;
                case idLogSeparator:
                    // A separator entry carries no title and no data.
                    WritePackage(SiPacketType.LogEntryv2, WriteLogEntry(eventCache, source, SiLogEntryType.Separator, id, SiViewerId.None, null, null, null));
                    break;
                case idClearLog:
                    // Closes the file and deletes every log file; the name _NextFile returns is
                    // not used. The next write finds no files, so EnsureWriter creates a new one.
                    lock(this)
                    {
                        _CloseWriter();
                        _NextFile(true);
                        
                    }
                    break;
                case idStackTrace:
                    value = ((object[])data)[0];
                    title = (string)((object[])data)[1];
                    LogObject(eventCache, source, title, eventType, id, value);
                    break;
                case idSystemInfo:
                    title = (string)((object[])data)[0];
                    osv = Environment.OSVersion;
                    // Builds INI-style sections joined by CRLF, shown as a single System entry
                    // whose title comes from data[0].
                    systemInfo = string.Format(@"[Operating System]{0}Platform={1}{0}Version={2}{0}Name={3}{0}[User]{0}Name={4}{0}Current directory={5}{0}[.NET]{0}Version={6}{0}[System]{0}ProcessorCount={7}{0}", "\r\n", osv.Platform, osv.Version
                        , osv.VersionString, Environment.UserName, Environment.CurrentDirectory, Environment.Version, Environment.ProcessorCount);
                    WritePackage(SiPacketType.LogEntryv2, WriteLogEntry(eventCache, source, SiLogEntryType.System, id, SiViewerId.InspectorViewer, ObjectToDataTextUtf8(systemInfo), title, null));
                    break;
                default:
                    // Ordinary ids reach LogObject with an empty title. The params overload of
                    // TraceData passes an object[], which ObjectToDataTextUtf8 renders as a list.
                    LogObject(eventCache, source, string.Empty, eventType, id, data);
                    break;

            }

        }


        /// <summary>
        /// Renders any value as text and returns it as UTF-8 bytes that begin with the BOM.
        /// Sequences of reference types become "TypeName: [a, b]", so a string[] of "a" and "b"
        /// gives "String[]: [a, b]". Arrays of value types fail the IEnumerable&lt;object&gt; test
        /// and fall to the last branch.
        /// </summary>
        protected byte[] ObjectToDataTextUtf8(object data)
        {
            string s="";
            if (data == null) s = @"<null>";
            else if (data is string) s = (string)data;
            else if (data is IEnumerable<object>)
            {
                s = data.GetType().Name + @": [" + string.Join(@", ", (data as IEnumerable<object>).Select(o => Convert.ToString(o, CultureInfo.InvariantCulture)).ToArray()) + @"]";
            }
            else
            {
                s = Convert.ToString(data, CultureInfo.InvariantCulture);
                // A value whose text is its full type name, as with the default ToString, is left
                // as is; other values get the short type name as a prefix.
                if (data.GetType().ToString() != s)
                    s = data.GetType().Name + @": " + s;

                if (data.GetType().IsPrimitive)
                {
                    // Integer types also show hex: int 255 becomes "Int32: 255" and then "Int32:
                    // 255 (0xff)".
                    if (data is Int64 || data is UInt64 || data is Int32 || data is UInt32 || data is Int16 || data is UInt16 || data is Byte || data is SByte)
                        s = string.Format(@"{0} (0x{1:x})", s, data);
                }
            }
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // BinaryWriter.Write(byte[]) writes raw bytes with no length prefix, so the result
                // is just the BOM followed by the text.
                writer.Write(Encoding.UTF8.GetPreamble());
                writer.Write(Encoding.UTF8.GetBytes(s));
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Chooses an entry format from the runtime type of data, and the order of the tests
        /// decides which branch wins. Raw bytes, streams and images go to binary or bitmap viewers,
        /// threads and dictionaries become key=value text, and everything else becomes a text entry
        /// whose type comes from the event type.
        /// </summary>
        protected void LogObject(TraceEventCache eventCache, string source, string title, TraceEventType eventType, int id, object data)
        {
            SiLogEntryType logtype = LogEntryTypeFromTraceEventType(eventType, SiLogEntryType.VariableValue);

            if (data is byte[])
            {
                WritePackage(SiPacketType.LogEntryv2, WriteLogEntry(eventCache, source, SiLogEntryType.Binary, id, SiViewerId.BinaryViewer, (data as byte[]), title, null));
            }
            else if (data is System.IO.Stream)
            {
                using (var ms = new MemoryStream())
                {
                    Stream strm = (Stream)data;
                    // The stream must support seeking. It is read from the start to the end and is
                    // left positioned at its end.
                    strm.Seek(0, SeekOrigin.Begin);
                    strm.CopyTo(ms);
                    WritePackage(SiPacketType.LogEntryv2, WriteLogEntry(eventCache, source, SiLogEntryType.Binary, id, SiViewerId.BinaryViewer, ms.ToArray(), title, null));
                }
            }
            else if (data is System.Threading.Thread)
            {
                var thread = (System.Threading.Thread)data;
                string s = String.Format("Name={0}\r\nId={1}\r\nIsAlive={2}\r\nThreadState={3}\r\nIsPoolThread={4}\r\n", thread.Name, thread.ManagedThreadId, thread.IsAlive, thread.ThreadState, thread.IsThreadPoolThread);
                WritePackage(SiPacketType.LogEntryv2, WriteLogEntry(eventCache, source, SiLogEntryType.Text, id, SiViewerId.ValueListViewer, ObjectToDataTextUtf8(s), title, null));
            }
            else if (data is IDictionary)
            {
                var dictionary = (System.Collections.IDictionary)data;
                // One "key=value" line per entry, in the dictionary's own key order.
                string s = string.Join("\r\n", dictionary.Keys.Cast<object>().Select(o => string.Format(@"{0}={1}", o, dictionary[o])));
                WritePackage(SiPacketType.LogEntryv2, WriteLogEntry(eventCache, source, SiLogEntryType.Text, id, SiViewerId.ValueListViewer, ObjectToDataTextUtf8(s), title, null));
            } else if (data is System.Drawing.Bitmap)
            {
                System.Drawing.Bitmap b = (System.Drawing.Bitmap)data;
                using (var ms = new MemoryStream())
                {
                    // Both bitmap kinds are encoded as BMP bytes for the bitmap viewer.
                    b.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                    WritePackage(SiPacketType.LogEntryv2, WriteLogEntry(eventCache, source, SiLogEntryType.Graphic, id, SiViewerId.BitmapViewer, ms.ToArray(), title, null));
                }
            } else if(data is System.Windows.Media.Imaging.BitmapSource)
            {
                var bmpin = (System.Windows.Media.Imaging.BitmapSource)data;

                using (var ms = new MemoryStream())
                {
                    System.Windows.Media.Imaging.BitmapEncoder enc = new System.Windows.Media.Imaging.BmpBitmapEncoder();
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmpin));
                    enc.Save(ms);
                    WritePackage(SiPacketType.LogEntryv2, WriteLogEntry(eventCache, source, SiLogEntryType.Graphic, id, SiViewerId.BitmapViewer, ms.ToArray(), title, null));
                }
            } else
            {
                // Primitive values are also shown in the title, so a title "x" with the value 5
                // gives "x = 5".
                if (data != null && data.GetType().IsPrimitive)
                    title = string.Format(@"{0} = {1}", title, Convert.ToString(data, CultureInfo.InvariantCulture));
                
                // The control event types fall back to VariableValue here instead of throwing in
                // LogEntryTypeFromTraceEventType.
                WritePackage(SiPacketType.LogEntryv2, WriteLogEntry(eventCache, source, logtype, id, SiViewerId.ListViewer, ObjectToDataTextUtf8(data), title, null));
            }
        }



        /// <summary>
        /// data must be non-null, since its type is read at once. The text is the invariant-culture
        /// value, with zero-padded hex sized to integer width for integer types, so int 255 gives
        /// "255 (0x000000ff)".
        /// </summary>
        protected void WatchObject(TraceEventCache eventCache, string source, string title, TraceEventType eventType, object data)
        {
            SiWatchType wt;
            string s = Convert.ToString(data, CultureInfo.InvariantCulture);
            if(data.GetType().IsPrimitive)
            {
                if (data is Int64 || data is UInt64)
                    s = string.Format(@"{0} (0x{1:x16})", s, data);
                else if (data is Int32 || data is UInt32)
                    s = string.Format(@"{0} (0x{1:x8})", s, data);
                else if (data is Int16 || data is UInt16)
                    s = string.Format(@"{0} (0x{1:x4})", s, data);
                else if (data is Byte || data is SByte)
                    s = string.Format(@"{0} (0x{1:x2})", s, data);
            }
            // Unsigned integers other than Byte, SByte and Char are not matched and are sent as
            // Object watches.
            if (data is Boolean) wt = SiWatchType.Boolean;
                else if (data is Byte) wt = SiWatchType.Integer;
                else if (data is DateTime) wt = SiWatchType.Timestamp;
                else if (data is Decimal) wt = SiWatchType.Float;
                else if (data is Double) wt = SiWatchType.Float;
                else if (data is Single) wt = SiWatchType.Float;
                else if (data is Int32) wt = SiWatchType.Integer;
                else if (data is Int64) wt = SiWatchType.Integer;
                else if (data is Int16) wt = SiWatchType.Integer;
                else if (data is String) wt = SiWatchType.String;
                else wt = SiWatchType.Object;

            WritePackage(SiPacketType.Watchv2, WriteWatchEntry(eventCache, source, title, wt, s));
        }


        /// <summary>
        /// Start and Stop become method enter and leave entries; Suspend, Resume and Transfer
        /// become Debug entries whose message starts with the event name, and placeholders still
        /// format against args. For Transfer from the base class, args holds the related activity
        /// Guid.
        /// </summary>
        protected override void HandleTraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string formatOrMessage, params object[] args)
        {
            switch (eventType)
            {
                case TraceEventType.Start:
                    WritePackage(SiPacketType.LogEntryv2, WriteLogEntry(eventCache, source, SiLogEntryType.EnterMethod, id, SiViewerId.TitleViewer, null, formatOrMessage, args));
                    break;
                case TraceEventType.Stop:
                    WritePackage(SiPacketType.LogEntryv2, WriteLogEntry(eventCache, source, SiLogEntryType.LeaveMethod, id, SiViewerId.TitleViewer, null, formatOrMessage, args));
                    break;
                case TraceEventType.Suspend:
                case TraceEventType.Resume:
                case TraceEventType.Transfer:
                    WritePackage(SiPacketType.LogEntryv2, WriteLogEntry(eventCache, source, SiLogEntryType.Debug, id, SiViewerId.TitleViewer, null, eventType.ToString() + @" " + formatOrMessage, args));
                    return;
                default:
                    // Ordinary events use the older log packet id, cast into the packet type enum.
                    WritePackage((SiPacketType)SiLogEntryPacketType.Logv1, WriteLogEntry(eventCache, source, LogEntryTypeFromTraceEventType(eventType), id, SiViewerId.TitleViewer, null, formatOrMessage, args));
                    break;
            }

        }
        #endregion 

        /// <summary>
        /// Maps trace levels to entry types. The control types need a fallback value and throw
        /// without one; HandleTraceEvent deals with them before it calls this method.
        /// </summary>
        private SiLogEntryType LogEntryTypeFromTraceEventType(TraceEventType eventType, SiLogEntryType? defaultEntryType = null)
        {
            switch (eventType)
            {
                case TraceEventType.Critical:
                    return SiLogEntryType.Fatal;
                case TraceEventType.Error:
                    return SiLogEntryType.Error;
                case TraceEventType.Information:
                    return SiLogEntryType.Message;
                case TraceEventType.Start:
                case TraceEventType.Stop:
                case TraceEventType.Suspend:
                case TraceEventType.Resume:
                case TraceEventType.Transfer:
                    if (defaultEntryType != null)
                        return defaultEntryType.Value;
                    throw new NotSupportedException(@"Conversion of Control Types not allowed");
                case TraceEventType.Verbose:
                    return SiLogEntryType.Verbose;
                case TraceEventType.Warning:
                    return SiLogEntryType.Warning;
                default:
                    return SiLogEntryType.Debug;
            }
        }



        /// <summary>
        /// Frames one packet as a ushort type, an Int32 body length and the body. EnsureWriter runs
        /// first, so a rotation happens between packets and never splits one.
        /// </summary>
        private void WritePackage(SiPacketType packetType, byte[] body)
        {
            EnsureWriter();

            bw.Write((ushort)packetType);
            bw.Write(body.Length);
            bw.Write(body);
        }


        #region Smartinspector Packet Methods

        /// <summary>
        /// Builds a log-entry body: entry type, viewer id, then the lengths of app name, source,
        /// title, host name and data, then process id, thread id, local time as an OLE Automation
        /// date and a color, and then the variable-length blocks. The blocks must follow the same
        /// order as their length fields.
        /// </summary>
        private byte[] WriteLogEntry(
            TraceEventCache eventCache, string source
            , SiLogEntryType entryType, int id
            , SiViewerId viewerId
            , byte[] data, string formatOrMessage, params object[] args)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                bw.Write((Int32)entryType);
                bw.Write((Int32)viewerId);
                byte[] appname = AppName == null ? new byte[] { } : Encoding.UTF8.GetBytes(AppName); bw.Write(appname.Length);
                byte[] sourcecat = source == null ? new byte[] { } : Encoding.UTF8.GetBytes(source); bw.Write(sourcecat.Length);
                string message;
                // With null args the message is used unformatted, so literal braces are kept. A
                // format error does not throw; the message instead gets " [invalid Args]"
                // appended.
                try { message = (args == null) ? formatOrMessage : string.Format(formatOrMessage, args); }
                catch (Exception) { message = formatOrMessage + @" [invalid Args]"; }
                byte[] title = message == null ? new byte[] { } : Encoding.UTF8.GetBytes(message); bw.Write(title.Length);
                byte[] hostname = HostName == null ? new byte[] { } : Encoding.UTF8.GetBytes(HostName); bw.Write(hostname.Length);
                if (data == null) bw.Write(0); else bw.Write(data.Length);
                bw.Write(eventCache == null ? Process.GetCurrentProcess().Id : eventCache.ProcessId);
                // This is always the calling thread's id, even when eventCache is supplied.
                bw.Write(System.Threading.Thread.CurrentThread.ManagedThreadId);
                // TraceEventCache.DateTime is in UTC, so it is converted to local time to match
                // the DateTime.Now fallback.
                bw.Write(eventCache == null ? DateTime.Now.ToOADate() : eventCache.DateTime.ToLocalTime().ToOADate());
                /* hardcoded color (0xff000000 for opaque) */
                bw.Write(0xff000005);
                bw.Write(appname);
                bw.Write(sourcecat);
                bw.Write(title);
                bw.Write(hostname);
                if (data != null) bw.Write(data);
                return ms.ToArray();
            }
        }


        /// <summary>
        /// Builds a watch body: name length, value length, watch type and local timestamp, followed
        /// by the UTF-8 bytes of the name and value. Null strings are written as empty.
        /// </summary>
        private byte[] WriteWatchEntry(TraceEventCache eventCache, string source, string name, SiWatchType watchType, string value)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    byte[] title = name == null ? new byte[] { } : Encoding.UTF8.GetBytes(name); bw.Write(title.Length);
                    byte[] valueb = value == null ? new byte[] { } : Encoding.UTF8.GetBytes(value); bw.Write(valueb.Length);
                    bw.Write((Int32)watchType);
                    bw.Write(eventCache == null ? DateTime.Now.ToOADate() : eventCache.DateTime.ToLocalTime().ToOADate());
                    bw.Write(title);
                    bw.Write(valueb);
                }
                // Called after the writer is disposed; MemoryStream.ToArray still returns the
                // contents of a closed stream.
                return ms.ToArray();
            }
        }


        #endregion

        /// <summary>
        /// Get Current Logfiles for current SIFileTraceListener in current app trace instance
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<string> GetLogFilesFromTraceInstance()
        {
            // Uses only the first TraceListenerSIFile registered in Trace.Listeners and returns an
            // empty list if there is none.
            var listener = Trace.Listeners.OfType<TraceListenerSIFile>().FirstOrDefault();
            if (listener != null)
            {
                return listener.GetLogFiles();
            }
            return new string[] { };
        }

        public IEnumerable<string> GetLogFiles()
        {
            // Takes the same lock as the writer, so the listing does not run during a rotation or
            // a clear; files come back oldest first.
            lock (this)
            {
                return _GetLogFiles();
            }
        }
    }
}
