/*
 * Writes formatted trace lines to the global Trace listeners and to a registry of named
 * TraceSources, each with one file listener. StartTracing and StopTracing add and remove sources
 * in the shared Traces list under a lock, and every public trace method ends in the private
 * TraceLog. Each message carries a numeric trace level that two gates check: the ICTraceLevel
 * switch for global listeners, and Level for the registered sources.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

namespace DrareNo {
    public class Logger {

        #region Public variables

        /// <summary>
        /// Also overwritten by each StartTracing call, including one for a source that is already
        /// registered.
        /// </summary>
        public static int LogLevel = (int)System.Diagnostics.TraceLevel.Info;

        #endregion

        #region Private variables

        private static readonly List<TraceSource> Traces = new List<TraceSource>();

        private static readonly TraceSwitch TraceLevel = new TraceSwitch("ICTraceLevel", "", "0");
        private static readonly TraceSwitch DumpLevel  = new TraceSwitch("ICDumpLevel",  "", "0");

        /// <summary>
        /// The larger of the switch level and LogLevel. For example, switch 0 with LogLevel 3 gives
        /// 3, and switch 4 with LogLevel 3 gives 4.
        /// </summary>
        private static int Level {
            get { return (int) DrareNo.Logger.TraceLevel.Level <= DrareNo.Logger.LogLevel ? DrareNo.Logger.LogLevel : (int) DrareNo.Logger.TraceLevel.Level; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Source names must be unique; a second call with the same name only logs and returns. The
        /// log directory is created if it is missing, and the file listener replaces any listeners
        /// the new source already had.
        /// </summary>
        public static void StartTracing(string source, SourceLevels levels, string logDir, string logFile, string logName, int logLevel) { 
            lock(Traces) {
	    	LogLevel = logLevel;

                if(Traces.Any(ts => ts.Name == source)) {
                    DrareNo.Logger.TraceLog(ErrorLevel.Debug, ErrorCode.None, "Tracing from '" + source + "' is already started");
                    return;
                }

                if(!Directory.Exists(logDir))
                    Directory.CreateDirectory(logDir);

                TraceSource traceSource = new TraceSource(source, levels);
                TextWriterTraceListener listener = new TextWriterTraceListener(Path.Combine(logDir, logFile), logName); 
                traceSource.Listeners.Clear();
                traceSource.Listeners.Add(listener);
                Traces.Add(traceSource);
            }

            // Called after the lock is released. The new source is already in Traces, so it can
            // receive this Debug line if Level allows it.
            DrareNo.Logger.TraceLog(ErrorLevel.Debug, ErrorCode.None, string.Format("Start tracing '{0}' ({1}) from '{2}'", logName, DrareNo.Logger.Level, source));

        }

        public static void StopTracing(string source) {


            DrareNo.Logger.TraceLog(ErrorLevel.Debug, ErrorCode.None, "Stop tracing from '" + source + "'");

            lock(Traces) {
                TraceSource traceSource = Traces.FirstOrDefault(t => t.Name == source);
                if(traceSource == null) { 
                    DrareNo.Logger.TraceLog(ErrorLevel.Debug, ErrorCode.None, "Not tracing from '" + source + "'");
                    return;
                }
                // Only the first listener is examined. If it is not a TextWriterTraceListener, the
                // method returns and the source stays registered.
                TextWriterTraceListener listener = traceSource.Listeners[0] as TextWriterTraceListener;
                if(listener == null) 
                    return;
	
                listener.Flush();
                listener.Close();
                listener.Dispose();
                traceSource.Listeners.Remove(listener);
                Traces.Remove(traceSource);
            }
        }

        public static void TraceDump(string title, string dump) {
            // Dumps need the ICDumpLevel switch at 1 or more. They are then sent at trace level 4,
            // so Level must also be at least 4 for them to reach the sources.
            if((int) DrareNo.Logger.DumpLevel.Level < 1) return;
            DrareNo.Logger.TraceLog(4, ErrorLevel.Debug, ErrorCode.None, title, dump);
        }

        public static void TraceException(Exception e) {
            string dump;

            if(DrareNo.Logger.Level < 4) return;
            dump = e.ToString();
            if(!string.IsNullOrEmpty(dump)) {
                // Normalises line endings. "a\nb" becomes "a\r\nb", and an existing "\r\n" first
                // becomes "\r\r\n" and then collapses back to "\r\n".
                dump = dump.Replace("\n", "\r\n");
                dump = dump.Replace("\r\r", "\r");
            }

            DrareNo.Logger.TraceLog(4, ErrorLevel.Debug, ErrorCode.None, "Exception occured", dump);
        }

        public static void TraceVerbose(string message) {
            if(DrareNo.Logger.Level < 4) return;
            DrareNo.Logger.TraceLog(4, ErrorLevel.Debug, ErrorCode.None, message);
        }

        public static void TraceVerbose(string message, params object[] args) {
            if(DrareNo.Logger.Level < 4) return;
            DrareNo.Logger.TraceLog(4, ErrorLevel.Debug, ErrorCode.None, string.Format(message, args));
        }

        public static void TraceLog(ErrorLevel level, ErrorCode code, string title, string message = null) {
            // Maps the ErrorLevel to a trace level of 3 minus its integer value, so smaller
            // ErrorLevel values are sent at higher, more verbose trace levels.
            DrareNo.Logger.TraceLog(3 - (int) level, level, code, title, message);
        }

        public static void WriteLog(string path, ErrorLevel errorLevel, string errorTitle, string errorMessage) {
            if(string.IsNullOrEmpty(path))
                return;

            // Appends to the file at path. Returning early inside the using block when the message
            // is empty still disposes the writer.
            using(StreamWriter sw = new StreamWriter(path, true)) {
                sw.WriteLine(string.Format("{0:dd/MM/yyyy HH:mm:ss}\t({1}) {2}",DateTime.Now, (int) errorLevel, errorTitle));
                if(string.IsNullOrEmpty(errorMessage)) return;
                errorMessage = errorMessage.Replace("\n", "\r\n");
                errorMessage = errorMessage.Replace("\r\r", "\r");
                sw.WriteLine(errorMessage);
            }
        }

        #endregion

        #region Private methods

        private static void TraceLog(int traceLevel, ErrorLevel level, ErrorCode code, string title, string message = null)
        {
            Trace.UseGlobalLock = true;
            Trace.AutoFlush = true;

            // Trace levels of 3 or more are tagged LOG:, 2 is tagged WRN:, and anything lower is
            // tagged ERR:.
            string logType =  traceLevel >= 3 ? "LOG:" : traceLevel == 2 ? "WRN:" : "ERR:";

            // UTC time with milliseconds; K appends the UTC marker.
            string timestamp = string.Format(@"{0:yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffK}", DateTime.UtcNow);

            int pid = Process.GetCurrentProcess().Id;
            int tid = Thread.CurrentThread.ManagedThreadId;
            
            string log = "";
            log = $"{logType} {timestamp}\t[{pid}.{tid}] ({(int)level})({(int)code})\t{title}";

            // Global Trace listeners are gated only by the ICTraceLevel switch, not by LogLevel.
            if ((int) TraceLevel.Level >= traceLevel) {
            
                foreach (TraceListener listener in Trace.Listeners) {
                    listener.WriteLine(log);
                    if(! string.IsNullOrEmpty(message))
                        listener.WriteLine(message);
                    listener.Flush();
                }
            }
     
            // Level is never below the switch level, so a line that passed the global gate also
            // reaches the registered sources.
            if(Logger.Level < traceLevel) return;

            foreach (TraceSource ts in Logger.Traces) {
                for (int i=0; i<ts.Listeners.Count; ++i) {
                    TraceListener l = ts.Listeners[i];
                    // Passes the listener's own name as the category of the header line.
                    l.WriteLine(log, l.Name);
                    if(! string.IsNullOrEmpty(message))
                        l.WriteLine(message);
                    l.Flush();  // clear buffer to file
                }
            }
        }
        #endregion
   }
}
