/*
 * Object model that XmlSerializer maps to the lot XML: a lot with its number, provider and count
 * holds a list of RPS, each wrapping one InfRps with identification, date, nature, status, service
 * values, provider, taker and intermediary. Element names come from field names and follow field
 * order. Fields marked XmlAttribute become attributes. Enums travel as the XmlEnum text, and the
 * paired Specified flags decide whether optional value-type fields are written.
 */
using System;
using System.Xml.Serialization;

namespace nfse_memory
{
    /// <summary>
    /// Lote de RPS no formato do web service Memory / NFSe Brasil (nfse_memory.xsd).
    /// </summary>
    public class EnviarLoteRpsEnvio
    {
        /// <summary>
        /// With no XmlRoot, the root element is named after the class, EnviarLoteRpsEnvio.
        /// </summary>
        public EnviarLoteRpsEnvioLoteRps LoteRps;
    }

    public class EnviarLoteRpsEnvioLoteRps
    {
        public string NumeroLote;
        public string Cnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// Kept as a separate string; nothing here ties it to the length of ListaRps, so the two
        /// must be filled consistently.
        /// </summary>
        public string QuantidadeRps;

        /// <summary>
        /// Written as a ListaRps wrapper with one Rps child per entry; a null array omits the
        /// wrapper.
        /// </summary>
        [XmlArrayItem("Rps")]
        public EnviarLoteRpsEnvioLoteRpsRps[] ListaRps;

        /// <summary>
        /// Value-type attributes are always written, as "0" when never set.
        /// </summary>
        [XmlAttribute]
        public int codMunicipio;

        [XmlAttribute]
        public int versao;

        /// <summary>
        /// A null string omits the attribute.
        /// </summary>
        [XmlAttribute]
        public string Id;
    }

    public class EnviarLoteRpsEnvioLoteRpsRps
    {
        public EnviarLoteRpsEnvioLoteRpsRpsInfRps InfRps;
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRps
    {
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// Written in xs:dateTime form regardless of thread culture; the zone offset depends on the
        /// value's DateTimeKind.
        /// </summary>
        public DateTime DataEmissao;
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsNaturezaOperacao NaturezaOperacao;
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsStatus Status;
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsServico Servico;
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsPrestador Prestador;
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomador Tomador;
        /// <summary>
        /// A null reference omits the element; setting an instance writes an empty element.
        /// </summary>
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsIntermediarioServico IntermediarioServico;

        [XmlAttribute]
        public int Id;
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public string Tipo;
    }

    public enum EnviarLoteRpsEnvioLoteRpsRpsInfRpsNaturezaOperacao
    {
        /// <summary>
        /// Item1 travels as "1" and Item2 as "2"; reading any other text throws.
        /// </summary>
        [XmlEnum("1")]
        Item1,
        [XmlEnum("2")]
        Item2,
    }

    public enum EnviarLoteRpsEnvioLoteRpsRpsInfRpsStatus
    {
        [XmlEnum("1")]
        Item1,
        [XmlEnum("2")]
        Item2,
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsServico
    {
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsServicoValores Valores;
        public string CodigoTributacaoMunicipio;
        public string CodigoCnae;
        public string Discriminacao;
        /// <summary>
        /// Always written, as 0 when unset, unlike the taker address code, which has a Specified
        /// flag.
        /// </summary>
        public int CodigoMunicipio;
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsServicoValores
    {
        /// <summary>
        /// Decimals use invariant formatting, so 1234.5 is written "1234.5" even under pt-BR
        /// culture.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        public decimal ValorPis;
        public decimal ValorCofins;
        public decimal ValorInss;
        public decimal ValorIr;
        public decimal ValorCsll;
        /// <summary>
        /// An unset value defaults to Item1, the member with value 0, so "1" is written.
        /// </summary>
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsServicoValoresIssRetido IssRetido;
        public decimal ValorIss;
        public decimal OutrasRetencoes;
        public decimal Aliquota;
        public decimal DescontoIncondicionado;
        public decimal DescontoCondicionado;
    }

    public enum EnviarLoteRpsEnvioLoteRpsRpsInfRpsServicoValoresIssRetido
    {
        [XmlEnum("1")]
        Item1,
        [XmlEnum("2")]
        Item2,
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomador
    {
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEndereco Endereco;
        public string Email;
        public string Telefone;
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorIdentificacaoTomador
    {
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorIdentificacaoTomadorCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorIdentificacaoTomadorCpfCnpj
    {
        /// <summary>
        /// The only choice offered; a null value omits the element.
        /// </summary>
        public string Cnpj;
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;

        /// <summary>
        /// Must be true for CodigoMunicipio to be written; when reading, the serializer sets it to
        /// true only when the element is present.
        /// </summary>
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;

        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF Uf;

        /// <summary>
        /// Without this flag, an unset Uf would be written as AC, the enum default.
        /// </summary>
        [XmlIgnore]
        public bool UfSpecified;

        public string Cep;
    }

    /// <summary>
    /// Unidades da federação aceitas pelo web service.
    /// </summary>
    public enum EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF
    {
        /// <summary>
        /// Each member is written as its own name, e.g. SP as "SP"; text matching no member makes
        /// reading throw.
        /// </summary>
        AC, AL, AP, AM, BA, CE, DF, ES, GO, MA, MT, MS, MG, PA, PB, PR, PE, PI, RJ, RN, RS, RO, RR, SC, SP, SE, TO,
    }

    /// <summary>
    /// Intermediário do serviço: não utilizado pela plugin (sempre nulo).
    /// </summary>
    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsIntermediarioServico
    {
    }
}
