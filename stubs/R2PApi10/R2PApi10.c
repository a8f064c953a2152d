/*
 * Stand-in for R2PApi10.dll, the native API of R2P (a Windows payroll program), which can't be
 * had here. It is not R2P: it holds only the calls that run off Windows, those that
 * R2PUtils.InitializeConnection makes up to the licence check, and no table, query or licence.
 * - ConnectBin succeeds when the R2PBin folder exists; LoginUserAsProgram only after it.
 * - ConnectDaneX(n) succeeds when the R2PBin folder holds an entry named Dane<n>.
 * - GetLicence writes an empty string for every field, so the licence check always refuses.
 * - CloseAllTables does nothing: no table is opened here.
 * Strings are UTF-16 both ways; bool results are 4-byte ints. Built by R2PApi10.targets with gcc
 * as libR2PApi10.dll.so, the name that DllImport("R2PApi10.dll") finds on Linux.
 */
#include <iconv.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <uchar.h>

#define ERROR_SIZE 1024

static char binPath[4096];
static int connected;
static char16_t lastError[ERROR_SIZE];

/* UTF-16 to UTF-8, for the file system, through glibc's iconv. */
static void ToUtf8(const char16_t *in, char *out, size_t size)
{
    size_t inLength = 0;
    char *inBytes = (char *)in;
    size_t outLength = size - 1;
    iconv_t converter = iconv_open("UTF-8", "UTF-16LE");

    while (in[inLength] != 0)
        inLength++;
    inLength *= sizeof *in;
    iconv(converter, &inBytes, &inLength, &out, &outLength);
    iconv_close(converter);
    *out = 0;
}

/* Sets the text that GetLastError gives: the message, then the detail (both may be NULL). */
static void SetError(const char16_t *message, const char16_t *detail)
{
    size_t n = 0;
    for (; message != NULL && *message != 0 && n + 1 < ERROR_SIZE; message++)
        lastError[n++] = *message;
    for (; detail != NULL && *detail != 0 && n + 1 < ERROR_SIZE; detail++)
        lastError[n++] = *detail;
    lastError[n] = 0;
}

static int IsDirectory(const char *path)
{
    struct stat info;
    return stat(path, &info) == 0 && S_ISDIR(info.st_mode);
}

int ConnectBin(const char16_t *iniPath)
{
    ToUtf8(iniPath, binPath, sizeof binPath);
    connected = IsDirectory(binPath);
    if (!connected)
        SetError(u"Nie odnaleziono katalogu R2PBin: ", iniPath);
    return connected;
}

int GetLastError(char16_t *value)
{
    size_t n = 0;
    do
        value[n] = lastError[n];
    while (lastError[n++] != 0);
    return 1;
}

int LoginUserAsProgram(void)
{
    if (!connected)
        SetError(u"Brak połączenia z katalogiem R2PBin", NULL);
    return connected;
}

int ConnectDaneX(int firmIde)
{
    char path[sizeof binPath + 32];
    struct stat info;
    char16_t name[32];
    char number[32];
    size_t i;

    snprintf(path, sizeof path, "%s/Dane%d", binPath, firmIde);
    if (connected && stat(path, &info) == 0)
        return 1;
    snprintf(number, sizeof number, "Dane%d", firmIde);
    for (i = 0; i <= strlen(number); i++)
        name[i] = (char16_t)number[i];
    SetError(u"Nie odnaleziono bazy danych w katalogu R2PBin: ", name);
    return 0;
}

void GetLicence(int what, char16_t *value)
{
    (void)what;
    value[0] = 0;
}

void CloseAllTables(void)
{
}
