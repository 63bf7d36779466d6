/*
 * Tests sending lots through the plugin. Each test checks both the reply and what the simulated
 * city service received, which Recebido returns as the RPS declarations in the order they were
 * sent. Tests vary the complementos string given to Cenario, made of key=value lines separated by
 * \n, and the template file, where gerar.xml together with utilizaGerarNFSe=sim selects the
 * GerarNfse mode.
 */
using System.Xml;
using Xunit;
using static tests.Cenario;

namespace tests
{
    public class EnvioTests
    {
        [Fact]
        public void EnviarLoteRpsAssinadoEmitePeloProtocolo()
        {
            Cenario cenario = new Cenario("utilizaGerarNFSe=nao");
            // With a certificate given and GerarNFSe off, the reply must carry a protocol, and the
            // declarations must arrive keeping their Id attributes in order.
            string resposta = cenario.Envia(Certificado());
            Assert.Contains("<Protocolo>0000000", resposta);
            XmlNodeList recebido = cenario.Recebido();
            Assert.Equal("declaracao1", ((XmlElement)recebido[0]).GetAttribute("Id"));
            Assert.Equal("declaracao2", ((XmlElement)recebido[1]).GetAttribute("Id"));
        }

        [Fact]
        public void EnviarLoteRpsNoModoGerarNfse()
        {
            Cenario cenario = new Cenario("utilizaGerarNFSe=sim", "gerar.xml");
            string resposta = cenario.Envia();
            Assert.Contains("<NumeroLote>1</NumeroLote>", resposta);
            Assert.Contains("<Protocolo>70.B.1</Protocolo>", resposta);
            Assert.Equal("Assessoria contábil de dezembro", Texto(cenario.Recebido()[0], "Discriminacao"));
        }

        [Fact]
        public void EnviarLoteRpsSincronoDevolveOLoteProcessado()
        {
            Cenario cenario = new Cenario("");
            string resposta = "";
            // The synchronous call must return the already processed lot, with Situacao 4 and note
            // 1.
            Plugin.BeltaroEnviarLoteRpsSincrono(cenario.Envio, Url, null, 2, 0, ref resposta);
            Assert.Contains("<Situacao>4</Situacao>", resposta);
            Assert.Contains("<Numero>1</Numero>", resposta);
        }

        /// <summary>
        /// Each row names a template, complementos, a field and the expected text of that field in
        /// the first received declaration, where null means the field must be absent. For example,
        /// layoutOurinhos=sim sends Serie "0" and omits CodigoTributacaoMunicipio and Aliquota;
        /// responsavelRetencao maps tomador to 1 and intermediario to 2 and is omitted when unset.
        /// </summary>
        [Theory]
        [InlineData("lote.xml", "Aliquota_zerada=sim", "Aliquota", "0.00")]
        [InlineData("gerar.xml", "utilizaGerarNFSe=sim\nAliquota_zerada=sim", "Aliquota", "0.00")]
        [InlineData("lote.xml", "layoutOurinhos=sim", "Serie", "0")]
        [InlineData("lote.xml", "layoutOurinhos=sim", "CodigoTributacaoMunicipio", null)]
        [InlineData("lote.xml", "layoutOurinhos=sim", "Aliquota", null)]
        [InlineData("lote.xml", "EnviaCodigoCnae=nao", "CodigoCnae", null)]
        [InlineData("lote.xml", "", "CodigoCnae", "6209100")]
        [InlineData("gerar.xml", "utilizaGerarNFSe=sim\nresponsavelRetencao=tomador", "ResponsavelRetencao", "1")]
        [InlineData("gerar.xml", "utilizaGerarNFSe=sim\nresponsavelRetencao=intermediario", "ResponsavelRetencao", "2")]
        [InlineData("gerar.xml", "utilizaGerarNFSe=sim", "ResponsavelRetencao", null)]
        [InlineData("lote.xml", "regimeEspecialTributacao=3", "RegimeEspecialTributacao", "3")]
        [InlineData("lote.xml", "", "RegimeEspecialTributacao", null)]
        public void ComplementosMudamOQueAPrefeituraRecebe(string arquivo, string complementos, string campo, string esperado)
        {
            Cenario cenario = new Cenario(complementos, arquivo);
            cenario.Envia();
            Assert.Equal(esperado, Texto(cenario.Recebido()[0], campo));
        }

        [Fact]
        public void TomadorNoPaisENoExteriorEItemSemPonto()
        {
            Cenario cenario = new Cenario("");
            cenario.Envia();
            XmlNodeList recebido = cenario.Recebido();
            Assert.Equal("SP", Texto(recebido[0], "Uf"));
            // The first declaration has a domestic tomador; index 1 reads the second
            // InscricaoMunicipal in it.
            Assert.Equal("777", Texto(recebido[0], "InscricaoMunicipal", 1));
            Assert.Equal("Pedido 501", Texto(recebido[0], "InformacoesComplementares"));
            // The second declaration has a foreign tomador: no Endereco, but a country code and a
            // free-text address, and its ItemListaServico must reach the city service as "01.07".
            Assert.Null(Texto(recebido[1], "Endereco"));
            Assert.Equal("2496", Texto(recebido[1], "CodigoPais", 1));
            Assert.Equal("Estados Unidos", Texto(recebido[1], "EnderecoCompletoExterior"));
            Assert.Equal("01.07", Texto(recebido[1], "ItemListaServico"));
        }

        [Theory]
        [InlineData("lote.xml", "", "E1")]
        [InlineData("gerar.xml", "utilizaGerarNFSe=sim", "E1")]
        public void RpsRecusadoVoltaComAsMensagensDaPrefeitura(string arquivo, string complementos, string codigo)
        {
            Cenario cenario = new Cenario(complementos, arquivo);
            // An empty Discriminacao on the first RPS must produce an EnviarLoteRpsResposta in
            // both modes, carrying the city's code and message, with Recebido empty.
            cenario.Envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = "";
            XmlDocument resposta = Xml(cenario.Envia());
            Assert.Equal("EnviarLoteRpsResposta", resposta.DocumentElement.LocalName);
            Assert.Equal(codigo, Texto(resposta, "Codigo"));
            Assert.Contains("Discriminacao não informada", Texto(resposta, "Mensagem"));
            Assert.Empty(cenario.Recebido());
        }
    }
}
