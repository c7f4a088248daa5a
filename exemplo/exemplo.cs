// Faz a parte do integrador SistemaVisual-Beltaro (que não está disponível): carrega a plugin,
// chama uma operação com o envelope lido de um XML e imprime a resposta.
// Uso: exemplo URL OPERACAO ARQUIVO.xml   (OPERACAO: enviar, consultarlote, consultarnfse, consultarrps, cancelar)
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace exemplo
{
    public class Programa
    {
        public static void Main(string[] args)
        {
            // Como nas instalações brasileiras
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");

            // Resolved against the executable's own folder rather than the working directory;
            // LoadFrom throws if the file is absent.
            Assembly dll = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin_memory2.dll"));
            // First throws if no type implements IPluginSolucao, and CreateInstance needs a public
            // parameterless constructor.
            IPluginSolucao plugin = (IPluginSolucao)Activator.CreateInstance(dll.GetTypes().First(t => typeof(IPluginSolucao).IsAssignableFrom(t)));

            // resposta stays null if args[1] matches no case, so only an empty line is printed at
            // the end.
            string versao = null, producao = null, homologacao = null, resposta = null;
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Console.WriteLine("Versao: " + versao + "\nProducao: " + producao + "\nHomologacao: " + homologacao);

            // Read outside the try, so a missing first argument ends the program with an unhandled
            // exception, while missing later arguments are caught below.
            string url = args[0];
            try
            {
                switch (args[1])
                {
                    case "enviar":
                        // The plugin returns its answer by writing into resposta through the ref
                        // parameter.
                        plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[2]), url, null, ref resposta);
                        break;
                    case "consultarlote":
                        plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[2]), url, null, ref resposta);
                        break;
                    case "consultarnfse":
                        plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[2]), url, null, ref resposta);
                        break;
                    case "consultarrps":
                        plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[2]), url, null, ref resposta);
                        break;
                    case "cancelar":
                        plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[2]), url, null, ref resposta);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Missing arguments, an unreadable file, a deserialization error or a plugin
                // exception all replace the response with just the exception message.
                resposta = ex.Message;
            }
            Console.WriteLine(resposta);
        }

        /// <summary>
        /// Deserializes the whole file as T, expecting a root element named after T; the using
        /// block closes the stream even when deserialization throws.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (FileStream xml = File.OpenRead(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(xml);
        }
    }
}
