/* Stand-in for the native Gemalto processor library SCardDLLForGemalto64.dll, with the
   Gemalto minidriver and the card in its reader behind it: the card is a reader file (reader.h). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "reader.h"

void FreeStringData(char **stringData)
{
    free(*stringData);
    *stringData = NULL;
}

void FreeBYTEArray(unsigned char **byteArray)
{
    free(*byteArray);
    *byteArray = NULL;
}

static char *copy(const char *value, unsigned int *size)
{
    char *result = strdup(value ? value : "");
    *size = (unsigned int)strlen(result);
    return result;
}

int GetSmartCardInformation(const char *readerName, char **ATRString, unsigned int *ATRStringSz, char **serialNoStr, unsigned int *serialNoSz, const char *logFilePath)
{
    struct reader r;
    int ret = reader_open(&r, readerName);
    if (ret == RETURN_SUCCESS)
    {
        *ATRString = copy(reader_get(&r, "ATR"), ATRStringSz);
        *serialNoStr = copy(reader_get(&r, "SERIAL"), serialNoSz);
    }
    reader_log(logFilePath, "GetSmartCardInformation", readerName, ret);
    return ret;
}

int MINIDriverValidateSmartCardPin(const char *readerName, const char *userType, const char *pinNumber, int *remainingPinAttempts, int *warningFlags, const char *logFilePath)
{
    struct reader r;
    int ret = reader_open(&r, readerName);
    if (ret == RETURN_SUCCESS)
        ret = reader_check_pin(&r, userType, pinNumber, remainingPinAttempts, warningFlags);
    reader_log(logFilePath, "MINIDriverValidateSmartCardPin", readerName, ret);
    return ret;
}

/* a line KEYSPEC.<container>=<key spec>: 1 exchange, 2 signature; the CSP is the card's own */
int GetKeyContainerKeySpec(const char *readerName, const char *keyContainerName, const char *cspName, int *keySpec, const char *logFilePath)
{
    struct reader r;
    char key[160];
    const char *value;
    int ret = reader_open(&r, readerName);
    if (ret == RETURN_SUCCESS)
    {
        snprintf(key, sizeof key, "KEYSPEC.%s", keyContainerName ? keyContainerName : "");
        value = reader_get(&r, key);
        if (value == NULL)
            ret = RETURN_INVALID_INPUT;
        else
            *keySpec = atoi(value);
    }
    reader_log(logFilePath, "GetKeyContainerKeySpec", readerName, ret);
    return ret;
}
