/* Stand-in for Windows' dwmapi.dll (the desktop window manager) where there is none: it answers
   as a current Windows 11 window manager does for the attributes it takes, and changes nothing. */
int DwmSetWindowAttribute(void *ventana, unsigned atributo, const void *valor, unsigned tam)
{
    /* 20: modo oscuro; 34, 35 y 36: colores del borde, del título y de su texto */
    if (valor && tam == 4 && (atributo == 20 || (atributo >= 34 && atributo <= 36))) return 0;
    return (int)0x80070057;   /* E_INVALIDARG */
}
