/* Stand-in code shared by the reader (DPFPApi), the extractor (dpHFtrEx) and the matcher (dpHMatch). */
#include <math.h>
#include <pthread.h>
#include <stdlib.h>
#include "stubs.h"

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

int count_init(int *inits)
{
	pthread_mutex_lock(&lock);
	int before = (*inits)++;
	pthread_mutex_unlock(&lock);
	return before;
}

void count_term(int *inits)
{
	pthread_mutex_lock(&lock);
	if (*inits > 0)
		(*inits)--;
	pthread_mutex_unlock(&lock);
}

int initialized(const int *inits)
{
	pthread_mutex_lock(&lock);
	int ready = *inits > 0;
	pthread_mutex_unlock(&lock);
	return ready;
}

int open_context(const int *inits, uint32_t tag, uint32_t **context)
{
	if (!context)
		return RC_INVALIDPARAM;
	if (!initialized(inits))
		return RC_NO_INIT;
	*context = malloc(sizeof(uint32_t));
	**context = tag;
	return RC_OK;
}

int context_valid(const uint32_t *context, uint32_t tag)
{
	return context && *context == tag;
}

int close_context(uint32_t *context, uint32_t tag)
{
	if (!context_valid(context, tag))
		return RC_INVALIDCONTEXT;
	*context = 0;
	free(context);
	return RC_OK;
}

_Static_assert(sizeof(FD_IMAGE) == 112, "FD_IMAGE must match the C# layout");

const FD_IMAGE *sample_image(const void *sample, long size)
{
	const FD_IMAGE *image = sample;
	if (!sample || size < (long)sizeof(FD_IMAGE) || image->uSize > (uint64_t)size
	    || image->uOffsetToImage < sizeof(FD_IMAGE) || image->uOffsetToImage > image->uSize)
		return 0;
	int64_t width = image->Header.ImageFormat.iWidth, height = image->Header.ImageFormat.iHeight;
	if (width <= 0 || height <= 0 || width * height != image->uSize - image->uOffsetToImage)
		return 0;
	return image;
}

const uint8_t *image_pixels(const FD_IMAGE *image)
{
	return (const uint8_t *)image + image->uOffsetToImage;
}

int image_quality(const FD_IMAGE *image)
{
	const uint8_t *pixels = image_pixels(image);
	long count = image->uSize - image->uOffsetToImage;
	double sum = 0, squares = 0;
	for (long i = 0; i < count; i++) {
		sum += pixels[i];
		squares += (double)pixels[i] * pixels[i];
	}
	double mean = sum / count, deviation = sqrt(fmax(0, squares / count - mean * mean));
	if (mean > 215)
		return FT_IMG_TOO_LIGHT;
	if (mean < 50)
		return FT_IMG_TOO_DARK;
	if (deviation < 20)
		return FT_LOW_CONTRAST;
	return FT_GOOD_IMG;
}
