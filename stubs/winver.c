/* Stand-in for the Windows version that Setup.Main checks: an LD_PRELOAD library whose uname()
   reports WINDOWS_VERSION (default 10.0.19045) as the release, which Mono reads into
   Environment.OSVersion. Everything else uname() returns is the real system's. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>
int uname(struct utsname *u) {
    int (*real)(struct utsname *) = (int (*)(struct utsname *))dlsym(RTLD_NEXT, "uname");
    int r = real(u); const char *v = getenv("WINDOWS_VERSION");
    if (r == 0) { strncpy(u->release, v && *v ? v : "10.0.19045", sizeof u->release - 1); u->release[sizeof u->release - 1] = 0; }
    return r;
}
