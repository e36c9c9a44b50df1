/* Linux stand-in for the Windows DLL wintrust.dll (stubs/win32): WinVerifyTrust with the generic
   Authenticode action on a file, decided from the file's own format. Not a PE image: the subject
   form is unknown; a PE without a certificate table (data directory 4): no signature. A PE that
   carries one can't have its chain checked here (no Windows root store), so it answers
   HRESULT_FROM_WIN32(ERROR_NOT_SUPPORTED) and the caller counts it as unknown. */
#include "win32.h"

#include <fcntl.h>
#include <limits.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define TRUST_E_NOSIGNATURE 0x800B0100u
#define TRUST_E_PROVIDER_UNKNOWN 0x800B0001u
#define TRUST_E_SUBJECT_FORM_UNKNOWN 0x800B0003u
#define CRYPT_E_FILE_ERROR 0x80092003u
#define HR_INVALID_ARG 0x80070057u            /* HRESULT_FROM_WIN32(ERROR_INVALID_PARAMETER) */
#define HR_NOT_SUPPORTED 0x80070032u          /* HRESULT_FROM_WIN32(ERROR_NOT_SUPPORTED) */

#define WTD_CHOICE_FILE 1
#define WTD_STATEACTION_CLOSE 2

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

typedef struct {
    DWORD cbStruct;
    void *pPolicyCallbackData, *pSIPClientData;
    DWORD dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    void *pChoice;                            /* WTD_CHOICE_FILE: WINTRUST_FILE_INFO* */
    DWORD dwStateAction;
    HANDLE hWVTStateData;
    WCHAR *pwszURLReference;
    DWORD dwProvFlags, dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

typedef struct { DWORD cbStruct; const WCHAR *pcwszFilePath; HANDLE hFile; const GUID *pgKnownSubject; } WINTRUST_FILE_INFO;

static const GUID generic_verify_v2 = { 0x00AAC56B, 0xCD44, 0x11D0, { 0x8C, 0xC2, 0x00, 0xC0, 0x4F, 0xC2, 0x95, 0xEE } };

static int read_at(int fd, off_t at, void *buf, size_t len) { return pread(fd, buf, len, at) == (ssize_t)len; }

static uint32_t le32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t le16(const uint8_t *p) { return (uint16_t)(p[0] | p[1] << 8); }

/* Whether the PE image's certificate table is present: 1 yes, 0 no, -1 not a PE image. */
static int pe_has_certificates(int fd)
{
    uint8_t b[24];
    if (!read_at(fd, 0, b, 2) || b[0] != 'M' || b[1] != 'Z') return -1;
    if (!read_at(fd, 0x3C, b, 4)) return -1;
    off_t pe = le32(b);
    if (!read_at(fd, pe, b, 24) || memcmp(b, "PE\0\0", 4)) return -1;
    uint16_t optSize = le16(b + 4 + 16);       /* COFF header: SizeOfOptionalHeader */
    off_t opt = pe + 24;
    if (optSize < 2 || !read_at(fd, opt, b, 2)) return -1;
    uint16_t magic = le16(b);
    if (magic != 0x10B && magic != 0x20B) return -1;
    off_t count = magic == 0x10B ? 92 : 108;  /* NumberOfRvaAndSizes; the directories follow it */
    off_t security = count + 4 + 4 * 8;       /* IMAGE_DIRECTORY_ENTRY_SECURITY */
    if (optSize < count + 4 || !read_at(fd, opt + count, b, 4)) return -1;
    if (le32(b) <= 4 || optSize < security + 8) return 0;
    if (!read_at(fd, opt + security, b, 8)) return -1;
    return le32(b) != 0 && le32(b + 4) != 0;
}

EXPORT int32_t WinVerifyTrust(HWND window, GUID *action, WINTRUST_DATA *data)
{
    (void)window;
    if (!action || !data) return (int32_t)HR_INVALID_ARG;
    if (memcmp(action, &generic_verify_v2, sizeof *action)) return (int32_t)TRUST_E_PROVIDER_UNKNOWN;
    if (data->dwStateAction == WTD_STATEACTION_CLOSE) return 0;          /* no state is kept */
    if (data->dwUnionChoice != WTD_CHOICE_FILE) return (int32_t)HR_NOT_SUPPORTED;
    const WINTRUST_FILE_INFO *fi = data->pChoice;
    char path[PATH_MAX];
    if (!fi || !fi->pcwszFilePath || utf16_to_utf8(fi->pcwszFilePath, path, sizeof path))
        return (int32_t)HR_INVALID_ARG;
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    struct stat st;
    if (fd < 0 || fstat(fd, &st) || !S_ISREG(st.st_mode)) { if (fd >= 0) close(fd); return (int32_t)CRYPT_E_FILE_ERROR; }
    int certs = pe_has_certificates(fd);
    close(fd);
    return (int32_t)(certs < 0 ? TRUST_E_SUBJECT_FORM_UNKNOWN : certs ? HR_NOT_SUPPORTED : TRUST_E_NOSIGNATURE);
}
