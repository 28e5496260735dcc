// Lo que comparten las pruebas: arrancar Britevio como lo arranca el usuario (Programa.Main),
// esperar a su ventana y tocarla desde su hilo, y un servidor del juego en 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using RalneVia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Britevio.Tests
{
    static class Prueba
    {
        private const BindingFlags Oculto = BindingFlags.NonPublic | BindingFlags.Instance;
        // Mono no abre ventanas en un hilo nuevo cuando ya hubo otro: Main corre siempre en este.
        private static readonly BlockingCollection<string[]> arranques = new BlockingCollection<string[]>();

        static Prueba()
        {
            // Ninguna prueba sale de esta máquina: lo que no es local va a un puerto cerrado.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9", true);
            NuevaCarpeta();
            var hilo = new Thread(() =>
            {
                foreach (string[] a in arranques.GetConsumingEnumerable())
                    typeof(Programa).Assembly.EntryPoint.Invoke(null, new object[] { a });
            }) { IsBackground = true };
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
        }

        // Cada prueba, su propia carpeta de datos (sin crear: la crea Main).
        public static string NuevaCarpeta()
        {
            return Programa.Carpeta = Path.Combine(Path.GetTempPath(), "britevio-" + Guid.NewGuid().ToString("N"));
        }

        public static Form Abrir(params string[] args)
        {
            arranques.Add(args);
            return Esperar(() => Application.OpenForms.OfType<Ventana>().FirstOrDefault(f => f.IsHandleCreated && !f.IsDisposed));
        }

        // Espera hasta 15 s a que mirar dé algo (ni null ni false).
        public static T Esperar<T>(Func<T> mirar)
        {
            for (int i = 0; i < 300; i++, Thread.Sleep(50))
            {
                T v = mirar();
                if (v != null && !false.Equals(v)) return v;
            }
            throw new TimeoutException();
        }

        // Corre f en el hilo de la ventana.
        public static T En<T>(Control c, Func<T> f)
        {
            IAsyncResult r = c.BeginInvoke(f);
            if (!r.AsyncWaitHandle.WaitOne(15000)) throw new TimeoutException();
            return (T)c.EndInvoke(r);
        }

        public static void En(Control c, Action a)
        {
            En(c, () => { a(); return 0; });
        }

        public static void Cerrar(Form f)
        {
            En(f, f.Close);
            Esperar(() => f.IsDisposed || !Application.OpenForms.Cast<Form>().Contains(f));
        }

        public static WebView2 Vista(Form f)
        {
            return f.Controls.OfType<WebView2>().Single();
        }

        // Lo que muestra la página (etiquetas, enlaces y botones) y el clic en uno de ellos.
        public static string[] Pagina(Form f)
        {
            return En(f, () => Vista(f).Controls[0].Controls.Cast<Control>().Select(c => c.Text).ToArray());
        }

        public static void Clic(Form f, string texto)
        {
            En(f, () =>
            {
                Control c = Vista(f).Controls[0].Controls.Cast<Control>().First(x => x.Text == texto);
                if (c is Button) ((Button)c).PerformClick();
                else typeof(LinkLabel).GetMethod("OnLinkClicked", Oculto)
                    .Invoke(c, new object[] { new LinkLabelLinkClickedEventArgs(((LinkLabel)c).Links[0]) });
            });
        }

        // Una tecla pulsada con el foco en la página.
        public static void Tecla(Form f, Keys k)
        {
            En(f, () => typeof(Control).GetMethod("ProcessCmdKey", Oculto).Invoke(Vista(f), new object[] { new Message(), k }));
        }

        // El cuadro de mensaje abierto (el de Mono es un Form más), su texto y la respuesta del usuario.
        public static Form Dialogo()
        {
            return Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "MessageBoxForm");
        }

        public static string Texto(Form dialogo)
        {
            return (string)dialogo.GetType().GetField("msgbox_text", Oculto).GetValue(dialogo);
        }

        public static void Responder(Form dialogo, string boton)
        {
            En(dialogo, () => dialogo.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == boton).PerformClick());
        }
    }

    // El servidor del juego: sirve las páginas dadas (503 las que faltan) y apunta lo pedido.
    class Servidor : IDisposable
    {
        private readonly HttpListener oyente = new HttpListener();
        private readonly ConcurrentQueue<string> pedidos = new ConcurrentQueue<string>();
        public readonly ConcurrentDictionary<string, string> Paginas = new ConcurrentDictionary<string, string>();
        public readonly string Url;

        public Servidor()
        {
            var libre = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)libre.LocalEndpoint).Port + "/";
            libre.Stop();
            oyente.Prefixes.Add(Url);
            oyente.Start();
            new Thread(Atender) { IsBackground = true }.Start();
        }

        private void Atender()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = oyente.GetContext();
                    pedidos.Enqueue(c.Request.Url.PathAndQuery);
                    string html;
                    c.Response.StatusCode = Paginas.TryGetValue(c.Request.Url.AbsolutePath, out html) ? 200 : 503;
                    byte[] datos = System.Text.Encoding.UTF8.GetBytes(html ?? "");
                    c.Response.OutputStream.Write(datos, 0, datos.Length);
                    c.Response.Close();
                }
            }
            catch (Exception) { }   // el servidor se cerró
        }

        public int Cuantos(string pedido)
        {
            return pedidos.Count(p => p == pedido);
        }

        public void Dispose()
        {
            oyente.Close();
        }
    }
}
