namespace DPFP {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    internal class DPFPProcessingResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal DPFPProcessingResources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DPFP.DPFPProcessingResources", typeof(DPFPProcessingResources).Assembly);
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

        internal static string DPFPErrorMessage_BadFeatureSetPurpose {
            get {
                return ResourceManager.GetString("DPFPErrorMessage_BadFeatureSetPurpose", resourceCulture);
            }
        }

        internal static string DPFPErrorMessage_FailedContext {
            get {
                return ResourceManager.GetString("DPFPErrorMessage_FailedContext", resourceCulture);
            }
        }

        internal static string DPFPErrorMessage_FailedEnrollment {
            get {
                return ResourceManager.GetString("DPFPErrorMessage_FailedEnrollment", resourceCulture);
            }
        }

        internal static string DPFPErrorMessage_FailedFeatureExtraction {
            get {
                return ResourceManager.GetString("DPFPErrorMessage_FailedFeatureExtraction", resourceCulture);
            }
        }

        internal static string DPFPErrorMessage_FailedInit {
            get {
                return ResourceManager.GetString("DPFPErrorMessage_FailedInit", resourceCulture);
            }
        }

        internal static string DPFPErrorMessage_IncompleteEnrollment {
            get {
                return ResourceManager.GetString("DPFPErrorMessage_IncompleteEnrollment", resourceCulture);
            }
        }

        internal static string DPFPErrorMessage_InvalidFeatureSetSize {
            get {
                return ResourceManager.GetString("DPFPErrorMessage_InvalidFeatureSetSize", resourceCulture);
            }
        }
    }
}
