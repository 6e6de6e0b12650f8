/* Stand-in for the product's native Proxy.dll, the system proxy lookup that the wrappers call
   (012_DrareNo/src/Wrapper.cs fnGetProxy, 011_DrareNo/src/DrareNo/Base/WebWrapper.cs
   fnGetProxyEx). Built as libProxy.so, which Mono loads for DllImport("Proxy.dll"). It answers
   from the environment as Linux programs read it: http_proxy or https_proxy for the URL's scheme
   (also upper case), no_proxy as the bypass list. The answer is UTF-16 text in the caller's
   buffer; the byte count is returned, 0 when no proxy is named. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static const char *Variable(const char *lower, const char *upper)
{
    const char *value = getenv(lower);
    return value != NULL && *value != '\0' ? value : getenv(upper);
}

/* "host:port" of the proxy named for the URL's scheme, or "" */
static void Lookup(const uint16_t *url, char *proxy, size_t size)
{
    static const char https[] = "https:";
    size_t n, length;
    const char *value, *end, *at;
    for (n = 0; n < 6 && (url[n] | 0x20) == (uint16_t)(https[n] | 0x20); n++)
        ;
    value = n == 6 ? Variable("https_proxy", "HTTPS_PROXY") : Variable("http_proxy", "HTTP_PROXY");
    proxy[0] = '\0';
    if (value == NULL || *value == '\0')
        return;
    if (strstr(value, "://") != NULL)
        value = strstr(value, "://") + 3;
    end = value + strcspn(value, "/");
    at = memchr(value, '@', end - value);
    if (at != NULL)
        value = at + 1;
    length = (size_t)(end - value) < size - 7 ? (size_t)(end - value) : size - 7;
    memcpy(proxy, value, length);
    proxy[length] = '\0';
    /* without a port, the one curl takes for these variables */
    if (memchr(proxy, ':', length) == NULL)
        strcat(proxy, ":1080");
}

/* Writes the text as UTF-16 into at most size bytes; returns the byte count */
static int Put(const char *text, uint16_t *result, int size)
{
    int n;
    for (n = 0; text[n] != '\0' && 2 * (n + 1) <= size; n++)
        result[n] = (unsigned char)text[n];
    return 2 * n;
}

/* "host:port" */
int fnGetProxy(const uint16_t *url, uint16_t *result)
{
    char proxy[512];
    Lookup(url, proxy, sizeof proxy);
    return Put(proxy, result, 1024);
}

/* "host:port;bypass;entries", where the local addresses of no_proxy are "<LOCAL>" */
int fnGetProxyEx(const uint16_t *url, uint16_t *result)
{
    char answer[1288], entry[256];
    const char *list = Variable("no_proxy", "NO_PROXY");
    size_t n;
    Lookup(url, answer, 512);
    if (answer[0] == '\0')
        return 0;
    while (list != NULL && *list != '\0')
    {
        n = strcspn(list, ", ");
        if (n > 0 && n < sizeof entry)
        {
            memcpy(entry, list, n);
            entry[n] = '\0';
            if (strcmp(entry, "localhost") == 0 || strcmp(entry, "127.0.0.1") == 0 || strcmp(entry, "::1") == 0)
                strcpy(entry, "<LOCAL>");
            if (strlen(answer) + strlen(entry) + 2 > sizeof answer)
                break;
            strcat(answer, ";");
            strcat(answer, entry);
        }
        list += n + (list[n] != '\0');
    }
    return Put(answer, result, 2576);
}
