// Stand-in da biblioteca nfsetipos do integrador SistemaVisual-Beltaro, que não está disponível:
// os envelopes que o integrador entrega às plugins e os tipos ABRASF, só com os membros que a plugin lê.
// Campos públicos com os nomes dos elementos ABRASF, para que o XmlSerializer leia um envelope de um XML.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    public class Credenciais
    {
        public string Usuario;
        public string Senha;
    }

    public class BeltaroEnviarLoteRpsEnvio
    {
        public Credenciais Credenciais;
        public tcEnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public ComplementoLote ComplementoLote;
    }

    /// <summary>
    /// Elemento EnviarLoteRpsEnvio da ABRASF (o nome EnviarLoteRpsEnvio é o do lote da Memory na plugin).
    /// </summary>
    public class tcEnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    /// <summary>
    /// Dados do prestador que o integrador junta ao lote.
    /// </summary>
    public class ComplementoLote
    {
        public tcDadosPrestador DadosPrestador;
    }

    public class tcDadosPrestador
    {
        public tcEndereco Endereco;
    }

    public class tcLoteRps
    {
        [XmlAttribute]
        public string Id;

        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int QuantidadeRps;

        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
    }

    public class tcInfRps
    {
        [XmlAttribute]
        public string Id;

        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
        public int Status;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public int Tipo;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public int IssRetido;
        public int CodigoCnae;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        public decimal ValorPis;
        public decimal ValorCofins;
        public decimal ValorInss;
        public decimal ValorIr;
        public decimal ValorCsll;
        public decimal OutrasRetencoes;
        public decimal ValorIss;
        public decimal Aliquota;
        public decimal DescontoIncondicionado;
        public decimal DescontoCondicionado;
    }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;

        [XmlIgnore]
        public bool CodigoMunicipioSpecified;

        public string Uf;
        public string Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    /// <summary>
    /// Cnpj ou Cpf: Item traz o que vier.
    /// </summary>
    public class tcCpfCnpj
    {
        [XmlElement("Cnpj")]
        [XmlElement("Cpf")]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;

        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        public Credenciais Credenciais;
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    public class BeltaroConsultarNfseEnvio
    {
        public Credenciais Credenciais;
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
    }

    public class ConsultarNfseFaixaEnvioFaixa
    {
        public string NumeroNfseFinal;
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        public Credenciais Credenciais;
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    public class BeltaroCancelarNfseEnvio
    {
        public CancelarNfseEnvio CancelarNfseEnvio;
    }

    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
    }

    public class tcIdentificacaoNfse
    {
        public tcCpfCnpj CpfCnpj;
    }
}
