// Substituto dos tipos ABRASF 2.0x do integrador (nfsetipos), so com os membros que o plug-in usa.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class BeltaroEnviarLoteRpsEnvio
    {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;

        public ComplementoLote ComplementoLote;

        [XmlElement("ComplementoRps")]
        public ComplementoRps[] ComplementoRps;

        [XmlElement("ComplementoServicos")]
        public ComplementoServicos[] ComplementoServicos;

        public Credenciais Credenciais;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class BeltaroConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;

        public Credenciais Credenciais;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class BeltaroCancelarNfseEnvio
    {
        public CancelarNfseEnvio CancelarNfseEnvio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class BeltaroConsultarNfseEnvio
    {
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class ComplementoLote
    {
        public tcDadosPrestador DadosPrestador;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcDadosPrestador
    {
        public tcIdentificacaoPrestador IdentificacaoPrestador;

        public tcEndereco Endereco;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class ComplementoRps
    {
        public tcIdentificacaoRps IdentificacaoRps;

        public string Observacao;

        public string NomePais;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class ComplementoServicos
    {
        public tcDadosServico Servico;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class Credenciais
    {
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcLoteRps
    {
        public string NumeroLote;

        public tcCpfCnpj CpfCnpj;

        public string InscricaoMunicipal;

        public int QuantidadeRps;

        [XmlArrayItem("Rps", IsNullable = false)]
        public tcDeclaracaoPrestacaoServico[] ListaRps;

        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;

        [XmlElement(DataType = "date")]
        public DateTime Competencia;

        public tcDadosServico Servico;

        public tcIdentificacaoPrestador Prestador;

        public tcDadosTomador Tomador;

        public tcDadosIntermediario Intermediario;

        /// <summary>
        /// tcDadosConstrucaoCivil has no members in this stub, so anything the lot carries inside
        /// ConstrucaoCivil is dropped when it is read. The ABRASF schema gives this element
        /// children such as CodigoObra and Art.
        /// </summary>
        public tcDadosConstrucaoCivil ConstrucaoCivil;

        public sbyte RegimeEspecialTributacao;

        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;

        public sbyte OptanteSimplesNacional;

        public sbyte IncentivoFiscal;

        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;

        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;

        public sbyte Status;

        public tcIdentificacaoRps RpsSubstituido;

        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcIdentificacaoRps
    {
        public string Numero;

        public string Serie;

        public sbyte Tipo;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;

        public sbyte IssRetido;

        public sbyte ResponsavelRetencao;

        [XmlIgnore]
        public bool ResponsavelRetencaoSpecified;

        public string ItemListaServico;

        public int CodigoCnae;

        [XmlIgnore]
        public bool CodigoCnaeSpecified;

        public string CodigoTributacaoMunicipio;

        public string Discriminacao;

        public int CodigoMunicipio;

        public string CodigoPais;

        public sbyte ExigibilidadeISS;

        public int MunicipioIncidencia;

        [XmlIgnore]
        public bool MunicipioIncidenciaSpecified;

        public string NumeroProcesso;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;

        public decimal ValorDeducoes;

        [XmlIgnore]
        public bool ValorDeducoesSpecified;

        public decimal ValorPis;

        [XmlIgnore]
        public bool ValorPisSpecified;

        public decimal ValorCofins;

        [XmlIgnore]
        public bool ValorCofinsSpecified;

        public decimal ValorInss;

        [XmlIgnore]
        public bool ValorInssSpecified;

        public decimal ValorIr;

        [XmlIgnore]
        public bool ValorIrSpecified;

        public decimal ValorCsll;

        [XmlIgnore]
        public bool ValorCsllSpecified;

        public decimal OutrasRetencoes;

        [XmlIgnore]
        public bool OutrasRetencoesSpecified;

        public decimal ValorIss;

        [XmlIgnore]
        public bool ValorIssSpecified;

        public decimal Aliquota;

        [XmlIgnore]
        public bool AliquotaSpecified;

        public decimal DescontoIncondicionado;

        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;

        public decimal DescontoCondicionado;

        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;

        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;

        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcIdentificacaoIntermediario
    {
        public tcCpfCnpj CpfCnpj;

        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;

        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd", IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;

        public string RazaoSocial;

        public tcEndereco Endereco;

        public tcContato Contato;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcEndereco
    {
        public string Endereco;

        public string Numero;

        public string Complemento;

        public string Bairro;

        public int CodigoMunicipio;

        [XmlIgnore]
        public bool CodigoMunicipioSpecified;

        public string Uf;

        public int CodigoPais;

        [XmlIgnore]
        public bool CodigoPaisSpecified;

        public string Cep;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcContato
    {
        public string Telefone;

        public string Email;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcDadosIntermediario
    {
        public tcIdentificacaoIntermediario IdentificacaoIntermediario;

        public string RazaoSocial;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcDadosConstrucaoCivil
    {
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;

        public string Protocolo;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;

        public tcIdentificacaoPrestador Prestador;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;

        public ConsultarNfseFaixaEnvioFaixa Faixa;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class ConsultarNfseFaixaEnvioFaixa
    {
        public string NumeroNfseInicial;

        public string NumeroNfseFinal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;

        public sbyte CodigoCancelamento;

        [XmlIgnore]
        public bool CodigoCancelamentoSpecified;

        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcIdentificacaoNfse
    {
        public string Numero;

        public tcCpfCnpj CpfCnpj;

        public string InscricaoMunicipal;

        public int CodigoMunicipio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class EnviarLoteRpsResposta
    {
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("NumeroLote", typeof(string))]
        [XmlElement("Protocolo", typeof(string))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;

        [XmlElement("ItemsElementName")]
        [XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd", IncludeInSchema = false)]
    public enum ItemsChoiceType3
    {
        DataRecebimento,
        ListaMensagemRetorno,
        NumeroLote,
        Protocolo
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class ListaMensagemRetorno
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcMensagemRetorno
    {
        public string Codigo;

        public string Mensagem;

        public string Correcao;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class ConsultarLoteRpsResposta
    {
        public sbyte Situacao;

        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class ConsultarLoteRpsRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class ConsultarNfseFaixaResposta
    {
        [XmlElement("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class ConsultarNfseFaixaRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class ConsultarNfseRpsResposta
    {
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class CancelarNfseResposta
    {
        [XmlElement("RetCancelamento", typeof(RetCancelamento))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class RetCancelamento
    {
        [XmlElement("NfseCancelamento")]
        public tcCancelamentoNfse[] NfseCancelamento;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao;

        [XmlAttribute]
        public string versao;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;

        public DateTime DataHora;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcCompNfse
    {
        /// <summary>
        /// Only Nfse is read here. In the ABRASF schema, CompNfse can also carry NfseCancelamento
        /// and NfseSubstituicao, which this stub ignores when deserializing.
        /// </summary>
        public tcNfse Nfse;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcNfse
    {
        public tcInfNfse InfNfse;

        [XmlAttribute]
        public string versao;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcInfNfse
    {
        public string Numero;

        public string CodigoVerificacao;

        public DateTime DataEmissao;

        public string NfseSubstituida;

        public string OutrasInformacoes;

        public tcValoresNfse ValoresNfse;

        public decimal ValorCredito;

        [XmlIgnore]
        public bool ValorCreditoSpecified;

        public tcEndereco EnderecoPrestadorServico;

        public tcIdentificacaoOrgaoGerador OrgaoGerador;

        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;

        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcValoresNfse
    {
        public decimal BaseCalculo;

        [XmlIgnore]
        public bool BaseCalculoSpecified;

        public decimal Aliquota;

        [XmlIgnore]
        public bool AliquotaSpecified;

        public decimal ValorIss;

        [XmlIgnore]
        public bool ValorIssSpecified;

        public decimal ValorLiquidoNfse;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;

        public string Uf;
    }
}
