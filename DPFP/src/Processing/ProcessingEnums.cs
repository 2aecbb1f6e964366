namespace DPFP.Processing
{
    /// <summary>
    /// Purpose of the data extracted from a sample.
    /// </summary>
    public enum DataPurpose : int
    {
        /// <summary>
        /// Purpose is unknown.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Data is used for verification.
        /// </summary>
        Verification = 1,
        /// <summary>
        /// Data is used for enrollment.
        /// </summary>
        Enrollment = 2,
    }

    /// <summary>
    /// Integer values returned by the native extractor, so they must match its codes exactly.
    /// </summary>
    internal enum FT_FTR_QUALITY : int
    {
        FT_GOOD_FTR = 0,
        FT_NOT_ENOUGH_FTR = 1,
        FT_NO_CENTRAL_REGION = 2,
        /// <summary>
        /// Not mapped in GetCaptureFeedback, so image quality decides the feedback.
        /// </summary>
        FT_UNKNOWN_FTR_QUALITY = 3,
        FT_AREA_TOO_SMALL = 4,
    }

    internal enum FT_FTR_TYPE : int
    {
        /// <summary>
        /// Requested for enrollment samples. FT_REG_FTR is used only to size the combined template.
        /// </summary>
        FT_PRE_REG_FTR = 0,
        FT_REG_FTR = 1,
        FT_VER_FTR = 2,
    }

    internal enum FT_IMG_QUALITY : int
    {
        FT_GOOD_IMG = 0,
        FT_IMG_TOO_LIGHT = 1,
        FT_IMG_TOO_DARK = 2,
        FT_IMG_TOO_NOISY = 3,
        FT_LOW_CONTRAST = 4,
        /// <summary>
        /// Not mapped, so on its own it yields CaptureFeedback.None.
        /// </summary>
        FT_UNKNOWN_IMG_QUALITY = 5,
    }
}
