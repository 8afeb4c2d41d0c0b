/*
 * Stand-in for the product's scan engine, MailServers.Connector.dll (built by build.sh as an ELF file under that name).
 * It finds the EICAR test signature in a raw mail (also inside base64 and quoted-printable parts) and in files.
 * Settings (environment):
 *   LANBEREX_ENGINE_ACTION       what to do with an infected object: clean, delete, quarantine, replace, deletemail
 *                                (default deletemail), or report (treat nothing, report it infected); a whole mail is
 *                                never cleaned here (Mono cannot hand a SAFEARRAY back to managed code), so clean
 *                                reports the mail infected
 *   LANBEREX_ENGINE_REJECT_TEXT  the reject text handed to the connector's SetEmailRejectMessage (550 5.7.1 TEXT)
 *   LANBEREX_ENGINE_BLACKLIST    sender addresses to refuse, separated by ';' or ','
 * A cleaned file has each signature overwritten with spaces.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define SCANRESULT_NOVIR 262674
#define SCANRESULT_VIRCLEANED 262675
#define SCANRESULT_VIRPRESENT 262676
#define SCANRESULT_DELETEMAIL 262677
#define SCANRESULT_DELETEOBJECT 262679
#define SCANRESULT_QUAROBJECT 262680
#define SCANRESULT_REPLACEOBJECT 262681

typedef uint16_t wchar16;
typedef int (*SetRejectFn)(void *self, wchar16 *code, wchar16 *enhanced, wchar16 *text);

static const char EICAR[] = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

typedef struct
{
    unsigned char *data;
    size_t size;
    int maxDuration;
} Session;

void InitConnectorInProc(void) {}
void UninitConnectorInProc(void) {}

void *CreateSession(void) { return calloc(1, sizeof(Session)); }

void DestroySession(Session *session)
{
    if (session)
    {
        free(session->data);
        free(session);
    }
}

int SetRequestObject(Session *session, const unsigned char *buffer, int64_t size)
{
    free(session->data);
    session->data = malloc(size > 0 ? (size_t)size : 1);
    memcpy(session->data, buffer, (size_t)size);
    session->size = (size_t)size;
    return 0;
}

void SetEmailProperties(Session *s, wchar16 *id, wchar16 *subject, wchar16 *from, wchar16 *to, wchar16 *cc) {}
void SetTransportContext(Session *s, wchar16 *smtpSession, wchar16 *ip, int authenticated, int trafficType) {}
void SetOnDemandContext(Session *s, wchar16 *taskId, wchar16 *mailbox, wchar16 *folder) {}
void SetScanMaxDuration(Session *session, int maxDuration) { session->maxDuration = maxDuration; }
void ReloadRawExchangeAgentMailFromFile(Session *session, void *callback) {}

/* A BSTR as Mono reads and frees it: a 4-byte length in bytes before the UTF-16 text */
static wchar16 *NewBstr(const char *text)
{
    size_t n = strlen(text);
    char *block = malloc(4 + 2 * n + 2);
    uint32_t bytes = (uint32_t)(2 * n);
    memcpy(block, &bytes, 4);
    wchar16 *chars = (wchar16 *)(block + 4);
    for (size_t i = 0; i <= n; i++)
        chars[i] = (unsigned char)text[i];
    return chars;
}

static void FreeBstr(wchar16 *bstr) { free((char *)bstr - 4); }

/* A UTF-16 string as UTF-8 (ASCII kept, others as '?'), backslashes as slashes */
static char *Narrow(const wchar16 *text)
{
    size_t n = 0;
    while (text && text[n])
        n++;
    char *out = malloc(n + 1);
    for (size_t i = 0; i < n; i++)
        out[i] = text[i] == '\\' ? '/' : text[i] < 128 ? (char)text[i] : '?';
    out[n] = 0;
    return out;
}

/* Hands the configured reject text to the connector */
static void SetRejectText(void *callback)
{
    const char *text = getenv("LANBEREX_ENGINE_REJECT_TEXT");
    if (!callback || !text || !*text)
        return;
    SetRejectFn setReject = (SetRejectFn)(*(void ***)callback)[6];
    wchar16 *code = NewBstr("550"), *enhanced = NewBstr("5.7.1"), *message = NewBstr(text);
    setReject(callback, code, enhanced, message);
    FreeBstr(code);
    FreeBstr(enhanced);
    FreeBstr(message);
}

static int Contains(const unsigned char *data, size_t size)
{
    size_t n = sizeof(EICAR) - 1;
    for (size_t i = 0; i + n <= size; i++)
        if (data[i] == 'X' && memcmp(data + i, EICAR, n) == 0)
            return 1;
    return 0;
}

static int Hex(int c) { return isdigit(c) ? c - '0' : toupper(c) - 'A' + 10; }

static int B64(int c)
{
    if (c >= 'A' && c <= 'Z') return c - 'A';
    if (c >= 'a' && c <= 'z') return c - 'a' + 26;
    if (c >= '0' && c <= '9') return c - '0' + 52;
    if (c == '+') return 62;
    if (c == '/') return 63;
    return -1;
}

/* Quoted-printable: the whole buffer decoded */
static int ContainsQuotedPrintable(const unsigned char *data, size_t size)
{
    unsigned char *out = malloc(size + 1);
    size_t o = 0;
    for (size_t i = 0; i < size; i++)
    {
        if (data[i] == '=' && i + 2 < size && isxdigit(data[i + 1]) && isxdigit(data[i + 2]))
        {
            out[o++] = (unsigned char)(Hex(data[i + 1]) * 16 + Hex(data[i + 2]));
            i += 2;
        }
        else if (data[i] == '=' && i + 1 < size && (data[i + 1] == '\r' || data[i + 1] == '\n'))
            i += (data[i + 1] == '\r' && i + 2 < size && data[i + 2] == '\n') ? 2 : 1;
        else
            out[o++] = data[i];
    }
    int found = Contains(out, o);
    free(out);
    return found;
}

/* Base64: every run of lines made of the base64 alphabet, decoded */
static int ContainsBase64(const unsigned char *data, size_t size)
{
    unsigned char *out = malloc(size + 1);
    size_t o = 0, i = 0;
    int found = 0;
    unsigned bits = 0, nbits = 0;
    while (i < size && !found)
    {
        size_t end = i;
        while (end < size && data[end] != '\n')
            end++;
        size_t len = end;
        while (len > i && (data[len - 1] == '\r' || data[len - 1] == ' '))
            len--;
        int isBase64 = len - i >= 4;
        for (size_t k = i; k < len && isBase64; k++)
            isBase64 = B64(data[k]) >= 0 || data[k] == '=';
        if (isBase64)
        {
            for (size_t k = i; k < len; k++)
            {
                if (data[k] == '=')
                    continue;
                bits = (bits << 6) | (unsigned)B64(data[k]);
                nbits += 6;
                if (nbits >= 8)
                {
                    nbits -= 8;
                    out[o++] = (unsigned char)(bits >> nbits);
                }
            }
        }
        else if (o > 0)
        {
            found = Contains(out, o);
            o = 0;
            bits = nbits = 0;
        }
        i = end + 1;
    }
    if (!found && o > 0)
        found = Contains(out, o);
    free(out);
    return found;
}

static int IsInfected(const unsigned char *data, size_t size)
{
    return Contains(data, size) || ContainsQuotedPrintable(data, size) || ContainsBase64(data, size);
}

static const char *Action(void)
{
    const char *action = getenv("LANBEREX_ENGINE_ACTION");
    return action && *action ? action : "deletemail";
}

int64_t ProcessDataEXCHANGE(Session *session, void *callback, int64_t *avResult)
{
    *avResult = 0;
    if (!IsInfected(session->data, session->size))
        return SCANRESULT_NOVIR;
    *avResult = 1;
    SetRejectText(callback);
    const char *action = Action();
    if (strcmp(action, "delete") == 0)
        return SCANRESULT_DELETEOBJECT;
    if (strcmp(action, "quarantine") == 0)
        return SCANRESULT_QUAROBJECT;
    if (strcmp(action, "replace") == 0)
        return SCANRESULT_REPLACEOBJECT;
    if (strcmp(action, "clean") == 0 || strcmp(action, "report") == 0)
        return SCANRESULT_VIRPRESENT;
    return SCANRESULT_DELETEMAIL;
}

void IsEmailAddressBlackListed(uint64_t size, const wchar16 *address, int32_t *blackListed, void *callback)
{
    const char *list = getenv("LANBEREX_ENGINE_BLACKLIST");
    char sender[512];
    size_t n = 0;
    for (; n < size && n < sizeof(sender) - 1 && address[n]; n++)
        sender[n] = (char)address[n];
    sender[n] = 0;
    *blackListed = 0;
    while (list && *list && n > 0)
    {
        size_t len = strcspn(list, ";,");
        if (len == n && strncasecmp(list, sender, n) == 0)
            *blackListed = 1;
        list += len + (list[len] ? 1 : 0);
    }
    if (*blackListed)
        SetRejectText(callback);
}

/* Scans a file; an infected one is handled as LANBEREX_ENGINE_ACTION says */
int64_t ScanFile(wchar16 *taskId, wchar16 *filePath, wchar16 *realFileName, wchar16 *from, wchar16 *to, wchar16 *subject,
                 wchar16 *mailbox, wchar16 *folderPath, int objectType, int *quarantined, int *virusIgnored,
                 wchar16 **removeInfo, wchar16 **actionText, wchar16 **moreInformationText)
{
    char *path = Narrow(filePath);
    FILE *file = fopen(path, "rb");
    unsigned char *data = NULL;
    size_t size = 0;
    if (file)
    {
        fseek(file, 0, SEEK_END);
        size = (size_t)ftell(file);
        fseek(file, 0, SEEK_SET);
        data = malloc(size + 1);
        size = fread(data, 1, size, file);
        fclose(file);
    }
    *quarantined = 0;
    *virusIgnored = 0;
    *removeInfo = NewBstr("");
    *actionText = NewBstr("");
    *moreInformationText = NewBstr("");
    int64_t result = SCANRESULT_NOVIR;
    if (data && Contains(data, size))
    {
        const char *action = Action();
        FreeBstr(*removeInfo);
        *removeInfo = NewBstr("EICAR-Test-File");
        if (strcmp(action, "clean") == 0)
        {
            size_t n = sizeof(EICAR) - 1;
            for (size_t i = 0; i + n <= size; i++)
                if (memcmp(data + i, EICAR, n) == 0)
                    memset(data + i, ' ', n);
            file = fopen(path, "wb");
            if (file)
            {
                fwrite(data, 1, size, file);
                fclose(file);
            }
            result = SCANRESULT_VIRCLEANED;
        }
        else if (strcmp(action, "delete") == 0)
            result = SCANRESULT_DELETEOBJECT;
        else if (strcmp(action, "report") == 0)
            result = SCANRESULT_VIRPRESENT;
        else if (strcmp(action, "quarantine") == 0 || strcmp(action, "replace") == 0)
        {
            *quarantined = strcmp(action, "quarantine") == 0;
            FreeBstr(*actionText);
            *actionText = NewBstr("The attachment $FILENAME was infected with $VIRUS and has been removed.");
            result = *quarantined ? SCANRESULT_QUAROBJECT : SCANRESULT_REPLACEOBJECT;
        }
        else
            result = SCANRESULT_DELETEMAIL;
    }
    free(data);
    free(path);
    return result;
}
