// Stand-in da biblioteca nfsecomum do integrador SistemaVisual-Beltaro, que não está disponível:
// a interface das plugins, o log e o validador de XML, só com os membros que a plugin usa.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using nfsetipos;

namespace nfsecomum
{
    /// <summary>
    /// Interface que o integrador chama em cada plugin de provedor.
    /// </summary>
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        /// <summary>
        /// Escreve a linha no erro padrão.
        /// </summary>
        public static void WriteLine(string linha)
        {
            Console.Error.WriteLine(linha);
        }
    }

    public static class ValidadorXml
    {
        /// <summary>
        /// Valida o XML contra o schema arquivoXsd do diretório do programa; lança exceção com as mensagens quando inválido.
        /// </summary>
        public static void ValidaXML(string ns, string arquivoXsd, XmlDocument xml)
        {
            xml.Schemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivoXsd));

            StringBuilder erros = new StringBuilder();
            xml.Validate((sender, e) => erros.AppendLine(e.Message));

            if (erros.Length > 0)
                throw new Exception("XML inválido (" + arquivoXsd + "): " + erros);
        }
    }
}
