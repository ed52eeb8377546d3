/*
 * Starts the tray application and allows one running instance per user. It first waits for a user
 * name, retrying every 2 seconds, and falls back to "guest". It then claims a named mutex derived
 * from that name and exits at once if another instance holds it. Otherwise it runs the message
 * loop with SysTrayApplicationContext until that loop ends, and finally releases the mutex. Any
 * exception escaping these steps is logged as an error rather than crashing the process.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;

namespace VersaPadSysTray
{
    static class Program
    {
        private static ILogger m_logger = new Logger(typeof(Program)); 
        /// <summary>
        /// With the 2-second sleep, this allows up to about 40 seconds of waiting before the guest
        /// fallback.
        /// </summary>
        private const int RETRY_GETUSER_COUNT = 20;
        
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Mutex instanceCountMutex = null;
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                int m_iRetry = 0;
                //----Special case- Correction for vista kernel mode hanged on reboot at times
                //get the current user. loop untill you get the user name
                //This solves the problem of protecting only for not starting multiple instances but the first causing protection violation
                ActiveUser activeUser = GetActiveUserDetails(true);
                // The first attempt happens before the loop, so there are up to 21 attempts in
                // total.
                while (activeUser == null && m_iRetry < RETRY_GETUSER_COUNT)
                {
                    System.Threading.Thread.Sleep(2000);
                    activeUser = GetActiveUserDetails(false);
                    m_iRetry++; 
                }

                // All sessions that fall back here share the mutex name "guest".
                if (activeUser == null)
                    activeUser = new ActiveUser("guest", "");

                // A backslash in a kernel object name separates a namespace prefix, so a name like
                // DOMAIN\bob becomes DOMAIN.bob.
                string mutexName = activeUser.UserName.Replace('\\', '.');
                try
                {
                    instanceCountMutex = new Mutex(false, mutexName);
                    // A zero timeout tests ownership without blocking; if another instance already
                    // holds the mutex, Main returns before any UI is created.
                    if (!instanceCountMutex.WaitOne(0, false))
                    {
                        return;
                    }
                }
                catch (AbandonedMutexException)
                {
                }
                // AbandonedMutexException means a previous holder exited without releasing; this
                // thread then owns the mutex, so startup continues here.
                m_logger.Debug(Environment.OSVersion, Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor);
                m_logger.Debug("Systray version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
                m_logger.Debug("Systray started.", activeUser.UserName);
                
                // Blocks until the application context ends its message loop.
                Application.Run(new SysTrayApplicationContext());

                try
                {
                    // Runs on the same thread that acquired the mutex in WaitOne, as ReleaseMutex
                    // requires.
                    instanceCountMutex.ReleaseMutex();
                }
                catch (Exception)
                {
                    throw;
                }
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Returns null only when Environment.UserName throws or is null; the exception is logged
        /// at Debug level.
        /// </summary>
        private static ActiveUser GetActiveUserDetails(bool printerror)
        {
            string sUserName = null;
            ActiveUser activeUser = null;
            try
            {
                sUserName = Environment.UserName;
                if (sUserName != null) activeUser = new ActiveUser(sUserName, null);
            }
            catch (Exception e)
            {
                m_logger.Debug(e.ToString());
            }
            return activeUser;
        }
    }
    /// <summary>
    /// Plain holder for the user name and hive; the user name is used for the mutex name and the
    /// startup log line.
    /// </summary>
    public class ActiveUser
    {
        private string userName;
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }
        private string userHive;
        public string UserHive
        {
            get { return userHive; }
            set { userHive = value; }
        }
        public ActiveUser(string userName, string userHive)
        {
            this.UserName = userName;
            this.UserHive = userHive;
        }
    }
}
