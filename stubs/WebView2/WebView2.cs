/*
 * Stand-in for Microsoft's WebView2 runtime and its Microsoft.Web.WebView2.Core and
 * Microsoft.Web.WebView2.WinForms types, where Edge's WebView2 cannot run. It holds only what
 * Britevio uses. It loads pages over http, https or file and shows them plainly: their text, their
 * links and the buttons that post a message to the program; it runs no script and applies no style.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    using WebView2 = Microsoft.Web.WebView2.WinForms.WebView2;

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// The argument is ignored here, whereas WebView2 passes these extra arguments on to the
        /// browser process it starts.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { }
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        // Como el cargador de verdad: la carpeta del navegador es el argumento o, sin él, la variable
        // WEBVIEW2_BROWSER_EXECUTABLE_FOLDER; si se nombra y no existe, no hay motor.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,
            string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.Run(() =>
            {
                string navegador = browserExecutableFolder ??
                    Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
                if (!string.IsNullOrEmpty(navegador) && !Directory.Exists(navegador))
                    throw new WebView2RuntimeNotFoundException("No hay motor WebView2 en " + navegador);
                // A null userDataFolder throws here, while WebView2 falls back to a default
                // folder. A file standing where the folder should be also makes this call throw,
                // and the returned task then faults with that error.
                Directory.CreateDirectory(userDataFolder);
                return new CoreWebView2Environment();
            });
        }
    }

    // Cada ajuste empieza como en el motor de verdad.
    public class CoreWebView2Settings
    {
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public enum CoreWebView2WebErrorStatus
    {
        /// <summary>
        /// Only two members of the WebView2 enum exist here, so every failed navigation is reported
        /// as Unknown instead of a specific network status.
        /// </summary>
        Unknown = 0, OperationCanceled = 14
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool exito, CoreWebView2WebErrorStatus estado)
        {
            IsSuccess = exito;
            WebErrorStatus = estado;
        }
        public bool IsSuccess { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string mensaje;
        internal CoreWebView2WebMessageReceivedEventArgs(string mensaje) { this.mensaje = mensaje; }
        /// <summary>
        /// Always returns the stored text, while WebView2 throws ArgumentException when the message
        /// was not posted as a string.
        /// </summary>
        public string TryGetWebMessageAsString() { return mensaje; }
    }

    public class CoreWebView2
    {
        private const RegexOptions Opciones = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly WebView2 vista;
        private int guiones;
        private string actual, titulo;

        internal CoreWebView2(WebView2 vista)
        {
            this.vista = vista;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        // Este sustituto no ejecuta guiones: solo da a cada uno su número.
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return Task.FromResult((++guiones).ToString());
        }

        // La descarga va aparte, para no bloquear la ventana; el final vuelve a su hilo.
        public void Navigate(string uri)
        {
            if (!Empezar(uri)) return;
            Task.Run(() =>
            {
                string html = null;
                try
                {
                    using (var cliente = new WebClient { Encoding = Encoding.UTF8 })
                        html = cliente.DownloadString(uri);
                }
                catch (Exception) { }
                try { vista.BeginInvoke(new Action(() => Terminar(uri, html, CoreWebView2WebErrorStatus.Unknown))); }
                catch (InvalidOperationException) { }   // la ventana ya se cerró
            });
        }

        public void NavigateToString(string htmlContent)
        {
            string uri = "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent));
            if (Empezar(uri))
                vista.BeginInvoke(new Action(() => Terminar(uri, htmlContent, CoreWebView2WebErrorStatus.Unknown)));
        }

        internal void Recargar()
        {
            if (actual != null) Navigate(actual);
        }

        private bool Empezar(string uri)
        {
            var inicio = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, inicio);
            // Cancelada, la página que se ve se queda.
            if (inicio.Cancel)
                NavigationCompleted?.Invoke(this,
                    new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
            return !inicio.Cancel;
        }

        private void Terminar(string uri, string html, CoreWebView2WebErrorStatus estado)
        {
            // When the download failed, the page already on view stays and only
            // NavigationCompleted reports the failure, whereas WebView2 shows its own error page.
            if (html != null)
            {
                actual = uri;
                Mostrar(uri, html);
                Match t = Regex.Match(html, @"<title\b[^>]*>(.*?)</title\s*>", Opciones);
                string nuevo = t.Success ? Limpio(t.Groups[1].Value) : "";
                if (nuevo != titulo)
                {
                    titulo = nuevo;
                    DocumentTitleChanged?.Invoke(this, null);
                }
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(html != null, estado));
        }

        // El documento, a la llana: su texto, cada enlace y cada botón, en orden y uno por línea.
        private void Mostrar(string uri, string html)
        {
            Control pagina = vista.Pagina;
            pagina.SuspendLayout();
            while (pagina.Controls.Count > 0) pagina.Controls[0].Dispose();
            html = Regex.Replace(html, @"<(style|script|title)\b.*?</\1\s*>", "\n", Opciones);
            int p = 0;
            foreach (Match m in Regex.Matches(html, @"<(a|button)\b([^>]*)>(.*?)</\1\s*>", Opciones))
            {
                Texto(pagina, html.Substring(p, m.Index - p));
                p = m.Index + m.Length;
                string atributos = m.Groups[2].Value, texto = Limpio(m.Groups[3].Value);
                if (m.Groups[1].Value.ToLowerInvariant() == "a")
                {
                    Uri destino;
                    if (!Uri.TryCreate(new Uri(uri), Atributo(atributos, "href") ?? "", out destino)) continue;
                    bool aparte = Atributo(atributos, "target") == "_blank";
                    var enlace = new LinkLabel { Text = texto, AutoSize = true, LinkColor = Color.LightSkyBlue };
                    enlace.LinkClicked += delegate { Seguir(destino.AbsoluteUri, aparte); };
                    pagina.Controls.Add(enlace);
                }
                else
                {
                    Match envio = Regex.Match(Atributo(atributos, "onclick") ?? "", @"postMessage\(\s*(['""])(.*?)\1\s*\)");
                    var boton = new Button { Text = texto, AutoSize = true };
                    if (envio.Success)
                        boton.Click += delegate
                        {
                            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(envio.Groups[2].Value));
                        };
                    pagina.Controls.Add(boton);
                }
            }
            Texto(pagina, html.Substring(p));
            pagina.ResumeLayout();
        }

        // Un enlace con target="_blank" pide ventana nueva; si nadie la atiende, el motor abre la
        // suya con otro WebView2.
        private void Seguir(string destino, bool aparte)
        {
            if (!aparte)
            {
                Navigate(destino);
                return;
            }
            var pedido = new CoreWebView2NewWindowRequestedEventArgs(destino);
            NewWindowRequested?.Invoke(this, pedido);
            if (pedido.Handled) return;
            var otra = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = vista.DefaultBackgroundColor };
            var ventana = new Form { Text = destino, ClientSize = new Size(800, 600) };
            ventana.Controls.Add(otra);
            ventana.Show();
            otra.EnsureCoreWebView2Async(null);
            otra.CoreWebView2.Navigate(destino);
        }

        private static void Texto(Control pagina, string fragmento)
        {
            foreach (string linea in Regex.Replace(fragmento, "<[^>]*>", "\n").Split('\n'))
            {
                string t = Limpio(linea);
                if (t.Length > 0)
                    pagina.Controls.Add(new Label { Text = t, AutoSize = true, MaximumSize = new Size(pagina.Width - 60, 0) });
            }
        }

        private static string Atributo(string atributos, string nombre)
        {
            Match m = Regex.Match(atributos, @"\b" + nombre + @"\s*=\s*([""'])(.*?)\1", Opciones);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[2].Value) : null;
        }

        private static string Limpio(string html)
        {
            return WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<[^>]*>", " "), @"\s+", " ")).Trim();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        internal readonly FlowLayoutPanel Pagina = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(24), ForeColor = Color.FromArgb(243, 236, 255)
        };

        public WebView2()
        {
            Controls.Add(Pagina);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        // El color sobre el que se muestra la página.
        public Color DefaultBackgroundColor
        {
            get { return Pagina.BackColor; }
            set { Pagina.BackColor = value; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // The environment argument is ignored, and the core is set before returning, so
            // CoreWebView2 can be used at once. In WebView2 the given environment is used, and
            // CoreWebView2 stays null until the returned task completes.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        // F5 recarga solo si el programa deja las teclas del navegador; las demás siguen hasta el
        // formulario (F11, Alt+Enter).
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F5 && CoreWebView2 != null && CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled)
            {
                CoreWebView2.Recargar();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
