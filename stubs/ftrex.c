/*
 * Stand-in for dpHFtrEx.dll, the reader maker's feature extractor, which can't be had. It computes
 * a feature set from the ridges of the sample's image: the histograms of the ridges' orientation
 * and spacing over the blocks of the image that hold ridges.
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include "stubs.h"

#define BLOCK 8
/* Half the length of the line across the ridges that measures their spacing. */
#define REACH 16
#define CONTEXT_TAG 0x46584358u

static int inits;

int FX_init(void)
{
	count_init(&inits);
	return RC_OK;
}

int FX_terminate(void)
{
	count_term(&inits);
	return RC_OK;
}

int FX_createContext(uint32_t **context)
{
	return open_context(&inits, CONTEXT_TAG, context);
}

int FX_closeContext(uint32_t *context)
{
	return close_context(context, CONTEXT_TAG);
}

int FX_getFeaturesLen(int type, int *recommended, int *minimum)
{
	if (type != FT_PRE_REG_FTR && type != FT_VER_FTR)
		return RC_INVALIDFTRSTYPE;
	if (!recommended || !minimum)
		return RC_INVALIDPARAM;
	*recommended = *minimum = FEATURES_LEN;
	return RC_OK;
}

static void scale_histogram(const double *counts, int bins, double total, uint8_t *out)
{
	for (int i = 0; i < bins; i++)
		out[i] = (uint8_t)lround(255 * counts[i] / total);
}

/*
 * Looks at each BLOCK x BLOCK block: it holds ridges where its pixels vary and their gradients
 * agree on one direction. Its ridge orientation comes from the gradients, its ridge spacing from
 * how often a line across the ridges crosses the block's mean. Returns the number of ridge blocks.
 */
static int ridge_histograms(const FD_IMAGE *image, uint8_t *features, int *blocks)
{
	const uint8_t *p = image_pixels(image);
	int width = image->Header.ImageFormat.iWidth, height = image->Header.ImageFormat.iHeight;
	double orientations[ORIENTATION_BINS] = { 0 }, spacings[SPACING_BINS] = { 0 };
	int ridges = 0;
	*blocks = 0;
	for (int by = 0; by + BLOCK <= height; by += BLOCK)
		for (int bx = 0; bx + BLOCK <= width; bx += BLOCK) {
			double sum = 0, squares = 0, gxy = 0, gxx_yy = 0, energy = 0;
			(*blocks)++;
			for (int y = by; y < by + BLOCK; y++)
				for (int x = bx; x < bx + BLOCK; x++) {
					sum += p[y * width + x];
					squares += (double)p[y * width + x] * p[y * width + x];
					if (x == 0 || y == 0 || x == width - 1 || y == height - 1)
						continue;
					const uint8_t *c = p + y * width + x;
					double gx = (c[1 - width] + 2 * c[1] + c[1 + width]) - (c[-1 - width] + 2 * c[-1] + c[-1 + width]);
					double gy = (c[width - 1] + 2 * c[width] + c[width + 1]) - (c[-width - 1] + 2 * c[-width] + c[-width + 1]);
					gxy += 2 * gx * gy;
					gxx_yy += gx * gx - gy * gy;
					energy += gx * gx + gy * gy;
				}
			double mean = sum / (BLOCK * BLOCK);
			if (squares / (BLOCK * BLOCK) - mean * mean < 64 || energy == 0
			    || sqrt(gxy * gxy + gxx_yy * gxx_yy) / energy < 0.3)
				continue;
			ridges++;
			double across = 0.5 * atan2(gxy, gxx_yy);
			double along = fmod(across + M_PI / 2 + M_PI, M_PI);
			orientations[(int)(along / M_PI * ORIENTATION_BINS) % ORIENTATION_BINS]++;
			int crossings = 0, previous = 0;
			for (int t = -REACH; t < REACH; t++) {
				int x = bx + BLOCK / 2 + (int)lround(t * cos(across));
				int y = by + BLOCK / 2 + (int)lround(t * sin(across));
				if (x < 0 || y < 0 || x >= width || y >= height)
					continue;
				int side = p[y * width + x] > mean ? 1 : -1;
				crossings += previous && side != previous;
				previous = side;
			}
			int spacing = crossings ? (int)lround(4.0 * REACH / crossings) : SPACING_BINS + 1;
			spacings[spacing < 2 ? 0 : spacing - 2 >= SPACING_BINS ? SPACING_BINS - 1 : spacing - 2]++;
		}
	if (ridges) {
		scale_histogram(orientations, ORIENTATION_BINS, ridges, features + 2);
		scale_histogram(spacings, SPACING_BINS, ridges, features + 2 + ORIENTATION_BINS);
	}
	return ridges;
}

int FX_extractFeatures(uint32_t *context, int imageSize, const void *imageData, int type,
		       int featuresSize, uint8_t *features, int *imageQuality, int *featuresQuality,
		       int *created)
{
	const FD_IMAGE *image = sample_image(imageData, imageSize);
	if (!context_valid(context, CONTEXT_TAG))
		return RC_INVALIDCONTEXT;
	if (!image || !features || !imageQuality || !featuresQuality || !created)
		return RC_INVALIDPARAM;
	if (type != FT_PRE_REG_FTR && type != FT_VER_FTR)
		return RC_INVALIDFTRSTYPE;
	if (featuresSize < FEATURES_LEN)
		return RC_FEATLENTOOSHORT;

	uint8_t set[FEATURES_LEN] = { (uint8_t)type };
	int blocks, ridges = ridge_histograms(image, set, &blocks);
	int coverage = (int)(100L * ridges / (blocks ? blocks : 1));
	set[1] = (uint8_t)coverage;
	*imageQuality = image_quality(image);
	*created = coverage >= 5;
	if (*imageQuality != FT_GOOD_IMG)
		*featuresQuality = FT_UNKNOWN_FTR_QUALITY;
	else if (!*created)
		*featuresQuality = FT_NOT_ENOUGH_FTR;
	else
		*featuresQuality = coverage < 25 ? FT_AREA_TOO_SMALL : FT_GOOD_FTR;
	if (*created)
		memcpy(features, set, FEATURES_LEN);
	return RC_OK;
}
