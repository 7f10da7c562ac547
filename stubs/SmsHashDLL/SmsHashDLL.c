/* Stand-in for the native SmsHashDLL.dll, which can't be had on this host: built as
 * libSmsHashDLL.so, which Mono loads for the DllImport of "SmsHashDLL.dll". It gives the keyed
 * MD5 (HMAC-MD5, from OpenSSL's libcrypto) of a file's bytes. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>

static unsigned char hash[EVP_MAX_MD_SIZE];

/* The UTF-16 file name, with backslashes, as a UTF-8 path with '/'; NULL when it can't be converted. */
static char *to_path(const uint16_t *name)
{
    size_t units = 0;
    while (name[units]) units++;
    size_t in_left = units * 2, out_left = units * 3 + 1;
    char *path = calloc(out_left, 1), *in = (char *)name, *out = path;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    if (cd == (iconv_t)-1 || iconv(cd, &in, &in_left, &out, &out_left) == (size_t)-1) {
        free(path);
        path = NULL;
    }
    if (cd != (iconv_t)-1) iconv_close(cd);
    for (char *c = path; c && *c; c++)
        if (*c == '\\') *c = '/';
    return path;
}

/* Returns the hash and sets *hash_size to its length, 16; sets 0 when the file can't be read. */
unsigned char *KeyHashFile_MD5(const uint16_t *file_name, const unsigned char *key,
                               uint32_t key_size, uint32_t *hash_size)
{
    *hash_size = 0;
    char *path = to_path(file_name);
    FILE *file = path ? fopen(path, "rb") : NULL;
    free(path);
    if (!file) return hash;
    unsigned char *data = NULL;
    size_t size = 0, read;
    unsigned char buffer[4096];
    while ((read = fread(buffer, 1, sizeof buffer, file)) > 0) {
        data = realloc(data, size + read);
        memcpy(data + size, buffer, read);
        size += read;
    }
    int failed = ferror(file);
    fclose(file);
    unsigned int length = 0;
    if (!failed && HMAC(EVP_md5(), key, (int)key_size, data ? data : buffer, size, hash, &length))
        *hash_size = length;
    free(data);
    return hash;
}
