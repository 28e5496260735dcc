/*
 * Runs a desktop game launcher: Main reads the command line, tags the address, creates the data
 * folder under local app data and opens one Ventana window. Ventana restores its saved size and
 * place, starts the WebView2 engine with its own profile folder, then loads the game. It keeps
 * off-site addresses out of the window and shows a retry page when loading fails. Fullscreen can
 * be toggled from the form's keys or from script messages sent by the page, and the window's size
 * and place are saved when it closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalneVia
{
    // Programa de escritorio de Britevio: abre la página del juego en una ventana propia con el
    // motor que trae Windows (WebView2 / Edge).
    static class Programa
    {
        /// <summary>
        /// Given to the process before any window exists, so the taskbar groups the window under
        /// this id.
        /// </summary>
        public const string AppId = "RalneVia.Britevio";  // mismo del acceso directo e icono
        public const string Web = "https://juego.example/jugar/";
        /// <summary>
        /// Holds ventana.json and the browser profile folders; Main creates it before the window
        /// reads or writes anything there.
        /// </summary>
        public static string Carpeta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Britevio");

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string id);

        [STAThread]
        static void Main(string[] args)
        {
            string url = Web;
            bool dev = false;
            // Only two switches are recognised: --url followed by an address replaces the game
            // page, and --dev turns on the browser's keys, menus and inspector; anything else is
            // ignored.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--url" && i + 1 < args.Length) url = args[++i];
                else if (args[i] == "--dev") dev = true;
            }
            url += (url.Contains("?") ? "&" : "?") + "pc=1";   // el juego sabe que corre de escritorio
            try { SetCurrentProcessExplicitAppUserModelID(AppId); } catch { }    // barra = id del .exe
            // Must run before Application.Run, since LeerVentana and the engine setup both use
            // this folder.
            Directory.CreateDirectory(Carpeta);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Ventana(url, dev));
        }
    }

    // La ventana: nada de barras ni botones del navegador — solo el juego, bonito, y saber volver
    // a la pantalla completa con F11 o Alt+Enter. Pantalla completa sin bordes (estilo juego).
    class Ventana : Form
    {
        /// <summary>
        /// Final game address including pc=1; used for the first load, for retry and as the
        /// reference host in Propia.
        /// </summary>
        private readonly string url;
        private readonly bool dev;
        private readonly WebView2 vista = new WebView2();
        /// <summary>
        /// True while borderless fullscreen is on; every toggle goes through PantallaCompleta,
        /// which keeps this flag and the saved state in step.
        /// </summary>
        private bool completa = false;
        private FormWindowState antesEstado;   // en qué estado estaba la ventana antes de
        private Rectangle antesCaja;           // pasarla a pantalla completa (normal/maximizada)

        private string ArchivoVentana
        {
            get { return Path.Combine(Programa.Carpeta, "ventana.json"); }
        }

        public Ventana(string url, bool dev)
        {
            this.url = url;
            this.dev = dev;
            Text = "Britevio";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Color.FromArgb(27, 11, 38);
            // Set before LeerVentana, which rejects saved sizes smaller than this minimum.
            MinimumSize = SizeFromClientSize(new Size(844, 390));   // proporción del juego; adaptable
            // Manual placement makes the form honour the Location and Bounds that LeerVentana
            // sets.
            StartPosition = FormStartPosition.Manual;   // tamaño y sitio a mano, sobre esta pantalla
            LeerVentana();
            vista.Dock = DockStyle.Fill;
            vista.DefaultBackgroundColor = BackColor;
            Controls.Add(vista);
            // Lets ProcessCmdKey see F11 and Alt+Enter while focus is on the form's own controls.
            KeyPreview = true;
            // Engine start-up is asynchronous and begins only after the form has loaded, so its
            // handle exists first.
            Load += async (s, e) => await Iniciar();
            FormClosing += (s, e) => GuardarVentana();
        }

        // Barra de título en oscuro y del mismo color del fondo
        // (solo se ve al salir de la pantalla completa; los sistemas más viejos lo ignoran)
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The last argument to each call is 4, the size of the int being passed.
            const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_CAPTION_COLOR = 35,
                      DWMWA_TEXT_COLOR = 36, DWMWA_BORDER_COLOR = 34;
            int on = 1;
            // A non-zero result means attribute 20 was refused, so attribute 19 is tried instead;
            // the colour calls below ignore failures.
            if (DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, 4) != 0)
                DwmSetWindowAttribute(Handle, 19, ref on, 4);          // Windows 11 viejo
            int caption = 0x260B1B;                                     // COLORREF = 0x00BBGGRR (#1b0b26)
            DwmSetWindowAttribute(Handle, DWMWA_CAPTION_COLOR, ref caption, 4);
            int text = 0x6AD3FF;
            DwmSetWindowAttribute(Handle, DWMWA_TEXT_COLOR, ref text, 4);
            int border = 0x1A92C9;
            DwmSetWindowAttribute(Handle, DWMWA_BORDER_COLOR, ref border, 4);
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr h, int atributo, ref int valor, int tam);

        private async Task Iniciar()
        {
            try
            {
                // El motor obsoleto de Internet Explorer (peligroso: lleva años sin recibir
                // actualizaciones). El correcto: el propio Edge / WebView2.
                var opciones = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
                // The profile folder keeps the game's cookies and storage between runs, and the
                // autoplay flag lets audio start without a click.
                var entorno = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Programa.Carpeta, "perfil"), opciones);
                await vista.EnsureCoreWebView2Async(entorno);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // No engine installed: SinMotor falls back to Edge or offers the install page,
                // then closes this window.
                SinMotor();
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se pudo abrir Britevio.\n\n" + ex.Message, "Britevio",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            var w = vista.CoreWebView2;
            var ajustes = w.Settings;
            // Browser keys, context menu and inspector are all off unless the program started with
            // --dev.
            ajustes.AreBrowserAcceleratorKeysEnabled = dev;       // F5, Ctrl+R, F11… los atiende el juego
            ajustes.AreDefaultContextMenusEnabled = dev;          // fuera el menú del navegador
            ajustes.AreDevToolsEnabled = dev;                     // inspector, solo en desarrollo
            ajustes.IsZoomControlEnabled = false;                 // el juego no se sale nunca de sí mismo
            ajustes.IsStatusBarEnabled = false;
            ajustes.IsPinchZoomEnabled = false;
            ajustes.IsSwipeNavigationEnabled = false;             // atrás/adelante con gesto lateral
            ajustes.IsGeneralAutofillEnabled = false;
            ajustes.IsPasswordAutosaveEnabled = false;
            // Keeps the window title fixed whatever title the page sets.
            w.DocumentTitleChanged += delegate { Text = "Britevio"; };
            w.NewWindowRequested += NuevaVentana;
            w.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                // Off-site navigations are cancelled here and sent to the system browser.
                if (!Propia(e.Uri))      // lo que no es el juego se abre en el navegador de verdad
                {
                    e.Cancel = true;
                    AbrirFuera(e.Uri);
                }
            };
            w.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
            {
                // Cancelled navigations, including those cancelled by the handler above, do not
                // show the offline page; every other failure does.
                if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                    SinConexion();
            };
            // Two messages are understood: "reintentar" from the offline page reloads the game,
            // and "completa" from the injected key script toggles fullscreen.
            w.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e)
            {
                string m = e.TryGetWebMessageAsString();
                if (m == "reintentar")
                {
                    w.Navigate(url);
                    return;
                }
                if (m == "completa")
                    PantallaCompleta(!completa);
            };
            // F11 y Alt+Enter funcionan siempre (cuando el foco está en el juego también)
            await w.AddScriptToExecuteOnDocumentCreatedAsync(
                "addEventListener('keydown',function(e){if(e.key==='F11'||(e.key==='Enter'&&e.altKey))" +
                "{e.preventDefault();e.stopImmediatePropagation();if(!e.repeat)" +
                "chrome.webview.postMessage('completa');}},true);");

            // The game loads only after the handlers and key script are in place, so the first
            // page is already covered by them.
            vista.CoreWebView2.Navigate(url);
            vista.Focus();
        }

        /// <summary>
        /// Returns true when an address may load inside the window: data: and about: addresses
        /// always, the sign-in host, or the same scheme, host and port as the game.
        /// </summary>
        private bool Propia(string u)
        {
            if (u.StartsWith("data:") || u.StartsWith("about:")) return true;
            Uri destino, juego;
            if (!Uri.TryCreate(u, UriKind.Absolute, out destino) ||
                !Uri.TryCreate(url, UriKind.Absolute, out juego)) return false;
            // La entrada con Google vive en accounts.google.com y se queda dentro
            if (destino.Host == "accounts.google.com") return true;
            return destino.Scheme == juego.Scheme && destino.Host == juego.Host && destino.Port == juego.Port;
        }

        private void NuevaVentana(object s, CoreWebView2NewWindowRequestedEventArgs e)
        {
            Uri u;
            // For the sign-in host the request is left unhandled, so the engine opens its own
            // popup instead of the browser.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && u.Host == "accounts.google.com")
                return;   // el login con Google se queda dentro de esta misma ventana
            e.Handled = true;     // una ventana nueva sin marco de navegador sería un agujero
            AbrirFuera(e.Uri);
        }

        private static void AbrirFuera(string u)
        {
            // Only web addresses are passed to the shell; everything else is dropped without
            // notice.
            if (!u.StartsWith("https://") && !u.StartsWith("http://")) return;   // nunca archivos ni comandos
            // Shell execution opens the address in the user's default browser; errors are
            // swallowed.
            try { Process.Start(new ProcessStartInfo(u) { UseShellExecute = true }); } catch { }
        }

        // Sin conexión o sin el servidor: una página bonita del juego con reintentar, nunca una
        // página técnica del navegador.
        private void SinConexion()
        {
            // The retry button posts "reintentar", which the handler in Iniciar turns into a fresh
            // load of the game address.
            vista.CoreWebView2.NavigateToString(
                "<!doctype html><meta charset=utf-8><title>Britevio</title>" +
                "<style>html,body{height:100%;margin:0;background:#1b0b26;color:#f3ecff;" +
                "font:18px 'Segoe UI',sans-serif;display:flex;align-items:center;justify-content:center;" +
                "text-align:center}h1{color:#f5d36b;font-size:30px;margin:0 0 10px}p{margin:0 0 22px;opacity:.85}" +
                "button{font:bold 18px 'Segoe UI',sans-serif;padding:12px 34px;border-radius:24px;border:2px solid #d6b25e;" +
                "background:#6b2a8f;color:#fff;cursor:pointer}</style>" +
                "<div><h1>No se pudo conectar</h1><p>Revisa tu conexión a internet. Si el servidor está " +
                "en mantenimiento, prueba en unos minutos.</p>" +
                "<button onclick=\"chrome.webview.postMessage('reintentar')\">Reintentar</button></div>");
        }

        // Si falta el motor, el juego se abre en una ventana del Edge que ya trae Windows;
        // si tampoco está, se ofrece instalar el componente.
        private void SinMotor()
        {
            // The 32-bit program folder is checked before the 64-bit one; the first existing
            // msedge.exe wins.
            string[] edges = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    "Microsoft\\Edge\\Application\\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "Microsoft\\Edge\\Application\\msedge.exe") };
            foreach (string exe in edges)
            {
                if (!File.Exists(exe)) continue;
                // Quotes in the address become %22 so they cannot end the quoted argument; a
                // separate profile folder keeps this Edge window apart from the user's own
                // browsing.
                Process.Start(exe, "--app=\"" + url.Replace("\"", "%22") + "\" --user-data-dir=\"" +
                    Path.Combine(Programa.Carpeta, "perfil-edge") + "\" --no-first-run --no-default-browser-check" +
                    " --disable-sync --disable-features=msImplicitSignin,msEdgeSyncConsent,msEdgeAutoSignIn --window-size=1280,720");
                Close();
                return;
            }
            if (MessageBox.Show(this, "Para jugar falta un componente de Windows (WebView2 de Microsoft).\n" +
                "¿Abrir la página para instalarlo?", "Britevio", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                AbrirFuera("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            // The launcher closes whether or not the install page was opened.
            Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys k)
        {
            // This covers keys while focus is on the form; the injected script covers them while
            // focus is inside the page, and both toggle the same state.
            if (k == Keys.F11 || k == (Keys.Enter | Keys.Alt))
            {
                PantallaCompleta(!completa);
                return true;
            }
            return base.ProcessCmdKey(ref msg, k);
        }

        // Pantalla completa sin bordes y recordando el estado anterior (normal/maximizada),
        // como en los juegos de verdad
        private void PantallaCompleta(bool si)
        {
            // Asking for the current state does nothing, so the saved state is never overwritten
            // by a repeated request.
            if (si == completa) return;
            completa = si;
            if (si)
            {
                antesEstado = WindowState;
                // When maximized, Bounds would be the whole work area, so RestoreBounds keeps the
                // normal size to return to.
                antesCaja = (WindowState == FormWindowState.Normal) ? Bounds : RestoreBounds;
                // The window is set to normal before the border is removed and resized, so the
                // screen-sized Bounds apply to the window itself.
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                // Covers the full bounds of the screen holding the window, taskbar included.
                Bounds = Screen.FromControl(this).Bounds;
            }
            else
            {
                // On the way back, the border and size are restored before the state, so a window
                // that was maximized maximizes again with antesCaja as its normal size.
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = antesCaja;
                WindowState = antesEstado;
            }
        }

        // Tamaño y posición de la última sesión; si ya no cabe, a lo mejor para esta pantalla
        private void LeerVentana()
        {
            // Defaults apply first: a 1280x720 client area centred on the primary work area; any
            // failure below keeps them.
            Size = SizeFromClientSize(new Size(1280, 720));
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // With a 1920-wide work area and a 1300-wide window, x is 310; when the window is
            // wider than the area, Max keeps it at the left edge.
            Location = new Point(area.X + Math.Max(0, (area.Width - Width) / 2),
                                 area.Y + Math.Max(0, (area.Height - Height) / 2));
            try
            {
                if (!File.Exists(ArchivoVentana)) return;
                string t = File.ReadAllText(ArchivoVentana);
                int x = Num(t, "x"), y = Num(t, "y"), w = Num(t, "w"), h = Num(t, "h");
                Rectangle sitio = new Rectangle(x, y, w, h);
                bool entra = false;
                foreach (Screen pantalla in Screen.AllScreens)
                    if (pantalla.WorkingArea.IntersectsWith(sitio)) entra = true;
                // A saved box is used only if it touches some screen's work area and meets the
                // minimum size; the maximized flag is applied even when the box is rejected.
                if (entra && w >= MinimumSize.Width && h >= MinimumSize.Height) Bounds = sitio;
                if (t.Contains("\"max\":true")) WindowState = FormWindowState.Maximized;
            }
            catch { }
        }

        private void GuardarVentana()
        {
            try
            {
                // While fullscreen, the pre-fullscreen box and state are saved, so the next run
                // never starts fullscreen; a minimized window saves its RestoreBounds and is not
                // marked maximized.
                Rectangle caja = completa ? antesCaja : (WindowState == FormWindowState.Normal ? Bounds : RestoreBounds);
                bool max = completa ? antesEstado == FormWindowState.Maximized : WindowState == FormWindowState.Maximized;
                string t = "{\"x\":" + caja.X + ",\"y\":" + caja.Y + ",\"w\":" + caja.Width + ",\"h\":" + caja.Height +
                           ",\"max\":" + (max ? "true" : "false") + "}";
                // Written without a byte-order mark; any write error is ignored and the previous
                // file stays.
                File.WriteAllText(ArchivoVentana, t, new UTF8Encoding(false));
            }
            catch { }
        }

        private static int Num(string t, string k)
        {
            // Reads only the digits and minus signs after "key":, e.g. in {"x":-10,"y":5} key x
            // gives -10; a missing key throws FormatException and an empty number makes int.Parse
            // throw, both caught in LeerVentana.
            int p = t.IndexOf("\"" + k + "\":");
            if (p < 0) throw new FormatException(k);
            // Skips the key, its two quotes and the colon, landing on the first character of the
            // value.
            p += k.Length + 3;
            int f = p;
            while (f < t.Length && (Char.IsDigit(t[f]) || t[f] == '-')) f++;
            return int.Parse(t.Substring(p, f - p));
        }
    }
}
