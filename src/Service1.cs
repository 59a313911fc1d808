/*
 * Runs as a service that repeatedly sends GET requests to a configured URL and appends each
 * outcome to log.txt beside the executable. OnStart hands the request loop to a background task,
 * so the service reports started without waiting. The loop reads its URL and delay from app
 * settings, waits five seconds, then keeps requesting, with every step logged through the shared
 * static Log method.
 */
using System;
using System.IO;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Configuration;

namespace WindowsService
{
    public class Service1 : ServiceBase
    {
        private System.ComponentModel.IContainer components;
        public static string diretorioExecutavel = AppDomain.CurrentDomain.BaseDirectory;
        public Service1()
        {
            Log("inicio servico");
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Log("iniciando servico");
            // The loop runs on a separate task so OnStart returns at once; a fault that ends it is logged.
            Task.Run(() => { return IniciarProcessamento(); })
                .ContinueWith(t => Log("Erro: " + t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
        }

        protected override void OnStop()
        {
            Log("parando");
        }

        private static async Task IniciarProcessamento()
        {
            // int.Parse throws if the Interval setting is missing or not a number, and the task
            // then faults so the OnStart continuation logs the error.
            int interval = int.Parse(ConfigurationManager.AppSettings["Interval"]);
            string url = ConfigurationManager.AppSettings["Url"];
            HttpClient client = new HttpClient();
            Log(string.Format("Iniciando chamadas GET para {0} a cada {1} ms.", url, interval));
            // Initial wait time before the first request is made.  
            await Task.Delay(5000);
            int qtd = 1000;
            while (qtd > 0)
            {
                try
                {
                    HttpResponseMessage response = await client.GetAsync(url);
                    // Non-success status codes throw here, so the catch below logs them and the
                    // loop goes on.
                    response.EnsureSuccessStatusCode();
                    Log("Sucesso: Resposta de " + url + " recebida: " + response.StatusCode.ToString());
                }
                catch (Exception ex)
                {
                    Log("Erro: Resposta de " + url + " recebida: " + ex.Message);
                }
                qtd--;
                // The counter is reset before it reaches zero, so the while condition never fails:
                // 2 becomes 1 and is set back to 1000.
                if (qtd == 1) { qtd = 1000; }
                
                await Task.Delay(interval);
            }

        }

        public static void Log(string message)
        {
            // The file is opened in append mode and closed again on every call.
            using (StreamWriter sw = new StreamWriter(Path.Combine(diretorioExecutavel, "log.txt"), true))
            {
                sw.WriteLine(string.Format("{0}: {1}", DateTime.Now, message));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
