namespace DPFP {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    internal class DPFPCaptureResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal DPFPCaptureResources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DPFP.DPFPCaptureResources", typeof(DPFPCaptureResources).Assembly);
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

        internal static string DPFPErrorMessage_BadEventHandling {
            get {
                return ResourceManager.GetString("DPFPErrorMessage_BadEventHandling", resourceCulture);
            }
        }

        internal static string DPFPErrorMessage_FailedDeviceEnumeration {
            get {
                return ResourceManager.GetString("DPFPErrorMessage_FailedDeviceEnumeration", resourceCulture);
            }
        }

        internal static string DPFPErrorMessage_FailedInit {
            get {
                return ResourceManager.GetString("DPFPErrorMessage_FailedInit", resourceCulture);
            }
        }

        internal static string DPFPErrorMessage_FailedtoCreateAcquisition {
            get {
                return ResourceManager.GetString("DPFPErrorMessage_FailedtoCreateAcquisition", resourceCulture);
            }
        }

        internal static string DPFPErrorMessage_FailedtoExportToAnsi {
            get {
                return ResourceManager.GetString("DPFPErrorMessage_FailedtoExportToAnsi", resourceCulture);
            }
        }

        internal static string DPFPErrorMessage_FailedtoGetImage {
            get {
                return ResourceManager.GetString("DPFPErrorMessage_FailedtoGetImage", resourceCulture);
            }
        }

        internal static string DPFPErrorMessage_FailedtoStartAcquisition {
            get {
                return ResourceManager.GetString("DPFPErrorMessage_FailedtoStartAcquisition", resourceCulture);
            }
        }

        internal static string DPFPErrorMessage_InvalidReaderIndex {
            get {
                return ResourceManager.GetString("DPFPErrorMessage_InvalidReaderIndex", resourceCulture);
            }
        }

        internal static string DPFPErrorMessage_UnknownDevice {
            get {
                return ResourceManager.GetString("DPFPErrorMessage_UnknownDevice", resourceCulture);
            }
        }
    }
}
