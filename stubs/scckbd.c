/*
 * Stand-in for scckbd.dll, the licence server's client library that LicenseForm imports.
 * The licence server cannot be had here, so every request is refused: the response code is
 * neither 200 nor 400 and the response buffer holds a short refusal text. No key, date or
 * setting makes it accept.
 */
#include <string.h>

static void refuse(int *responsecode, char *response, int responsesz)
{
    *responsecode = 503;
    if (response != NULL && responsesz > 0)
    {
        strncpy(response, "No licence server", responsesz - 1);
        response[responsesz - 1] = '\0';
    }
}

void sendRequest(unsigned int cid, unsigned int pid, char *cpuid, char *uniqueid, int *responsecode,
                 char *response, int responsesz, char *serverdate, int serverdatesz)
{
    refuse(responsecode, response, responsesz);
}

void sendRequestProxy(unsigned int cid, unsigned int pid, char *cpuid, char *uniqueid, int *responsecode,
                      char *response, int responsesz, char *serverdate, int serverdatesz,
                      char *server, int port, char *auth)
{
    refuse(responsecode, response, responsesz);
}
