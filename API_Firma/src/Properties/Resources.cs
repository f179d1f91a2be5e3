/*
 * Gives typed access to the assembly's embedded resources through a ResourceManager created on
 * first use, an optional culture override applied to lookups, and one bitmap property read through
 * both.
 */
using System.Globalization;
using System.Resources;

namespace Org.Melrotor.MelrotorSign.API_Firma.Properties {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    internal class Resources {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;
        internal Resources() {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager {
            get {
                // Created on the first read and reused afterwards, using this class's resource
                // base name in its own assembly.
                if (object.ReferenceEquals(resourceMan, null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("Org.Melrotor.MelrotorSign.API_Firma.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture {
            get {
                // A null culture makes lookups use the current UI culture.
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static System.Drawing.Bitmap comprobandoelestadodelfiche {
            get {
                // A missing entry yields null, which the cast passes through as a null Bitmap.
                object obj = ResourceManager.GetObject("comprobandoelestadodelfiche", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
