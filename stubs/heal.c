/* Stand-in for the native GEM heal library that GEMHealer loads (GEMHeal64.dll): it checks the
   user PIN as the card does and clears the card's fault (FAULT=1 in the reader file, reader.h). */
#include <stdlib.h>
#include "reader.h"

unsigned int GemAnalyzeAndHealCard(const char *readerName, const char *pinNumber, int *healed)
{
    struct reader r;
    int triesLeft, warningFlags;
    const char *fault;
    int ret = reader_open(&r, readerName);

    *healed = 0;
    if (ret == RETURN_SUCCESS)
        ret = reader_check_pin(&r, "User", pinNumber, &triesLeft, &warningFlags);
    if (ret != RETURN_SUCCESS)
        return (unsigned int)ret;

    /* repair the fault, if the card has one */
    fault = reader_get(&r, "FAULT");
    if (fault != NULL && atoi(fault) != 0)
    {
        reader_set(&r, "FAULT", "0");
        ret = reader_save(&r);
        *healed = ret == RETURN_SUCCESS;
    }
    return (unsigned int)ret;
}
