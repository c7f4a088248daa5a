/*
 * Adapts the host program's NFS-e calls to a single web service through the loterpswsdl proxy.
 * Each public method reads two per-CPF/CNPJ settings (a TLS flag and a municipality code), may
 * force TLS 1.2 for the whole process, calls the proxy, and rewrites the service's reply as an
 * nfse.xsd-namespace XML string returned in the ref resposta. Sending a lot first converts the
 * host's lot type with ConverteEnviarLoteRpsEnvio, then serializes it and validates it against
 * nfse_memory.xsd. The three queries share one reply pattern: reject text without "status", report
 * an erro element, or unescape the embedded xml element with FormataXml and read the first number,
 * RPS number, date and verification code. Cancellation calls no service.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using nfse_memory;
using proxy;
using nfsecomum;
using nfsetipos;
using Funcoes;
using System.Globalization;

namespace plugins
{
    /// <summary>
    /// Holds only constants, so calls are independent of each other except for the process-wide
    /// ServicePointManager settings that several methods change.
    /// </summary>
    public class plugin_memory2 : IPluginSolucao
    {

        /// <summary>
        /// Returned by Versao as the plugin's interface version; it is separate from VERSAO, which
        /// only labels log lines.
        /// </summary>
        private const string VERSAONOVA = "2";
        /// <summary>
        /// Appended to the entry log line of each service method, so changing it affects the logs
        /// and nothing else.
        /// </summary>
        private const string VERSAO = "v2 10/04/2025";
        private const string NAMESPACE = "";


        /// <summary>
        /// Retorna a Versão da plugin. Tem que ser 1 ou 2!
        /// </summary>
        /// <param name="versao"></param>
        public void Versao(ref string versao)
        {
            // The out value is the text "2", not a number.
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Retorna as URL`s de Produção e Homologação
        /// </summary>
        /// <param name="producao"></param>
        /// <param name="homologacao"></param>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            // Fixed endpoints: production uses HTTPS and homologation uses plain HTTP on a
            // non-standard port. The service methods do not read these values; they use whatever
            // url the caller passes.
            producao = "https://nfsebrasil.net.br/nfse/ws/lote_rps_service.php";
            homologacao = "http://web1.memory.com.br:81/nfse/ws/lote_rps_service.php";
        }

        /// <summary>
        /// Envia o lote RPS para o provedor
        /// </summary>
        /// <param name="envio"></param>
        /// <param name="url"></param>
        /// <param name="certificado"></param>
        /// <param name="resposta"></param>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {

            Log.WriteLine("plugin_memory2 BeltaroEnviarLoteRps " + VERSAO);

            // Both settings are looked up by the lot's CPF/CNPJ. Equals is later called on
            // pUseTLS, so the lookup must return a non-null string or the method throws before
            // anything is sent.
            string pUseTLS = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "UsaProtocoloTLS");
            string pCodigoMunicipioLocalPrestacao = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "CodigoMunicipioPrestador");

            //Cria objeto
            EnviarLoteRpsEnvio objEnvio = ConverteEnviarLoteRpsEnvio(envio);


            //Serializa como stream
            Stream stream = new MemoryStream(512000);
            // Serializing into a MemoryStream and decoding the bytes as UTF-8 gives the text that
            // is logged, validated and sent. Exceptions here, in the conversion above or in
            // validation occur outside the try below and reach the caller.
            XmlSerializer x = new XmlSerializer(typeof(EnviarLoteRpsEnvio));
            x.Serialize(stream, objEnvio);

            //Volta o ponteiro
            stream.Seek(0, SeekOrigin.Begin);

            //Lê o conteúdo
            Byte[] buffer = new Byte[stream.Length];
            // Reads the whole payload from position zero. The Seek above is required because
            // Serialize leaves the stream positioned at its end.
            stream.Read(buffer, 0, (int)stream.Length);

            //Recupera em formato de string
            string xmlEnvio = Encoding.UTF8.GetString(buffer);
            // Logs the full outgoing lot. Credentials do not appear in it because they are passed
            // to the proxy as separate arguments.
            Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

            //Carrega em objeto XmlDocument
            XmlDocument xmlEnv = new XmlDocument();
            xmlEnv.LoadXml(xmlEnvio);

            //Deixa o Xml válido
            XmlDocument xmlValidar = new XmlDocument();
            xmlValidar.LoadXml(xmlEnvio);
            // The text actually sent is this document's OuterXml after ValidaXML has run, not the
            // serializer's output. LoadXml drops insignificant whitespace by default, so the
            // indentation seen in the log is not sent.
            ValidadorXml.ValidaXML("", "nfse_memory.xsd", xmlValidar);
            xmlEnvio = xmlValidar.OuterXml;

            // Proxy WSDL
            loterpswsdl objProxy = new loterpswsdl();
            // The proxy targets the url argument, so the caller chooses production or
            // homologation.
            objProxy.Url = url;

            // Acerta a politica de segurança do .NET
            if (pUseTLS.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                // These ServicePointManager settings are static. Once set, they apply to every
                // later request in the process, and a later call with the flag off leaves them as
                // they are.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }


            // Envia para o munícipio
            string xmlTemp = objProxy.tm_lote_rps_serviceimportarLoteRPS(xmlEnvio, pCodigoMunicipioLocalPrestacao, envio.Credenciais.Usuario, envio.Credenciais.Senha);
            Log.WriteLine("RESPOSTA\r\n" + xmlTemp);

            //Recupera os dados do Protocolo
            try
            {
                //Carrega Valida Retorno
                XmlDocument xmlCarregaArquivo = new XmlDocument();
                // A reply that fails to parse, including an empty or non-XML reply, goes to the
                // catch below and becomes an E99 message.
                xmlCarregaArquivo.LoadXml(xmlTemp);

                //Busca nó do protocolo
                XmlNodeList nodeProtocolo = xmlCarregaArquivo.GetElementsByTagName("protocolo", "*");
                // Both lookups match the local name in any namespace. If a reply has an erros
                // element with children and also a protocolo element, it is treated as a
                // rejection, because the error branch is checked first and returns.
                XmlNodeList nodeErros = xmlCarregaArquivo.GetElementsByTagName("erros", "*");

                // Formats the local clock and parses it straight back so that FormatDateTime
                // renders it as yyyy-MM-ddTHH:mm:ss. The reported reception date is this machine's
                // time when the reply arrived, not a value from the service.
                string DataAtual = FormatDateTime(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture), "dd/MM/yyyy HH:mm:ss");
                // The lot number echoed back comes from the caller's request, not from the reply.
                string numeroLote = envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote;

                // An erros element without child nodes is ignored, so an empty erros element falls
                // through to the protocol check.
                if (nodeErros.Count > 0 && nodeErros[0].HasChildNodes)
                {
                    StringBuilder StrErro = new StringBuilder();
                    StrErro.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                    StrErro.AppendLine("<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");

                    StrErro.AppendLine("<ListaMensagemRetorno>");
                    // Each child node of the first erros element becomes one E97 MensagemRetorno,
                    // with its text copied into both Mensagem and Correcao. ChildNodes is not
                    // filtered by node type, so a bare text node directly inside erros also
                    // produces a message.
                    foreach (XmlNode erro in nodeErros[0].ChildNodes)
                    {
                        StrErro.AppendLine("<MensagemRetorno>");
                        StrErro.AppendLine("<Codigo>E97</Codigo>");
                        StrErro.AppendLine("<Mensagem>" + erro.InnerText + "</Mensagem>");
                        StrErro.AppendLine("<Correcao>" + erro.InnerText + "</Correcao>");
                        StrErro.AppendLine("</MensagemRetorno>");
                    }

                    StrErro.AppendLine("</ListaMensagemRetorno>");
                    StrErro.AppendLine("</EnviarLoteRpsResposta>");
                    // Error replies are built with AppendLine, so they contain line breaks, unlike
                    // the single-line success reply.
                    resposta = StrErro.ToString();
                    return;
                }

                // Only the first protocolo element is used. If the reply has neither errors nor a
                // protocol, resposta keeps whatever value the caller passed in.
                if (nodeProtocolo.Count > 0)
                {
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                   "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                   "<NumeroLote>" + numeroLote + "</NumeroLote>" +
                   "<DataRecebimento>" + DataAtual + "</DataRecebimento>" +
                   "<Protocolo>" + nodeProtocolo[0].InnerText + "</Protocolo>" +
                   "</EnviarLoteRpsResposta>";
                }

            }
            catch (Exception ex)
            {
                // Only the exception message is logged and copied into Correcao; the stack trace
                // is not kept.
                Log.WriteLine("[EnviarLoteRpsResposta] \n" + ex.Message);
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                 "<ListaMensagemRetorno>" +
                   "<MensagemRetorno>" +
                     "<Codigo>E99</Codigo>" +
                     "<Mensagem>Verficiar Log do integrador para identificar erro</Mensagem>" +
                     "<Correcao>" + ex.Message + "</Correcao>" +
                   "</MensagemRetorno>" +
                  "</ListaMensagemRetorno>" +
                "</EnviarLoteRpsResposta>";
            }
        }

        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_memory2 BeltaroEnviarLoteRpsSincrono " + VERSAO);

            // Não Implementado na plugin
        }

        /// <summary>
        /// Solicita o resultado do processamento de um lote de RPS.
        /// </summary>
        /// <param name="envio">Envio.</param>
        /// <param name="url">URL.</param>
        /// <param name="certificado">Certificado.</param>
        /// <param name="resposta">Resposta.</param>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {

            Log.WriteLine("plugin_memory2 BeltaroConsultarLoteRps " + VERSAO);

            // The settings are keyed by the provider's CPF/CNPJ, the same value that is later sent
            // to the service as the login identifier.
            string pUseTLS = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "UsaProtocoloTLS");
            string pCodigoMunicipioLocalPrestacao = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "CodigoMunicipioPrestador");

            // Proxy WSDL
            loterpswsdl objProxy = new loterpswsdl();
            objProxy.Url = url;


            // Acerta a politica de segurança do .NET
            if (pUseTLS.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            // Sends the protocol, the configured municipality code, the provider's CPF/CNPJ and
            // the password. Credenciais.Usuario is not sent here, whereas the lot upload sends it.
            string xmlTemp = objProxy.tm_lote_rps_serviceconsultarLoteRPS(envio.ConsultarLoteRpsEnvio.Protocolo, pCodigoMunicipioLocalPrestacao, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, envio.Credenciais.Senha);

            
            // These parameters are logged only after the call returns, so they are missing from
            // the log if the call throws.
            Log.WriteLine("Protocolo: " + envio.ConsultarLoteRpsEnvio.Protocolo);
            Log.WriteLine("Codigo Municipio Prestador: " + pCodigoMunicipioLocalPrestacao);
            Log.WriteLine("Cpf/Cnpj: " + envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);

            Log.WriteLine("RESPOSTA\r\n" + xmlTemp);
            try
            {
                // Case-insensitive substring test. A reply that never contains "status", such as a
                // plain-text error, is copied whole into an E98 Mensagem with Situacao 1 and is
                // not parsed. A reply that passes this test can still fail LoadXml and end in the
                // catch.
                if (!xmlTemp.ToLower().Contains("status"))
                {
                    resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<Situacao>1</Situacao>" +
                               "<ListaMensagemRetorno>" +
                               "<MensagemRetorno>" +
                               "<Codigo>E98</Codigo>" +
                               "<Mensagem>" + xmlTemp + "</Mensagem>" +
                               "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                               "</MensagemRetorno>" +
                               "</ListaMensagemRetorno>" +
                               "</ConsultarLoteRpsResposta>";
                    return;
                }
                //Carrega Valida Retorno
                XmlDocument xmlCarregaArquivo = new XmlDocument();
                xmlCarregaArquivo.LoadXml(xmlTemp);

                //Busca nó da situação
                XmlNodeList nodeSituacao = xmlCarregaArquivo.GetElementsByTagName("status", "*");

                // Looks for a singular erro element, not the erros list read by the send method,
                // and reports only the first match.
                XmlNodeList nodeErro = xmlCarregaArquivo.GetElementsByTagName("erro", "*");

                //Nó com o valor 
                XmlNodeList nodeXML = xmlCarregaArquivo.GetElementsByTagName("xml");

                XmlDocument xmlRetornaArquivo = new XmlDocument();

                // An erro element counts only if it has child nodes, usually its text, so an empty
                // erro element is skipped and the xml branch is tried next.
                if (nodeErro.Count > 0 && nodeErro[0].HasChildNodes)
                {
                    resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                      "<Situacao>1</Situacao>" +
                      "<ListaMensagemRetorno>" +
                      "<MensagemRetorno>" +
                      "<Codigo>E98</Codigo>" +
                      "<Mensagem>" + nodeErro[0].InnerText + "</Mensagem>" +
                      "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                      "</MensagemRetorno>" +
                      "</ListaMensagemRetorno>" +
                      "</ConsultarLoteRpsResposta>";
                    return;
                }

                // The xml element is found by its exact qualified name, with no namespace
                // wildcard. Its InnerText already resolves one level of escaping; FormataXml
                // undoes a second level if the payload was escaped twice. Without this element,
                // resposta keeps the caller's value.
                if (nodeXML.Count > 0 && nodeXML[0].HasChildNodes)
                {
                    string strWebServiceXml = nodeXML[0].InnerText;

                    strWebServiceXml = FormataXml(strWebServiceXml);

                    xmlRetornaArquivo.LoadXml(strWebServiceXml);
                    Log.WriteLine("Conteudo tag xml formatado: \n\r" + xmlRetornaArquivo.OuterXml);

                    // Each list is in document order and only index 0 is read, so with several
                    // NFS-e in the payload only the first one is reported. A missing element makes
                    // the indexer return null, the InnerText access then throws, and the catch
                    // turns this into E99. Numero matches any element with that local name, nested
                    // ones included.
                    XmlNodeList nNumeroNfse = xmlRetornaArquivo.GetElementsByTagName("Numero", "*");
                    XmlNodeList nNumeroRps = xmlRetornaArquivo.GetElementsByTagName("NumeroRps", "*");
                    XmlNodeList nDataEmissao = xmlRetornaArquivo.GetElementsByTagName("DataEmissao", "*");
                    XmlNodeList nCodigoVerificacao = xmlRetornaArquivo.GetElementsByTagName("CodigoVerificacao", "*");

                    // The payload's DataEmissao must be exactly dd/MM/yyyy HH:mm:ss, or ParseExact
                    // throws and the reply becomes E99. The single converted value fills the NFS-e
                    // date, the RPS date and Competencia.
                    string nnDataEmissao = FormatDateTime(nDataEmissao[0].InnerText, "dd/MM/yyyy HH:mm:ss");

                   // Success is reported with Situacao 4, while every failure branch of this
                   // method uses 1. The RPS series and type are fixed at 1, and the RPS Status
                   // written here is 0.
                   resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"nfse.xsd\">" +
                              "<Situacao>4</Situacao>" +
                              "<ListaNfse>\n<CompNfse>" +
                              "<Nfse>" +
                              "<InfNfse>" +
                              "<Numero>" + nNumeroNfse[0].InnerText + "</Numero>" +
                              "<CodigoVerificacao>" + nCodigoVerificacao[0].InnerText + "</CodigoVerificacao>" +
                              "<DataEmissao>" + nnDataEmissao + "</DataEmissao>" +
                              "<DeclaracaoPrestacaoServico>" +
                              "<InfDeclaracaoPrestacaoServico>" +
                              "<Rps>" +
                              "<IdentificacaoRps>" +
                              "<Numero>" + nNumeroRps[0].InnerText + "</Numero>" +
                              "<Serie>1</Serie>" +
                              "<Tipo>1</Tipo>" +
                              "</IdentificacaoRps>" +
                              "<DataEmissao>" + nnDataEmissao + "</DataEmissao>" +
                              " <Status>0</Status>" +
                              "</Rps>" +
                              "<Competencia>" + nnDataEmissao + "</Competencia>" +
                              "</InfDeclaracaoPrestacaoServico>" +
                              "</DeclaracaoPrestacaoServico>" +
                              "</InfNfse>" +
                              "</Nfse>" +
                              "</CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
                }


            }
            catch (Exception ex)
            {
                // The exception message is appended directly after the fixed prefix, with no
                // separator.
                resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                 "<Situacao>1</Situacao>" +
                 "<ListaMensagemRetorno>" +
                 "<MensagemRetorno>" +
                 "<Codigo>E99</Codigo>" +
                 "<Mensagem>Erro de exceção no plugin_memory2" + ex.Message + "</Mensagem>" +
                 "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                 "</MensagemRetorno>" +
                 "</ListaMensagemRetorno>" +
                 "</ConsultarLoteRpsResposta>";
            }

        }

        /// <summary>
        /// Cancelar uma NFS-e utilizando as opções nativas do SistemaVisual-Beltaro.
        /// </summary>
        /// <param name="envio">Envio.</param>
        /// <param name="url">URL.</param>
        /// <param name="certificado">Certificado.</param>
        /// <param name="resposta">Resposta.</param>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_memory2 BeltaroCancelarNfse " + VERSAO);

            //Recupera configurações do plugin
            string pUseTLS = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "UsaProtocoloTLS");
            string pCodigoMunicipioLocalPrestacao = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "CodigoMunicipioPrestador");

            // Acerta a politica de segurança do .NET, se necessário.
            if (pUseTLS.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            // Every call returns this same fixed E98 message saying that cancellation goes through
            // the city's review. The request fields only select which configuration is read.
            resposta = "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>Cancelamento no municipio de Curvelo - MG não é efetuado imediatamente.A NF só é cancelada após análise da prefeitura.Após a utilização deste serviço, a nota indicada para cancelamento ainda passará por um processo de aprovação por parte do fiscal da prefeitura, portanto, não há garantia de que esta requisição seja deferida</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";

        }

        /// <summary>
        /// Consultar uma NFS-e utilizando as opções nativas do SistemaVisual-Beltaro.
        /// </summary>
        /// <param name="envio">Envio.</param>
        /// <param name="url">URL.</param>
        /// <param name="certificado">Certificado.</param>
        /// <param name="resposta">Resposta.</param>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_memory2 BeltaroConsultarNfse " + VERSAO);

            //Recupera configurações do plugin
            string pUseTLS = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "UsaProtocoloTLS");
            // The settings are keyed by the provider's CPF/CNPJ from the range query.
            string pCodigoMunicipioLocalPrestacao = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "CodigoMunicipioPrestador");

            // Proxy WSDL
            loterpswsdl objProxy = new loterpswsdl();
            objProxy.Url = url;

            // Acerta a politica de segurança do .NET
            if (pUseTLS.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            // Envia para o munícipio
            string xmlTemp = objProxy.tm_lote_rps_serviceconsultarNFSE(envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal, pCodigoMunicipioLocalPrestacao, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, envio.Credenciais.Senha);
            // The call just made sends only the range's final number, with the municipality code,
            // CPF/CNPJ and password, so the reply built below describes a single NFS-e. The
            // initial number of the range is not sent.
            Log.WriteLine("RESPOSTA\r\n" + xmlTemp);

            try
            {
                // Same gate as the lot query. This response type carries no Situacao element in
                // any of its branches.
                if (!xmlTemp.ToLower().Contains("status"))
                {
                    resposta = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<ListaMensagemRetorno>" +
                               "<MensagemRetorno>" +
                               "<Codigo>E98</Codigo>" +
                               "<Mensagem>" + xmlTemp + "</Mensagem>" +
                               "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                               "</MensagemRetorno>" +
                               "</ListaMensagemRetorno>" +
                               "</ConsultarNfseFaixaResposta>";
                    return;
                }
                //Carrega Valida Retorno
                XmlDocument xmlCarregaArquivo = new XmlDocument();
                xmlCarregaArquivo.LoadXml(xmlTemp);

                //Busca nó da situação
                XmlNodeList nodeSituacao = xmlCarregaArquivo.GetElementsByTagName("status", "*");

                XmlNodeList nodeErro = xmlCarregaArquivo.GetElementsByTagName("erro", "*");

                //Nó com o valor 
                XmlNodeList nodeXML = xmlCarregaArquivo.GetElementsByTagName("xml");

                XmlDocument xmlRetornaArquivo = new XmlDocument();

                if (nodeErro.Count > 0 && nodeErro[0].HasChildNodes)
                {
                    resposta = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                     "<ListaMensagemRetorno>" +
                     "<MensagemRetorno>" +
                     "<Codigo>E98</Codigo>" +
                     "<Mensagem>" + nodeErro[0].InnerText + "</Mensagem>" +
                     "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                     "</MensagemRetorno>" +
                     "</ListaMensagemRetorno>" +
                     "</ConsultarNfseFaixaResposta>";
                    return;
                }

                if (nodeXML.Count > 0 && nodeXML[0].HasChildNodes)
                {
                    string strWebServiceXml = nodeXML[0].InnerText;

                    strWebServiceXml = FormataXml(strWebServiceXml);

                    xmlRetornaArquivo.LoadXml(strWebServiceXml);
                    Log.WriteLine("Conteudo tag xml formatado: \n\r" + xmlRetornaArquivo.OuterXml);

                    XmlNodeList nNumeroNfse = xmlRetornaArquivo.GetElementsByTagName("Numero", "*");
                    XmlNodeList nNumeroRps = xmlRetornaArquivo.GetElementsByTagName("NumeroRps", "*");
                    XmlNodeList nDataEmissao = xmlRetornaArquivo.GetElementsByTagName("DataEmissao", "*");
                    XmlNodeList nCodigoVerificacao = xmlRetornaArquivo.GetElementsByTagName("CodigoVerificacao", "*");

                    // Same extraction as the lot query: a date in any other layout throws, and the
                    // catch answers with E99.
                    string nnDataEmissao = FormatDateTime(nDataEmissao[0].InnerText, "dd/MM/yyyy HH:mm:ss");

                    // Differs from the lot query in four ways: slashes are removed from the NFS-e
                    // number, an empty RPS number becomes 0, the RPS Status is 1, and a single
                    // CompNfse is wrapped in ListaNfse. Example: a Numero of 15/7 is written as
                    // 157.
                    resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                           "<ListaNfse>" +
                           "<CompNfse>" +
                           "<Nfse>" +
                           "<InfNfse>" +
                           "<Numero>" + nNumeroNfse[0].InnerText.Replace("/", "") + "</Numero>" +
                           "<CodigoVerificacao>" + nCodigoVerificacao[0].InnerText + "</CodigoVerificacao>" +
                           "<DataEmissao>" + nnDataEmissao + "</DataEmissao>" +
                           "<DeclaracaoPrestacaoServico>" +
                           "<InfDeclaracaoPrestacaoServico>" +
                           "<Rps>" +
                           "<IdentificacaoRps>" +
                           "<Numero>" + (String.IsNullOrEmpty(nNumeroRps[0].InnerText) ? "0" : nNumeroRps[0].InnerText) + "</Numero>" +
                           "<Serie>1</Serie>" +
                           "<Tipo>1</Tipo>" +
                           "</IdentificacaoRps>" +
                           "<DataEmissao>" + nnDataEmissao + "</DataEmissao>" +
                           "<Status>1</Status>" +
                           "</Rps>" +
                           "<Competencia>" + nnDataEmissao + "</Competencia>" +
                           "</InfDeclaracaoPrestacaoServico>" +
                           "</DeclaracaoPrestacaoServico>" +
                           "</InfNfse>" +
                           "</Nfse>" +
                           "</CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";
                }


            }
            catch (Exception ex)
            {
                resposta = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                 "<ListaMensagemRetorno>" +
                 "<MensagemRetorno>" +
                 "<Codigo>E99</Codigo>" +
                 "<Mensagem>Erro de exceção no plugin_memory2" + ex.Message + "</Mensagem>" +
                 "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                 "</MensagemRetorno>" +
                 "</ListaMensagemRetorno>" +
                 "</ConsultarNfseFaixaResposta>";
            }
        }

        /// <summary>
        /// Consultar uma NFS-e por número de RPS utilizando as querystrings nativas do SistemaVisual-Beltaro.
        /// </summary>
        /// <param name="envio">Envio.</param>
        /// <param name="url">URL.</param>
        /// <param name="certificado">Certificado.</param>
        /// <param name="resposta">Resposta.</param>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_memory2 BeltaroConsultarNfseRps " + VERSAO);

            //Recupera configurações do plugin
            string pUseTLS = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "UsaProtocoloTLS");
            // The settings are keyed by the provider's CPF/CNPJ from the RPS query.
            string pCodigoMunicipioLocalPrestacao = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "CodigoMunicipioPrestador");

            // Proxy WSDL
            loterpswsdl objProxy = new loterpswsdl();
            objProxy.Url = url;

            // Acerta a politica de segurança do .NET
            if (pUseTLS.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            // Envia para o munícipio
            string xmlTemp = objProxy.tm_lote_rps_serviceconsultarRPS(envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero, pCodigoMunicipioLocalPrestacao, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, envio.Credenciais.Senha);
            // The call just made sends only the RPS number, without its series or type, plus the
            // municipality code, CPF/CNPJ and password.
            Log.WriteLine("RESPOSTA\r\n" + xmlTemp);

            //Recupera os dados do Protocolo
            try
            {
                // Same gate as the other queries: a reply without "status" is returned raw inside
                // an E98 message.
                if (!xmlTemp.ToLower().Contains("status"))
                {
                    resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<Situacao>1</Situacao>" +
                               "<ListaMensagemRetorno>" +
                               "<MensagemRetorno>" +
                               "<Codigo>E98</Codigo>" +
                               "<Mensagem>" + xmlTemp + "</Mensagem>" +
                               "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                               "</MensagemRetorno>" +
                               "</ListaMensagemRetorno>" +
                               "</ConsultarNfseRpsResposta>";
                    return;
                }
                //Carrega Valida Retorno
                XmlDocument xmlCarregaArquivo = new XmlDocument();
                xmlCarregaArquivo.LoadXml(xmlTemp);

                //Busca nó da situação
                XmlNodeList nodeSituacao = xmlCarregaArquivo.GetElementsByTagName("status", "*");

                XmlNodeList nodeErro = xmlCarregaArquivo.GetElementsByTagName("erro", "*");

                //Nó com o valor 
                XmlNodeList nodeXML = xmlCarregaArquivo.GetElementsByTagName("xml");

                XmlDocument xmlRetornaArquivo = new XmlDocument();

                if (nodeErro.Count > 0 && nodeErro[0].HasChildNodes)
                {
                    resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                     "<ListaMensagemRetorno>" +
                     "<MensagemRetorno>" +
                     "<Codigo>E98</Codigo>" +
                     "<Mensagem>" + nodeErro[0].InnerText + "</Mensagem>" +
                     "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                     "</MensagemRetorno>" +
                     "</ListaMensagemRetorno>" +
                     "</ConsultarNfseRpsResposta>";
                    return;
                }

                if (nodeXML.Count > 0 && nodeXML[0].HasChildNodes)
                {
                    string strWebServiceXml = nodeXML[0].InnerText;

                    strWebServiceXml = FormataXml(strWebServiceXml);

                    xmlRetornaArquivo.LoadXml(strWebServiceXml);
                    Log.WriteLine("Conteudo tag xml formatado: \n\r" + xmlRetornaArquivo.OuterXml);

                    XmlNodeList nNumeroNfse = xmlRetornaArquivo.GetElementsByTagName("Numero", "*");
                    XmlNodeList nNumeroRps = xmlRetornaArquivo.GetElementsByTagName("NumeroRps", "*");
                    XmlNodeList nDataEmissao = xmlRetornaArquivo.GetElementsByTagName("DataEmissao", "*");
                    XmlNodeList nCodigoVerificacao = xmlRetornaArquivo.GetElementsByTagName("CodigoVerificacao", "*");

                    string nnDataEmissao = FormatDateTime(nDataEmissao[0].InnerText, "dd/MM/yyyy HH:mm:ss");

                    // Places CompNfse directly under the response root, with no ListaNfse wrapper,
                    // and copies both numbers unchanged. As in the other queries, the series and
                    // type are fixed at 1.
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<CompNfse>" +
                               "<Nfse>" +
                               "<InfNfse>" +
                               "<Numero>" + nNumeroNfse[0].InnerText + "</Numero>" +
                               "<CodigoVerificacao>" + nCodigoVerificacao[0].InnerText + "</CodigoVerificacao>" +
                               "<DataEmissao>" + nnDataEmissao + "</DataEmissao>" +
                               "<DeclaracaoPrestacaoServico>" +
                               "<InfDeclaracaoPrestacaoServico>" +
                               "<Rps>" +
                               "<IdentificacaoRps>" +
                               "<Numero>" + nNumeroRps[0].InnerText + "</Numero>" +
                               "<Serie>1</Serie>" +
                               "<Tipo>1</Tipo>" +
                               "</IdentificacaoRps>" +
                               "<DataEmissao>" + nnDataEmissao + "</DataEmissao>" +
                               "<Status>1</Status>" +
                               "</Rps>" +
                               "<Competencia>" + nnDataEmissao + "</Competencia>" +
                               "</InfDeclaracaoPrestacaoServico>" +
                               "</DeclaracaoPrestacaoServico>" +
                               "</InfNfse>" +
                               "</Nfse>" +
                               "</CompNfse></ConsultarNfseRpsResposta>";
                }


            }
            catch (Exception ex)
            {
                resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                 "<Situacao>1</Situacao>" +
                 "<ListaMensagemRetorno>" +
                 "<MensagemRetorno>" +
                 "<Codigo>E99</Codigo>" +
                 "<Mensagem>Erro de exceção no plugin_memory2" + ex.Message + "</Mensagem>" +
                 "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                 "</MensagemRetorno>" +
                 "</ListaMensagemRetorno>" +
                 "</ConsultarNfseRpsResposta>";
            }
        }

        /// <summary>
        /// Builds the nfse_memory request one RPS at a time. It requires ListaRps to hold at least
        /// QuantidadeRps entries, each with Rps, Servico, Valores and Prestador set, and every Rps
        /// Id to be an integer string; otherwise it throws. The send method calls it outside its
        /// try, so such an exception reaches the caller.
        /// </summary>
        private nfse_memory.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {

            nfse_memory.EnviarLoteRpsEnvio dest = new nfse_memory.EnviarLoteRpsEnvio();

            #region LoteRps

            dest.LoteRps = new nfse_memory.EnviarLoteRpsEnvioLoteRps();
            // The lot is always written with schema version 1.
            dest.LoteRps.versao = 1;

            // Falls back to a fixed municipality code when the provider's address code is 0. The
            // resulting value is also the reference used below to choose each RPS's
            // NaturezaOperacao.
            dest.LoteRps.codMunicipio = orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio != 0 ? orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio  : 3120904;

            dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.Cnpj = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps.ToString();
            // QuantidadeRps, copied above as text, also sizes the destination array and bounds the
            // loop over the source list.
            dest.LoteRps.ListaRps = new EnviarLoteRpsEnvioLoteRpsRps[orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps];
            int icount = 0;
            while (icount < orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps)
            {
                dest.LoteRps.ListaRps[icount] = new EnviarLoteRpsEnvioLoteRpsRps();
                dest.LoteRps.ListaRps[icount].InfRps = new EnviarLoteRpsEnvioLoteRpsRpsInfRps();


                EnviarLoteRpsEnvioLoteRpsRpsInfRps RpsInfRps = dest.LoteRps.ListaRps[icount].InfRps;

                nfsetipos.tcInfRps OrigTcRps = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[icount].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico origDeclaracao = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[icount].InfDeclaracaoPrestacaoServico;

                RpsInfRps.Servico = new EnviarLoteRpsEnvioLoteRpsRpsInfRpsServico();
                EnviarLoteRpsEnvioLoteRpsRpsInfRpsServico ServicoInfRps = RpsInfRps.Servico;


                nfsetipos.tcDadosServico OrigTcServico = origDeclaracao.Servico;

                // Int32.Parse throws FormatException on an empty or non-numeric Id and
                // OverflowException beyond the int range.
                RpsInfRps.Id = Int32.Parse(OrigTcRps.Id);
                RpsInfRps.IdentificacaoRps = new EnviarLoteRpsEnvioLoteRpsRpsInfRpsIdentificacaoRps();
                RpsInfRps.IdentificacaoRps.Numero = OrigTcRps.IdentificacaoRps.Numero;
                RpsInfRps.IdentificacaoRps.Serie = OrigTcRps.IdentificacaoRps.Serie;
                RpsInfRps.IdentificacaoRps.Tipo = OrigTcRps.IdentificacaoRps.Tipo.ToString();
                RpsInfRps.DataEmissao = OrigTcRps.DataEmissao;

                // A service whose municipality code equals the lot's code gets Item1, and any
                // other service gets Item2. When the provider's address code is 0, services are
                // compared against the fixed fallback code instead.
                if (origDeclaracao.Servico.CodigoMunicipio == dest.LoteRps.codMunicipio)
                    RpsInfRps.NaturezaOperacao = EnviarLoteRpsEnvioLoteRpsRpsInfRpsNaturezaOperacao.Item1;
                else
                    RpsInfRps.NaturezaOperacao = EnviarLoteRpsEnvioLoteRpsRpsInfRpsNaturezaOperacao.Item2;


                // Only status 1 maps to Item1; every other value, including 0, maps to Item2.
                if (OrigTcRps.Status == 1)
                    RpsInfRps.Status = EnviarLoteRpsEnvioLoteRpsRpsInfRpsStatus.Item1;
                else
                    RpsInfRps.Status = EnviarLoteRpsEnvioLoteRpsRpsInfRpsStatus.Item2;

                ServicoInfRps.Valores = new EnviarLoteRpsEnvioLoteRpsRpsInfRpsServicoValores();
                EnviarLoteRpsEnvioLoteRpsRpsInfRpsServicoValores ValoresServico = ServicoInfRps.Valores;

                var origValores = OrigTcServico.Valores;


                // Each amount is formatted with two decimals in the current culture, any dot is
                // turned into a comma, and the result is parsed as pt-BR. This rounds to two
                // places and works whether the current culture writes a dot or a comma. Example:
                // 1234.567 gives "1234.57", then "1234,57", then 1234.57. The format has no group
                // separator, so thousands never add a stray dot.
                ValoresServico.ValorServicos = decimal.Parse((origValores.ValorServicos).ToString("########0.00").Replace(".", ","), CultureInfo.GetCultureInfo("pt-BR"));
                ValoresServico.ValorDeducoes = decimal.Parse((origValores.ValorDeducoes).ToString("########0.00").Replace(".", ","), CultureInfo.GetCultureInfo("pt-BR"));
                ValoresServico.ValorPis = decimal.Parse((origValores.ValorPis).ToString("########0.00").Replace(".", ","), CultureInfo.GetCultureInfo("pt-BR"));
                ValoresServico.ValorCofins = decimal.Parse((origValores.ValorCofins).ToString("########0.00").Replace(".", ","), CultureInfo.GetCultureInfo("pt-BR"));
                ValoresServico.ValorInss = decimal.Parse((origValores.ValorInss).ToString("########0.00").Replace(".", ","), CultureInfo.GetCultureInfo("pt-BR"));
                ValoresServico.ValorIr = decimal.Parse((origValores.ValorIr).ToString("########0.00").Replace(".", ","), CultureInfo.GetCultureInfo("pt-BR"));
                ValoresServico.ValorCsll = decimal.Parse((origValores.ValorCsll).ToString("########0.00").Replace(".", ","), CultureInfo.GetCultureInfo("pt-BR"));
                // IssRetido 1 maps to Item1; any other value maps to Item2.
                if (OrigTcServico.IssRetido == 1)
                    ServicoInfRps.Valores.IssRetido = nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsServicoValoresIssRetido.Item1;
                else
                    ServicoInfRps.Valores.IssRetido = nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsServicoValoresIssRetido.Item2;
                ValoresServico.ValorIss = decimal.Parse((origValores.ValorIss).ToString("########0.00").Replace(".", ","), CultureInfo.GetCultureInfo("pt-BR"));
                ValoresServico.OutrasRetencoes = decimal.Parse((origValores.OutrasRetencoes).ToString("########0.00").Replace(".", ","), CultureInfo.GetCultureInfo("pt-BR"));
                // Aliquota goes through the same round trip using #0.00, which also rounds to two
                // places and keeps at least one integer digit.
                ValoresServico.Aliquota = decimal.Parse((origValores.Aliquota).ToString("#0.00").Replace(".", ","), CultureInfo.GetCultureInfo("pt-BR"));
                ValoresServico.DescontoCondicionado = decimal.Parse((origValores.DescontoCondicionado).ToString("########0.00").Replace(".", ","), CultureInfo.GetCultureInfo("pt-BR"));
                ValoresServico.DescontoIncondicionado = decimal.Parse((origValores.DescontoIncondicionado).ToString("########0.00").Replace(".", ","), CultureInfo.GetCultureInfo("pt-BR"));


                ServicoInfRps.CodigoCnae = OrigTcServico.CodigoCnae.ToString();
                ServicoInfRps.CodigoTributacaoMunicipio = OrigTcServico.CodigoTributacaoMunicipio;
                ServicoInfRps.Discriminacao = OrigTcServico.Discriminacao;
                ServicoInfRps.CodigoMunicipio = OrigTcServico.CodigoMunicipio;


                RpsInfRps.Prestador = new EnviarLoteRpsEnvioLoteRpsRpsInfRpsPrestador();
                RpsInfRps.Prestador.Cnpj = origDeclaracao.Prestador.CpfCnpj.Item;
                RpsInfRps.Prestador.InscricaoMunicipal = origDeclaracao.Prestador.InscricaoMunicipal;


                // A Tomador object is always created, even when the source has none; in that case
                // it keeps all its fields unset.
                RpsInfRps.Tomador = new EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomador();

                EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomador destTomador = RpsInfRps.Tomador;
                nfsetipos.tcDadosTomador OrigTomador = origDeclaracao.Tomador;

                if (origDeclaracao.Tomador != null)
                {
                    destTomador.IdentificacaoTomador = new EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorIdentificacaoTomador();

                    // Requires IdentificacaoTomador to be non-null whenever Tomador is; only
                    // CpfCnpj is optional. The source's CPF or CNPJ value is copied into the Cnpj
                    // field whatever its length.
                    if (OrigTomador.IdentificacaoTomador.CpfCnpj != null)
                    {
                        destTomador.IdentificacaoTomador.CpfCnpj = new EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorIdentificacaoTomadorCpfCnpj();
                        destTomador.IdentificacaoTomador.CpfCnpj.Cnpj = OrigTomador.IdentificacaoTomador.CpfCnpj.Item;
                    }

                    destTomador.IdentificacaoTomador.InscricaoMunicipal = OrigTomador.IdentificacaoTomador.InscricaoMunicipal;
                    destTomador.RazaoSocial = OrigTomador.RazaoSocial;
                }

                if (origDeclaracao.Tomador != null && origDeclaracao.Tomador.Endereco != null)
                {
                    destTomador.Endereco = new EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEndereco();
                    destTomador.Endereco.Endereco = OrigTomador.Endereco.Endereco;
                    destTomador.Endereco.Numero = OrigTomador.Endereco.Numero;

                    // Complemento is stripped of accents and then of every character outside ASCII
                    // letters and digits, spaces included. Example: "Térreo, fundos" becomes
                    // "Terreofundos".
                    if (OrigTomador.Endereco.Complemento != null)
                    {
                        string newComplemento = RetiraAcentos(OrigTomador.Endereco.Complemento);
                        destTomador.Endereco.Complemento = TiraCaracterEspecial(newComplemento).Replace(" ", "");
                    }


                    destTomador.Endereco.Bairro = OrigTomador.Endereco.Bairro;
                    // The municipality code and its Specified flag are copied together. Uf is
                    // always marked as specified, so it is always serialized.
                    destTomador.Endereco.CodigoMunicipioSpecified = OrigTomador.Endereco.CodigoMunicipioSpecified;
                    destTomador.Endereco.CodigoMunicipio = OrigTomador.Endereco.CodigoMunicipio;
                    destTomador.Endereco.UfSpecified = true;
                    // ConverteUf throws on a null Uf and falls back to AC on an unrecognised
                    // value.
                    destTomador.Endereco.Uf = ConverteUf(OrigTomador.Endereco.Uf);
                    destTomador.Endereco.Cep = OrigTomador.Endereco.Cep;
                }

                if (origDeclaracao.Tomador != null && origDeclaracao.Tomador.Contato != null)
                {
                    destTomador.Email = OrigTomador.Contato.Email;
                    destTomador.Telefone = OrigTomador.Contato.Telefone;
                }

                if (origDeclaracao.Tomador != null)
                {
                    // When a Tomador exists, a missing or empty phone or e-mail becomes a single
                    // space, so XmlSerializer still writes both elements. This also covers a
                    // source that has no Contato.
                    if (String.IsNullOrEmpty(destTomador.Telefone))
                        destTomador.Telefone = " ";

                    if (String.IsNullOrEmpty(destTomador.Email))
                        destTomador.Email = " ";
                }

                // Não utilizado
                dest.LoteRps.ListaRps[icount].InfRps.IntermediarioServico = null;


                icount++;
            }
            #endregion

            return dest;
        }


        /// <summary>
        /// Turns escaped markup back into tags by replacing &amp;gt;, &amp;lt; and &amp;quot;;
        /// other entities such as &amp;amp; are left as they are. It then removes this exact
        /// ISO-8859-1 declaration and trims the result. A declaration written in any other way, for
        /// example with single quotes, is not removed.
        /// </summary>
        private string FormataXml(string strXml)
        {
            strXml = strXml.Replace("&gt;", ">").Replace("&lt;", "<").Replace("&quot;", "\"");

            return strXml.Replace("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>", "").Trim();
        }

        /// <summary>
        /// Reads text in exactly inputFormat and writes it as yyyy-MM-ddTHH:mm:ss with no time
        /// zone, using the invariant culture for both steps. For dd/MM/yyyy HH:mm:ss input, the
        /// date parts are reordered to year-month-day and a T is placed before the unchanged time.
        /// Any other layout, including a date without a time, makes ParseExact throw
        /// FormatException.
        /// </summary>
        public static string FormatDateTime(string originalString, string inputFormat)
        {
            DateTime dt = DateTime.ParseExact(originalString, inputFormat, CultureInfo.InvariantCulture);
            string result = dt.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

            return result;

        }

        /// <summary>
        /// Matches the enum by name after upper-casing, so "sp" and "SP" give the same value. A
        /// null uf throws NullReferenceException. Enum.TryParse also accepts numeric text. Anything
        /// it rejects is logged and replaced by AC.
        /// </summary>
        private EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF ConverteUf(string uf)
        {
            //Converte enum
            EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF ufEstado;
            if (Enum.TryParse(uf.ToUpper(), out ufEstado))
                return ufEstado;

            //Default
            Log.WriteLine("[ConverteUf]Retornado valor default " + EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.AC);
            return EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.AC;
        }

        private string RetiraAcentos(string texto)
        {
            // Decomposes to FormD so that each accented letter becomes a base letter plus
            // combining marks, deletes those marks, and recomposes. Example: "ação" becomes
            // "acao". Characters with no canonical decomposition, such as ß or º, are kept.
            var normalizedString = texto.Normalize(NormalizationForm.FormD);
            var regex = new Regex(@"[\p{IsCombiningDiacriticalMarks}]+");
            var ascii = regex.Replace(normalizedString, String.Empty)
                                        .Normalize(NormalizationForm.FormC);

            return ascii;
        }

        private string TiraCaracterEspecial(string valor)
        {
            StringBuilder sb = new StringBuilder();

            // Tests one character at a time and keeps only ASCII a-z, A-Z and 0-9, so spaces,
            // punctuation and any letter that is still accented are dropped. Example: "Bl. 2, ap
            // 31" becomes "Bl2ap31".
            foreach (char c in valor.ToCharArray())
            {
                if (Regex.IsMatch(c.ToString(), @"^[a-zA-Z0-9]+$"))
                    sb.Append(c);
            }

            return sb.ToString();
        }
    }
}
