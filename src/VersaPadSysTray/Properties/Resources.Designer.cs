using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;

namespace VersaPadSysTray.Properties
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), DebuggerNonUserCode]
    internal class Resources
    {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    System.Resources.ResourceManager manager = new System.Resources.ResourceManager("VersaPadSysTray.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = manager;
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static System.Drawing.Icon Disabled_Touchpad_Icon_48x48
        {
            get
            {
                object obj = ResourceManager.GetObject("Disabled_Touchpad_Icon_48x48", resourceCulture);
                return (System.Drawing.Icon)obj;
            }
        }

        internal static System.Drawing.Icon IE_logo_SIX_DOTS
        {
            get
            {
                object obj = ResourceManager.GetObject("IE_logo_SIX_DOTS", resourceCulture);
                return (System.Drawing.Icon)obj;
            }
        }
    }
}
