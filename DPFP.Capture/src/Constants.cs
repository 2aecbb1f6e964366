/*
 * Internal enums for acquisition priority, sample type and image type with explicit numeric
 * values; DP_IMAGE_TYPE_NUM equals the count of the four image types before it.
 */
namespace DPFP.Capture
{
    internal enum DP_ACQUISITION_PRIORITY
    {
        DP_PRIORITY_HIGH = 0x0001,
        DP_PRIORITY_NORMAL = 0x0002,
        DP_PRIORITY_LOW = 0x0003
    };

    internal enum DP_SAMPLE_TYPE
    {
        DP_SAMPLE_TYPE_IMAGE = 0x0004
    };

    internal enum DP_IMAGE_TYPE
    {
        DP_UNKNOWN_IMAGE_TYPE = 0,
        DP_BLACKNWHITE_IMAGE = 1,
        DP_GRAYSCALE_IMAGE = 2,
        DP_COLOR_IMAGE = 3,
        DP_IMAGE_TYPE_NUM = 4
    }
}
