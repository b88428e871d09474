/*
 * Stand-in for Windows CE's coredll.dll, built into libcoredll.so: only the memory and
 * waveOut functions that SoundPPCLibray calls. It is a wave device that plays in real time
 * into a file: each written buffer is appended to the raw PCM file named by WAVEOUT_FILE
 * (when set), held for its playing time, then posted back as MM_WOM_DONE to the callback
 * window (the MessageWindow stand-in's Hwnd, a function taking msg, wParam, lParam).
 * WAVEOUT_FORMAT=channels:rate:bits makes it accept that one format alone.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <time.h>
#include <sys/mman.h>

#define WAVERR_BADFORMAT 32
#define WAVERR_UNPREPARED 34
#define CALLBACK_WINDOW 0x00010000
#define MM_WOM_DONE 0x3BD
#define WHDR_DONE 0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE 0x10
#define LOW_MEMORY_END 0x80000000UL

typedef void (*Post)(int msg, void *wParam, void *lParam);

typedef struct
{
	uint16_t wFormatTag;
	uint16_t nChannels;
	uint32_t nSamplesPerSec;
	uint32_t nAvgBytesPerSec;
	uint16_t nBlockAlign;
	uint16_t wBitsPerSample;
} WaveFormat;

/* The wave header in the 32-bit layout that AllocWaveHdr writes: eight uint32 fields. */
enum { HDR_DATA = 0, HDR_LENGTH = 1, HDR_FLAGS = 4 };

typedef struct Queued
{
	uint32_t *hdr;
	struct Queued *next;
} Queued;

typedef struct
{
	uint32_t bytesPerSec;
	Post post;
	FILE *file;
	pthread_t thread;
	pthread_mutex_t lock;
	pthread_cond_t wake;
	Queued *head;
	Queued *tail;
	unsigned resets;
	int quit;
} Device;

/* Memory below 2 GiB, since the library keeps addresses in 32-bit ints as on CE. */
void *LocalAlloc(unsigned flags, int bytes)
{
	size_t size = ((size_t)bytes + 16 + 4095) & ~(size_t)4095;
	uintptr_t hint;
	for (hint = 0x10000000; hint < LOW_MEMORY_END; hint += 0x1000000)
	{
		char *p = mmap((void *)hint, size, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
		if (p == MAP_FAILED)
			return NULL;
		if ((uintptr_t)p + size <= LOW_MEMORY_END)
		{
			*(size_t *)p = size;
			return p + 16;
		}
		munmap(p, size);
	}
	return NULL;
}

void *LocalFree(void *mem)
{
	char *p = (char *)mem - 16;
	return munmap(p, *(size_t *)p) == 0 ? NULL : mem;
}

static void Done(Device *d, Queued *q)
{
	q->hdr[HDR_FLAGS] = (q->hdr[HDR_FLAGS] & ~WHDR_INQUEUE) | WHDR_DONE;
	if (d->post)
		d->post(MM_WOM_DONE, d, q->hdr);
	free(q);
}

/* Plays the queued headers in order, each for its length in real time. */
static void *Play(void *arg)
{
	Device *d = arg;
	pthread_mutex_lock(&d->lock);
	while (!d->quit)
	{
		Queued *q = d->head;
		if (q == NULL)
		{
			pthread_cond_wait(&d->wake, &d->lock);
			continue;
		}
		unsigned resets = d->resets;
		struct timespec end;
		clock_gettime(CLOCK_MONOTONIC, &end);
		uint64_t ns = end.tv_nsec + (uint64_t)q->hdr[HDR_LENGTH] * 1000000000ULL / d->bytesPerSec;
		end.tv_sec += ns / 1000000000ULL;
		end.tv_nsec = ns % 1000000000ULL;
		while (!d->quit && d->resets == resets && pthread_cond_timedwait(&d->wake, &d->lock, &end) == 0)
		{
		}
		if (d->quit || d->resets != resets)
			continue;
		d->head = q->next;
		pthread_mutex_unlock(&d->lock);
		Done(d, q);
		pthread_mutex_lock(&d->lock);
	}
	pthread_mutex_unlock(&d->lock);
	return NULL;
}

int waveOutOpen(void **phwo, unsigned deviceId, const WaveFormat *f, void *callback, unsigned instance, unsigned flags)
{
	const char *only = getenv("WAVEOUT_FORMAT");
	unsigned channels, rate, bits;
	if (f->wFormatTag != 1 || f->nBlockAlign != f->nChannels * f->wBitsPerSample / 8
		|| f->nAvgBytesPerSec != f->nSamplesPerSec * f->nBlockAlign || f->nAvgBytesPerSec == 0)
		return WAVERR_BADFORMAT;
	if (only && *only && (sscanf(only, "%u:%u:%u", &channels, &rate, &bits) != 3
		|| channels != f->nChannels || rate != f->nSamplesPerSec || bits != f->wBitsPerSample))
		return WAVERR_BADFORMAT;

	Device *d = calloc(1, sizeof(Device));
	const char *name = getenv("WAVEOUT_FILE");
	d->bytesPerSec = f->nAvgBytesPerSec;
	d->post = (flags & CALLBACK_WINDOW) ? (Post)callback : NULL;
	d->file = (name && *name) ? fopen(name, "wb") : NULL;
	pthread_mutex_init(&d->lock, NULL);
	pthread_condattr_t attr;
	pthread_condattr_init(&attr);
	pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
	pthread_cond_init(&d->wake, &attr);
	pthread_create(&d->thread, NULL, Play, d);
	*phwo = d;
	return 0;
}

int waveOutPrepareHeader(void *hwo, uint32_t *hdr, unsigned size)
{
	hdr[HDR_FLAGS] |= WHDR_PREPARED;
	return 0;
}

int waveOutUnprepareHeader(void *hwo, uint32_t *hdr, unsigned size)
{
	hdr[HDR_FLAGS] &= ~WHDR_PREPARED;
	return 0;
}

int waveOutWrite(void *hwo, uint32_t *hdr, unsigned size)
{
	Device *d = hwo;
	if (!(hdr[HDR_FLAGS] & WHDR_PREPARED))
		return WAVERR_UNPREPARED;
	Queued *q = calloc(1, sizeof(Queued));
	q->hdr = hdr;
	pthread_mutex_lock(&d->lock);
	if (d->file)
	{
		fwrite((void *)(uintptr_t)hdr[HDR_DATA], 1, hdr[HDR_LENGTH], d->file);
		fflush(d->file);
	}
	hdr[HDR_FLAGS] |= WHDR_INQUEUE;
	if (d->head)
		d->tail->next = q;
	else
		d->head = q;
	d->tail = q;
	pthread_cond_signal(&d->wake);
	pthread_mutex_unlock(&d->lock);
	return 0;
}

int waveOutReset(void *hwo)
{
	Device *d = hwo;
	pthread_mutex_lock(&d->lock);
	Queued *q = d->head;
	d->head = NULL;
	d->resets++;
	pthread_cond_signal(&d->wake);
	pthread_mutex_unlock(&d->lock);
	while (q)
	{
		Queued *next = q->next;
		Done(d, q);
		q = next;
	}
	return 0;
}

int waveOutClose(void *hwo)
{
	Device *d = hwo;
	pthread_mutex_lock(&d->lock);
	d->quit = 1;
	pthread_cond_signal(&d->wake);
	pthread_mutex_unlock(&d->lock);
	pthread_join(d->thread, NULL);
	while (d->head)
	{
		Queued *next = d->head->next;
		free(d->head);
		d->head = next;
	}
	if (d->file)
		fclose(d->file);
	pthread_mutex_destroy(&d->lock);
	pthread_cond_destroy(&d->wake);
	free(d);
	return 0;
}
