/*
 * Runs a send or a query of event lots through an ITransmissaoService and writes any exception
 * message to a log file instead of letting it escape. Enviar and Consultar pass a callback that
 * ignores its messages and never sets abort. LogTransmissao creates the log directory and file
 * when they are missing, then AppendLog writes one fixed block per entry. Failures while logging
 * are only reported as false.
 */
using System;
using System.IO;
using Environment = System.Environment;
using ESocial.Domain.Models;
using ESocial.Domain.Services;
using ESocial.Repo;

namespace ESocial.Services.Transmissao
{
    public class Worker : IDisposable
    {
        /// <summary>
        /// This text is written as the origin line of every entry from Enviar and Consultar.
        /// </summary>
        public static string Origem = "LogEvento_transmissão_eSocial";

        protected ITransmissaoService _service { get; private set; }

        public Worker(ITransmissaoService service)
        {
            _service = service;
        }

        /// <summary>
        /// The name is rebuilt on each read from today's short date with slashes removed, plus the
        /// profile alias, so each day and profile gets its own file: dd/MM/yyyy gives
        /// LogServicoTransmissao_ddMMyyyy-alias.log.
        /// </summary>
        private string LogFileName => $"LogServicoTransmissao_{DateTime.Now.ToShortDateString().Replace("/", "")}-{Handler.CurrentProfile.Alias}.log";

        public void Enviar(int entidade, int exercicio, string evento)
        {
            try
            {
                // The empty callback never asks the service to stop.
                _service.Enviar(entidade, exercicio, evento, (string message, ref bool abort) => { });
            }
            catch (Exception e)
            {
                // Only the message is kept; the stack trace and inner exceptions are lost, and the
                // caller sees no error.
                LogTransmissao(Origem, "Erro", e.Message, "Envio", LogFileName);
            }
        }

        public void Consultar(int entidade, int exercicio, string evento)
        {
            try
            {
                _service.Consultar(entidade, exercicio, evento, (string message, ref bool abort) => { });
            }
            catch (Exception e)
            {
                LogTransmissao(Origem, "Erro", e.Message, "Consulta", LogFileName);
            }
        }

        /// <summary>
        /// grava o log do registro de ocorrencias.
        /// </summary>
        /// <param name="tipo"></param>
        /// <param name="strMensagem"></param>
        /// <returns></returns>
        public bool LogTransmissao(string origem, string tipo, string strMensagem, string transmissao, string strNomeArquivo = "LogServicoTransmissao.log")
        {
            try
            {
                if (!Directory.Exists(Handler.CurrentProfile.LogPath))
                {
                    Directory.CreateDirectory(Handler.CurrentProfile.LogPath);
                }

                var strArquivoLog = Path.Combine(Handler.CurrentProfile.LogPath, strNomeArquivo);
                if (!File.Exists(strArquivoLog))
                {
                    // The stream returned by File.Create is closed at once so it does not hold the
                    // file open.
                    File.Create(strArquivoLog).Close();
                }

                // Disposing the writer flushes the entry to disk.
                using (StreamWriter w = File.AppendText(strArquivoLog))
                {
                    AppendLog(strMensagem, w, tipo, origem, transmissao);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any I/O failure ends here; the exception is discarded, and Enviar and Consultar
                // ignore the result.
                return false;
            }
        }

        /// <summary>
        /// Motodo para escrever menságem de Log.
        /// </summary>
        /// <param name="logMensagem">Tipo:[Erro] [Info] </param>
        private void AppendLog(string logMensagem, TextWriter txtWriter, string tipo, string origem, string transmissao)
        {
            try
            {
                // The leading line break separates entries, and Write keeps the timestamp on the
                // header line.
                txtWriter.Write($"\r\nLog de {transmissao} : ");
                txtWriter.WriteLine($"{DateTime.Now.ToLongTimeString()} {DateTime.Now.ToLongDateString()}");
                txtWriter.WriteLine("  :");
                txtWriter.WriteLine($"  :{Handler.CurrentProfile.Alias}");
                txtWriter.WriteLine($"  :{origem}");
                txtWriter.WriteLine($"  :{tipo}");
                txtWriter.WriteLine($"  :{logMensagem}");
                txtWriter.WriteLine("------------------------------------");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void Dispose()
        {
            if (_service != null)
            {
                // Only the reference is cleared; the service object itself is not disposed.
                _service = null;
            }
        }
    }
}
