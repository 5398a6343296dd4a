/* Stand-in for the agent's own credential verifier (InstallationCA.dll), built as
 * libInstallationCA.so. The real one signs in to the backup portal; this one contacts nothing. It
 * answers true when global.vvc can be read from the folder it is given (a path that ends in a
 * backslash) and the portal address, port, user name and password are all usable. */
#include <stdio.h>
#include <string.h>

int DoVerifyPortalCredential(const char *configPath, const char *url, int port, const char *userName, const char *password)
{
    char path[4096];
    size_t n = configPath ? strlen(configPath) : 0;
    while (n > 0 && (configPath[n - 1] == '\\' || configPath[n - 1] == '/'))
        n--;
    if (n == 0 || n + sizeof "/global.vvc" > sizeof path)
        return 0;
    memcpy(path, configPath, n);
    strcpy(path + n, "/global.vvc");

    FILE *vvc = fopen(path, "r");
    if (!vvc)
        return 0;
    fclose(vvc);
    return url && *url && port > 0 && port < 65536 && userName && *userName && password && *password;
}
