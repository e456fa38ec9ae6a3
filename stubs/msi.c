/*
 * Stand-in for Windows Installer's msi.dll, which these machines lack: built as libmsi.dll.so, it
 * exports the two functions that src/uninstall.cs imports. The installed products are read from
 * the text file named by MSI_PRODUCTS, one a line: upgrade code, product code, product name (ASCII).
 * Strings cross as UTF-16, as CharSet.Unicode passes them.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 0x103
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608

typedef unsigned short char16;

struct product { char upgrade[64], code[39], name[256]; };

static void narrow(const char16 *in, char *out, size_t size)
{
    size_t i;
    for (i = 0; in[i] && i + 1 < size; i++)
        out[i] = in[i] < 128 ? (char)in[i] : '?';
    out[i] = 0;
}

static void widen(const char *in, char16 *out)
{
    do *out++ = (unsigned char)*in; while (*in++);
}

static FILE *open_list(void)
{
    const char *path = getenv("MSI_PRODUCTS");
    return path ? fopen(path, "r") : NULL;
}

/* Reads the list's next product into p; returns 0 at its end. */
static int next_product(FILE *list, struct product *p)
{
    char line[512];
    while (list && fgets(line, sizeof line, list))
        if (sscanf(line, "%63s %38s %255[^\r\n]", p->upgrade, p->code, p->name) == 3)
            return 1;
    return 0;
}

int MsiEnumRelatedProducts(const char16 *upgradeCode, int reserved, int index, char16 *productBuf)
{
    char wanted[64];
    struct product p;
    FILE *list = open_list();
    int result = ERROR_NO_MORE_ITEMS;
    narrow(upgradeCode, wanted, sizeof wanted);
    while (next_product(list, &p))
        if (strcmp(p.upgrade, wanted) == 0 && index-- == 0) {
            widen(p.code, productBuf);
            result = ERROR_SUCCESS;
            break;
        }
    if (list) fclose(list);
    return result;
}

int MsiGetProductInfo(const char16 *product, const char16 *property, char16 *valueBuf, int *valueLen)
{
    char code[64], name[64];
    struct product p;
    FILE *list = open_list();
    int result = ERROR_UNKNOWN_PRODUCT;
    narrow(product, code, sizeof code);
    narrow(property, name, sizeof name);
    while (next_product(list, &p))
        if (strcmp(p.code, code) == 0) {
            int length = (int)strlen(p.name);
            if (strcmp(name, "ProductName") != 0) {
                result = ERROR_UNKNOWN_PROPERTY;
            } else {
                result = *valueLen > length ? ERROR_SUCCESS : ERROR_MORE_DATA;
                if (result == ERROR_SUCCESS) widen(p.name, valueBuf);
                *valueLen = length;
            }
            break;
        }
    if (list) fclose(list);
    return result;
}
