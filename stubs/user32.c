/* Stand-in for the one user32.dll function that Program calls, which Linux lacks. Built as
   libuser32.dll.so beside the exe, where Mono's DllImport finds it. */
int SetProcessDPIAware(void) { return 1; }
