/*
 * Stand-in for Windows DPAPI on machines without Windows: crypt32.dll's CryptProtectData and
 * CryptUnprotectData, and kernel32.dll's LocalFree, with the signatures that
 * AiCode.Core/Dpapi.cs declares. Not Windows' code and not its format.
 *
 * Protected data: "DPST", the protecting user's uid (4 bytes), then the input bytes scrambled by a
 * keystream seeded with that uid. Unprotect gives the bytes back only to the same user; for data
 * of another user or in another format it fails, returning 0 with errno set.
 * The output buffer is allocated here and released by LocalFree.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { int32_t cbData; uint8_t *pbData; } DataBlob;

static const uint8_t Magic[4] = { 'D', 'P', 'S', 'T' };
enum { Header = 8 };

static void scramble(uint8_t *p, int32_t n, uint32_t uid)
{
	uint32_t x = uid ^ 0x9E3779B9u;
	for (int32_t i = 0; i < n; i++)
	{
		x ^= x << 13; x ^= x >> 17; x ^= x << 5;
		p[i] ^= (uint8_t)(x >> 24);
	}
}

__attribute__((visibility("default")))
int32_t CryptProtectData(DataBlob *in, const void *description, void *entropy, void *reserved,
	void *prompt, int32_t flags, DataBlob *out)
{
	(void)description; (void)entropy; (void)reserved; (void)prompt; (void)flags;
	if (!in || !out || in->cbData < 0) { errno = EINVAL; return 0; }
	uint8_t *buf = malloc((size_t)in->cbData + Header);
	if (!buf) { errno = ENOMEM; return 0; }
	uint32_t uid = (uint32_t)getuid();
	memcpy(buf, Magic, 4);
	memcpy(buf + 4, &uid, 4);
	if (in->cbData) memcpy(buf + Header, in->pbData, (size_t)in->cbData);
	scramble(buf + Header, in->cbData, uid);
	out->cbData = in->cbData + Header;
	out->pbData = buf;
	return 1;
}

__attribute__((visibility("default")))
int32_t CryptUnprotectData(DataBlob *in, void *description, void *entropy, void *reserved,
	void *prompt, int32_t flags, DataBlob *out)
{
	(void)description; (void)entropy; (void)reserved; (void)prompt; (void)flags;
	if (!in || !out || in->cbData < Header || memcmp(in->pbData, Magic, 4) != 0) { errno = EINVAL; return 0; }
	uint32_t uid;
	memcpy(&uid, in->pbData + 4, 4);
	if (uid != (uint32_t)getuid()) { errno = EACCES; return 0; }
	int32_t n = in->cbData - Header;
	uint8_t *buf = malloc(n ? (size_t)n : 1);
	if (!buf) { errno = ENOMEM; return 0; }
	memcpy(buf, in->pbData + Header, (size_t)n);
	scramble(buf, n, uid);
	out->cbData = n;
	out->pbData = buf;
	return 1;
}

__attribute__((visibility("default")))
void *LocalFree(void *mem)
{
	free(mem);
	return NULL;
}
