namespace Logging
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Base class for all TraceListener that provides a Write/WriteLine implementation 
    /// and adds the new Overridable TraceData Methods according to SmartInspect TraceListeners
    /// </summary>
    public abstract class TraceListenerBase : TraceListener
    {
        /// <summary>
        /// These ids sit just above int.MinValue, so ordinary category ids will not collide with
        /// them. HandleTraceData in derived listeners switches on them to choose a special payload
        /// shape.
        /// </summary>
        public const int idDataLogWithAnnotation = -2147483647;
        public const int idDataWatch = -2147483646;
        public const int idStackTrace = -2147483645;
        public const int idSystemInfo = -2147483644;
        public const int idLogSeparator = -2147483643;
        public const int idClearLog = -2147483642;
        static string _appName = null;

        #region Properties

        /// <summary>
        /// Returns cached Application Name
        /// </summary>
        public static string AppName
        {
            // The name is looked up once and cached in a static field, so every listener in the
            // process reports the same name.
            get
            {
                if (_appName == null)
                {
                    // FriendlyName is tried first. The entry assembly and then the process main
                    // module are fallbacks for when reading the domain name throws.
                    try
                    {
                        _appName = AppDomain.CurrentDomain.FriendlyName;
                    }
                    catch (Exception)
                    {
                        try
                        {
                            // GetEntryAssembly can return null, for example when the code is
                            // hosted from unmanaged code, so the process module path is used
                            // instead.
                            if (Assembly.GetEntryAssembly() != null)
                                _appName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().CodeBase);
                            else
                                _appName = Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName);
                        }
                        catch (Exception)
                        {
                            // A placeholder is cached even when every lookup fails, so the failing
                            // lookups are never retried.
                            _appName = "<ErrGettingAppName>";
                        }
                    }
                }
                return _appName;
            }
        }

        #endregion // Properties

        #region Abstract Methods

        /// <summary>
        /// Overridable method to handle an object to log
        /// </summary>
        /// <param name="eventCache">TraceEventCache Object to provide additional info</param>
        /// <param name="source">Message Source</param>
        /// <param name="eventType">TraceEventType</param>
        /// <param name="id">Categorie Id</param>
        /// <param name="data">Object to Log, also may containing Name as Value</param>
        protected abstract void HandleTraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data);

        /// <summary>
        /// Overridable method to handle a formatted string with Args to log
        /// </summary>
        /// <param name="eventCache">TraceEventCache Object to provide additional info</param>
        /// <param name="source">Message Source</param>
        /// <param name="eventType">TraceEventType</param>
        /// <param name="id">Categorie Id</param>
        /// <param name="formatOrMessage">Message or Message Format</param>
        /// <param name="args">Format Arguments</param>
        protected abstract void HandleTraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string formatOrMessage, params object[] args);

        #endregion // Abstract Methods

        #region Virtual Methods

        /// <summary>
        /// Virtual Method to handle a Tracing Transfer
        /// </summary>
        /// <param name="eventCache">TraceEventCache Object to provide additional info</param>
        /// <param name="source">The source of the trace data.</param>
        /// <param name="id">Categorie Id</param>
        /// <param name="message">Message or Message Format</param>
        /// <param name="relatedActivityId">Activity Id</param>
        protected virtual void HandleTraceTransfer(TraceEventCache eventCache, String source, int id, string message, Guid relatedActivityId)
        {
            // A transfer is routed through the normal TraceEvent path as TraceEventType.Transfer
            // with id 0. The activity Guid becomes the single format argument, so a message
            // without a {0} placeholder drops it.
            TraceEvent(eventCache, source, TraceEventType.Transfer, 0, message, relatedActivityId);
        }
        #endregion // Virutal Methods 

        #region Write Methods

        /// <summary>
        /// Writes an error message
        /// </summary>
        /// <param name="message">Message Header</param>
        public override void Fail(string message)
        {
            // Fail bypasses TraceEvent, so it applies the filter itself before handing the message
            // on as an Error with id 0.
            if (Filter == null || Filter.ShouldTrace(null, string.Empty, TraceEventType.Error, 0, message, null, null, null))
            {
                HandleTraceEvent(null, string.Empty, TraceEventType.Error, 0, message, null);
            }
        }

        /// <summary>
        /// Writes an error message composed of header and body
        /// </summary>
        /// <param name="message">Message Header</param>
        /// <param name="detailMessage">Message Body</param>
        public override void Fail(string message, string detailMessage)
        {
            // Concatenating two strings never yields null in C#, so the null-coalescing fallback
            // has no effect. The header and body are joined with no separator.
            if (Filter == null || Filter.ShouldTrace(null, string.Empty, TraceEventType.Error, 0, (message + detailMessage) ?? string.Empty, null, null, null))
            {
                HandleTraceEvent(null, string.Empty, TraceEventType.Error, 0, (message + detailMessage) ?? string.Empty, null);
            }
        }

        /// <summary>
        /// Writes one trace Object to the given Method
        /// </summary>
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            // The filter receives the single object in the data1 slot and null for the array. The
            // params overload below passes its array in the last slot instead.
            if (this.Filter == null || this.Filter.ShouldTrace(eventCache, source, eventType, id, null, null, data, null))
            {
                HandleTraceData(eventCache, source, eventType, id, data);
            }
        }

        /// <summary>
        /// Writes the specified Objects to the given method
        /// </summary>
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, params object[] data)
        {
            if (Filter == null || Filter.ShouldTrace(eventCache, source, eventType, id, null, null, null, data))
            {
                // The whole array is passed on as one object, so handlers that switch on special
                // ids can cast data back to object[].
                HandleTraceData(eventCache, source, eventType, id, data);
            }
        }

        /// <summary>
        /// Writes a Trace Event to the specified Method
        /// </summary>
        /// <param name="id">Category Id to use</param>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
        {
            // An id-only event becomes an event with an empty message so it still passes the
            // filter and the handler.
            TraceEvent(eventCache, source, eventType, id, string.Empty);
        }

        /// <summary>
        /// Writes a Trace Event to the specified Method
        /// </summary>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            if (Filter == null || Filter.ShouldTrace(eventCache, source, eventType, id, format, args, null, null))
            {
                HandleTraceEvent(eventCache, source, eventType, id, format, args);
            }
        }

        /// <summary>
        /// Writes a Trace Event to the specified Method
        /// </summary>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            // A plain message is forwarded with null args, so handlers can tell that no formatting
            // is wanted.
            TraceEvent(eventCache, source, eventType, id, message, null);
        }

        /// <summary>
        /// Writes a Trace Transfer to the specified Method
        /// </summary>
        public override void TraceTransfer(TraceEventCache eventCache, string source, int id, string message, Guid relatedActivityId)
        {
            HandleTraceTransfer(eventCache, source, id, message, relatedActivityId);
        }

        /// <summary>
        /// Writes a Trace to the Debug Watch: System.Diagnostics.Trace.Write(O)
        /// </summary>
        public override void Write(object o)
        {
            // Every Write and WriteLine overload is logged at Verbose with id 0. The category
            // becomes the source, and Write and WriteLine behave the same, so no line break is
            // tracked.
            TraceData(null, string.Empty, TraceEventType.Verbose, 0, o);
        }

        /// <summary>
        /// Writes a Trace to the Debug Watch: System.Diagnostics.Trace.Write(O)
        /// </summary>
        public override void Write(object o, string category)
        {
            TraceData(null, category, TraceEventType.Verbose, 0, o);
        }

        /// <summary>
        /// Writes a Trace to the Debug Watch: System.Diagnostics.Trace.Write(S)
        /// </summary>
        public override void Write(string message)
        {
            TraceEvent(null, string.Empty, TraceEventType.Verbose, 0, message);
        }

        /// <summary>
        /// Writes a Trace to the Debug Watch: System.Diagnostics.Trace.Write(S,C)
        /// </summary>
        public override void Write(string message, string category)
        {
            TraceEvent(null, category, TraceEventType.Verbose, 0, message);
        }

        /// <summary>
        /// Writes a Trace to the Debug Watch: System.Diagnostics.Trace.WriteLine(O)
        /// </summary>
        public override void WriteLine(object o)
        {
            TraceData(null, string.Empty, TraceEventType.Verbose, 0, o);
        }

        /// <summary>
        /// Writes a Trace to the Debug Watch: System.Diagnostics.Trace.WriteLine(O,C)
        /// </summary>
        public override void WriteLine(object o, string category)
        {
            TraceData(null, category, TraceEventType.Verbose, 0, o);
        }

        /// <summary>
        /// Writes a Trace to the Debug Watch: System.Diagnostics.Trace.WriteLine(S)
        /// </summary>
        public override void WriteLine(string message)
        {
            TraceEvent(null, string.Empty, TraceEventType.Verbose, 0, message);
        }

        /// <summary>
        /// Writes a Trace to the Debug Watch: System.Diagnostics.Trace.WriteLine(S,C)
        /// </summary>
        public override void WriteLine(string message, string category)
        {
            TraceEvent(null, category, TraceEventType.Verbose, 0, message);
        }
        #endregion // Write Methods
    }
}
