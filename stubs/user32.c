/* Stand-in for the three user32.dll calls that ProjectInstaller makes (Windows only). Built
   beside the exe as libuser32.so, which Mono finds for "user32.dll". It answers as a desktop
   with no foreground window would: no window, no thread, no input attached. */
int GetForegroundWindow(void) { return 0; }
void *GetWindowThreadProcessId(void *hWnd, void *processId) { return 0; }
void *AttachThreadInput(void *idAttach, void *idAttachTo, int fAttach) { return 0; }
