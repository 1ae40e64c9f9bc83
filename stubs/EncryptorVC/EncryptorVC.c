/* Stand-in of the native EncryptorVC library (EncryptorVC_X64.dll, EncryptorVC_X86.dll) to which StFile hands a
   StShine or StVision dump file, whole, to get the record lines it holds. The device's own encryption is not known
   here: this stand-in takes dumps that hold their lines as they are, and gives them back in memory of its own, which
   the caller returns through ReleaseMemory. Built with gcc as libEncryptorVC.so; TorleTor.dll.config maps both
   library names to it under Mono. */
#include <stdlib.h>
#include <string.h>

static void *prepare(const void *dump, int size)
{
    char *lines;
    if (dump == NULL || size <= 0 || (lines = malloc((size_t)size + 1)) == NULL)
        return NULL;
    memcpy(lines, dump, (size_t)size);
    lines[size] = 0;
    return lines;
}

void *PrepareDumpFile_X64(const void *dump, int size) { return prepare(dump, size); }
void *PrepareDumpFile_X32(const void *dump, int size) { return prepare(dump, size); }
int ReleaseMemory_X64(void *lines) { free(lines); return 0; }
int ReleaseMemory_X32(void *lines) { free(lines); return 0; }
