using System;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using VersaPadSysTray.Properties;
using Microsoft.Win32;
using System.Diagnostics;

namespace VersaPadSysTray
{
    internal class SysTrayApplicationContext : ApplicationContext
    {
        static ILogger m_logger = new Logger(typeof(SysTrayApplicationContext));

        /// <summary>
        /// This is static so About.WndProc can change its visibility and icon from another class.
        /// </summary>
        public static NotifyIcon notifyIcon = new NotifyIcon();

        /// <summary>
        /// The count is 1 while the session is interactive. Lock or logoff takes it, and unlock or
        /// logon gives it back.
        /// </summary>
        public static Semaphore InteractiveSession; //There could be only a single session.

        /// <summary>
        /// Constructing About here registers the hotkey on its window handle when the context is
        /// created.
        /// </summary>
        private About aboutBox = new About();
        static Microsoft.Win32.SessionSwitchEventArgs PrevEvent;

        public static bool FlagShutDownStarted = false;  //guarded by m_ShutDownSyncObject
        public static object m_ShutDownSyncObject = new object();

        /// <summary>
        /// SystemEvents_SessionEnded reads this flag to wait for display-change work still in
        /// progress.
        /// </summary>
        public static bool FlagSendingIOCTL = false; //guarded by m_SendingIOCTLSyncObject
        public static object m_SendingIOCTLSyncObject = new object();

		public static int HWVersion = 0;

        public static void SetIconVisibility()
        {
            // This is the same key as Constants.VersapadRegKey, because registry paths are
            // case-insensitive.
            String RegistryKey = "Software\\TordaVo\\VersaPad";

            try
            {
                using (RegistryKey hkcu = Registry.CurrentUser.OpenSubKey(RegistryKey, false))
                {
                    string sRegValueData;

                    if (null != hkcu)
                    {
                        // A missing value defaults to "", so only an explicit "0" hides the icon.
                        sRegValueData = (string)hkcu.GetValue("Show systray icon", "");
                        if (0 == sRegValueData.CompareTo("0"))
                        {
                            notifyIcon.Visible = false;
                        }
                        else
                        {
                            notifyIcon.Visible = true;
                        }

                        // Only an explicit "0" shows the disabled icon; a missing value keeps the
                        // enabled one.
                        sRegValueData = (string)hkcu.GetValue("VersaPad Enable", "");
                        if (0 == sRegValueData.CompareTo("0"))
                        {
                            notifyIcon.Icon = Resources.Disabled_Touchpad_Icon_48x48;
                        }
                        else
                        {
                            notifyIcon.Icon = Resources.IE_logo_SIX_DOTS;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString() + "\r\n" + e.StackTrace);
                m_logger.Debug(e.ToString() + "\r\n" + e.StackTrace + "\n");
            }
        }

        public SysTrayApplicationContext()
        {
            ThreadExit += new EventHandler(SysTrayApplicationContext_ThreadExit);
            SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);
            SystemEvents.SessionEnded += new SessionEndedEventHandler(SystemEvents_SessionEnded);


            WindowsIdentity UserID = WindowsIdentity.GetCurrent();

            // handle only if current thread is not running in SystemContext
            if (!UserID.IsSystem)
            {
                notifyIcon.Icon = Resources.IE_logo_SIX_DOTS;
                notifyIcon.MouseClick += new MouseEventHandler(notifyIcon_MouseClick);
                notifyIcon.DoubleClick += new EventHandler(notifyIcon_DoubleClick);
                notifyIcon.Text = "VersaPad";

                // This runs after the default icon is set, so the registry settings override it.
                SetIconVisibility();

				// The semaphore is created before subscribing to SessionSwitch, because the
				// handler calls WaitOne and Release on it.
				InteractiveSession = new Semaphore ( 1, 1 );

				m_logger.Debug("setting up session switch events\n");
				SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);

				ReadHWVersion();
				HScroll.Init();
            }

            else
            {
                Debug.Print(" logged in as localsystem \n");
                m_logger.Debug("logged in as localsystem ");
            }
        }
        
        public static void ReadHWVersion()
		{
			try
			{
                //The service should restart after HWVersion is set in the Registry
                Thread.Sleep(1000);

                using (RegistryKey hklmSubKey = Registry.LocalMachine.OpenSubKey(Constants.VersapadRegKey))
                {
                    // A missing key or value throws here, and HWVersion falls back to 0.
                    HWVersion = Convert.ToInt32(hklmSubKey.GetValue("HWVersion").ToString());
                    hklmSubKey.Close();
                    m_logger.Debug("HWVersion : ", HWVersion);
                }
			}
			catch (System.Exception e)
			{
				HWVersion = 0;
				m_logger.Error("could not read HWVersion", e);
            }
        }
		
		//Used to avoid possible access violations like the following eventlog entries:
		//	The procedure entry point ReadProcessMemory could not be located in the dynamic link library KERNEL32.dll.
		//	or
		//	The procedure entry point EntryPoint could not be located in the dynamic link library ControlPanelApplication.resources.dll.
		private void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs e)
        {
			try
			{
				// Only system shutdown is handled; logoff returns without waiting.
				if (SessionEndReasons.SystemShutdown == e.Reason)
				{
					m_logger.Debug("Shutdown happening... ");
					lock (m_ShutDownSyncObject)
					{
						// This is set before waiting so that SystemEvents_DisplaySettingsChanged
						// stops starting new IOCTL work.
						FlagShutDownStarted = true;
					}

					Thread.Sleep(1000);
					bool flag = false;
					
					//wait for 3 seconds.
					for (int i = 0; i < 3; i++)
					{
						lock (m_SendingIOCTLSyncObject)
						{
							flag = FlagSendingIOCTL;
						}
						if (flag)
						{
							m_logger.Debug("Sending IOCTL after shutdown so sleeping ");
							Thread.Sleep(1000);
						}
						else
						{
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				m_logger.Debug("SystemEvents_SessionEnded failed", ex);
				//Not important code. No need to handle this exception
			}
        }
        
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
		{
			bool flagHScroll = false;
			
			try
			{
				// On the first event PrevEvent is still null, so it is set to the current event to
				// allow reading Reason below.
				if (null == PrevEvent) { PrevEvent = e; }//Example : not after laptop suspend/hibernate
				m_logger.Debug ("event received {0}, {1}, prev event {2}\n", e.Reason, sender, PrevEvent.Reason);
				
				switch (e.Reason)
				{
					case SessionSwitchReason.ConsoleDisconnect : //correct handling by SessionLogon seems to miss cases when ctrlaltdel is invoked
					case SessionSwitchReason.SessionLogoff : //correct handling by SessionLogon seems to miss cases when ctrlaltdel is invoked
					case SessionSwitchReason.SessionLock:
                        lock ( HScroll.m_HScrollLoopSyncObject )
						{
							// Checking the flag first keeps repeated lock events from calling
							// WaitOne twice. With a count of 1, a second call would block the
							// event thread.
							flagHScroll = HScroll.FlagHScrollLoopOff;
						}
						
						if ( ! flagHScroll )
						{
						    lock ( HScroll.m_HScrollLoopSyncObject )
							{
								HScroll.FlagHScrollLoopOff = true;
							}
							m_logger.Debug ("FlagHScrollLoopOff = true \n");

							InteractiveSession.WaitOne ();
							
							m_logger.Debug("acquired semaphore\n");
						}
						else
						{
							m_logger.Debug("FlagHScrollLoopOff already true \n");
						}
						break;
						
					case SessionSwitchReason. SessionUnlock : //correct handling by SessionLogon seems to miss cases when ctrlaltdel is invoked
					case SessionSwitchReason.ConsoleConnect :
					case SessionSwitchReason.SessionLogon :
						//after ctrlaltdel, you get two events ConsoleDisconnect and SessionUnlock, of which we should ignore Unlock
						if ( e.Reason == SessionSwitchReason.SessionUnlock && PrevEvent.Reason == SessionSwitchReason.ConsoleDisconnect )
						{
							m_logger.Debug ("prev event was consoledisconnect so cannot accept unlock\n");
							break;
						}

                        lock ( HScroll.m_HScrollLoopSyncObject )
                        {
                            HScroll.FlagHScrollLoopOff = false;
                        }

                        m_logger.Debug ("FlagHScrollLoopOff = false \n");

						// The exception is caught here so that PrevEvent is still updated below.
						try
						{
						    InteractiveSession.Release (); //overflow here indicates invocation of Session Unlock without Session Lock 
								m_logger.Debug("released semaphore\n");
						}
						catch (Exception ex)
						{
							m_logger.Debug("sempahore full exception\n" + ex.ToString());
						}
						break;
						
					default:
						break;
				}//end - switch statement

				// This is also reached when an unlock is ignored, so the next event is always
				// compared with the one just received.
				PrevEvent = e;
			}
			catch (Exception ex)
			{
				m_logger.Debug(ex.ToString());  
			}
        }//end - event handler

        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
			bool flag = false;

			lock (m_ShutDownSyncObject)
			{
                flag = FlagShutDownStarted;
            }

            if (flag)
			{
				m_logger.Debug("Shutdown happening so no more notifications ");
				return;
			}

            // The flag stays true for the whole notification, and finally clears it even when
            // processing throws, so the shutdown wait cannot spin on a stale value.
            lock ( m_SendingIOCTLSyncObject )
			{
				FlagSendingIOCTL = true; 
			}
			
			try
			{
				Rotation.ProcessDisplayNotification();
			}
			catch (Exception ex)
			{
				m_logger.Debug("failed", ex);
				//Not important code, Not need to handle exceptions                
			}
			finally
			{
				lock ( m_SendingIOCTLSyncObject )
				{
						FlagSendingIOCTL = false; 
				}
			}
        }

        private void SysTrayApplicationContext_ThreadExit(object sender, EventArgs e)
        {
            // The icon is hidden before disposal so it does not linger in the tray.
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            Application.Exit();
        }

        private Process controlPanel;

        private void notifyIcon_MouseClick(Object sender, EventArgs e)
        {
            // MouseClick on NotifyIcon always supplies MouseEventArgs, so this cast holds.
            if (MouseButtons.Left == ((MouseEventArgs)e).Button)
                controlPanel = Process.Start(Application.StartupPath + "\\ControlPanelDLL\\x86\\ControlPanelApplication.exe");
        }

        private void notifyIcon_DoubleClick(Object sender, EventArgs e)
        {
            //the double click's first click has started it already
            if (null == controlPanel || controlPanel.HasExited)
                Process.Start(Application.StartupPath + "\\ControlPanelDLL\\x86\\ControlPanelApplication.exe");
        }

    }//end - class SysTrayApplicationContext
}
