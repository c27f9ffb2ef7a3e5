/* Stand-in for a smart card in its reader, shared by the stand-in native libraries:
   a reader is a plain text file named after it, in the folder that GEMSCARD_READERS
   names (default: "readers" under the current folder), one key=value a line (see README). */
#ifndef READER_H
#define READER_H

/* return codes, as HSUtils.CommonReturnCode */
#define RETURN_SUCCESS 0
#define RETURN_UNKNOWN_ERROR 1
#define RETURN_INVALID_INPUT 2
#define RETURN_OPERATION_NOT_PERMITTED 5

/* login outcomes, as GEMSCardDLL.HSGEMMINIDriverWarningFlags */
#define FLAG_NONE 0
#define FLAG_LOGIN_FAILED 2
#define FLAG_CARD_IS_BLOCK 3

#define READER_MAX_LINES 64

struct reader
{
    char path[1024];
    int count;
    char key[READER_MAX_LINES][128];
    char value[READER_MAX_LINES][256];
};

int reader_open(struct reader *r, const char *readerName);
const char *reader_get(struct reader *r, const char *key);
void reader_set(struct reader *r, const char *key, const char *value);
int reader_save(struct reader *r);
int reader_check_pin(struct reader *r, const char *userType, const char *pin, int *triesLeft, int *warningFlags);
void reader_log(const char *logFilePath, const char *call, const char *readerName, int ret);

#endif
