// Una prueba por cada trabajo de Britevio (los números son los de shared/jobs.md), con la ventana
// de verdad bajo Xvfb y el motor sustituto de stubs/WebView2.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using RalneVia;
using Xunit;

namespace Britevio.Tests
{
    public class Pruebas : IDisposable
    {
        // Lo que una prueba deja abierto, aunque falle, se cierra antes de la siguiente.
        public void Dispose()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(x => x.IsHandleCreated).Reverse().ToArray())
                Prueba.Cerrar(f);
        }

        // 1. Arranque: --url y --dev se leen, lo demás se ignora; pc=1 va con ? o con &; se crea la
        // carpeta de datos y se abre una sola ventana "Britevio".
        [Theory]
        [InlineData("juego", "/juego?pc=1")]
        [InlineData("juego?sala=2", "/juego?sala=2&pc=1")]
        public void Arranca(string ruta, string pedido)
        {
            using (var s = new Servidor())
            {
                string carpeta = Prueba.NuevaCarpeta();
                Form f = Prueba.Abrir("--otro", "--url", s.Url + ruta, "--dev");
                Prueba.Esperar(() => s.Cuantos(pedido) == 1);
                Assert.True(Directory.Exists(carpeta));
                Assert.Equal("Britevio", Prueba.En(f, () => f.Text));
                Assert.Single(Application.OpenForms.Cast<Form>(), x => !x.IsDisposed);
                Assert.True(Prueba.Vista(f).CoreWebView2.Settings.AreDevToolsEnabled);
            }
        }

        // 2. La caja guardada vale si toca la pantalla y no es menor que el mínimo; "max":true
        // maximiza; sin caja válida, 1280x720 en el centro.
        [Theory]
        [InlineData("{\"x\":100,\"y\":80,\"w\":1000,\"h\":600}", true, false)]
        [InlineData("{\"x\":100,\"y\":80,\"w\":1000,\"h\":600,\"max\":true}", true, true)]
        [InlineData("{\"x\":9000,\"y\":80,\"w\":1000,\"h\":600}", false, false)]
        [InlineData("{\"x\":100,\"y\":80,\"w\":500,\"h\":600}", false, false)]
        [InlineData("{\"x\":100,\"y\":", false, false)]
        public void LeeSitio(string guardado, bool vale, bool max)
        {
            string carpeta = Prueba.NuevaCarpeta();
            Directory.CreateDirectory(carpeta);
            File.WriteAllText(Path.Combine(carpeta, "ventana.json"), guardado);
            using (var v = new Ventana("http://127.0.0.1/", false))
            {
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                Assert.Equal(vale ? new Rectangle(100, 80, 1000, 600) : new Rectangle(area.X + Math.Max(0, (area.Width - v.Width) / 2),
                    area.Y + Math.Max(0, (area.Height - v.Height) / 2), v.Width, v.Height), v.Bounds);
                if (!vale) Assert.Equal(new Size(1280, 720), v.ClientSize);
                Assert.Equal(max ? FormWindowState.Maximized : FormWindowState.Normal, v.WindowState);
            }
        }

        // 3. Al cerrar se guarda la caja de la ventana; en pantalla completa, la de antes.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GuardaSitio(bool completa)
        {
            string carpeta = Prueba.NuevaCarpeta();
            Form f = Prueba.Abrir();
            Prueba.En(f, () => f.Bounds = new Rectangle(150, 100, 1000, 600));
            if (completa) Prueba.Tecla(f, Keys.F11);
            Prueba.Cerrar(f);
            Assert.Equal("{\"x\":150,\"y\":100,\"w\":1000,\"h\":600,\"max\":false}",
                File.ReadAllText(Path.Combine(carpeta, "ventana.json")));
        }

        // 4. Pedir la barra de título oscura al gestor de ventanas no da ninguna excepción.
        [Fact]
        public void BarraOscura()
        {
            Exception error = null;
            ThreadExceptionEventHandler anotar = (s, e) => error = e.Exception;
            Application.ThreadException += anotar;
            try { Prueba.Cerrar(Prueba.Abrir()); }
            finally { Application.ThreadException -= anotar; }
            Assert.Null(error);
        }

        // 5. El motor arranca con su perfil y sus ajustes y carga el juego; F5 solo con --dev.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CargaJuego(bool dev)
        {
            using (var s = new Servidor())
            {
                s.Paginas["/"] = "<title>Juego</title><p>Hola desde el juego</p>";
                string carpeta = Prueba.NuevaCarpeta();
                Form f = Prueba.Abrir(dev ? new[] { "--url", s.Url, "--dev" } : new[] { "--url", s.Url });
                Prueba.Esperar(() => Prueba.Pagina(f).Contains("Hola desde el juego"));
                Assert.True(Directory.Exists(Path.Combine(carpeta, "perfil")));
                var a = Prueba.Vista(f).CoreWebView2.Settings;
                Assert.Equal(new[] { dev, dev, dev, false, false, false, false, false, false },
                    new[] { a.AreBrowserAcceleratorKeysEnabled, a.AreDefaultContextMenusEnabled, a.AreDevToolsEnabled,
                        a.IsZoomControlEnabled, a.IsStatusBarEnabled, a.IsPinchZoomEnabled, a.IsSwipeNavigationEnabled,
                        a.IsGeneralAutofillEnabled, a.IsPasswordAutosaveEnabled });
                Prueba.Tecla(f, Keys.F5);
                if (dev) Prueba.Esperar(() => s.Cuantos("/?pc=1") == 2);
                else Thread.Sleep(500);
                Assert.Equal(dev ? 2 : 1, s.Cuantos("/?pc=1"));
            }
        }

        // 6. Un enlace a otro sitio se cancela y la página se queda; la ventana nueva hacia otro
        // sitio la atiende Britevio; accounts.google.com se queda dentro y su ventana la abre el motor.
        [Fact]
        public void FueraDelJuego()
        {
            using (var s = new Servidor())
            {
                s.Paginas["/"] = "<a href='http://otro.example/'>Fuera</a><a href='http://otro.example/' target='_blank'>" +
                    "Aparte</a><a href='https://accounts.google.com/' target='_blank'>Google</a>" +
                    "<a href='https://accounts.google.com/'>Entrar</a>";
                Form f = Prueba.Abrir("--url", s.Url);
                Prueba.Esperar(() => Prueba.Pagina(f).Contains("Google"));
                Prueba.Clic(f, "Fuera");
                Prueba.Clic(f, "Aparte");
                Thread.Sleep(500);
                Assert.Equal(new[] { "Fuera", "Aparte", "Google", "Entrar" }, Prueba.Pagina(f));
                Assert.Single(Application.OpenForms.Cast<Form>(), x => !x.IsDisposed);
                Prueba.Clic(f, "Google");
                Form otra = Prueba.Esperar(() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => !(x is Ventana)));
                Assert.Single(otra.Controls.OfType<WebView2>());
                // Dentro de la ventana, accounts.google.com se carga (aquí no hay red: sin conexión).
                Prueba.Clic(f, "Entrar");
                Prueba.Esperar(() => Prueba.Pagina(f).Contains("No se pudo conectar"));
            }
        }

        // 7. Si el juego no carga se ve la página sin conexión; Reintentar lo carga otra vez.
        [Fact]
        public void SinConexion()
        {
            using (var s = new Servidor())
            {
                Form f = Prueba.Abrir("--url", s.Url);
                Prueba.Esperar(() => Prueba.Pagina(f).Contains("No se pudo conectar"));
                s.Paginas["/"] = "<p>Ya hay juego</p>";
                Prueba.Clic(f, "Reintentar");
                Prueba.Esperar(() => Prueba.Pagina(f).Contains("Ya hay juego"));
            }
        }

        // 8. F11, Alt+Enter y el mensaje "completa" de la página ponen y quitan la pantalla completa.
        [Fact]
        public void PantallaCompleta()
        {
            using (var s = new Servidor())
            {
                s.Paginas["/"] = "<button onclick=\"chrome.webview.postMessage('completa')\">Completa</button>";
                Form f = Prueba.Abrir("--url", s.Url);
                Prueba.Esperar(() => Prueba.Pagina(f).Contains("Completa"));
                Func<string> estado = () => Prueba.En(f, () => f.FormBorderStyle + " " + f.Bounds + " " + f.WindowState);
                string normal = estado(), completa = "None " + Screen.PrimaryScreen.Bounds + " Normal";
                Prueba.Tecla(f, Keys.F11);
                Assert.Equal(completa, estado());
                Prueba.Tecla(f, Keys.Enter | Keys.Alt);
                Assert.Equal(normal, estado());
                Prueba.Clic(f, "Completa");
                Assert.Equal(completa, estado());
                Prueba.Clic(f, "Completa");
                Assert.Equal(normal, estado());
            }
        }

        // 9. La ventana sigue llamándose "Britevio" cuando la página cambia de título.
        [Fact]
        public void TituloFijo()
        {
            using (var s = new Servidor())
            {
                s.Paginas["/"] = "<title>Uno</title><a href='/dos'>Dos</a>";
                s.Paginas["/dos"] = "<title>Dos</title><p>Segunda</p>";
                Form f = Prueba.Abrir("--url", s.Url);
                Prueba.Esperar(() => Prueba.Pagina(f).Contains("Dos"));
                Prueba.En(f, () => f.Text = "otro");
                Prueba.Clic(f, "Dos");
                Prueba.Esperar(() => Prueba.Pagina(f).Contains("Segunda"));
                Assert.Equal("Britevio", Prueba.En(f, () => f.Text));
            }
        }

        // 10. Sin motor WebView2 se pregunta si abrir la página para instalarlo, y el lanzador se cierra.
        [Fact]
        public void SinMotor()
        {
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/no/existe");
            try
            {
                string carpeta = Prueba.NuevaCarpeta();
                Form f = Prueba.Abrir();
                Form pregunta = Prueba.Esperar(Prueba.Dialogo);
                Assert.Contains("¿Abrir la página para instalarlo?", Prueba.Texto(pregunta));
                Prueba.Responder(pregunta, "No");
                Prueba.Esperar(() => f.IsDisposed);
                // Sin motor, la carpeta de datos es la que creó Main: ahí queda el sitio de la ventana.
                Assert.True(File.Exists(Path.Combine(carpeta, "ventana.json")));
            }
            finally { Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }
        }

        // 11. Si el motor no arranca por otra razón, se avisa con la razón y el lanzador se cierra.
        [Fact]
        public void MotorFalla()
        {
            string carpeta = Prueba.NuevaCarpeta();
            Directory.CreateDirectory(carpeta);
            File.WriteAllText(Path.Combine(carpeta, "perfil"), "");
            Form f = Prueba.Abrir();
            Form aviso = Prueba.Esperar(Prueba.Dialogo);
            Assert.Matches("^No se pudo abrir Britevio.\n\n.", Prueba.Texto(aviso));
            Prueba.Responder(aviso, "OK");
            Prueba.Esperar(() => f.IsDisposed);
        }
    }
}
