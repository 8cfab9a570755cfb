namespace BelneLia.Adb.CsLayer.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスによってキャッシュされている ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("BelneLia.Adb.CsLayer.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   現在のスレッドの CurrentUICulture プロパティを、
        ///   現在のスレッドの CurrentUICulture プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AchTemplate {
            get {
                return ResourceManager.GetString("AchTemplate", resourceCulture);
            }
        }

        internal static string AcpCPPTemplate {
            get {
                return ResourceManager.GetString("AcpCPPTemplate", resourceCulture);
            }
        }

        internal static string AcpHTemplate {
            get {
                return ResourceManager.GetString("AcpHTemplate", resourceCulture);
            }
        }

        internal static string AcsTemplate {
            get {
                return ResourceManager.GetString("AcsTemplate", resourceCulture);
            }
        }

        internal static string AcTemplate {
            get {
                return ResourceManager.GetString("AcTemplate", resourceCulture);
            }
        }

        internal static string Af64IncTemplate {
            get {
                return ResourceManager.GetString("Af64IncTemplate", resourceCulture);
            }
        }

        internal static string Af64Template {
            get {
                return ResourceManager.GetString("Af64Template", resourceCulture);
            }
        }

        internal static string AfIncTemplate {
            get {
                return ResourceManager.GetString("AfIncTemplate", resourceCulture);
            }
        }

        internal static string AfTemplate {
            get {
                return ResourceManager.GetString("AfTemplate", resourceCulture);
            }
        }
        
        internal static byte[] DataModelTemplate {
            get {
                object obj = ResourceManager.GetObject("DataModelTemplate", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string ExcelEnd {
            get {
                return ResourceManager.GetString("ExcelEnd", resourceCulture);
            }
        }
        
        internal static string ExcelHeader {
            get {
                return ResourceManager.GetString("ExcelHeader", resourceCulture);
            }
        }
        
        internal static string ExcelMiddle {
            get {
                return ResourceManager.GetString("ExcelMiddle", resourceCulture);
            }
        }
    }
}
