/*
 * Four SOAP RPC calls to one endpoint, which comes from the inherited Url property and must be set
 * before any call. Each method passes its four arguments, in order, to Invoke and returns the
 * single string the service sends back. The name given to Invoke must equal the C# method name, so
 * the framework can find that method's SoapRpcMethod attribute. That attribute supplies the
 * SOAPAction and the element names used in the message. Every call carries the same trailing
 * triple: municipality code, provider CNPJ and validator hash.
 */
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace proxy
{
    /// <summary>
    /// Cliente SOAP (rpc/encoded) do web service lote_rps_service.php da Memory / NFSe Brasil.
    /// </summary>
    [WebServiceBinding(Name = "loterpswsdlBinding", Namespace = "urn:loterpswsdl")]
    public class loterpswsdl : SoapHttpClientProtocol
    {
        /// <summary>
        /// Shared by the SOAPAction prefix and by the request and response namespaces of all four
        /// methods, so changing it changes every call.
        /// </summary>
        private const string NS = "urn:loterpswsdl";

        /// <summary>
        /// Wire names contain a dot, which a C# identifier cannot, so they are mapped here; the
        /// action becomes NS + "#" + element name, e.g.
        /// "urn:loterpswsdl#tm_lote_rps_service.importarLoteRPS".
        /// </summary>
        [SoapRpcMethod(NS + "#tm_lote_rps_service.importarLoteRPS", RequestNamespace = NS, ResponseNamespace = NS,
            RequestElementName = "tm_lote_rps_service.importarLoteRPS", ResponseElementName = "tm_lote_rps_service.importarLoteRPSResponse")]
        [return: SoapElement("return")]
        public string tm_lote_rps_serviceimportarLoteRPS(string xml, string codMunicipio, string cnpjPrestador, string hashValidador)
        {
            // Invoke returns the response parts as an array; index 0 is the part named "return",
            // and a SOAP fault surfaces as a SoapException instead of a value.
            return (string)Invoke("tm_lote_rps_serviceimportarLoteRPS", new object[] { xml, codMunicipio, cnpjPrestador, hashValidador })[0];
        }

        [SoapRpcMethod(NS + "#tm_lote_rps_service.consultarLoteRPS", RequestNamespace = NS, ResponseNamespace = NS,
            RequestElementName = "tm_lote_rps_service.consultarLoteRPS", ResponseElementName = "tm_lote_rps_service.consultarLoteRPSResponse")]
        [return: SoapElement("return")]
        public string tm_lote_rps_serviceconsultarLoteRPS(string protocolo, string codMunicipio, string cnpjPrestador, string hashValidador)
        {
            // Same pattern, with the lot protocol in place of the XML.
            return (string)Invoke("tm_lote_rps_serviceconsultarLoteRPS", new object[] { protocolo, codMunicipio, cnpjPrestador, hashValidador })[0];
        }

        [SoapRpcMethod(NS + "#tm_lote_rps_service.consultarNFSE", RequestNamespace = NS, ResponseNamespace = NS,
            RequestElementName = "tm_lote_rps_service.consultarNFSE", ResponseElementName = "tm_lote_rps_service.consultarNFSEResponse")]
        [return: SoapElement("return")]
        public string tm_lote_rps_serviceconsultarNFSE(string numeroNFSE, string codMunicipio, string cnpjPrestador, string hashValidador)
        {
            return (string)Invoke("tm_lote_rps_serviceconsultarNFSE", new object[] { numeroNFSE, codMunicipio, cnpjPrestador, hashValidador })[0];
        }

        [SoapRpcMethod(NS + "#tm_lote_rps_service.consultarRPS", RequestNamespace = NS, ResponseNamespace = NS,
            RequestElementName = "tm_lote_rps_service.consultarRPS", ResponseElementName = "tm_lote_rps_service.consultarRPSResponse")]
        [return: SoapElement("return")]
        public string tm_lote_rps_serviceconsultarRPS(string numeroRPS, string codMunicipio, string cnpjPrestador, string hashValidador)
        {
            return (string)Invoke("tm_lote_rps_serviceconsultarRPS", new object[] { numeroRPS, codMunicipio, cnpjPrestador, hashValidador })[0];
        }
    }
}
