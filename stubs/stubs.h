/*
 * Shared by the stand-ins in this folder (they stand in for the reader maker's native libraries,
 * which can't be had): the sample layout that SampleConversion.cs reads, image quality and the
 * feature set layout that the extractor writes and the matcher reads.
 */
#ifndef STUBS_H
#define STUBS_H

#include <stdint.h>

/* Native return codes, as the C# files name them. */
#define RC_OK                   0
#define RC_ALREADY_INITIALIZED  1
#define RC_NO_INIT             -1
#define RC_INVALIDPARAM        -2
#define RC_INTERNAL            -8
#define RC_BADINISETTING       -9
#define RC_UNKNOWNDEVICE      -10
#define RC_INVALIDBUFFER      -11
#define RC_FEATLENTOOSHORT    -16
#define RC_INVALIDCONTEXT     -17
#define RC_INVALIDFTRSTYPE    -29
#define RC_FTRSINVALID        -32

/* The FD_IMAGE of SampleConversion.cs; the pixels, one byte each, run from uOffsetToImage to uSize. */
typedef struct { uint32_t uMajor, uMinor, uBuild; } FD_IMAGE_FORMAT_VERSION;
typedef struct {
	uint32_t uDataType, uImageType;
	int32_t iWidth, iHeight, iXdpi, iYdpi;
	uint32_t uBPP, uPadding, uSignificantBpp, uPolarity, uRGBcolorRepresentation, uPlanes;
} FD_IMAGE_FORMAT;
typedef struct { FD_IMAGE_FORMAT_VERSION version; FD_IMAGE_FORMAT ImageFormat; } FD_IMAGE_HEADER;
typedef struct { uint32_t uDataType; uint64_t DeviceId, DeviceType; int32_t iDataAcqProgress; } FD_DATA_HEADER;
typedef struct {
	uint32_t uSize;
	FD_DATA_HEADER DataHeader;
	uint32_t uOffsetToImage;
	FD_IMAGE_HEADER Header;
	uint32_t uExtensionSize;
} FD_IMAGE;

/* FT_IMG_QUALITY, FT_FTR_QUALITY and FT_FTR_TYPE of ProcessingEnums.cs */
enum { FT_GOOD_IMG = 0, FT_IMG_TOO_LIGHT = 1, FT_IMG_TOO_DARK = 2, FT_LOW_CONTRAST = 4 };
enum { FT_GOOD_FTR = 0, FT_NOT_ENOUGH_FTR = 1, FT_UNKNOWN_FTR_QUALITY = 3, FT_AREA_TOO_SMALL = 4 };
enum { FT_PRE_REG_FTR = 0, FT_REG_FTR = 1, FT_VER_FTR = 2 };

/*
 * A feature set, and a template alike: its type, the percentage of the image that holds ridges,
 * then histograms of the ridges' orientation and of their spacing, each scaled to sum to about 255.
 */
#define ORIENTATION_BINS 32
#define SPACING_BINS     16
#define FEATURES_LEN     (2 + ORIENTATION_BINS + SPACING_BINS)

/* Counts the inits of a library; returns the count before this one. */
int count_init(int *inits);
void count_term(int *inits);
int initialized(const int *inits);
/* Contexts of the extractor and the matcher: a block marked with the library's tag. */
int open_context(const int *inits, uint32_t tag, uint32_t **context);
int context_valid(const uint32_t *context, uint32_t tag);
int close_context(uint32_t *context, uint32_t tag);

/* The image of a sample of size bytes, or NULL where its header does not hold together. */
const FD_IMAGE *sample_image(const void *sample, long size);
const uint8_t *image_pixels(const FD_IMAGE *image);
/* One of the FT_IMG_QUALITY values, from the brightness and contrast of the pixels. */
int image_quality(const FD_IMAGE *image);

#endif
