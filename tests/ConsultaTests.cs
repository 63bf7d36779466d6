/*
 * Tests the plugin's query and cancel operations end to end against a simulated city service. Most
 * tests build a Cenario and call Envia first so the city side holds notes. They then load a
 * request template with Le, change one field, and call a Plugin method with Url and a ref string
 * that receives the reply. Replies are parsed with Xml and read with Texto. The last test bypasses
 * the Plugin entry points: it sends hand-built requests to Prefeitura() and passes the raw replies
 * to the plugin's conversion methods, checking the mapping field by field.
 */
using System;
using System.Xml;
using nfsetipos;
using Xunit;
using static tests.Cenario;

namespace tests
{
    public class ConsultaTests
    {
        /// <summary>
        /// Default namespace added to the root tag of the hand-built requests in the last test, so
        /// they carry the same namespace as the schema the city service reads.
        /// </summary>
        private const string NS = " xmlns=\"http://www.abrasf.org.br/nfse.xsd\"";

        /// <summary>
        /// Loads the lot query template, replaces only its protocol and returns the plugin's reply
        /// parsed; the reply comes back through the ref string, which starts empty.
        /// </summary>
        private static XmlDocument ConsultaLote(Cenario cenario, string protocolo)
        {
            BeltaroConsultarLoteRpsEnvio consulta = cenario.Le<BeltaroConsultarLoteRpsEnvio>("consultar_lote.xml");
            consulta.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            string resposta = "";
            // The third argument is null in every call in these tests; resposta is overwritten
            // with the reply XML.
            Plugin.BeltaroConsultarLoteRps(consulta, Url, null, ref resposta);
            return Xml(resposta);
        }

        [Fact]
        public void ConsultarLoteRpsDevolveANfseDoLote()
        {
            Cenario cenario = new Cenario("");
            // The protocol is read from the reply to Envia, so the query targets the lot just
            // sent; a processed lot is expected to report Situacao 4 with note 1 in series A.
            XmlDocument resposta = ConsultaLote(cenario, Texto(Xml(cenario.Envia()), "Protocolo"));
            Assert.Equal("4", Texto(resposta, "Situacao"));
            Assert.Equal("1", Texto(resposta, "Numero"));
            Assert.Equal("A", Texto(resposta, "Serie"));
        }

        [Fact]
        public void ConsultarLoteRpsDeProtocoloDesconhecidoDevolveAsMensagensDaPrefeitura()
        {
            // No lot was ever sent with this protocol, so the reply must be Situacao 3 carrying
            // the city service's own error code and text.
            XmlDocument resposta = ConsultaLote(new Cenario("SerieRPS=A"), "9999999999");
            Assert.Equal("3", Texto(resposta, "Situacao"));
            Assert.Equal("E5", Texto(resposta, "Codigo"));
            Assert.Equal("Lote não encontrado para o prestador.", Texto(resposta, "Mensagem"));
        }

        /// <summary>
        /// Cases: default complementos with RPS 2 expects the note number in the integrator's form,
        /// the current year followed by eleven digits ending in 2; NumeroNotaPrefeitura=sim keeps
        /// the bare city number "2"; RPS 9 was never sent and must yield E6.
        /// </summary>
        [Theory]
        [InlineData("", "2", true)]
        [InlineData("NumeroNotaPrefeitura=sim", "2", false)]
        [InlineData("", "9", false)]
        public void ConsultarNfseRpsMontaACompNfse(string complementos, string rps, bool formaDoIntegrador)
        {
            Cenario cenario = new Cenario(complementos);
            cenario.Envia();
            // Envia above must run first so the queried RPS exists on the city side.
            BeltaroConsultarNfseRpsEnvio consulta = cenario.Le<BeltaroConsultarNfseRpsEnvio>("consultar_rps.xml");
            consulta.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = rps;
            string resposta = "";
            Plugin.BeltaroConsultarNfseRps(consulta, Url, null, ref resposta);
            XmlDocument doc = Xml(resposta);
            // The not-found reply holds only a message, so the note checks below are skipped.
            if (rps == "9")
            {
                Assert.Equal("E6", Texto(doc, "Codigo"));
                Assert.Equal("RPS não encontrado.", Texto(doc, "Mensagem"));
                return;
            }
            Assert.Equal(formaDoIntegrador ? DateTime.Now.Year + "00000000002" : "2", Texto(doc, "Numero"));
            // The second Numero in document order must stay "2" in both forms, unlike the first.
            Assert.Equal("2", Texto(doc, "Numero", 1));
            // Only the length is checked because the verification code's value varies between
            // runs.
            Assert.Equal(8, Texto(doc, "CodigoVerificacao").Length);
            Assert.Equal("2026-12-14T00:00:00", Texto(doc, "Competencia"));
        }

        /// <summary>
        /// Cases: range 1 to 2 returns note 1 first; a range starting at zero still returns note 1;
        /// range 5 to 9 contains no sent note and must give no Numero and error E7.
        /// </summary>
        [Theory]
        [InlineData("202600000000001", "202600000000002", "1")]
        [InlineData("202600000000000", "202600000000002", "1")]
        [InlineData("202600000000005", "202600000000009", null)]
        public void ConsultarNfsePorFaixaDeNumeros(string inicial, string final, string numero)
        {
            Cenario cenario = new Cenario("");
            cenario.Envia();
            BeltaroConsultarNfseEnvio consulta = cenario.Le<BeltaroConsultarNfseEnvio>("consultar_nfse.xml");
            consulta.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = inicial;
            consulta.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal = final;
            string resposta = "";
            Plugin.BeltaroConsultarNfse(consulta, Url, null, ref resposta);
            XmlDocument doc = Xml(resposta);
            // A null from Texto means the element is absent, which is what the empty range asserts
            // for Numero and the found ranges assert for Codigo.
            Assert.Equal(numero == null ? null : DateTime.Now.Year + "0000000000" + numero, Texto(doc, "Numero"));
            Assert.Equal(numero == null ? "E7" : null, Texto(doc, "Codigo"));
        }

        [Fact]
        public void CancelarNfseConfirmaEUmSegundoPedidoERecusado()
        {
            Cenario cenario = new Cenario("");
            cenario.Envia();
            BeltaroCancelarNfseEnvio pedido = cenario.Le<BeltaroCancelarNfseEnvio>("cancelar.xml");
            string resposta = "";
            Plugin.BeltaroCancelarNfse(pedido, Url, null, ref resposta);
            XmlDocument doc = Xml(resposta);
            // The first cancel must confirm the note in its padded eleven-digit form with cancel
            // code 1 and a timestamp of today.
            Assert.Equal("00000000001", Texto(doc, "Numero"));
            Assert.Equal("1", Texto(doc, "CodigoCancelamento"));
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), Texto(doc, "DataHora"));
            // The same request sent again for the already cancelled note must be refused with E9.
            Plugin.BeltaroCancelarNfse(pedido, Url, null, ref resposta);
            Assert.Equal("E9", Texto(Xml(resposta), "Codigo"));
        }

        [Fact]
        public void CertificadoDeComunicacaoQueNaoCarregaNaoChamaAPrefeitura()
        {
            // The certificate file does not exist, so all four operations called below must report
            // the certificate load error.
            Cenario cenario = new Cenario("CERTIFICADO=naoexiste\nSENHA=1234");
            string https = Url.Replace("http:", "https:");
            string lote = "", cancelamento = "", faixa = "", rps = "";
            Plugin.BeltaroEnviarLoteRps(cenario.Envio, https, null, ref lote);
            Plugin.BeltaroCancelarNfse(cenario.Le<BeltaroCancelarNfseEnvio>("cancelar.xml"), https, null, ref cancelamento);
            Plugin.BeltaroConsultarNfse(cenario.Le<BeltaroConsultarNfseEnvio>("consultar_nfse.xml"), https, null, ref faixa);
            Plugin.BeltaroConsultarNfseRps(cenario.Le<BeltaroConsultarNfseRpsEnvio>("consultar_rps.xml"), https, null, ref rps);
            Assert.Equal("3", Texto(Xml(lote), "Situacao"));
            // Even on this error, each reply must use its own operation's response root element.
            Assert.Equal("CancelarNfseResposta", Xml(cancelamento).DocumentElement.LocalName);
            Assert.Equal("ConsultarNfsePorFaixaResposta", Xml(faixa).DocumentElement.LocalName);
            Assert.Equal("ConsultarNfseRpsResposta", Xml(rps).DocumentElement.LocalName);
            foreach (string resposta in new[] { lote, cancelamento, faixa, rps })
                Assert.Contains("Erro ao carregar o certificado para comunicação com a prefeitura", resposta);
            // An empty Recebido shows that none of the four calls reached the city service.
            Assert.Empty(cenario.Recebido());
        }

        [Fact]
        public void ConversoesLeemAsRespostasReaisDaPrefeitura()
        {
            Cenario cenario = new Cenario("");
            string protocolo = Texto(Xml(cenario.Envia()), "Protocolo");
            // The plugin class is instantiated directly to reach its Converte methods, which take
            // the deserialized reply plus the raw string, and for two of them the provider CNPJ.
            plugins.plugin_smarapd2 plugin = new plugins.plugin_smarapd2();

            // Query built by hand from the namespaced root, the Prestador block from Cenario, and
            // the protocol of the lot sent above.
            string lote = Prefeitura().ConsultarLoteRps("", "<ConsultarLoteRpsEnvio" + NS + ">" + cenario.Prestador() + "<Protocolo>" + protocolo + "</Protocolo></ConsultarLoteRpsEnvio>");
            // De deserializes the raw reply into the city-side type; the converter maps it into
            // the common nfsetipos types.
            ConsultarLoteRpsResposta respostaLote = plugin.ConverteConsultarLoteRpsResposta(De<nfse_smarapd.ConsultarLoteRpsResposta>(lote), lote);
            Assert.Equal(4, respostaLote.Situacao);
            tcInfNfse nfse = ((ConsultarLoteRpsRespostaListaNfse)respostaLote.Item).CompNfse[0].Nfse.InfNfse;
            tcInfDeclaracaoPrestacaoServico declaracao = nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            Assert.Equal("1", nfse.Numero);
            Assert.Equal(8, nfse.CodigoVerificacao.Length);
            Assert.Equal(DateTime.Today, nfse.DataEmissao.Date);
            Assert.Equal("1", declaracao.Rps.IdentificacaoRps.Numero);
            Assert.Equal("A", declaracao.Rps.IdentificacaoRps.Serie);
            Assert.Equal(new DateTime(2026, 12, 14), declaracao.Rps.DataEmissao);
            Assert.Equal(1000m, declaracao.Servico.Valores.ValorServicos);
            Assert.Equal(993.50m, nfse.ValoresNfse.ValorLiquidoNfse);
            Assert.Equal("12345678909", declaracao.Tomador.IdentificacaoTomador.CpfCnpj.Item);
            // CpfCnpj is a choice element: Item holds the digits and ItemElementName records which
            // element they came from, here an eleven-digit CPF.
            Assert.Equal(ItemChoiceType.Cpf, declaracao.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName);
            Assert.Equal("Maria da Silva", declaracao.Tomador.RazaoSocial);
            Assert.Equal("SP", declaracao.Tomador.Endereco.Uf);
            Assert.Equal("maria@example.com", declaracao.Tomador.Contato.Email);

            string rps = Prefeitura().ConsultarNfsePorRps("", "<ConsultarNfseRpsEnvio" + NS + "><IdentificacaoRps><Numero>2</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>" + cenario.Prestador() + "</ConsultarNfseRpsEnvio>");
            // For the RPS query the converter puts the CompNfse itself in Item, while the lot and
            // range replies wrap notes in a list.
            tcInfNfse nfseRps = ((tcCompNfse)plugin.ConverteConsultarNfseRpsResposta(De<nfse_smarapd.ConsultarNfseRpsResposta>(rps), rps, cenario.Cnpj).Item).Nfse.InfNfse;
            Assert.Equal("2", nfseRps.Numero);
            Assert.Equal("2", nfseRps.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
            Assert.Equal(2500m, nfseRps.ValoresNfse.ValorLiquidoNfse);

            string faixa = Prefeitura().ConsultarNfsePorFaixa("", cenario.Faixa());
            ConsultarNfseFaixaResposta respostaFaixa = plugin.ConverteConsultarNfseResposta(De<nfse_smarapd.ConsultarNfseFaixaResposta>(faixa), faixa, cenario.Cnpj);
            Assert.Equal("1", ((ConsultarNfseFaixaRespostaListaNfse)respostaFaixa.Item).CompNfse[0].Nfse.InfNfse.Numero);

            // Cancel request for note 1 with code 2; the confirmation must echo back the number,
            // the CNPJ and code 2.
            string cancelamento = Prefeitura().CancelarNfse("", "<CancelarNfseEnvio" + NS + "><Pedido><InfPedidoCancelamento Id=\"c1\"><IdentificacaoNfse><Numero>1</Numero><CpfCnpj><Cnpj>" + cenario.Cnpj +
                "</Cnpj></CpfCnpj><InscricaoMunicipal>12345</InscricaoMunicipal><CodigoMunicipio>3550308</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido></CancelarNfseEnvio>");
            CancelarNfseResposta respostaCancelamento = plugin.ConverteCancelarNfseResposta(De<nfse_smarapd.CancelarNfseResposta>(cancelamento), cancelamento);
            tcConfirmacaoCancelamento confirmacao = ((RetCancelamento)respostaCancelamento.Item).NfseCancelamento[0].Confirmacao;
            Assert.Equal("1", confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            Assert.Equal(cenario.Cnpj, confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);
            Assert.Equal(2, confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento);
            Assert.Equal(DateTime.Today, confirmacao.DataHora.Date);

            // Protocol "x" matches no lot and exercises the converter's refusal path: Situacao 3,
            // with a message list in Item instead of a note list.
            string recusa = Prefeitura().ConsultarLoteRps("", "<ConsultarLoteRpsEnvio" + NS + ">" + cenario.Prestador() + "<Protocolo>x</Protocolo></ConsultarLoteRpsEnvio>");
            ConsultarLoteRpsResposta respostaRecusa = plugin.ConverteConsultarLoteRpsResposta(De<nfse_smarapd.ConsultarLoteRpsResposta>(recusa), recusa);
            Assert.Equal(3, respostaRecusa.Situacao);
            Assert.Equal("E5", ((ListaMensagemRetorno)respostaRecusa.Item).MensagemRetorno[0].Codigo);
        }
    }
}
