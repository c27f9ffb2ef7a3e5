/* Stand-in for a smart card in its reader: reads and writes the reader files (see reader.h). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "reader.h"

int reader_open(struct reader *r, const char *readerName)
{
    const char *folder = getenv("GEMSCARD_READERS");
    char line[512];
    FILE *f;

    r->count = 0;
    if (readerName == NULL || *readerName == '\0')
        return RETURN_INVALID_INPUT;
    snprintf(r->path, sizeof r->path, "%s/%s", folder && *folder ? folder : "readers", readerName);

    /* no file, no reader */
    f = fopen(r->path, "r");
    if (f == NULL)
        return RETURN_INVALID_INPUT;
    while (fgets(line, sizeof line, f) != NULL)
    {
        char *eq;
        line[strcspn(line, "\r\n")] = '\0';
        eq = strchr(line, '=');
        if (eq != NULL)
        {
            *eq = '\0';
            reader_set(r, line, eq + 1);
        }
    }
    fclose(f);
    return RETURN_SUCCESS;
}

const char *reader_get(struct reader *r, const char *key)
{
    for (int i = 0; i < r->count; i++)
        if (strcmp(r->key[i], key) == 0)
            return r->value[i];
    return NULL;
}

void reader_set(struct reader *r, const char *key, const char *value)
{
    int i = 0;
    while (i < r->count && strcmp(r->key[i], key) != 0)
        i++;
    if (i == READER_MAX_LINES)
        return;
    if (i == r->count)
        r->count++;
    snprintf(r->key[i], sizeof r->key[i], "%s", key);
    snprintf(r->value[i], sizeof r->value[i], "%s", value);
}

int reader_save(struct reader *r)
{
    FILE *f = fopen(r->path, "w");
    if (f == NULL)
        return RETURN_UNKNOWN_ERROR;
    for (int i = 0; i < r->count; i++)
        fprintf(f, "%s=%s\n", r->key[i], r->value[i]);
    return fclose(f) == 0 ? RETURN_SUCCESS : RETURN_UNKNOWN_ERROR;
}

/* the card's PIN check: a line PIN.<userType>=<pin> <tries left> <tries at most> */
int reader_check_pin(struct reader *r, const char *userType, const char *pin, int *triesLeft, int *warningFlags)
{
    char key[160], stored[128], value[256];
    int left, most;
    const char *line;

    snprintf(key, sizeof key, "PIN.%s", userType ? userType : "");
    line = reader_get(r, key);
    if (line == NULL || sscanf(line, "%127s %d %d", stored, &left, &most) != 3)
        return RETURN_INVALID_INPUT;

    if (left <= 0)
    {
        /* blocked, even for the right pin */
        *triesLeft = 0;
        *warningFlags = FLAG_CARD_IS_BLOCK;
        return RETURN_OPERATION_NOT_PERMITTED;
    }
    if (pin != NULL && strcmp(pin, stored) == 0)
    {
        left = most;
        *warningFlags = FLAG_NONE;
    }
    else
    {
        left--;
        *warningFlags = FLAG_LOGIN_FAILED;
    }
    *triesLeft = left;
    snprintf(value, sizeof value, "%s %d %d", stored, left, most);
    reader_set(r, key, value);
    /* a wrong pin fails the check, after the try is spent */
    if (reader_save(r) != RETURN_SUCCESS)
        return RETURN_UNKNOWN_ERROR;
    return *warningFlags == FLAG_NONE ? RETURN_SUCCESS : RETURN_OPERATION_NOT_PERMITTED;
}

void reader_log(const char *logFilePath, const char *call, const char *readerName, int ret)
{
    FILE *f;
    if (logFilePath == NULL || *logFilePath == '\0')
        return;
    f = fopen(logFilePath, "a");
    if (f == NULL)
        return;
    fprintf(f, "%s(%s) returned %d\n", call, readerName ? readerName : "", ret);
    fclose(f);
}
