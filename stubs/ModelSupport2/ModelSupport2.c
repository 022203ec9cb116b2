/* Stand-in for the native batch dialog DLL ModelSupport2: there is no dialog, so a refresh is printed. */
#include <stdio.h>

/* A dialog handle of 0 or less is no dialog. */
int BUUT_RefreshTestSocketCtrls(int dialogHandle, int testSocketIndex)
{
    if (dialogHandle <= 0)
    {
        return -1;
    }
    printf("Batch dialog %d refreshed test socket %d\n", dialogHandle, testSocketIndex);
    fflush(stdout);
    return 0;
}
