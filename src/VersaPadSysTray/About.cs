/*
 * Registers a global hotkey that switches the driver between enabled and disabled, and handles
 * window messages that show, hide or change the tray icon. The constructor reads the hotkey from
 * the machine registry and registers it on this form's window. WndProc answers WM_HOTKEY by
 * reading the current state from the user registry and sending the opposite state to the driver.
 * FormClosing unregisters the same hotkey id. Under the SYSTEM identity, registration, the custom
 * message handling and unregistration are all skipped.
 */
using System;
using System.Windows.Forms;
using VersaPadSysTray.Properties;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Principal;

namespace VersaPadSysTray
{
	public class Constants
	{
        /// <summary>
        /// Registry path that is read from HKLM for the hotkey and from HKCU for the enable state.
        /// </summary>
        public const string VersapadRegKey = "SOFTWARE\\TordaVo\\VersaPad";

        /// <summary>
        /// Private message in the WM_APP range (0x8000 and up); its WParam is nonzero to show the
        /// tray icon and zero to hide it.
        /// </summary>
        public const int WM_TOGGLE_ICON = 0x8001;
    }
	
	public class About : Form
    {
        static ILogger m_logger = new Logger(typeof(About));
        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(About));
            this.SuspendLayout();
            // 
            // About
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "About";
            this.Text = "About VersaPad";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.About_FormClosing);
            this.ResumeLayout(false);
        }

        #endregion

        public About()
        {
            InitializeComponent();

            WindowsIdentity UserID = WindowsIdentity.GetCurrent();
            // handle only if current thread is not running in SystemContext
            if (!UserID.IsSystem)
            {
				//working to capture the enable/disable hotkey, observed this behaviour
				//when this logic moved from SysTrayApplicationContext constructor,
				// the old hotkey seemed to keep working in addintion to the new hotkey,
				// so placed here.
				int id = 0;     // hotkey ID
				bool bHotkeyRegisteredSuccessfully = false;
				int nModifier = 0;
				int nVirtKey = 0;
				
				// Returns 0 when the key or value is missing or can't be parsed, which selects the
				// default hotkey below.
				uint vpEnableDisableHotKey = GetVersapadEnableDisableHotKeyRegValue();

				// Example: a stored value of 0x00560007 gives nVirtKey 0x56 and nModifier 7.
				if( 0 != vpEnableDisableHotKey)
				{
					//high word holds the virtual key, low word the modifiers
					nVirtKey = (int)(vpEnableDisableHotKey>>16)&0xffff;
					nModifier = (int)vpEnableDisableHotKey&0xffff;				
				}
				
				if( 0 == vpEnableDisableHotKey)
				{
					// Default used when nothing usable is stored: Ctrl+Alt+Shift+V.
					nVirtKey = (int)Keys.V;
					nModifier = (int)(KeyModifier.Alt | KeyModifier.Control | KeyModifier.Shift);
				}

	        	// Reading this.Handle creates the window handle if needed, so WM_HOTKEY reaches
	        	// WndProc even if the form is never shown. Id 0 must match the id passed to
	        	// UnregisterHotKey on closing.
	        	bHotkeyRegisteredSuccessfully = DLLImports.RegisterHotKey(this.Handle, id, nModifier, nVirtKey); 
        		if(!bHotkeyRegisteredSuccessfully)
				{
					m_logger.Error("Error in RegisterHotKey getlasterror : {0} \n", Marshal.GetLastWin32Error());
				}
	        	else
				{	            	
					m_logger.Debug("RegisterHotKey succeeded for this.Handle : {0} \n", this.Handle); 				
				}           	
          }
        }//end : ctor About

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (Constants.WM_TOGGLE_ICON == m.Msg)
            {
                m_logger.Debug("Constant.WM_TOGGLE_ICON received");
            }
            
            // Base processing runs for every message before the identity check, so default
            // handling happens even under SYSTEM.
            base.WndProc(ref m);
            
            WindowsIdentity UserID = WindowsIdentity.GetCurrent();
            // handle only if current thread is not running in SystemContext
            if (UserID.IsSystem)
            {
                return;
            }
            
            switch (m.Msg)
            {
                case Constant.WM_HOTKEY:
                    {
						System.Windows.Forms.Keys virtualKeyCode = (Keys)(((int)m.LParam >> 16) & 0xFFFF);
						KeyModifier mod = (KeyModifier)((int)m.LParam & 0xFFFF);
						int id = m.WParam.ToInt32();
						
						int vpEnableDisableStateRegValue = GetVersapadEnableDisableStateRegValue();
						
						// Only 0 and 1 are valid states. The reader returns 2 on any failure, so a
						// missing value ends here and nothing is sent.
						if( ( vpEnableDisableStateRegValue < 0 ) || ( vpEnableDisableStateRegValue > 1 ) )
						{
							m_logger.Error("Error in GetVersapadEnableDisableStateRegValue getlasterror \n", Marshal.GetLastWin32Error());
						}
						else
						{
							// Inverts the state: a stored 0 sends 1, and a stored 1 sends 0.
							int dwioCode = vpEnableDisableStateRegValue == 0? 1 : 0;
							
							//received enable message. current state is 0 then enable else disable
							bool flag = DriverCommunicator.SendIoctlEnableDisable(dwioCode);
							if( !flag )
							{
								m_logger.Error("Error in SendIoctlEnableDisable getlasterror : {0} \n", Marshal.GetLastWin32Error());
							}
						}//end - else
					}
                    break;

                case Constants.WM_TOGGLE_ICON:
					m_logger.Debug("in Constant.WM_TOGGLE_ICON m.WParam.ToInt32() : ", m.WParam.ToInt32());
                    // Any nonzero WParam shows the shared tray icon; zero hides it.
                    SysTrayApplicationContext.notifyIcon.Visible = ((0 != m.WParam.ToInt32())? true : false);
                    break;

                case Constant.WM_VPAD_ENABLE:
					int bEnableDisable = m.WParam.ToInt32();
					m_logger.Debug("in Constant.WM_TOGGLE_ICON m.WParam.ToInt32() : ", bEnableDisable);
					
					// A WParam of zero selects the disabled icon; any other value restores the
					// normal one.
					if (0 == bEnableDisable)
					{
						SysTrayApplicationContext.notifyIcon.Icon = Resources.Disabled_Touchpad_Icon_48x48;
					}
					else
					{
						SysTrayApplicationContext.notifyIcon.Icon = Resources.IE_logo_SIX_DOTS;
					}
                break;
            }
        }
		
        /// <summary>
        /// A missing key makes OpenSubKey return null. The resulting exception, like a non-numeric
        /// value, is caught and turned into 0.
        /// </summary>
        public static uint GetVersapadEnableDisableHotKeyRegValue()
		{
			try
			{
				using (RegistryKey hklmSubKey = Registry.LocalMachine.OpenSubKey(Constants.VersapadRegKey))
				{
					return Convert.ToUInt32 ( hklmSubKey.GetValue("HotKey").ToString() );
				}
			}
			catch (System.Exception e)
			{
				m_logger.Debug("could not read HotKey", e);
				//Not important code, Not need to handle exceptions
				return 0;
			}
		}
		
        /// <summary>
        /// Reads the per-user state. Returns 2, outside the valid 0..1 range, when the key or value
        /// can't be read or parsed.
        /// </summary>
        public static int GetVersapadEnableDisableStateRegValue()
		{
			try
			{
				using (RegistryKey hkcuSubKey = Registry.CurrentUser.OpenSubKey(Constants.VersapadRegKey))
				{
					return Convert.ToInt32 ( hkcuSubKey.GetValue("VersaPad Enable").ToString() );
				}
			}
			catch (System.Exception e)
			{
				m_logger.Debug("could not read Versapad Enable", e);
				//Not important code, Not need to handle exceptions
				return 2;
			}
		}

        private void About_FormClosing ( object sender, System.Windows.Forms.FormClosingEventArgs e )
        {
            WindowsIdentity UserID = WindowsIdentity.GetCurrent();
            bool bHotkeyDeRegisteredSuccessfully = false;
            
            // handle only if current thread is not running in SystemContext
            if (!UserID.IsSystem)
            {
				// Uses id 0, the same id the constructor registered.
				bHotkeyDeRegisteredSuccessfully = DLLImports.UnregisterHotKey(this.Handle, 0);
				if(!bHotkeyDeRegisteredSuccessfully)
				{
					m_logger.Error("Error in UnregisterHotKey getlasterror : {0} \n", Marshal.GetLastWin32Error());
				}
			}
        }

    }//end : class About
}//end : namespace VersaPadSysTray
