/*
 * Stand-in for DPFPApi.dll, the reader maker's driver service and its fingerprint readers, which
 * can't be had. Its settings are environment variables, read when they are needed:
 *   DPFP_READERS            the Guids of the attached readers, separated by commas.
 *   DPFP_TOUCHES            grayscale images (PGM, P5) separated by colons, put one after the other
 *                           on a reader once an acquisition on it starts; the entry "unplug"
 *                           unplugs the reader and plugs it in again.
 *   DPFP_TOUCH_INTERVAL_MS  the time before each touch, 100 ms unless set.
 * Each touch is posted to the window of the highest priority acquisition running on the reader,
 * as the native library posts it on Windows. Under Mono the window is Mono's own, so the posting
 * thread calls System.Windows.Forms.XplatUI.PostMessage through Mono's embedding API.
 */
#include <dlfcn.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "stubs.h"

/* Notification codes of Capture.cs, posted in WParam. */
enum { WN_COMPLETED = 0, WN_DISCONNECT = 2, WN_RECONNECT = 3, WN_SAMPLE_QUALITY = 4,
       WN_FINGER_TOUCHED = 5, WN_FINGER_GONE = 6, WN_IMAGE_READY = 7 };
/* CaptureFeedback values of CaptureFeedback.cs, posted with WN_SAMPLE_QUALITY. */
enum { CF_GOOD = 1, CF_TOO_LIGHT = 2, CF_TOO_DARK = 3, CF_LOW_CONTRAST = 5 };

#define MAX_READERS 32
#define DP_GRAYSCALE_IMAGE 2
#define RESOLUTION_DPI 500

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { int cbData; void *pbData; } DATA_BLOB;

typedef struct {
	GUID id;        /* posted by address, so it stays where it is */
	int feeding;    /* a feed thread puts the touches on the reader */
	unsigned gen;   /* changes when the last acquisition on the reader stops */
} reader_t;

typedef struct acquisition {
	unsigned handle, priority;  /* priority: 1 high, 2 normal, 3 low */
	reader_t *reader;
	void *hwnd, *domain;
	unsigned msg;
	int running, busy;          /* busy: a feed thread is posting to it */
	struct acquisition *next;
} acquisition_t;

typedef struct blob { DATA_BLOB data; struct blob *next; } blob_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t not_busy = PTHREAD_COND_INITIALIZER;
static int inits;
static reader_t readers[MAX_READERS];
static int reader_count;
static acquisition_t *acquisitions;
static unsigned last_handle;
/* Samples posted so far. The window may read one at any later time, so none is freed. */
static blob_t *samples;

static struct {
	void *(*domain_get)(void);
	void *(*thread_attach)(void *domain);
	void (*thread_detach)(void *thread);
	void *(*runtime_invoke)(void *method, void *target, void **args, void **exception);
	void *post_message;
} mono;

/* Looks up XplatUI.PostMessage; called from a thread that Mono runs. */
static int find_post_message(void)
{
	if (mono.post_message)
		return 1;
	void *(*image_loaded)(const char *) = dlsym(RTLD_DEFAULT, "mono_image_loaded");
	void *(*class_from_name)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
	void *(*method_from_name)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
	mono.domain_get = dlsym(RTLD_DEFAULT, "mono_domain_get");
	mono.thread_attach = dlsym(RTLD_DEFAULT, "mono_thread_attach");
	mono.thread_detach = dlsym(RTLD_DEFAULT, "mono_thread_detach");
	mono.runtime_invoke = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
	if (!image_loaded || !class_from_name || !method_from_name || !mono.domain_get
	    || !mono.thread_attach || !mono.thread_detach || !mono.runtime_invoke)
		return 0;
	void *image = image_loaded("System.Windows.Forms");
	void *xplatui = image ? class_from_name(image, "System.Windows.Forms", "XplatUI") : 0;
	mono.post_message = xplatui ? method_from_name(xplatui, "PostMessage", 4) : 0;
	return mono.post_message != 0;
}

/* PostMessage(hwnd, msg, code, lparam) from a thread of this library; takes no lock while attached. */
static void post(void *domain, void *hwnd, unsigned msg, unsigned code, intptr_t lparam)
{
	int message = (int)msg;
	intptr_t wparam = code;
	void *args[4] = { &hwnd, &message, &wparam, &lparam }, *exception = 0;
	void *thread = mono.thread_attach(domain);
	mono.runtime_invoke(mono.post_message, 0, args, &exception);
	mono.thread_detach(thread);
}

static int parse_guid(const char *s, GUID *guid)
{
	unsigned d4[8];
	int end = 0;
	if (*s == '{')
		s++;
	if (sscanf(s, "%8x-%4hx-%4hx-%2x%2x-%2x%2x%2x%2x%2x%2x%n", &guid->d1, &guid->d2, &guid->d3,
		   &d4[0], &d4[1], &d4[2], &d4[3], &d4[4], &d4[5], &d4[6], &d4[7], &end) != 11 || end != 36)
		return 0;
	for (int i = 0; i < 8; i++)
		guid->d4[i] = (uint8_t)d4[i];
	return s[36] == 0 || (s[36] == '}' && s[37] == 0);
}

/* The readers that DPFP_READERS names, in its order; -1 where an entry is no Guid. */
static int attached_readers(GUID *guids)
{
	const char *setting = getenv("DPFP_READERS");
	char *copy = strdup(setting ? setting : ""), *save = 0;
	int count = 0;
	for (char *entry = strtok_r(copy, ", ", &save); entry; entry = strtok_r(0, ", ", &save)) {
		if (count == MAX_READERS || !parse_guid(entry, &guids[count++])) {
			count = -1;
			break;
		}
	}
	free(copy);
	return count;
}

/* The record of a reader, made on first use; lock held. */
static reader_t *reader_record(const GUID *id)
{
	for (int i = 0; i < reader_count; i++)
		if (!memcmp(&readers[i].id, id, sizeof(GUID)))
			return &readers[i];
	if (reader_count == MAX_READERS)
		return 0;
	readers[reader_count].id = *id;
	return &readers[reader_count++];
}

static acquisition_t *find_acquisition(unsigned handle)
{
	acquisition_t *a = acquisitions;
	while (a && a->handle != handle)
		a = a->next;
	return a;
}

/* Where the image was read before, the sample made then. */
static DATA_BLOB *keep_sample(uint8_t *bytes, int size)
{
	pthread_mutex_lock(&lock);
	blob_t *b = samples;
	while (b && (b->data.cbData != size || memcmp(b->data.pbData, bytes, size)))
		b = b->next;
	if (b) {
		free(bytes);
	} else {
		b = malloc(sizeof(blob_t));
		b->data.cbData = size;
		b->data.pbData = bytes;
		b->next = samples;
		samples = b;
	}
	pthread_mutex_unlock(&lock);
	return &b->data;
}

/* Skips blanks and comments in a PGM header, then reads a number. */
static int pgm_number(FILE *f)
{
	int c, n;
	while ((c = fgetc(f)) == '#' || c == ' ' || c == '\t' || c == '\n' || c == '\r')
		if (c == '#')
			while ((c = fgetc(f)) != '\n' && c != EOF)
				;
	ungetc(c, f);
	return fscanf(f, "%d", &n) == 1 ? n : -1;
}

/* A sample made from a PGM (P5) file, or NULL where it can't be read. */
static DATA_BLOB *read_sample(const char *path, int *quality)
{
	FILE *f = fopen(path, "rb");
	int width = -1, height = -1, max = -1;
	if (f && fgetc(f) == 'P' && fgetc(f) == '5') {
		width = pgm_number(f);
		height = pgm_number(f);
		max = pgm_number(f);
	}
	if (width <= 0 || height <= 0 || max <= 0 || max > 255 || fgetc(f) == EOF) {
		if (f)
			fclose(f);
		return 0;
	}
	long pixels = (long)width * height, size = sizeof(FD_IMAGE) + pixels;
	uint8_t *bytes = calloc(1, size);
	FD_IMAGE *image = (FD_IMAGE *)bytes;
	long got = fread(bytes + sizeof(FD_IMAGE), 1, pixels, f);
	fclose(f);
	if (got != pixels) {
		free(bytes);
		return 0;
	}
	for (long i = 0; i < pixels; i++)
		bytes[sizeof(FD_IMAGE) + i] = (uint8_t)(bytes[sizeof(FD_IMAGE) + i] * 255 / max);
	image->uSize = (uint32_t)size;
	image->DataHeader.iDataAcqProgress = 100;
	image->uOffsetToImage = sizeof(FD_IMAGE);
	image->Header.version.uMajor = 1;
	image->Header.ImageFormat.uImageType = DP_GRAYSCALE_IMAGE;
	image->Header.ImageFormat.iWidth = width;
	image->Header.ImageFormat.iHeight = height;
	image->Header.ImageFormat.iXdpi = image->Header.ImageFormat.iYdpi = RESOLUTION_DPI;
	image->Header.ImageFormat.uBPP = image->Header.ImageFormat.uSignificantBpp = 8;
	image->Header.ImageFormat.uPlanes = 1;
	static const int feedback[] = { CF_GOOD, CF_TOO_LIGHT, CF_TOO_DARK, CF_GOOD, CF_LOW_CONTRAST };
	*quality = feedback[image_quality(image)];
	return keep_sample(bytes, (int)size);
}

/* Posts one notification, unless the acquisition has stopped. */
static int deliver(acquisition_t *a, unsigned gen, unsigned code, intptr_t lparam)
{
	pthread_mutex_lock(&lock);
	int go = a->running && a->reader->gen == gen;
	pthread_mutex_unlock(&lock);
	if (go)
		post(a->domain, a->hwnd, a->msg, code, lparam);
	return go;
}

typedef struct { reader_t *reader; unsigned gen; char *touches; long interval_ms; } feed_t;

/* Puts the touches on a reader, each on the highest priority acquisition running there. */
static void *feed(void *arg)
{
	feed_t *f = arg;
	reader_t *r = f->reader;
	char *save = 0;
	for (char *entry = strtok_r(f->touches, ":", &save); entry; entry = strtok_r(0, ":", &save)) {
		struct timespec pause = { f->interval_ms / 1000, f->interval_ms % 1000 * 1000000 };
		nanosleep(&pause, 0);
		int unplug = !strcmp(entry, "unplug"), quality = 0;
		DATA_BLOB *sample = unplug ? 0 : read_sample(entry, &quality);
		if (!unplug && !sample) {
			fprintf(stderr, "DPFPApi stand-in: cannot read the PGM image %s\n", entry);
			continue;
		}
		acquisition_t *a = 0;
		pthread_mutex_lock(&lock);
		for (acquisition_t *b = acquisitions; r->gen == f->gen && b; b = b->next)
			if (b->reader == r && b->running && (!a || b->priority < a->priority))
				a = b;
		if (a)
			a->busy++;
		pthread_mutex_unlock(&lock);
		if (!a)
			break;
		if (unplug)
			(void)(deliver(a, f->gen, WN_DISCONNECT, (intptr_t)&r->id)
				&& deliver(a, f->gen, WN_RECONNECT, (intptr_t)&r->id));
		else
			(void)(deliver(a, f->gen, WN_FINGER_TOUCHED, 0)
				&& deliver(a, f->gen, WN_IMAGE_READY, (intptr_t)&r->id)
				&& deliver(a, f->gen, WN_SAMPLE_QUALITY, quality)
				&& deliver(a, f->gen, WN_COMPLETED, (intptr_t)sample)
				&& deliver(a, f->gen, WN_FINGER_GONE, 0));
		pthread_mutex_lock(&lock);
		a->busy--;
		pthread_cond_broadcast(&not_busy);
		pthread_mutex_unlock(&lock);
	}
	pthread_mutex_lock(&lock);
	if (r->gen == f->gen)
		r->feeding = 0;
	pthread_mutex_unlock(&lock);
	free(f->touches);
	free(f);
	return 0;
}

/* Stops an acquisition and waits until nothing more is posted to it; lock held. */
static void stop(acquisition_t *a)
{
	int others = 0;
	a->running = 0;
	for (acquisition_t *b = acquisitions; b; b = b->next)
		others |= b->reader == a->reader && b->running;
	if (!others) {
		a->reader->gen++;
		a->reader->feeding = 0;
	}
	while (a->busy)
		pthread_cond_wait(&not_busy, &lock);
}

int DPFPInit(void)
{
	return count_init(&inits) ? RC_ALREADY_INITIALIZED : RC_OK;
}

void DPFPTerm(void)
{
	count_term(&inits);
}

int DPFPEnumerateDevices(uint64_t *count, GUID **ids)
{
	GUID found[MAX_READERS];
	if (!count || !ids)
		return RC_INVALIDPARAM;
	if (!initialized(&inits))
		return RC_NO_INIT;
	int n = attached_readers(found);
	if (n < 0)
		return RC_BADINISETTING;
	*count = (uint64_t)n;
	*ids = n ? malloc(n * sizeof(GUID)) : 0;
	if (n)
		memcpy(*ids, found, n * sizeof(GUID));
	return RC_OK;
}

void DPFPBufferFree(void *buffer)
{
	free(buffer);
}

int DPFPCreateAcquisition(unsigned priority, const GUID *device, unsigned sampleType, void *hwnd,
			  unsigned msg, unsigned *operation)
{
	static const GUID any;
	GUID found[MAX_READERS];
	(void)sampleType;
	if (!device || !hwnd || !operation || priority < 1 || priority > 3)
		return RC_INVALIDPARAM;
	int n = attached_readers(found), i = 0;
	if (n < 0)
		return RC_BADINISETTING;
	while (i < n && memcmp(device, &any, sizeof(GUID)) && memcmp(device, &found[i], sizeof(GUID)))
		i++;
	if (i == n)
		return RC_UNKNOWNDEVICE;
	if (!initialized(&inits))
		return RC_NO_INIT;
	if (!find_post_message())
		return RC_INTERNAL;

	pthread_mutex_lock(&lock);
	reader_t *reader = reader_record(&found[i]);
	acquisition_t *a = reader ? calloc(1, sizeof(acquisition_t)) : 0;
	if (a) {
		a->handle = ++last_handle;
		a->priority = priority;
		a->reader = reader;
		a->hwnd = hwnd;
		a->msg = msg;
		a->domain = mono.domain_get();
		a->next = acquisitions;
		acquisitions = a;
		*operation = a->handle;
	}
	pthread_mutex_unlock(&lock);
	return a ? RC_OK : RC_INTERNAL;
}

int DPFPStartAcquisition(unsigned operation)
{
	pthread_mutex_lock(&lock);
	acquisition_t *a = find_acquisition(operation);
	if (a && !a->running) {
		a->running = 1;
		if (!a->reader->feeding) {
			const char *touches = getenv("DPFP_TOUCHES"), *interval = getenv("DPFP_TOUCH_INTERVAL_MS");
			feed_t *f = malloc(sizeof(feed_t));
			f->reader = a->reader;
			f->gen = a->reader->gen;
			f->touches = strdup(touches ? touches : "");
			f->interval_ms = interval ? atol(interval) : 100;
			pthread_t thread;
			pthread_attr_t attr;
			pthread_attr_init(&attr);
			pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
			a->reader->feeding = !pthread_create(&thread, &attr, feed, f);
			pthread_attr_destroy(&attr);
		}
	}
	pthread_mutex_unlock(&lock);
	return a ? RC_OK : RC_INVALIDPARAM;
}

int DPFPStopAcquisition(unsigned operation)
{
	pthread_mutex_lock(&lock);
	acquisition_t *a = find_acquisition(operation);
	if (a && a->running)
		stop(a);
	pthread_mutex_unlock(&lock);
	return a ? RC_OK : RC_INVALIDPARAM;
}

int DPFPDestroyAcquisition(unsigned operation)
{
	pthread_mutex_lock(&lock);
	acquisition_t **link = &acquisitions;
	while (*link && (*link)->handle != operation)
		link = &(*link)->next;
	acquisition_t *a = *link;
	if (a) {
		if (a->running)
			stop(a);
		*link = a->next;
		free(a);
	}
	pthread_mutex_unlock(&lock);
	return a ? RC_OK : RC_INVALIDPARAM;
}

static void put_be(uint8_t *at, uint64_t value, int bytes)
{
	while (bytes--) {
		at[bytes] = (uint8_t)value;
		value >>= 8;
	}
}

/* An ANSI/INCITS 381 finger image record of the sample: general header, one finger image header, pixels. */
int DPFPConvertSampleToANSI(const DATA_BLOB *sample, DATA_BLOB *ansi)
{
	const FD_IMAGE *image = sample ? sample_image(sample->pbData, sample->cbData) : 0;
	if (!image || !ansi)
		return RC_INVALIDPARAM;
	const FD_IMAGE_FORMAT *format = &image->Header.ImageFormat;
	long pixels = (long)format->iWidth * format->iHeight, length = 36 + 14 + pixels;
	uint8_t *r = calloc(1, length);
	memcpy(r, "FIR\0" "010\0", 8);          /* format identifier, version */
	put_be(r + 8, length, 6);                 /* record length */
	r[22] = 1;                                /* one finger image */
	r[23] = 1;                                /* scale units: pixels per inch */
	put_be(r + 24, format->iXdpi, 2);         /* scan resolution */
	put_be(r + 26, format->iYdpi, 2);
	put_be(r + 28, format->iXdpi, 2);         /* image resolution */
	put_be(r + 30, format->iYdpi, 2);
	r[32] = 8;                                /* pixel depth; r[33] 0: uncompressed */
	put_be(r + 36, 14 + pixels, 4);           /* finger image header: data block length */
	r[41] = 1;                                /* view count */
	r[42] = 1;                                /* view number */
	put_be(r + 45, format->iWidth, 2);        /* horizontal line length */
	put_be(r + 47, format->iHeight, 2);       /* vertical line length */
	memcpy(r + 50, image_pixels(image), pixels);
	ansi->cbData = (int)length;
	ansi->pbData = r;
	return RC_OK;
}
