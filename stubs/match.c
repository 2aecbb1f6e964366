/*
 * Stand-in for dpHMatch.dll, the reader maker's fingerprint matcher, which can't be had. It
 * combines NUM_PRE_REG pre-registration feature sets (see stubs.h) into a template, the mean of
 * their histograms, when every two of them are alike enough to come from one finger. Histograms are
 * compared with each bin spread into its neighbours (orientation wrapping around, as 0 and 180
 * degrees are one direction), so that a touch shifted a little stays alike.
 */
#include <stdlib.h>
#include "stubs.h"

#define NUM_PRE_REG 4
/* The most that two sets of one finger differ by: the sum of their spread histograms' differences. */
#define MAX_DIFFERENCE 200
#define CONTEXT_TAG 0x4d434358u

typedef struct { int numPreRegFeatures; } MC_SETTINGS;

static int inits;

int MC_init(void)
{
	count_init(&inits);
	return RC_OK;
}

int MC_terminate(void)
{
	count_term(&inits);
	return RC_OK;
}

int MC_createContext(uint32_t **context)
{
	return open_context(&inits, CONTEXT_TAG, context);
}

int MC_closeContext(uint32_t *context)
{
	return close_context(context, CONTEXT_TAG);
}

int MC_getSettings(MC_SETTINGS *settings)
{
	if (!settings)
		return RC_INVALIDPARAM;
	settings->numPreRegFeatures = NUM_PRE_REG;
	return RC_OK;
}

int MC_getFeaturesLen(int type, int algorithm, int *recommended, int *minimum)
{
	(void)algorithm;
	if (type != FT_REG_FTR)
		return RC_INVALIDFTRSTYPE;
	if (!recommended || !minimum)
		return RC_INVALIDPARAM;
	*recommended = *minimum = FEATURES_LEN;
	return RC_OK;
}

/* Bin i of a histogram of the given bins, spread into its neighbours: wrapping around, or not. */
static int spread(const uint8_t *histogram, int bins, int i, int wrap)
{
	int before = i > 0 ? histogram[i - 1] : wrap ? histogram[bins - 1] : 0;
	int after = i < bins - 1 ? histogram[i + 1] : wrap ? histogram[0] : 0;
	return before + 2 * histogram[i] + after;
}

static int difference(const uint8_t *a, const uint8_t *b)
{
	int sum = 0;
	for (int i = 0; i < ORIENTATION_BINS; i++)
		sum += abs(spread(a + 2, ORIENTATION_BINS, i, 1) - spread(b + 2, ORIENTATION_BINS, i, 1));
	for (int i = 0; i < SPACING_BINS; i++)
		sum += abs(spread(a + 2 + ORIENTATION_BINS, SPACING_BINS, i, 0)
			   - spread(b + 2 + ORIENTATION_BINS, SPACING_BINS, i, 0));
	return (sum + 2) / 4;
}

int MC_generateRegFeatures(uint32_t *context, int reserved0, int numSets, int setSize,
			   const uint8_t **sets, int templateSize, uint8_t *template, int reserved1,
			   int *created)
{
	(void)reserved0;
	(void)reserved1;
	if (!context_valid(context, CONTEXT_TAG))
		return RC_INVALIDCONTEXT;
	if (numSets != NUM_PRE_REG || !sets || !template || !created)
		return RC_INVALIDPARAM;
	if (setSize != FEATURES_LEN)
		return RC_FEATLENTOOSHORT;
	if (templateSize < FEATURES_LEN)
		return RC_INVALIDBUFFER;
	for (int i = 0; i < numSets; i++)
		if (!sets[i] || sets[i][0] != FT_PRE_REG_FTR)
			return RC_FTRSINVALID;

	*created = 0;
	for (int i = 0; i < numSets; i++)
		for (int j = i + 1; j < numSets; j++)
			if (difference(sets[i], sets[j]) > MAX_DIFFERENCE)
				return RC_OK;
	template[0] = FT_REG_FTR;
	for (int k = 1; k < FEATURES_LEN; k++) {
		int sum = 0;
		for (int i = 0; i < numSets; i++)
			sum += sets[i][k];
		template[k] = (uint8_t)((sum + numSets / 2) / numSets);
	}
	*created = 1;
	return RC_OK;
}
