using Dalnolia.Services.ProCollec.PercPacman.Worker.Repository;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading;

namespace Dalnolia.Services.ProCollec.PercPacman.Worker
{
    class Program
    {
        /// <summary>
        /// Resumes from UltimaData in appSettings.json and stops after the last execution day found
        /// at startup, so days added while running wait for the next run.
        /// </summary>
        static void Main(string[] args)
        {
            Configuracao conf = LerConfiguracao();

            Console.WriteLine("Processar dados");

            // 1990-01-01 is the sentinel meaning no day processed yet; it must match the value
            // BuscaPrimeiroSetor returns on an empty table.
            DateTime dataPadrao = new DateTime(1990, 1, 1);

            DatabaseAccess db = new DatabaseAccess(conf.ConnectionStringFirebird);

            // ultimo dia de dados no sistema
            DateTime dataFim = db.BuscaUltimoSetor();

            // pega primeiro dia dos dados no banco de dados
            if (conf.UltimaData.Equals(dataPadrao))
                conf.UltimaData = db.BuscaPrimeiroSetor();

            while (conf.UltimaData <= dataFim)
            {
                Console.WriteLine("Processando dia: " + conf.UltimaData.ToString("dd/MM/yyyy"));
                
                // SetoresRealizados never returns null, so a day with no rows or a failed query
                // just skips to the next day.
                foreach (var item in db.SetoresRealizados(conf.UltimaData))
                {
                    int codigoSetorCumprimento = item.CODIGO_SETORES_CUMPRIMENTO;

                    // CarregarTotalSetor also writes the totals back; the value here is only used
                    // for the log line.
                    dynamic totalSetor = db.CarregarTotalSetor(codigoSetorCumprimento);

                    // realiza um simples log para facilitar o acompanhamento da execução no console
                    Console.Write("  " + String.Format("{0} Processando Setor: {1}, Veiculo: {2},", conf.UltimaData.ToString("dd/MM/yyyy"), item.CODIGOSETOR,item.CODIGOVEICULO) + String.Format("Total Setor: {0}, Total Queimado: {1}\n", totalSetor.PERCURSO_TOTAL, totalSetor.PERCURSO_QUEIMADO));

                    // espera um tempo antes de atualizar as informações do próximo setor
                    // esse recurso é usado para nao causar carga no sistema enquanto esta em produção
                    Thread.Sleep(conf.TempoPausaRegistro);
                }

                // pula para próximo dia
                conf.UltimaData = conf.UltimaData.AddDays(1);

                // atualiza configuração
                AtualizaConfiguracao(conf);

                // verifica se chegou no fim dos dados de setores realizados
                if (conf.UltimaData > dataFim)
                {
                    // para o sistema
                    break;
                }
                else
                {
                    // aguarda para processar o próximo dia
                    // esse recurso é usado para nao causar carga no sistema enquanto esta em produção
                    Thread.Sleep(TimeSpan.FromSeconds(conf.TempoPausaProcessamento));
                }
            }
        }

        /// <summary>
        /// Rewrites the whole settings file so a restart resumes at the next unprocessed day;
        /// UltimaData is saved as yyyy-MM-dd after it has already been advanced.
        /// </summary>
        private static void AtualizaConfiguracao(Configuracao conf)
        {
            var config = new
            {
                appSettings = new
                {
                    ConnectionStringFirebird = conf.ConnectionStringFirebird,
                    UltimaData = conf.UltimaData.ToString("yyyy-MM-dd"),
                    TempoPausaProcessamento = conf.TempoPausaProcessamento,
                    TempoPausaRegistro = conf.TempoPausaRegistro
                }
            };

            string jsonString = JsonConvert.SerializeObject(config, Formatting.Indented);

            // Relative path, so it resolves against the current working directory, the same place
            // LerConfiguracao reads from.
            File.WriteAllText("appSettings.json", jsonString);
        }

        /// <summary>
        /// Lê arquivo de configuraçao e seta as informações como variavel de ambiente
        /// </summary>
        /// <returns></returns>
        private static Configuracao LerConfiguracao()
        {
            // Every setting is first copied to an environment variable of this process, so a
            // missing key in appSettings makes the matching parse throw at startup.
            Configuracao conf = new Configuracao();

            var appJson = JObject.Parse(File.ReadAllText("appSettings.json"));

            var appSettings = appJson.SelectToken("appSettings").Children();

            foreach (JProperty child in appSettings)
            {
                string name = child.Name;
                // Each value is read as a string, so numbers in the file come back as text before
                // int.Parse.
                string value = child.Value.Value<string>();

                Environment.SetEnvironmentVariable(name, value);
            }

            conf.ConnectionStringFirebird = Environment.GetEnvironmentVariable("ConnectionStringFirebird");
            conf.UltimaData = DateTime.Parse(Environment.GetEnvironmentVariable("UltimaData"));
            // Seconds; Main converts it with TimeSpan.FromSeconds.
            conf.TempoPausaProcessamento = int.Parse(Environment.GetEnvironmentVariable("TempoPausaProcessamento"));
            // Milliseconds; passed straight to Thread.Sleep.
            conf.TempoPausaRegistro = int.Parse(Environment.GetEnvironmentVariable("TempoPausaRegistro"));

            return conf;
        }
    }

    public class Configuracao
    {
        /// <summary>
        /// String de conexão com o firebird
        /// </summary>
        public string ConnectionStringFirebird { get; set; }

        /// <summary>
        /// Última data que setores realizados foram alterados
        /// </summary>
        public DateTime UltimaData { get; set; }

        /// <summary>
        /// Tempo de pausa depois de processar todos registros de cada dia, em segundos
        /// </summary>
        public int TempoPausaProcessamento { get; set; }

        /// <summary>
        /// Tempo de pausa de processamento de cada valor no Percurso PACMAN, em ms
        /// </summary>
        public int TempoPausaRegistro { get; set; }
    }
}
