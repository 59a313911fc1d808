/*
 * Runs the service end to end. It serves HTTP on a free loopback port, copies the service assembly
 * into a temp folder with a config naming that URL and a 100 ms interval, and starts it under
 * mono-service. It then polls log.txt, stops the process by the id in the lock file, and checks
 * that four log lines appear in order. Executar blocks until a command exits; Esperar polls a
 * condition for up to 30 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace WindowsService.Tests
{
    public class ServiceTests
    {
        // Runs the built exe under mono-service, as a user does, against a local server that
        // answers 200 on /ok and 404 elsewhere, then stops it with SIGTERM and reads log.txt.
        [Theory]
        [InlineData("ok", "Sucesso: Resposta de {0} recebida: OK")]
        [InlineData("nada", "Erro: Resposta de {0} recebida: ")]
        public void IniciaConsultaEPara(string caminho, string esperado)
        {
            // Port 0 makes the system pick a free port; the listener is stopped only to free it
            // for HttpListener.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            HttpListener servidor = new HttpListener();
            servidor.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", porta));
            servidor.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext contexto = servidor.GetContext();
                    // With caminho "ok" the service sees 200 and logs Sucesso; with "nada" it sees
                    // 404 and logs Erro.
                    contexto.Response.StatusCode = contexto.Request.Url.AbsolutePath == "/ok" ? 200 : 404;
                    contexto.Response.Close();
                }
            });

            string pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(pasta);
            string exe = Path.Combine(pasta, "WindowsService.exe");
            File.Copy(typeof(Service1).Assembly.Location, exe);
            string url = string.Format("http://127.0.0.1:{0}/{1}", porta, caminho);
            File.WriteAllText(exe + ".config", "<configuration><appSettings><add key=\"Interval\" value=\"100\" />"
                + "<add key=\"Url\" value=\"" + url + "\" /></appSettings></configuration>");
            string trava = Path.Combine(pasta, "lock");
            string log = Path.Combine(pasta, "log.txt");
            esperado = string.Format(esperado, url);

            Executar("mono-service", string.Format("-l:{0} -d:{1} {2}", trava, pasta, exe));
            try
            {
                // The loop goes on after each result, so the line must come more than once.
                Esperar(() => File.Exists(log) && File.ReadAllLines(log).Count(l => l.Contains(esperado)) > 1);
            }
            finally
            {
                // Runs even after a timeout. The lock file holds the service's process id, so it
                // must exist before kill can read it.
                Esperar(() => File.Exists(trava));
                Executar("kill", File.ReadAllText(trava).Trim());
                // Its removal shows the service has stopped, so "parando" is in the log before it
                // is read.
                Esperar(() => !File.Exists(trava));
                servidor.Stop();
            }

            string[] linhas = File.ReadAllLines(log);
            int inicio = Array.FindIndex(linhas, l => l.EndsWith(": iniciando servico"));
            int chamadas = Array.FindIndex(linhas, l => l.EndsWith(": Iniciando chamadas GET para " + url + " a cada 100 ms."));
            int resultado = Array.FindIndex(linhas, l => l.Contains(": " + esperado));
            int parando = Array.FindIndex(linhas, l => l.EndsWith(": parando"));
            // FindIndex gives -1 for a missing line, so this requires all four lines, strictly
            // ordered, and prints the log on failure.
            Assert.True(0 <= inicio && inicio < chamadas && chamadas < resultado && resultado < parando, string.Join("\n", linhas));
        }

        private static void Executar(string programa, string argumentos)
        {
            Process.Start(new ProcessStartInfo(programa, argumentos) { UseShellExecute = false }).WaitForExit();
        }

        private static void Esperar(Func<bool> condicao)
        {
            DateTime limite = DateTime.Now.AddSeconds(30);
            while (!condicao())
            {
                // Throws once the limit passes, ending the wait with "tempo esgotado".
                Assert.True(DateTime.Now < limite, "tempo esgotado");
                Thread.Sleep(100);
            }
        }
    }
}
