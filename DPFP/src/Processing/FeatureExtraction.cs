using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace DPFP.Processing
{
    /// <summary>
    /// Represents a component that can extract a feature set from a sample.
    /// </summary>
    public class FeatureExtraction
    {
        #region Members

        /// <summary>
        /// Native extraction context handle. It is created in the constructor and closed in the
        /// finalizer.
        /// </summary>
        private IntPtr _fxContext;

        #endregion

        #region Import functions

        [DllImport("dpHFtrEx.dll", EntryPoint = "FX_init", CallingConvention = CallingConvention.StdCall)]
        static extern internal int FX_init();

        [DllImport("dpHFtrEx.dll", EntryPoint = "FX_terminate", CallingConvention = CallingConvention.StdCall)]
        static extern internal int FX_terminate();

        [DllImport("dpHFtrEx.dll", EntryPoint = "FX_createContext", CallingConvention = CallingConvention.StdCall)]
        static extern private int FX_createContext(ref IntPtr fxContext);

        [DllImport("dpHFtrEx.dll", EntryPoint = "FX_closeContext", CallingConvention = CallingConvention.StdCall)]
        static extern private int FX_closeContext(IntPtr fxContext);

        [DllImport("dpHFtrEx.dll", EntryPoint = "FX_getFeaturesLen", CallingConvention = CallingConvention.StdCall)]
        static extern private int FX_getFeaturesLen(FT_FTR_TYPE featureSetPurpose, ref int recommendedFeatureSetSize, ref int minimumFeatureSetSize);

        [DllImport("dpHFtrEx.dll", EntryPoint = "FX_extractFeatures", CallingConvention = CallingConvention.StdCall)]
        static extern private int FX_extractFeatures(IntPtr fxContext, int imageSize, IntPtr pImage, FT_FTR_TYPE featureSetPurpose, int featureSetSize, IntPtr featureSet, ref FT_IMG_QUALITY imageQualityPt, ref FT_FTR_QUALITY featuresQualityPt, ref int featureSetCreated);

        #endregion

        #region Initialization

        /// <summary>
        /// Creates and initializes the object.
        /// </summary>
        public FeatureExtraction()
        {
            _fxContext = new System.IntPtr();

            // FX_init must succeed before a context can be created. If context creation then
            // fails, FX_terminate is called so init and terminate stay paired before the exception
            // leaves the constructor. A failed constructor keeps the finalizer from running.
            if (FX_init() != 0)
            {
                GC.SuppressFinalize(this);
                DPFP.Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_INITIALIZATION_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedInit);
            }

            if (FX_createContext(ref _fxContext) != 0)
            {
                FX_terminate();
                GC.SuppressFinalize(this);
                DPFP.Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_ALLOCATE_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedContext);
            }
        }

        /// <summary>
        /// Deletes the object, and releases allocated resources.
        /// </summary>
        ~FeatureExtraction()
        {
            // Closes the context before terminating the library, the reverse of the constructor's
            // order.
            FX_closeContext(_fxContext);
            FX_terminate();
        }
        
        #endregion Initialization

        #region Operation

        /// <summary>
        /// Feature quality takes precedence over image quality. Any recognised feature quality
        /// returns at once, so image quality is reported only when feature quality is
        /// FT_UNKNOWN_FTR_QUALITY or an unlisted value. For example, a too-dark image with good
        /// features yields Good, and unknown image and feature quality together yield None.
        /// </summary>
        private DPFP.Capture.CaptureFeedback GetCaptureFeedback(FT_IMG_QUALITY ImageQuality, FT_FTR_QUALITY FeatureSetQuality)
        {
            DPFP.Capture.CaptureFeedback feedback = DPFP.Capture.CaptureFeedback.None;

            switch (ImageQuality)
            {
                case FT_IMG_QUALITY.FT_GOOD_IMG: feedback = DPFP.Capture.CaptureFeedback.Good; break;
                case FT_IMG_QUALITY.FT_IMG_TOO_LIGHT: feedback = DPFP.Capture.CaptureFeedback.TooLight; break;
                case FT_IMG_QUALITY.FT_IMG_TOO_DARK: feedback = DPFP.Capture.CaptureFeedback.TooDark; break;
                case FT_IMG_QUALITY.FT_IMG_TOO_NOISY: feedback = DPFP.Capture.CaptureFeedback.TooNoisy; break;
                case FT_IMG_QUALITY.FT_LOW_CONTRAST: feedback = DPFP.Capture.CaptureFeedback.LowContrast; break;
                default: break;
            }

            switch (FeatureSetQuality)
            {
                case FT_FTR_QUALITY.FT_AREA_TOO_SMALL: return DPFP.Capture.CaptureFeedback.TooSmallArea;
                case FT_FTR_QUALITY.FT_GOOD_FTR: return DPFP.Capture.CaptureFeedback.Good;
                case FT_FTR_QUALITY.FT_NO_CENTRAL_REGION: return DPFP.Capture.CaptureFeedback.NoCentralRegion;
                case FT_FTR_QUALITY.FT_NOT_ENOUGH_FTR: return DPFP.Capture.CaptureFeedback.NotEnoughFeatures;
                default: break;
            }

            return feedback;
        }

        /// <summary>
        /// Creates feature set from a sample object having supplied purpose.
        /// </summary>
        /// <param name="Sample">Sample object used as source for feature extraction. You should provide Sample with valid bytes e.g. valid raw ar internal format fingerprint frame.</param>
        /// <param name="Purpose">Purpose of feature set. Use Enrollment as purpose if you are to add feature set to the enrollment process, and Verification if you are to verify the sample against the template.</param>
        /// <param name="CaptureFeedback">Readiness for enrollment or verification.</param>
        /// <param name="FeatureSet">Feature set obtained from the sample.</param>
        /// <exception cref="Error.DPFPObjectException">Supplied sample object has wrong size or is null reference.</exception>
        /// <exception cref="Error.DPFPObjectException">Supplied feature set purpose is invalid.</exception>
        /// <exception cref="Error.DPFPObjectException">Supplied feature set purpose memory or internal component lifetime errors.</exception>
        /// <exception cref="Error.DPFPObjectException">Unable to extract feature set from supplied sample.</exception>
        public void CreateFeatureSet(Sample Sample, DataPurpose Purpose, ref DPFP.Capture.CaptureFeedback CaptureFeedback, ref FeatureSet FeatureSet)
        {
            // Rejects a null sample, null bytes or a zero size before any unmanaged memory is
            // allocated.
            if (Sample == null || Sample.Bytes == null || Sample.Size == 0)
            {
                Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_INVALID_PARAMETER, Error.ErrorCodes.DP_INVALID_PARAMETER.ToString());
            }

            // Verification is the default. Unknown throws, and any value outside the enum keeps
            // the verification type.
            FT_FTR_TYPE featureSetPurpose = FT_FTR_TYPE.FT_VER_FTR;

            switch (Purpose)
            {
                case DataPurpose.Verification: featureSetPurpose = FT_FTR_TYPE.FT_VER_FTR; break;
                // Enrollment samples are extracted as pre-registration features, which Enrollment
                // later combines into a template.
                case DataPurpose.Enrollment: featureSetPurpose = FT_FTR_TYPE.FT_PRE_REG_FTR; break;
                case DataPurpose.Unknown: DPFP.Error.ExceptionFactory.Throw(DPFP.Error.ErrorCodes.DP_BAD_FTR_TYPE, DPFPProcessingResources.DPFPErrorMessage_BadFeatureSetPurpose); break;
            }

            int recommendedFeatureSetSize = 0;
            int minimumFeatureSetSize = 0;

            // Only the recommended size is used for the buffer. The minimum size is read but not
            // used.
            int stat = FX_getFeaturesLen(featureSetPurpose, ref recommendedFeatureSetSize, ref minimumFeatureSetSize);

            if (stat != 0)
            {
                DPFP.Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_ALLOCATE_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedFeatureExtraction);
            }

            // The native call takes a raw pointer, so the image is copied into unmanaged memory.
            // Sample.Bytes must hold at least Sample.Size bytes or Marshal.Copy throws.
            IntPtr imagePtr = Marshal.AllocHGlobal(Sample.Size);

            Marshal.Copy(Sample.Bytes, 0, imagePtr, Sample.Size);

            IntPtr featureSetPtr = Marshal.AllocHGlobal(recommendedFeatureSetSize);

            // The buffer is zero-filled so any bytes the native call does not write stay zero.
            byte[] featureSetBuffer = new byte[recommendedFeatureSetSize];
            Array.Clear(featureSetBuffer, 0, recommendedFeatureSetSize);

            Marshal.Copy(featureSetBuffer, 0, featureSetPtr, recommendedFeatureSetSize);

            // Both qualities start as good, so if the native call leaves them untouched the
            // feedback is Good.
            FT_IMG_QUALITY imageQuality = FT_IMG_QUALITY.FT_GOOD_IMG;
            FT_FTR_QUALITY featureQuality = FT_FTR_QUALITY.FT_GOOD_FTR;

            int featureSetCreated = 0;
            try
            {
                stat = FX_extractFeatures(_fxContext, Sample.Size, imagePtr, featureSetPurpose, recommendedFeatureSetSize, featureSetPtr, ref imageQuality, ref featureQuality, ref featureSetCreated);
                // Feedback is assigned before the status is checked, so the caller's
                // CaptureFeedback is updated even when extraction then fails and throws.
                CaptureFeedback = GetCaptureFeedback(imageQuality, featureQuality);
            }
            catch (Exception e)
            {
                // Both unmanaged buffers are freed before rethrowing, because execution does not
                // reach the frees at the end.
                Marshal.FreeHGlobal(imagePtr);
                Marshal.FreeHGlobal(featureSetPtr);
                DPFP.Error.ExceptionFactory.Throw(e, Error.ErrorCodes.DP_ALLOCATE_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedFeatureExtraction);
            }

            // A nonzero status and a zero created flag are each treated as failure.
            if (stat != 0 || featureSetCreated == 0)
            {
                Marshal.FreeHGlobal(imagePtr);
                Marshal.FreeHGlobal(featureSetPtr);
                DPFP.Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_NO_FEATURE, DPFPProcessingResources.DPFPErrorMessage_FailedFeatureExtraction);
            }
            try
            {
                // The full recommended size is copied, whatever number of bytes the native call
                // actually filled.
                byte[] FeatureSetDataArr = new byte[recommendedFeatureSetSize];
                Array.Clear(FeatureSetDataArr, 0, recommendedFeatureSetSize);
                Marshal.Copy(featureSetPtr, FeatureSetDataArr, 0, recommendedFeatureSetSize);

                // FeatureSet is passed by ref but DeSerialize is called on it, so the caller must
                // pass an existing instance, not null.
                FeatureSet.DeSerialize(FeatureSetDataArr);
            }
            catch (Exception e)
            {
                Marshal.FreeHGlobal(imagePtr);
                Marshal.FreeHGlobal(featureSetPtr);
                DPFP.Error.ExceptionFactory.Throw(e, Error.ErrorCodes.DP_ALLOCATE_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedFeatureExtraction);
            }

            Marshal.FreeHGlobal(imagePtr);
            Marshal.FreeHGlobal(featureSetPtr);
        }

        #endregion
    }
}
