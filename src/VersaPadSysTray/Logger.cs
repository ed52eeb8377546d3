/*
 * Appends comma-separated log lines to log.txt in a Versapad folder under the user's application
 * data, and also writes Debug and Error messages to the Windows event log while that is allowed.
 * The static constructor runs once, before any logger is used. It creates the folder, detects a
 * release build and registers an event source; if any step throws, event logging stays off and
 * only the file is written. Each instance tags its lines with the Type given to its constructor,
 * plus the calling method, which it reads from stack frame 1. Debug output is skipped entirely in
 * release builds.
 */
using System;
using System.Text;
using System.IO; 
using System.Reflection; 
using System.Diagnostics; 

namespace VersaPadSysTray
{
    class Logger : ILogger
    {
        /// <summary>
        /// Each instance owns its own lock object; Log holds it for the whole open-append-close of
        /// the file.
        /// </summary>
        private object m_SyncObject = new object(); 
        private StackFrame frame = null; 
        private static string m_ApplicationPath = null;
        private Type m_Type; 
        private static string m_Application = "Application";
        private static string m_AppName = "VersapadSystray"; 
        private static string m_LogPath = null;
        /// <summary>
        /// This stays false if the static constructor throws before IsRelease runs, so Debug output
        /// is then still written.
        /// </summary>
        private static bool isBuildRelease = false; 
        /// <summary>
        /// Static and shared by every logger; it is set true only after the whole static
        /// constructor succeeds, and any failed WriteEntry turns it off for the rest of the
        /// process.
        /// </summary>
        private static bool eventLogAllowed = false; 
        public Logger(Type type)
        {
            m_Type = type;
        }
        static Logger()
        {
            try
            {
                // The file written by Log is this folder plus \log.txt.
                m_LogPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Versapad";
                    
                if (!Directory.Exists(m_LogPath))
                    Directory.CreateDirectory(m_LogPath);

                m_ApplicationPath = Assembly.GetExecutingAssembly().Location;
                m_ApplicationPath = Path.GetDirectoryName(m_ApplicationPath);
                // Does this code run on Debug or Release
                isBuildRelease = IsRelease(Assembly.GetExecutingAssembly());

                // If either call throws, the catch skips the next line, so event logging stays
                // disabled.
                if (!EventLog.SourceExists(m_Application))
                    EventLog.CreateEventSource(m_Application, m_AppName);
                
	            eventLogAllowed = true; 
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.Print(ex.ToString()); 
            }
        }

             
        /// <summary>
        /// A missing DebuggableAttribute counts as release; so does an attribute without the
        /// Default debugging flag. A debug build sets Default, so this returns false.
        /// </summary>
        public static bool IsRelease(Assembly assembly)
        {
            object[] attributes = assembly.GetCustomAttributes(typeof(DebuggableAttribute), true);
            if (attributes == null || attributes.Length == 0)
                return true;

            DebuggableAttribute d = (DebuggableAttribute)attributes[0];
            if ((d.DebuggingFlags & DebuggableAttribute.DebuggingModes.Default) == DebuggableAttribute.DebuggingModes.None)
                return true;

            return false;
        }

        public void Info(params object[] items)
        {
            StackTrace stackTrace = new StackTrace();
            // Frame 0 is this method and frame 1 is its caller, whose method name is logged.
            frame = stackTrace.GetFrame(0);
            string methodName = stackTrace.GetFrame(1).GetMethod().Name;
            int lineNumber = stackTrace.GetFrame(1).GetFileLineNumber();
            
            Log(FormLogString(LogType.INFO,m_Type.ToString(), methodName, lineNumber, items));
            frame = null; 
        }
        public void Debug(params object[] items)
        {
            if (!isBuildRelease)
            {
                StackTrace stackTrace = new StackTrace();
                frame = stackTrace.GetFrame(0);
                string methodName = stackTrace.GetFrame(1).GetMethod().Name;
                int lineNumber = stackTrace.GetFrame(1).GetFileLineNumber();
                try
                {
                    // Writes the same text to the event log first; a failure only disables the
                    // event log, and the file line below is still written.
                    if (eventLogAllowed)
                        EventLog.WriteEntry(m_AppName, FormLogString(LogType.DEBUG, m_Type.ToString(), methodName, lineNumber, items), EventLogEntryType.Information);
                }
                catch (Exception)
                {
                    eventLogAllowed = false; 
                }

                

                Log(FormLogString(LogType.DEBUG, m_Type.ToString(), methodName, lineNumber, items));
                frame = null; 
            }
        }
        /// <summary>
        /// Unlike Debug, errors are logged in every build; the event log entry uses the Error type.
        /// </summary>
        public void Error(params object[] items)
        {
            StackTrace stackTrace = new StackTrace();
            string methodName = stackTrace.GetFrame(1).GetMethod().Name;
            int lineNumber = stackTrace.GetFrame(1).GetFileLineNumber();
            try
            {
                if (eventLogAllowed)
                    EventLog.WriteEntry(m_AppName, FormLogString(LogType.ERROR, m_Type.ToString(), methodName, lineNumber, items), EventLogEntryType.Error);
            }
            catch (Exception)
            {
                eventLogAllowed = false; 
            }
            Log(FormLogString(LogType.ERROR, m_Type.ToString(), methodName, lineNumber, items)); 
        }
        /// <summary>
        /// Builds "timestamp,TYPE,class,method," followed by each item and a comma, e.g.
        /// Debug("Systray started.", name) gives "d/M/yy,
        /// HH:mm:ss,DEBUG,VersaPadSysTray.Program,Main,Systray started.,name,". The timestamp
        /// contains its own comma, and a null item leaves an empty field.
        /// </summary>
        private string FormLogString(LogType logType, string type, string function, int line, object[] objects)
        {
            StringBuilder logMsg = new StringBuilder();
            logMsg.Append(DateTime.Now.ToString("d/M/yy, HH:mm:ss") + ","
                                + logType + "," + type + "," + function+","); 
            for(int i = 0; i < objects.Length; i++)
            {
                if (objects[i] != null)
                {
                    logMsg.Append(objects[i]);
                }
                logMsg.Append(",");
            }
            return logMsg.ToString();
        }
        private void Log(string strLog)
        {
            lock (m_SyncObject)
            {
                // FileMode.Append creates the file if it is missing and positions at its end;
                // disposing the writer flushes the line before the lock is released.
                using (FileStream fileStream = new FileStream(m_LogPath + "\\log.txt", System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    streamWriter.WriteLine(strLog);

                    System.Diagnostics.Debug.Print(strLog); 
                }
            }//end of lock
        }
        /// <summary>
        /// Produces one "Type:Method" line per frame of the exception's trace, with an empty type
        /// name when a method has no ReflectedType.
        /// </summary>
        private static string GetStackTrace(Exception ex)
        {
            StringBuilder builder = new StringBuilder();
            StackTrace trace = new StackTrace(ex);

            foreach (StackFrame frame in trace.GetFrames())
            {
                MethodBase method = frame.GetMethod();
                builder.Append (string.Format ("{0}:{1}\n", 
                    (method.ReflectedType != null ? method.ReflectedType.Name : string.Empty),method.Name));
            }
            return builder.ToString();
        }
    }
}
