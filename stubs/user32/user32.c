/* Stand-in for the three calls that the add-in makes to Windows' user32.dll: no Ixrinor window exists on this
   machine, so FindWindow finds none, and SetFocus and PostMessage do nothing. */
int FindWindow(const char *lpClassName, const char *lpWindowName) { return 0; }
int SetFocus(int hWnd) { return 0; }
int PostMessage(int hWnd, int Msg, int wParam, int lParam) { return 0; }
