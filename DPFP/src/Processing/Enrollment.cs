/*
 * Builds a fingerprint enrollment template by collecting a fixed number of pre-registration
 * feature sets and passing them to the native matcher library. The constructor starts the matcher
 * and extractor libraries and opens one context in each. It also asks them for buffer sizes and
 * for the number of feature sets needed, then allocates unmanaged buffers to match. AddFeatures
 * stores each feature set in the next free slot, and the last one triggers GenerateTemplate, which
 * copies the sets into unmanaged memory, builds an array of pointers to them and asks the matcher
 * for a template. TemplateStatus and Template report the outcome, Clear starts a new round, and
 * the finalizer closes the contexts and frees the buffers.
 */
using System;
using System.Runtime.InteropServices;

namespace DPFP.Processing
{
    /// <summary>
    /// Sequential layout makes the field line up with the native settings structure that
    /// MC_getSettings fills in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal class MC_SETTINGS
    {
        /// <summary>
        /// Number of feature sets one template is built from. It sizes _SourceFeatureSets,
        /// _SourceFeatureSetArray and _Features, and it is the starting value of the count of
        /// features still needed.
        /// </summary>
        public int numPreRegFeatures;
    };

    /// <summary>
    /// Represents a component that can create a template from a feature sets.
    /// </summary>
    public class Enrollment
    {
        #region Members

        /// <summary>
        /// Native matcher and extractor context handles, created in the constructor and closed in
        /// the finalizer.
        /// </summary>
        private IntPtr                                      _mcContext;
        private IntPtr                                      _fxContext;

        /// <summary>
        /// Filled by MC_getSettings during construction.
        /// </summary>
        private MC_SETTINGS                                 _mcSettings;
        /// <summary>
        /// Sizes in bytes reported by the native libraries. Only the recommended sizes are used,
        /// both for buffers and for the size check on each added feature set.
        /// </summary>
        private int                                         _recommendedTemplateSize;
        private int                                         _minimumTemplateSize;
        private int                                         _recommendedFeatureSetSize;
        private int                                         _minimumFeatureSetSize;

        /// <summary>
        /// Counts down from numPreRegFeatures as feature sets are added. Zero means the round is
        /// complete, and further additions are ignored until Clear.
        /// </summary>
        private uint                                        _FeaturesNeeded;
        /// <summary>
        /// One unmanaged buffer per feature set, allocated in GenerateTemplate. Slots stay
        /// IntPtr.Zero until the first generation.
        /// </summary>
        private IntPtr[]                                    _SourceFeatureSets;
        /// <summary>
        /// Unmanaged array of numPreRegFeatures pointers, each slot pointing at the matching buffer
        /// in _SourceFeatureSets. This array is what the matcher receives.
        /// </summary>
        private IntPtr                                      _SourceFeatureSetArray;
        /// <summary>
        /// Feature sets in the order they were added.
        /// </summary>
        private FeatureSet[]                                _Features;
        /// <summary>
        /// Unmanaged buffer of the recommended template size that the matcher writes into, reused
        /// for every generation.
        /// </summary>
        private IntPtr                                      _TargetTemplate;
        /// <summary>
        /// A new instance for each successful generation, so a template handed out before keeps
        /// its data.
        /// </summary>
        private Template                                    _Template;
        /// <summary>
        /// Unknown after Clear, Insufficient while sets are still missing, then Failed or Ready
        /// after a generation attempt.
        /// </summary>
        private Status                                      _TemplateStatus;
        
        #endregion

        #region Import functions

        /// <summary>
        /// The native functions return 0 on success, and every caller here treats any other value
        /// as failure.
        /// </summary>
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

        [DllImport("dpHMatch.dll", EntryPoint = "MC_init", CallingConvention = CallingConvention.StdCall)]
        static extern internal int MC_init();

        [DllImport("dpHMatch.dll", EntryPoint = "MC_terminate", CallingConvention = CallingConvention.StdCall)]
        static extern internal int MC_terminate();

        [DllImport("dpHMatch.dll", EntryPoint = "MC_createContext", CallingConvention = CallingConvention.StdCall)]
        static extern private int MC_createContext(ref IntPtr mcContext);

        [DllImport("dpHMatch.dll", EntryPoint = "MC_closeContext", CallingConvention = CallingConvention.StdCall)]
        static extern private int MC_closeContext(IntPtr mcContext);

        /// <summary>
        /// Reports the recommended and minimum sizes for the given feature type. The constructor
        /// passes 0 as the algorithm.
        /// </summary>
        [DllImport("dpHMatch.dll", EntryPoint = "MC_getFeaturesLen", CallingConvention = CallingConvention.StdCall)]
        static extern private int MC_getFeaturesLen(FT_FTR_TYPE featureSetPurpose, int algorithm, ref int recommendedTemplateSize, ref int minimumTemplateSize);

        /// <summary>
        /// featureSets points to an array of numFeatureSets pointers, each to a buffer of
        /// featureSetSize bytes. The template is written to templatePt, and templateCreated tells
        /// whether one was produced.
        /// </summary>
        [DllImport("dpHMatch.dll", EntryPoint = "MC_generateRegFeatures", CallingConvention = CallingConvention.StdCall)]
        static extern private int MC_generateRegFeatures(IntPtr mcContext, int reserved0, int numFeatureSets, int featureSetSize, IntPtr featureSets, int templateSize, IntPtr templatePt, int reserved1, ref bool templateCreated);

        /// <summary>
        /// The settings object is marshalled by reference in both directions so the native call can
        /// fill numPreRegFeatures.
        /// </summary>
        [DllImport("dpHMatch.dll", EntryPoint = "MC_getSettings", CallingConvention = CallingConvention.StdCall)]
        static extern private int MC_getSettings([In, Out, MarshalAs(UnmanagedType.LPStruct)] MC_SETTINGS mcSettingsPt);

        #endregion
        
        #region Initialization

        /// <summary>
        /// Template status enumeration. Contains the possible states of the enrollment.
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// Current status is unknown.
            /// </summary>
            Unknown       = 0,
            /// <summary>
            /// There is not enough features for template.
            /// </summary>
            Insufficient  = 1,
            /// <summary>
            /// Template creation failed.
            /// </summary>
            Failed        = 2,
            /// <summary>
            /// Template is ready for use.
            /// </summary>
            Ready         = 3,
        }

        /// <summary>
        /// Creates and initializes the object.
        /// </summary>
        public Enrollment()
        {
            // Both handles start at zero and are filled by the create-context calls below.
            _mcContext = new System.IntPtr();
            _fxContext = new System.IntPtr();

            _mcSettings = new MC_SETTINGS();
            // Zero pointers here let CheckInit detect an object whose buffers were never
            // allocated.
            _SourceFeatureSetArray = IntPtr.Zero;
            _TargetTemplate = IntPtr.Zero;
            // init the match context
            if (MC_init() != 0)
            {
                DPFP.Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_INITIALIZATION_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedInit);
            }

            // Each failure path below undoes what has been set up so far, closing a context before
            // terminating its library.
            if (MC_createContext(ref _mcContext) != 0)
            {
                MC_terminate();
                DPFP.Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_ALLOCATE_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedContext);
            }

            int stat = 0;

            // prepare template memory
            try
            {
                // Template sizes come from the matcher. OR-ing the two results leaves stat nonzero
                // if either call failed, and the combined check follows the try block.
                stat = MC_getFeaturesLen(FT_FTR_TYPE.FT_REG_FTR, 0, ref _recommendedTemplateSize, ref _minimumTemplateSize);
                stat |= MC_getSettings(_mcSettings);

                // AllocHGlobal throws when memory cannot be allocated, and the catch below then
                // releases the matcher before raising the initialization error.
                _TargetTemplate = Marshal.AllocHGlobal(_recommendedTemplateSize);
                _Template = new Template();
            }
            catch (Exception e)
            {
                MC_closeContext(_mcContext);
                MC_terminate();
                DPFP.Error.ExceptionFactory.Throw(e, Error.ErrorCodes.DP_ALLOCATE_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedInit);
            }
            if (stat != 0)
            {
                MC_closeContext(_mcContext);
                MC_terminate();
                DPFP.Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_ALLOCATE_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedInit);
            }

            // init the extract context
            if (FX_init() != 0)
            {
                MC_closeContext(_mcContext);
                MC_terminate();
                DPFP.Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_INITIALIZATION_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedInit);
            }

            if (FX_createContext(ref _fxContext) != 0)
            {
                MC_closeContext(_mcContext);
                MC_terminate();
                FX_terminate();
                DPFP.Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_ALLOCATE_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedContext);
            }

            // prepare feature sets memory
            try
            {
                // Feature sets added later must be pre-registration sets of exactly this
                // recommended size, which GenerateTemplate checks.
                stat = FX_getFeaturesLen(FT_FTR_TYPE.FT_PRE_REG_FTR, ref _recommendedFeatureSetSize, ref _minimumFeatureSetSize);

                // All three collections are sized by numPreRegFeatures. For example, 4 sets give 4
                // buffer slots, a pointer array of 4 * IntPtr.Size bytes (32 in a 64-bit process)
                // and 4 feature slots.
                _SourceFeatureSets = new IntPtr[_mcSettings.numPreRegFeatures];

                _SourceFeatureSetArray = Marshal.AllocHGlobal(IntPtr.Size * _mcSettings.numPreRegFeatures);

                _Features = new FeatureSet[_mcSettings.numPreRegFeatures];
            }
            catch (Exception e)
            {
                MC_closeContext(_mcContext);
                FX_closeContext(_fxContext);
                MC_terminate();
                FX_terminate();
                DPFP.Error.ExceptionFactory.Throw(e, Error.ErrorCodes.DP_ALLOCATE_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedInit);
            }
            if (stat != 0)
            {
                MC_closeContext(_mcContext);
                FX_closeContext(_fxContext);
                MC_terminate();
                FX_terminate();
                _Features = null;
                DPFP.Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_ALLOCATE_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedInit);
            }

            // Starts the first round with the needed count at numPreRegFeatures and the status
            // Unknown.
            Clear();
        }

        /// <summary>
        /// Deletes the object and releases allocated resources.
        /// </summary>
        ~Enrollment()
        {
            // Releases the matcher and extractor contexts and both libraries, then frees the
            // unmanaged buffers. A constructor that failed has released the contexts and
            // libraries itself and left _Features null.
            if (_Features != null)
            {
                MC_closeContext(_mcContext);
                FX_closeContext(_fxContext);

                MC_terminate();
                FX_terminate();
            }

            // FreeHGlobal does nothing for IntPtr.Zero, so these calls also cover buffers that
            // were never allocated.
            Marshal.FreeHGlobal(_TargetTemplate);
            Marshal.FreeHGlobal(_SourceFeatureSetArray);
            // Frees the per-set buffers made by GenerateTemplate. Slots that were never filled are
            // still IntPtr.Zero.
            for(int i=0;_Features != null && i<_Features.Length;++i)
            {
                Marshal.FreeHGlobal(_SourceFeatureSets[i]);
            }       
        }

        /// <summary>
        /// Used by the public properties to reject an object whose unmanaged buffers or pointer
        /// array were not set up.
        /// </summary>
        private void CheckInit()
        {
            if (_SourceFeatureSetArray == System.IntPtr.Zero || _SourceFeatureSets == null || _TargetTemplate == IntPtr.Zero)
            {
                DPFP.Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_ALLOCATE_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedInit);
            }
        }
        #endregion

        #region Operation

        /// <summary>
        /// Called from AddFeatures only once the needed count reaches zero, so every slot of
        /// _Features then holds a set.
        /// </summary>
        private void GenerateTemplate()
        {           
            // Zeroes the shared template buffer first so no bytes from an earlier template remain
            // in it.
            byte[] templateBytes = new byte[_recommendedTemplateSize];
            Array.Clear(templateBytes, 0, _recommendedTemplateSize);
            
            Marshal.Copy(templateBytes, 0, _TargetTemplate, _recommendedTemplateSize);

            int i;
            for (i=0;i<_Features.Length;++i)
            {
                // Every set must have exactly the recommended pre-registration size, because both
                // the copy and the native call use that size. A set of any other length raises an
                // error before the matcher is called.
                if(_Features[i].Size != _recommendedFeatureSetSize)
                {
                    DPFP.Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_FTR_LEN_TOO_SHORT, DPFPProcessingResources.DPFPErrorMessage_InvalidFeatureSetSize);
                }
                else
                {
                    // A new unmanaged buffer is allocated for each set on every call, and the
                    // previous one is freed.
                    Marshal.FreeHGlobal(_SourceFeatureSets[i]);
                    _SourceFeatureSets[i] = Marshal.AllocHGlobal(_recommendedFeatureSetSize);
                    Marshal.Copy(_Features[i].Bytes, 0, _SourceFeatureSets[i], _recommendedFeatureSetSize);
                }
            }

            int j;
            IntPtr featureSetSlot;
            for (j = 0; j < _Features.Length; ++j)
            {
                // Slot j lies j pointer widths past the start of the array. For example, in a
                // 64-bit process slot 2 is at offset 16.
                featureSetSlot = new System.IntPtr(_SourceFeatureSetArray.ToInt64() + IntPtr.Size * j);

                Marshal.WriteIntPtr(featureSetSlot, _SourceFeatureSets[j]);
            }

            bool templateCreated = false;

            int stat = 0;
            try
            {
                // Passes the pointer array rather than the managed sets, with counts and sizes
                // taken from the constructor.
                stat = MC_generateRegFeatures(_mcContext, 0, _mcSettings.numPreRegFeatures, _recommendedFeatureSetSize, _SourceFeatureSetArray, _recommendedTemplateSize, _TargetTemplate, 0, ref templateCreated);
            }
            catch (System.Exception e)
            {
                DPFP.Error.ExceptionFactory.Throw(e, Error.ErrorCodes.DP_ALLOCATE_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedEnrollment);
            }
            // A nonzero status and a false created flag each count as failure.
            if ((stat != 0) || !templateCreated)
            {
                _TemplateStatus = Status.Failed;
                DPFP.Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_NO_FEATURE, DPFPProcessingResources.DPFPErrorMessage_FailedEnrollment);
            }
            else
            {
                if (templateCreated)
                {
                    // Reads the whole recommended-size buffer back into managed memory before
                    // deserializing it.
                    byte[] generatedTemplateBytes = new byte[_recommendedTemplateSize];
                    Marshal.Copy(_TargetTemplate, generatedTemplateBytes, 0, _recommendedTemplateSize);

                    // Copies the native template into a new Template instance, then marks it
                    // Ready.
                    _Template = new Template();
                    _Template.DeSerialize(generatedTemplateBytes);

                    _TemplateStatus = Status.Ready;
                }
            }
        }

        /// <summary>
        /// Resets the enrollment object.
        /// </summary>
        public void Clear()
        {
            // Restarts collection. Earlier feature set references are dropped, but the unmanaged
            // buffers in _SourceFeatureSets stay until the next generation or the finalizer frees
            // them.
            _FeaturesNeeded = (uint)_mcSettings.numPreRegFeatures;
            // Clearing is skipped when _Features is null or its length differs from the needed
            // count.
            if ((_Features != null) && (_FeaturesNeeded == (uint)_Features.Length))
            {
                Array.Clear(_Features, 0, (int)_FeaturesNeeded);
            }

            _TemplateStatus = Status.Unknown;
        }

        /// <summary>
        /// Adds feature set to the template creation process.
        /// </summary>
        /// <param name="FeatureSet">Feature set that need to be added to enrollment.</param>
        /// <exception cref="Error.DPFPObjectException">Enrollment is not initialized.</exception>
        /// <exception cref="Error.DPFPObjectException">Supplied feature set reference is null or corrupted.</exception>
        /// <exception cref="Error.DPFPObjectException">Internal template generation process failure.</exception>
        public void AddFeatures(FeatureSet FeatureSet)
        {
            // Same readiness check as CheckInit, written inline.
            if (_SourceFeatureSetArray == System.IntPtr.Zero || _SourceFeatureSets == null || _TargetTemplate == IntPtr.Zero)
            {
                DPFP.Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_ALLOCATE_FAILURE, DPFPProcessingResources.DPFPErrorMessage_FailedInit);
            }

            if (FeatureSet == null)
            {
                Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_INVALID_PARAMETER, Error.ErrorCodes.DP_INVALID_PARAMETER.ToString());
            }
            if (FeatureSet.Bytes == null)
            {
                Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_INVALID_PARAMETER, Error.ErrorCodes.DP_INVALID_PARAMETER.ToString());
            }

            // all features are collected
            if (FeaturesNeeded == 0)
            {
                // Extra feature sets after a completed round are ignored without error; Clear must
                // be called to start over.
                return;
            }

            // add feature
            _Features[_mcSettings.numPreRegFeatures - ((int)_FeaturesNeeded)] = FeatureSet;
            // The slot index counts up as the needed count counts down. With 4 sets needed, the
            // first call stores at index 4 - 4 = 0 and leaves 3. The fourth call stores at index 3
            // and leaves 0, which triggers GenerateTemplate.
            _FeaturesNeeded--;

            // if all features are collected for enroll?
            if (FeaturesNeeded == 0)
            {
                // create template
                GenerateTemplate();
            }
            else
            {
                // not enough features
                _TemplateStatus = Status.Insufficient;
            }
        }

        /// <summary>
        /// Returns amount of features needed for successful enrollment.
        /// </summary>
        public uint FeaturesNeeded
        {
            get
            {
                // The count is returned only after the buffers are confirmed allocated.
                CheckInit();
                return _FeaturesNeeded;
            }
        }

        /// <summary>
        /// Returns enrollment template.
        /// You should call this method only on template ready.
        /// Accessing Template object while generation results in enrollment exception.
        /// </summary>
        /// <exception cref="Error.DPFPObjectException">Enrollment is not initialized or Template is not ready.</exception>
        public Template Template
        {
            get
            {
                CheckInit();
                // Any status other than Ready, including Unknown right after Clear, makes this
                // getter raise an error instead of returning a template.
                if (_TemplateStatus != Status.Ready)
                {
                    Error.ExceptionFactory.Throw(Error.ErrorCodes.DP_INVALID_PARAMETER, DPFPProcessingResources.DPFPErrorMessage_IncompleteEnrollment);
                }
                // Returns the instance from the latest successful generation.
                return _Template;
            }

        }

        /// <summary>
        /// Status of the enrollment algorithm.
        /// </summary>
        public Status TemplateStatus
        {
            get
            {
                // AddFeatures sets Insufficient only while sets are still missing. Failed is set
                // only when the native call reports failure.
                CheckInit();
                return _TemplateStatus;
            }
        }
        #endregion
    }
}
