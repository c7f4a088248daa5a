/*
 * Drives the plugin through IPluginSolucao the way an outside caller would, with request envelopes
 * read from XML files in the program directory and every call pointed at an in-process
 * ServidorNfseBrasil. The static constructor starts one server for the whole class, so its lotes
 * and issued notes pile up across tests. Because of that, tests compare counts or look up the
 * protocol they were just given instead of expecting fixed values. Responses are read back by
 * element local name through Texto, so assertions ignore namespaces.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using nfsebrasil;
using nfsecomum;
using nfsetipos;
using Xunit;

namespace plugins.Tests
{
    /// <summary>
    /// A plugin chamada como o integrador a chama (IPluginSolucao), sob a cultura pt-BR (o envio também em en-US), com os envelopes
    /// de exemplo/ e o stand-in do web service NFSe Brasil numa porta livre de localhost.
    /// </summary>
    public class plugin_memory2Tests
    {
        private static readonly ServidorNfseBrasil servidor;
        private static readonly string url;
        private readonly IPluginSolucao plugin = new plugin_memory2();

        static plugin_memory2Tests()
        {
            // Binding to port 0 makes the OS pick an unused port. The listener is stopped at once
            // to release that port for HttpListener, which needs a prefix with an explicit port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();

            servidor = new ServidorNfseBrasil(porta);
            servidor.Iniciar();
            url = "http://localhost:" + porta + "/nfse/ws/lote_rps_service.php";
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test. Setting
        /// DefaultThreadCurrentCulture as well gives threads started later pt-BR, where the decimal
        /// separator is a comma.
        /// </summary>
        public plugin_memory2Tests()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("pt-BR");
        }

        [Fact]
        public void Versao_e_URLs()
        {
            string versao = null, producao = null, homologacao = null;
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);

            Assert.Equal("2", versao);
            Assert.Equal("https://nfsebrasil.net.br/nfse/ws/lote_rps_service.php", producao);
            Assert.Equal("http://web1.memory.com.br:81/nfse/ws/lote_rps_service.php", homologacao);
        }

        [Fact]
        public void CancelarNfse_responde_E98_da_analise_da_prefeitura()
        {
            string resposta = null;
            plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>("cancelar.xml"), url, null, ref resposta);

            Assert.Equal("E98", Texto(resposta, "Codigo"));
            Assert.StartsWith("Cancelamento no municipio de Curvelo", Texto(resposta, "Mensagem"));
        }

        [Fact]
        public void EnviarLote_sem_Discriminacao_e_recusado_pelo_schema_antes_do_envio()
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = null;
            int recebidos = servidor.Lotes.Count;

            string resposta = null;
            Exception ex = Assert.ThrowsAny<Exception>(() => plugin.BeltaroEnviarLoteRps(envio, url, null, ref resposta));

            Assert.Contains("Discriminacao", ex.Message);
            // The server adds to Lotes only after it accepts a lote, so an unchanged count shows
            // that no lote from this call was taken in.
            Assert.Equal(recebidos, servidor.Lotes.Count);
        }

        /// <summary>
        /// Each row gives, in order: the prestador's municipality code in ComplementoLote, the
        /// expected codMunicipio attribute, the expected NaturezaOperacao of both RPS, the tomador
        /// Uf given and expected, and the culture. With 0, the attribute becomes 3120904 and the
        /// naturezas are 1 and 2. With 3106200, that code is sent and the naturezas swap. Rows one
        /// and three differ only in culture, so 969.15 must keep a point under both cultures.
        /// </summary>
        [Theory]
        [InlineData(0, "3120904", "1", "2", "mg", "MG", "pt-BR")]
        [InlineData(3106200, "3106200", "2", "1", "XX", "AC", "pt-BR")]
        [InlineData(0, "3120904", "1", "2", "mg", "MG", "en-US")]
        public void EnviarLote_converte_e_responde_o_protocolo(int municipioComplemento, string codMunicipio, string natureza1, string natureza2, string uf, string ufConvertida, string cultura)
        {
            // Overrides only this thread's culture; DefaultThreadCurrentCulture stays pt-BR from
            // the constructor.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(cultura);
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
            envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio = municipioComplemento;
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = uf;

            string resposta = null;
            plugin.BeltaroEnviarLoteRps(envio, url, null, ref resposta);

            // O primeiro RPS é de serviço em Curvelo (3120904), com ISS não retido; o segundo, em BH, retido
            Assert.Equal("15", Texto(resposta, "NumeroLote"));
            // The Protocolo in the plugin's response is the key the server stored the lote under,
            // so this reads back the exact XML the plugin sent.
            XmlDocument lote = servidor.Lotes[Texto(resposta, "Protocolo")];
            XmlNodeList rps = lote.SelectNodes("//InfRps");
            Assert.Equal(codMunicipio, lote.SelectSingleNode("//LoteRps/@codMunicipio").Value);
            Assert.Equal(natureza1, rps[0]["NaturezaOperacao"].InnerText);
            Assert.Equal(natureza2, rps[1]["NaturezaOperacao"].InnerText);
            Assert.Equal("2", rps[0].SelectSingleNode("Servico/Valores/IssRetido").InnerText);
            Assert.Equal("1", rps[1].SelectSingleNode("Servico/Valores/IssRetido").InnerText);
            Assert.Equal("969.15", rps[0].SelectSingleNode("Servico/Valores/ValorServicos").InnerText);
            Assert.Equal("Sala3Acao", rps[0].SelectSingleNode("Tomador/Endereco/Complemento").InnerText);
            Assert.Equal(ufConvertida, rps[0].SelectSingleNode("Tomador/Endereco/Uf").InnerText);
        }

        [Fact]
        public void EnviarLote_de_empresa_sem_CodigoMunicipioPrestador_responde_E97_com_a_mensagem_do_servidor()
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
            // Usuario and the lote Cnpj get the same value so they agree. The server's Responde
            // checks codMunicipio before anything else and answers "Codigo do municipio nao
            // informado" when it is empty.
            envio.Credenciais.Usuario = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = "99888777000166";

            string resposta = null;
            plugin.BeltaroEnviarLoteRps(envio, url, null, ref resposta);

            // The server's error carries no code, so E97 is set by the plugin, while the message
            // is the server's text.
            Assert.Equal("E97", Texto(resposta, "Codigo"));
            Assert.Equal("Codigo do municipio nao informado", Texto(resposta, "Mensagem"));
        }

        [Fact]
        public void Consultas_do_lote_da_NFSe_e_do_RPS_respondem_a_NFSe_emitida()
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = "7001";
            string resposta = null;
            plugin.BeltaroEnviarLoteRps(envio, url, null, ref resposta);

            BeltaroConsultarLoteRpsEnvio consultaLote = Le<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml");
            consultaLote.ConsultarLoteRpsEnvio.Protocolo = Texto(resposta, "Protocolo");
            plugin.BeltaroConsultarLoteRps(consultaLote, url, null, ref resposta);
            Assert.Equal("4", Texto(resposta, "Situacao"));
            string nfse = Nfse(resposta);
            // The server formats DataEmissao as dd/MM/yyyy HH:mm:ss, so this pattern requires the
            // plugin to give it as yyyy-MM-ddTHH:mm:ss. The last field must be the RPS number set
            // above.
            Assert.Matches(@"^\d+\|\w+\|\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\|7001$", nfse);

            BeltaroConsultarNfseEnvio consultaNfse = Le<BeltaroConsultarNfseEnvio>("consultarnfse.xml");
            consultaNfse.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal = nfse.Split('|')[0];
            plugin.BeltaroConsultarNfse(consultaNfse, url, null, ref resposta);
            Assert.Equal(nfse, Nfse(resposta));

            BeltaroConsultarNfseRpsEnvio consultaRps = Le<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml");
            consultaRps.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "7001";
            plugin.BeltaroConsultarNfseRps(consultaRps, url, null, ref resposta);
            Assert.Equal(nfse, Nfse(resposta));
        }

        [Fact]
        public void Consultas_do_que_nao_existe_respondem_E98_com_a_mensagem_do_servidor()
        {
            string resposta = null;
            BeltaroConsultarLoteRpsEnvio consultaLote = Le<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml");
            consultaLote.ConsultarLoteRpsEnvio.Protocolo = "99999";
            plugin.BeltaroConsultarLoteRps(consultaLote, url, null, ref resposta);
            Assert.Equal("E98", Texto(resposta, "Codigo"));
            Assert.Equal("Nenhuma NFS-e encontrada para o protocolo 99999", Texto(resposta, "Mensagem"));

            BeltaroConsultarNfseEnvio consultaNfse = Le<BeltaroConsultarNfseEnvio>("consultarnfse.xml");
            consultaNfse.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal = "99999";
            plugin.BeltaroConsultarNfse(consultaNfse, url, null, ref resposta);
            Assert.Equal("E98", Texto(resposta, "Codigo"));
            Assert.Equal("NFS-e 99999 nao encontrada", Texto(resposta, "Mensagem"));

            BeltaroConsultarNfseRpsEnvio consultaRps = Le<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml");
            consultaRps.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "99999";
            plugin.BeltaroConsultarNfseRps(consultaRps, url, null, ref resposta);
            Assert.Equal("E98", Texto(resposta, "Codigo"));
            Assert.Equal("Nenhuma NFS-e encontrada para o RPS 99999", Texto(resposta, "Mensagem"));
        }

        /// <summary>
        /// Each call deserializes a new object, so a test can change it without affecting other
        /// tests.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (FileStream xml = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivo)))
                return (T)new XmlSerializer(typeof(T)).Deserialize(xml);
        }

        private static string Texto(string xml, string elemento, int indice = 0)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // "*" matches the local name in any namespace, and indice picks the match in document
            // order. If there is no such match the list returns null, so InnerText throws
            // NullReferenceException.
            return doc.GetElementsByTagName(elemento, "*")[indice].InnerText;
        }

        /// <summary>
        /// Numero|CodigoVerificacao|DataEmissao|Numero do RPS da NFS-e da resposta.
        /// </summary>
        private static string Nfse(string resposta)
        {
            // Index 1 reads the second Numero element in document order; the first is the NFS-e
            // number.
            return String.Join("|", Texto(resposta, "Numero"), Texto(resposta, "CodigoVerificacao"), Texto(resposta, "DataEmissao"), Texto(resposta, "Numero", 1));
        }
    }
}
