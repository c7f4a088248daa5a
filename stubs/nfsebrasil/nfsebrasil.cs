// Stand-in do web service NFSe Brasil (Memory) lote_rps_service.php, que não pode ser alcançado aqui:
// servidor SOAP 1.1 rpc/encoded em HttpListener, só com as quatro operações que a plugin chama.
// Guarda em memória os lotes recebidos e as NFS-e que emite para eles.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace nfsebrasil
{
    public class Nota
    {
        public string Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        public string NumeroRps;
        public string Protocolo;
        public string Cnpj;
    }

    public class ServidorNfseBrasil
    {
        private static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace XSI = "http://www.w3.org/2001/XMLSchema-instance";
        private static readonly XNamespace XSD = "http://www.w3.org/2001/XMLSchema";
        private static readonly XNamespace NS = "urn:loterpswsdl";

        /// <summary>
        /// Lotes recebidos, por protocolo.
        /// </summary>
        public readonly Dictionary<string, XmlDocument> Lotes = new Dictionary<string, XmlDocument>();

        private readonly List<Nota> notas = new List<Nota>();
        private readonly HttpListener listener = new HttpListener();
        private int ultimoProtocolo;
        private int ultimaNota;

        public static void Main(string[] args)
        {
            new ServidorNfseBrasil(int.Parse(args[0])).Iniciar();
            Console.WriteLine("NFSe Brasil (stand-in) em http://localhost:" + args[0] + "/nfse/ws/lote_rps_service.php");
            Thread.Sleep(Timeout.Infinite);
        }

        public ServidorNfseBrasil(int porta)
        {
            listener.Prefixes.Add("http://localhost:" + porta + "/nfse/ws/");
        }

        /// <summary>
        /// Começa a atender, uma requisição por vez, numa thread de fundo.
        /// </summary>
        public void Iniciar()
        {
            listener.Start();
            new Thread(() => { while (true) Atende(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        private void Atende(HttpListenerContext contexto)
        {
            XmlDocument envelope = new XmlDocument();
            envelope.Load(contexto.Request.InputStream);

            // tm_lote_rps_service.<operação> com as partes na ordem: valor, codMunicipio, cnpjPrestador, hashValidador
            XmlNode operacao = envelope.GetElementsByTagName("Body", SOAP.NamespaceName)[0].FirstChild;
            string[] partes = operacao.ChildNodes.Cast<XmlNode>().Select(n => n.InnerText).ToArray();
            string retorno = Responde(operacao.LocalName.Replace("tm_lote_rps_service.", ""), partes[0], partes[1], partes[2], partes[3]);

            XElement resposta = new XElement(SOAP + "Envelope",
                new XAttribute(XNamespace.Xmlns + "SOAP-ENV", SOAP), new XAttribute(XNamespace.Xmlns + "xsi", XSI),
                new XAttribute(XNamespace.Xmlns + "xsd", XSD), new XAttribute(SOAP + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
                new XElement(SOAP + "Body",
                    new XElement(NS + (operacao.LocalName + "Response"), new XAttribute(XNamespace.Xmlns + "ns1", NS),
                        new XElement("return", new XAttribute(XSI + "type", "xsd:string"), retorno))));

            byte[] corpo = Encoding.UTF8.GetBytes(resposta.ToString(SaveOptions.DisableFormatting));
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
            contexto.Response.Close();
        }

        private string Responde(string operacao, string valor, string codMunicipio, string cnpjPrestador, string hashValidador)
        {
            if (String.IsNullOrEmpty(codMunicipio))
                return Erro("Codigo do municipio nao informado");
            if (String.IsNullOrEmpty(hashValidador))
                return Erro("Hash validador nao informado");

            switch (operacao)
            {
                case "importarLoteRPS":
                    return ImportaLote(valor, cnpjPrestador);
                case "consultarLoteRPS":
                    return Consulta(notas.Where(n => n.Protocolo == valor), cnpjPrestador, "Nenhuma NFS-e encontrada para o protocolo " + valor);
                case "consultarNFSE":
                    return Consulta(notas.Where(n => n.Numero == valor), cnpjPrestador, "NFS-e " + valor + " nao encontrada");
                default:
                    return Consulta(notas.Where(n => n.NumeroRps == valor), cnpjPrestador, "Nenhuma NFS-e encontrada para o RPS " + valor);
            }
        }

        /// <summary>
        /// Recebe o lote, dá a ele o próximo protocolo e emite uma NFS-e por RPS.
        /// </summary>
        private string ImportaLote(string xml, string cnpjPrestador)
        {
            XmlDocument lote = new XmlDocument();
            try
            {
                lote.LoadXml(xml);
            }
            catch (XmlException ex)
            {
                return Erro("XML do lote invalido: " + ex.Message);
            }

            string cnpjLote = lote.SelectSingleNode("/EnviarLoteRpsEnvio/LoteRps/Cnpj")?.InnerText;
            if (cnpjLote != cnpjPrestador)
                return Erro("Cnpj do lote (" + cnpjLote + ") diferente do prestador " + cnpjPrestador);

            string protocolo = (++ultimoProtocolo).ToString();
            foreach (XmlNode infRps in lote.SelectNodes("//InfRps"))
            {
                Nota nota = new Nota { Numero = (++ultimaNota).ToString(), DataEmissao = DateTime.Now, Protocolo = protocolo, Cnpj = cnpjPrestador };
                nota.NumeroRps = infRps.SelectSingleNode("IdentificacaoRps/Numero")?.InnerText;

                using (SHA1 sha = SHA1.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(nota.Numero + nota.Cnpj + nota.NumeroRps + nota.DataEmissao.ToString("o")));
                    nota.CodigoVerificacao = BitConverter.ToString(hash).Replace("-", "").Substring(0, 9);
                }
                notas.Add(nota);
            }
            Lotes[protocolo] = lote;

            return Resposta("sucesso", new XElement("protocolo", protocolo));
        }

        /// <summary>
        /// Responde as NFS-e achadas do prestador, cada uma como texto em notas/nota/xml.
        /// </summary>
        private string Consulta(IEnumerable<Nota> achadas, string cnpjPrestador, string naoAchou)
        {
            List<Nota> doPrestador = achadas.Where(n => n.Cnpj == cnpjPrestador).ToList();
            if (doPrestador.Count == 0)
                return Erro(naoAchou);

            return Resposta("sucesso", new XElement("notas", doPrestador.Select(n => new XElement("nota", new XElement("xml",
                "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>" +
                new XElement("CompNfse", new XElement("Nfse", new XElement("InfNfse",
                    new XElement("Numero", n.Numero),
                    new XElement("CodigoVerificacao", n.CodigoVerificacao),
                    new XElement("DataEmissao", n.DataEmissao.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)),
                    new XElement("NumeroRps", n.NumeroRps)))).ToString(SaveOptions.DisableFormatting))))));
        }

        private string Erro(string mensagem)
        {
            return Resposta("erro", new XElement("erros", new XElement("erro", mensagem)));
        }

        private string Resposta(string status, XElement conteudo)
        {
            return new XElement("RespostaLoteRps", new XElement("status", status), conteudo).ToString(SaveOptions.DisableFormatting);
        }
    }
}
