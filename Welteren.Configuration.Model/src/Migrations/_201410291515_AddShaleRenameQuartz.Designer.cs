namespace Welteren.Configuration.Model.Migrations {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class _201410291515_AddShaleRenameQuartz {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal _201410291515_AddShaleRenameQuartz() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Welteren.Configuration.Model.Migrations.201410291515_AddShaleRenameQuartz", typeof(_201410291515_AddShaleRenameQuartz).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string Carbonates {
            get {
                return ResourceManager.GetString("Carbonates", resourceCulture);
            }
        }
        
        internal static string Mudrock {
            get {
                return ResourceManager.GetString("Mudrock", resourceCulture);
            }
        }
        
        internal static string Shale {
            get {
                return ResourceManager.GetString("Shale", resourceCulture);
            }
        }
    }
}
