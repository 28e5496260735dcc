/* Stand-in for Windows' shell32.dll where there is none: it takes the process's AppUserModelID
   as the shell does, and changes nothing. */
int SetCurrentProcessExplicitAppUserModelID(const unsigned short *id)
{
    return id && id[0] ? 0 : (int)0x80070057;   /* S_OK, o E_INVALIDARG sin id */
}
