// Stand-in for the SDK of the NFS-e integrator that loads this plug-in: the envelopes that the integrator reads with
// XmlSerializer from its ERP's XML and hands to the plug-in, with only the members that the plug-in reads.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    #region Envelopes

    public class BeltaroEnviarLoteRpsEnvio
    {
        public string Ambiente { get; set; }
        public tcCredenciais Credenciais { get; set; }
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio { get; set; }
        public tcComplementoLote ComplementoLote { get; set; }
        [XmlElement("ComplementoRps")]
        public tcComplementoRps[] ComplementoRps { get; set; }
        [XmlArrayItem("ComplementoServico")]
        public tcComplementoServico[] ComplementoServicos { get; set; }
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        public tcCredenciais Credenciais { get; set; }
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio { get; set; }
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        public tcCredenciais Credenciais { get; set; }
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio { get; set; }
    }

    public class BeltaroConsultarNfseEnvio
    {
    }

    public class BeltaroCancelarNfseEnvio
    {
        public tcCredenciais Credenciais { get; set; }
        public CancelarNfseEnvio CancelarNfseEnvio { get; set; }
    }

    #endregion

    #region ABRASF

    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps { get; set; }
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador { get; set; }
        public string Protocolo { get; set; }
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps { get; set; }
        public tcIdentificacaoPrestador Prestador { get; set; }
    }

    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido { get; set; }
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento { get; set; }
    }

    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse { get; set; }
        public string CodigoCancelamento { get; set; }
    }

    public class tcIdentificacaoNfse
    {
        public string Numero { get; set; }
        public tcCpfCnpj CpfCnpj { get; set; }
        public string InscricaoMunicipal { get; set; }
        public int CodigoMunicipio { get; set; }
    }

    public class tcLoteRps
    {
        public tcCpfCnpj CpfCnpj { get; set; }
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps { get; set; }
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico { get; set; }
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps { get; set; }
        public tcDadosServico Servico { get; set; }
        public tcDadosTomador Tomador { get; set; }
        public int OptanteSimplesNacional { get; set; }
        public tcIBSCBS IBSCBS { get; set; }
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps { get; set; }
        public DateTime DataEmissao { get; set; }
    }

    public class tcIdentificacaoRps
    {
        public string Numero { get; set; }
        public string Serie { get; set; }
        public sbyte Tipo { get; set; }
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores { get; set; }
        public int IssRetido { get; set; }
        public string ItemListaServico { get; set; }
        public string CodigoNbs { get; set; }
        public string Discriminacao { get; set; }
        public int CodigoMunicipio { get; set; }
        public string tpRetPisCofins { get; set; }
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos { get; set; }
        public decimal DescontoIncondicionado { get; set; }
        public decimal DescontoCondicionado { get; set; }
        public decimal BasePis { get; set; }
        public decimal ValorPis { get; set; }
        public decimal ValorCofins { get; set; }
        public decimal ValorCsll { get; set; }
        public decimal ValorIss { get; set; }
        public decimal Aliquota { get; set; }
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador { get; set; }
        public string RazaoSocial { get; set; }
        public tcEndereco Endereco { get; set; }
        public tcContato Contato { get; set; }
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj { get; set; }
        public string InscricaoMunicipal { get; set; }
    }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj { get; set; }
    }

    public class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item { get; set; }
        [XmlIgnore]
        public ItemChoiceType ItemElementName { get; set; }
    }

    public enum ItemChoiceType
    {
        Cnpj,
        Cpf
    }

    public class tcEndereco
    {
        public string Endereco { get; set; }
        public string Numero { get; set; }
        public string Complemento { get; set; }
        public string Bairro { get; set; }
        public int CodigoMunicipio { get; set; }
        public string Uf { get; set; }
        public string Cep { get; set; }
    }

    public class tcContato
    {
        public string Telefone { get; set; }
        public string Email { get; set; }
    }

    public class tcIBSCBS
    {
        public tcValoresIBSCBS valores { get; set; }
    }

    public class tcValoresIBSCBS
    {
        public tcTribIBSCBS trib { get; set; }
    }

    public class tcTribIBSCBS
    {
        public tcGIBSCBS gIBSCBS { get; set; }
    }

    public class tcGIBSCBS
    {
        public string cClassTrib { get; set; }
    }

    #endregion

    #region Complementos do integrador

    public class tcCredenciais
    {
        public string Usuario { get; set; }
        public string Senha { get; set; }
    }

    public class tcComplementoLote
    {
        public tcDadosPrestador DadosPrestador { get; set; }
        public string NomeMunicipioPrestador { get; set; }
    }

    public class tcDadosPrestador
    {
        public tcEndereco Endereco { get; set; }
    }

    public class tcComplementoRps
    {
        public tcIdentificacaoRps IdentificacaoRps { get; set; }
        public string InscricaoEstadualTomador { get; set; }
        public string NomeMunicipioTomador { get; set; }
        public string CodigoNBS { get; set; }
    }

    public class tcComplementoServico
    {
        public tcServicoComplemento Servico { get; set; }
    }

    public class tcServicoComplemento
    {
        public tcValoresComplemento Valores { get; set; }
    }

    public class tcValoresComplemento
    {
        public string CSTPisCofins { get; set; }
        public decimal AliquotaPis { get; set; }
        public decimal AliquotaCofins { get; set; }
        public decimal ValorIr { get; set; }
        public decimal ValorInss { get; set; }
    }

    #endregion
}
