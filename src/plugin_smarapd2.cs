/*
 * Adapts the integrator's ABRASF-style NFS-e requests to a municipal SOAP service reached through
 * NfseWSService, and turns the service's replies back into ABRASF response XML strings. Each
 * public Beltaro operation follows the same path. A Converte* method maps the input object onto
 * the nfse_smarapd types, and XmlSerializer turns the result into text with its namespace
 * declarations trimmed. AssinadorXml signs the XML where the operation needs it, the service is
 * called with CABECALHO plus that XML, and the reply is read with namespace-agnostic tag lookups
 * into a hand-built response string. Per-CNPJ settings from
 * FunGenericas.BuscaComplementosConfigurador steer field choices and whether a client certificate
 * is attached, and every call rewrites the process-wide ServicePointManager settings.
 * BeltaroEnviarLoteRpsSincrono chains the send and query operations by parsing the protocol and
 * the situation back out of their response strings.
 */
using System;
using System.Text;
using nfsecomum;
using nfsetipos;
using Funcoes;
using System.Xml;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using proxy_smarapd2;
using System.Net.Security;
using tsItemListaServico = nfse_smarapd.tsItemListaServico;
using tsUf = nfse_smarapd.tsUf;

namespace plugins
{
    /// <summary>
    /// Implements IPluginSolucao without any instance fields, so each call depends only on its
    /// arguments, the constants below and configuration lookups keyed by CNPJ; two calls never see
    /// each other's data through this object.
    /// </summary>
    public class plugin_smarapd2 : IPluginSolucao
    {
        /// <summary>
        /// Version value handed to the host through Versao, kept apart from the longer VERSAO text
        /// that only goes to the log.
        /// </summary>
        private const string VERSAONOVA = "13";
        /// <summary>
        /// Appended to the first log line of each operation so a log can be matched to the build
        /// that produced it.
        /// </summary>
        private const string VERSAO = "v13 08/05/2023";
        /// <summary>
        /// Written both into CABECALHO and into LoteRps.versao of the lot request, so the SOAP
        /// header and the lot body always declare the same layout version.
        /// </summary>
        private const string VERSAO_ABRASF = "2.04";
        /// <summary>
        /// Header XML passed as the first argument of every NfseWSService call; being built from
        /// VERSAO_ABRASF at compile time, it changes together with that constant.
        /// </summary>
        private const string CABECALHO = "<cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"" + VERSAO_ABRASF + "\"><versaoDados>" + VERSAO_ABRASF + "</versaoDados></cabecalho>";
        private const string NAMESPACE = "";

        /// <summary>
        /// Gives the same address for production and homologation; the caller picks one and passes
        /// it back as url to each operation, where an "https" prefix decides whether a client
        /// certificate may be attached.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "http://apps.MUNICIPIO.UF.gov.br:8080/tbw/services";
            homologacao = "http://apps.MUNICIPIO.UF.gov.br:8080/tbw/services";
        }

        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        //Metodo recebe valida certificado
        private static bool ValidaCertificado(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Installed as the process-wide server certificate callback by every operation; it
            // logs the server certificate subject and accepts the connection only when the TLS
            // stack reported no policy error, so an untrusted chain or a name mismatch makes the
            // service call fail with an exception.
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return (sslPolicyErrors == SslPolicyErrors.None);
        }

        /// <summary>
        /// Sends a lot in one of two ways chosen by the per-CNPJ "utilizaGerarNFSe" setting. When
        /// that setting is "sim" after trimming and lowercasing, only the first RPS goes through
        /// GerarNfse and a protocol is made up locally; any other value sends the whole lot through
        /// RecepcionarLoteRpsSincrono. Both paths leave EnviarLoteRpsResposta XML in resposta,
        /// which BeltaroEnviarLoteRpsSincrono inspects for a Protocolo element.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            if (FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "utilizaGerarNFSe").Trim().ToLower().Equals("sim"))
            {
                // GerarNfse path: one RPS is turned into a note immediately instead of being
                // queued as a lot.
                Log.WriteLine("plugin_smarapd2 BeltaroGerarNFSe " + VERSAO);
                // ConverteGerarNfseEnvio reads only ListaRps[0], so any further RPS in the lot is
                // not transmitted on this path; conversion exceptions are not caught here and
                // leave the method.
                var request = ConverteGerarNfseEnvio(envio);
                // 512000 is only the initial buffer capacity; the MemoryStream grows if the XML is
                // larger, and the byte array below is sized from the real Length after
                // serialization.
                var stream = new System.IO.MemoryStream(512000);
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(nfse_smarapd.GerarNfseEnvio));
                serializer.Serialize(stream, request);
                // Serialize leaves the position at the end of the stream, so without rewinding the
                // Read below would copy nothing.
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, (int)stream.Length);
                string arq = System.Text.Encoding.UTF8.GetString(bytes);
                // Removes the xsi and xsd declarations XmlSerializer puts on the root and replaces
                // the bare declaration with one naming UTF-8; both Replace calls match exact text,
                // so a change in attribute order or quoting would leave the XML untouched.
                arq = arq.Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "").Replace("<?xml version=\"1.0\"?>", "<?xml version='1.0' encoding='UTF-8'?>");
                Log.WriteLine("ENVIO convertido\r\n" + arq);

                XmlDocument doc = new XmlDocument();
                // Parsing into an XmlDocument is what lets AssinadorXml work on nodes; the same
                // doc object is later reused to parse the reply.
                doc.LoadXml(arq);
                //assinando o arquivo XML
                if (certificado != null)
                {
                    // Certificate details are logged before signing so an expired or wrong
                    // certificate can be spotted in the log.
                    Log.WriteLine("certificado:" + certificado.GetName());
                    Log.WriteLine("certificado versao:" + certificado.Version + "  -  expira em: " + certificado.GetExpirationDateString());
                    // Signs the InfDeclaracaoPrestacaoServico element passing null as the
                    // id-attribute argument, while the lot path below passes "Id"; with no
                    // certificate the request goes out unsigned.
                    AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", null, null, ref doc);
                }

                // OuterXml re-serializes the signed document, so what is logged and transmitted
                // from here on is the signed text, not the earlier serializer output.
                arq = doc.OuterXml;
                Log.WriteLine("ENVIO assinado\r\n" + arq);

                Log.WriteLine("Realizando a Transmissão do XML");
                //Invocar o Webservice
                var ws = new NfseWSService();
                // The generated proxy's Url is overwritten per call, so the address comes only
                // from the caller.
                ws.Url = url;

                // These ServicePointManager properties are static and apply to every HTTP request
                // in the process, not only to this service; each operation sets them again before
                // its own call. Expect100Continue false makes the body go out without waiting for
                // an interim 100 reply.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                Log.WriteLine("URL:" + ws.Url);
                // Replacing the static callback here also changes how certificates are checked for
                // any other HTTPS traffic in the same process until something else replaces it.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
                // "nao" after trimming and lowercasing skips the client certificate; any other
                // value, including an empty setting, attaches one, but only when the URL starts
                // with "https".
                if (FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "enviaCertificado").Trim().ToLower().Equals("nao"))
                    Log.WriteLine("enviaCertificadoPrefeitura: Não");
                else
                {
                    if (url.StartsWith("https"))
                    {
                        try
                        {
                            // The certificate is looked up by the CNPJ of the prestador in
                            // ComplementoLote, while the settings checked above are looked up by
                            // the CNPJ of LoteRps; the two lookups can therefore read different
                            // configuration entries if the CNPJs differ.
                            X509Certificate2 cert = BuscaCertificadoComunicacao(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item);
                            ws.ClientCertificates.Add(cert);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLine("Erro ao carregar certificado de comunicação:" + ex.Message);
                            // A failed certificate load returns before any network call. The error
                            // response is built with the "ConsultarLoteRps" operation name, so its
                            // root is ConsultarLoteRpsResposta carrying Situacao 3.
                            resposta = RespostaErroCertificado("ConsultarLoteRps", ex.Message);
                            return;
                        }
                    }
                }
                string result = "";
                // Network and SOAP faults raised by this call are not caught in this method and
                // propagate to the caller.
                result = ws.GerarNfse(CABECALHO, arq);
                Log.WriteLine("RESPOSTA\r\n" + result);
                // A reply that is not well-formed XML throws here, outside the try below, and
                // leaves the method without setting resposta.
                doc.LoadXml(result);
                XmlNodeList nodeNf = null;
                XmlNodeList nodeCompNfse = null;
                XmlNodeList nodeDataEmissao = null;
                XmlNodeList nodeLista = null;
                XmlNodeList nodeMsg = null;

                // Every lookup below uses the "*" namespace, so elements match by local name
                // whatever namespace or prefix the service used, and each list is in document
                // order, so [0] is the first occurrence anywhere in the reply.
                try
                {
                    XmlDocument x = new XmlDocument();
                    x.LoadXml(result);
                    nodeNf = x.GetElementsByTagName("Numero", "*");
                    nodeCompNfse = x.GetElementsByTagName("CompNfse", "*");
                    nodeDataEmissao = x.GetElementsByTagName("DataEmissao", "*");
                    nodeLista = x.GetElementsByTagName("ListaMensagemRetorno", "*");
                    nodeMsg = x.GetElementsByTagName("Mensagem", "*");


                    // A CompNfse element marks success. The lot response is synthesized with
                    // NumeroLote set to the first Numero element anywhere in the reply,
                    // DataRecebimento to the first DataEmissao, and Protocolo to a key built from
                    // the first RPS of the request.
                    if (nodeCompNfse != null && nodeCompNfse.Count > 0)
                    {
                        // The protocol key is Numero.Serie.Tipo of the first RPS; RPS 15, series
                        // A, type 1 gives "15.A.1". BeltaroEnviarLoteRpsSincrono later sends this
                        // text unchanged as the protocol of the lot query.
                        string nu_emission = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo;

                        resposta =
                            "<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" +
                            nodeNf[0].InnerText + "</NumeroLote><DataRecebimento>" + nodeDataEmissao[0].InnerText + "</DataRecebimento><Protocolo>" + nu_emission + "</Protocolo></EnviarLoteRpsResposta>";

                    }
                    else
                    {
                        // Without CompNfse, only a ListaMensagemRetorno changes resposta; a reply
                        // containing neither element leaves resposta as the caller passed it in.
                        if (nodeLista != null && nodeLista.Count > 0)
                        {
                            // Compares only the first Mensagem; the exact unavailable-service text
                            // returns the raw reply instead of a rebuilt list, and any other text
                            // has every MensagemRetorno rebuilt.
                            if (nodeMsg[0].InnerText.Equals("Serviço indisponível no momento."))
                            {
                                resposta = result;
                            }
                            else
                            {
                                // result is reused as the out buffer, so from here on it holds the
                                // concatenated MensagemRetorno fragments rather than the service
                                // reply.
                                ConverteListaMensagemRetorno(x.GetElementsByTagName("MensagemRetorno", "*"), out result);
                                resposta =
                                 "<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
                                 result + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                            }
                        }
                    }

                }
                catch (Exception exc)
                {
                    // Any exception while reading the reply, such as DataEmissao being absent so
                    // that nodeDataEmissao[0] is null, becomes one message with code E and the
                    // exception text placed in Correcao.
                    Log.WriteLine("Nota com erro 2: catch: " + exc.ToString());
                    resposta =
                    "<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E</Codigo><Mensagem>Verficiar Log do integrador para identificar erro</Mensagem><Correcao>" +
                       exc.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
            else
            {
                // Lot path: the whole lot is converted, renamed to the synchronous element name
                // and sent through RecepcionarLoteRpsSincrono.
                Log.WriteLine("plugin_smarapd2 BeltaroEnviarLoteRps " + VERSAO);
                #region BeltaroEnviarLoteRps

                //converter o objeto de entrada para o objeto que o webservice da prefeitura usa
                var request = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio);
                var stream = new System.IO.MemoryStream(512000);
                // The serializer is created for the nfse_smarapd type, so the element names and
                // order come from that type's attributes, not from the input object.
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(nfse_smarapd.EnviarLoteRpsEnvio));
                serializer.Serialize(stream, request);
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, (int)stream.Length);
                string arq = System.Text.Encoding.UTF8.GetString(bytes);
                // Same declaration trimming as the GerarNfse path; the exact-text matching rule
                // applies here too.
                arq = arq.Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "").Replace("<?xml version=\"1.0\"?>", "<?xml version='1.0' encoding='UTF-8'?>");
                // Renames the opening and closing root tags by plain text replacement, because the
                // serialized type is EnviarLoteRpsEnvio while the operation called below is the
                // synchronous one; any other occurrence of that text would be renamed as well.
                arq = arq.Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");
                Log.WriteLine("ENVIO convertido\r\n" + arq);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(arq);
                //assinando o arquivo XML
                if (certificado != null)
                {
                    Log.WriteLine("certificado:" + certificado.GetName());
                    Log.WriteLine("certificado versao:" + certificado.Version + "  -  expira em: " + certificado.GetExpirationDateString());
                    // Declarations are signed before the lot; any signature element the first call
                    // places inside the lot therefore already exists when the lot is signed, so
                    // the lot signature's digest includes it.
                    AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref doc);
                    AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref doc);
                }

                arq = doc.OuterXml;
                Log.WriteLine("ENVIO assinado\r\n" + arq);

                Log.WriteLine("Realizando a Transmissão do XML");
                //Invocar o Webservice
                var ws = new NfseWSService();
                ws.Url = url;

                // Same process-wide transport settings as the GerarNfse path, set again because
                // another operation may have run in between.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                Log.WriteLine("URL:" + ws.Url);
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
                // Same certificate rule as above: "nao" skips it, anything else attaches it for
                // https URLs.
                if (FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "enviaCertificado").Trim().ToLower().Equals("nao"))
                    Log.WriteLine("enviaCertificadoPrefeitura: Não");
                else
                {
                    if (url.StartsWith("https"))
                    {
                        try
                        {
                            X509Certificate2 cert = BuscaCertificadoComunicacao(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item);
                            ws.ClientCertificates.Add(cert);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLine("Erro ao carregar certificado de comunicação:" + ex.Message);
                            // As in the GerarNfse path, the certificate error response is labelled
                            // as a lot query and carries Situacao 3.
                            resposta = RespostaErroCertificado("ConsultarLoteRps", ex.Message);
                            return;
                        }
                    }
                }
                string result = "";
                // Transport faults from the synchronous lot call propagate to the caller, as in
                // the GerarNfse path.
                result = ws.RecepcionarLoteRpsSincrono(CABECALHO, arq);
                Log.WriteLine("RESPOSTA\r\n" + result);

                XmlDocument x = new XmlDocument();
                // No try guards this parse or the lookups that follow, so a non-XML reply, or a
                // protocol reply lacking one of the three elements read below, throws out of the
                // method.
                x.LoadXml(result);

                //se recebeu um protocolo o lote entrou na fila para ser processado.
                if (result.ToLower().Contains("protocolo"))
                {
                    var nodeNumeroLote = x.GetElementsByTagName("NumeroLote", "*");
                    var nodeDataRecto = x.GetElementsByTagName("DataRecebimento", "*");
                    var nodeProtocolo = x.GetElementsByTagName("Protocolo", "*");

                    // Only the first NumeroLote, DataRecebimento and Protocolo are copied; the
                    // newlines and spaces in the string are cosmetic, and
                    // BeltaroEnviarLoteRpsSincrono later finds the value by searching for
                    // "<Protocolo>".
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                        " <NumeroLote>" + nodeNumeroLote[0].InnerText + "</NumeroLote>\n" +
                        " <DataRecebimento>" + nodeDataRecto[0].InnerText + "</DataRecebimento>\n" +
                        " <Protocolo>" + nodeProtocolo[0].InnerText + "</Protocolo>\n" +
                        "</EnviarLoteRpsResposta>";
                }
                else //n recebeu nenhum nº de protocolo dá push no problema pra ele.
                {
                    // The error reply is built as an object and serialized so it follows the
                    // shared EnviarLoteRpsResposta type; Items and ItemsElementName are parallel
                    // arrays whose slot 0 is declared as ListaMensagemRetorno.
                    EnviarLoteRpsResposta resp = new EnviarLoteRpsResposta();
                    resp.Items = new object[1];
                    resp.ItemsElementName = new ItemsChoiceType3[1];
                    resp.ItemsElementName[0] = ItemsChoiceType3.ListaMensagemRetorno;
                    ListaMensagemRetorno lista = new ListaMensagemRetorno();

                    // A lot-level list is looked for first and the plain ListaMensagemRetorno only
                    // as a fallback; the entries read afterwards are every MensagemRetorno in the
                    // reply, whichever list was found.
                    XmlNodeList nodeListaMensagemRetornoLote = x.GetElementsByTagName("ListaMensagemRetornoLote", "*");
                    if (nodeListaMensagemRetornoLote == null || nodeListaMensagemRetornoLote.Count == 0)
                    {
                        nodeListaMensagemRetornoLote = x.GetElementsByTagName("ListaMensagemRetorno", "*");
                    }
                    if (nodeListaMensagemRetornoLote != null && nodeListaMensagemRetornoLote.Count > 0)
                    {
                        XmlNodeList node_list = x.GetElementsByTagName("MensagemRetorno", "*");

                        if (node_list != null && node_list.Count > 0)
                        {
                            Log.WriteLine("Erros Retornados: " + node_list.Count);

                            // One tcMensagemRetorno per MensagemRetorno; children are matched by
                            // local name, so their order and namespace do not matter, a missing
                            // Codigo or Mensagem stays empty, and Correcao is always the fixed
                            // text below.
                            lista.MensagemRetorno = new tcMensagemRetorno[node_list.Count];
                            for (int i = 0; i < node_list.Count; i++)
                            {
                                XmlNode node = node_list[i];

                                string codigo = "";
                                string mensagem = "";
                                foreach (XmlNode filho in node.ChildNodes)
                                {
                                    if (filho.LocalName.Equals("Codigo"))
                                        codigo = filho.InnerText;
                                    else if (filho.LocalName.Equals("Mensagem"))
                                            mensagem = filho.InnerText;
                                }

                                lista.MensagemRetorno[i] = new tcMensagemRetorno();
                                lista.MensagemRetorno[i].Codigo = codigo;
                                lista.MensagemRetorno[i].Mensagem = mensagem;
                                lista.MensagemRetorno[i].Correcao = "Verificar Retorno";
                            }

                            // If no MensagemRetorno was found, Items[0] stays null and the
                            // serialized response carries the list choice with no content.
                            resp.Items[0] = lista;
                        }
                    }

                    // The response is serialized with the declarations XmlSerializer adds; unlike
                    // the outgoing request, nothing is stripped from it.
                    stream = new System.IO.MemoryStream(512000);
                    serializer = new System.Xml.Serialization.XmlSerializer(typeof(EnviarLoteRpsResposta));
                    serializer.Serialize(stream, resp);
                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                    bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, (int)stream.Length);
                    // Decoding as UTF-8 matches what the serializer wrote, so accented message
                    // text survives the round trip into resposta.
                    resposta = System.Text.Encoding.UTF8.GetString(bytes);
                }
                #endregion
            }
        }

        /// <summary>
        /// Asks the service for the result of a lot by protocol and reduces the reply to a
        /// ConsultarLoteRpsResposta string whose Situacao is 4 when a note number is present, 3
        /// when error codes came back, 2 when neither appears and 1 when reading the reply failed.
        /// Every response built here, including the certificate error, contains a Situacao element,
        /// which the polling loop in BeltaroEnviarLoteRpsSincrono depends on.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_smarapd2 BeltaroConsultarLoteRps " + VERSAO);
            #region BeltaroConsultarLoteRps
            // The query carries only the prestador identification and the protocol, so no
            // configuration setting changes its content.
            var request = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);
            var stream = new System.IO.MemoryStream(512000);
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(nfse_smarapd.ConsultarLoteRpsEnvio));
            serializer.Serialize(stream, request);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string arq = System.Text.Encoding.UTF8.GetString(bytes);
            // The query is trimmed like the lot request but sent unsigned; the certificate
            // parameter is not used for signing here.
            arq = arq.Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "").Replace("<?xml version=\"1.0\"?>", "<?xml version='1.0' encoding='UTF-8'?>");
            Log.WriteLine("ENVIO convertido\r\n" + arq);

            NfseWSService ws = new NfseWSService();
            ws.Url = url;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
            // Same client-certificate rule as the send operations, keyed by the prestador CNPJ of
            // the query.
            if (FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "enviaCertificado").Trim().ToLower().Equals("nao"))
                Log.WriteLine("enviaCertificadoPrefeitura: Não");
            else
            {
                if (url.StartsWith("https"))
                {
                    try
                    {
                        X509Certificate2 cert = BuscaCertificadoComunicacao(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                        ws.ClientCertificates.Add(cert);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine("Erro ao carregar certificado de comunicação:" + ex.Message);
                        resposta = RespostaErroCertificado("ConsultarLoteRps", ex.Message);
                        return;
                    }
                }
            }
            // Transport faults are outside the try below and propagate to the caller;
            // BeltaroEnviarLoteRpsSincrono does not catch them either.
            string result = ws.ConsultarLoteRps(CABECALHO, arq);

            Log.WriteLine("RESPOSTA\r\n" + result);

            try
            {
                XmlDocument x = new XmlDocument();

                XmlNodeList node_list = null;
                XmlNodeList node_list_data_emissao = null;
                XmlNodeList node_list_nro_nfe = null;
                XmlNodeList node_list_codVer = null;
                XmlNodeList node_list_idRps = null;
                // Holds the RPS number read positionally from IdentificacaoRps; stays empty when
                // the reply has no such element.
                string node_list_rps_nro = "";

                string resp_erros = "";

                x.LoadXml(result);
                // Lookups match by local name in any namespace, so "Numero" collects every element
                // with that name whatever its parent, and [0] is simply the first in document
                // order.
                node_list_data_emissao = x.GetElementsByTagName("DataEmissao", "*");
                node_list_nro_nfe = x.GetElementsByTagName("Numero", "*");
                node_list_codVer = x.GetElementsByTagName("CodigoVerificacao", "*");
                node_list_idRps = x.GetElementsByTagName("IdentificacaoRps", "*");
                // The loop overwrites the value on each pass, so it ends with the first child text
                // of the last IdentificacaoRps; with a single RPS that is its first child, taken
                // as the RPS number.
                foreach (XmlNode node_idRps in node_list_idRps)
                {
                    node_list_rps_nro = node_idRps.ChildNodes.Item(0).InnerText;
                }

                string situacao_result = "";

                // Series falls back in three steps: first Serie element in the reply, then the
                // per-CNPJ "SerieRPS" setting trimmed, then the literal "xx", so the rebuilt
                // IdentificacaoRps never has an empty Serie.
                string serie = "";                
                XmlNodeList node_list_serie_tmp = x.GetElementsByTagName("Serie", "*");
                serie = node_list_serie_tmp.Count > 0 ? node_list_serie_tmp[0].InnerText : "";
                if (serie.Equals(""))
                {
                    serie = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "SerieRPS").Trim();
                    if (serie.Equals(""))
                    {
                        serie = "xx";
                    }
                }

                // Any Numero element counts as an issued note, Situacao 4. The response holds one
                // CompNfse whose emission date also fills the RPS date and Competencia, with Tipo
                // and Status fixed at 1.
                if (node_list_nro_nfe != null && node_list_nro_nfe.Count > 0)
                {
                    resposta =
                        "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4" +
                        "</Situacao><ListaNfse><CompNfse><Nfse><InfNfse><Numero>" + node_list_nro_nfe[0].InnerText + "</Numero><CodigoVerificacao>" + node_list_codVer[0].InnerText + "</CodigoVerificacao><DataEmissao>" + node_list_data_emissao[0].InnerText + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" +
                        node_list_rps_nro + "</Numero><Serie>" + serie + "</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + node_list_data_emissao[0].InnerText + "</DataEmissao><Status>1</Status></Rps><Competencia>" + node_list_data_emissao[0].InnerText + "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
                }
                else
                {
                    // Error path: the presence of any Codigo element is taken as errors reported
                    // by the service, giving Situacao 3.
                    XmlNodeList codigos = x.GetElementsByTagName("Codigo", "*");
                    if (codigos.Count > 0)
                    {
                        node_list = x.GetElementsByTagName("MensagemRetorno", "*");
                        // When codes exist but no MensagemRetorno wrapper does, a generic E999
                        // entry is placed before the individual codes.
                        if (node_list.Count == 0)
                        {
                            resp_erros += "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Resposta da Prefeitura retornada vazia</Mensagem><Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao></MensagemRetorno>";
                        }
                        XmlNodeList mensagens = x.GetElementsByTagName("Mensagem", "*");
                        // Codes and messages are paired by index, so the i-th Codigo goes with the
                        // i-th Mensagem in document order; Correcao is looked up as a sibling
                        // element in the Codigo's namespace and written empty when absent.
                        for (int i = 0; i < codigos.Count; i++)
                        {
                            XmlNode correcao = codigos[i].ParentNode["Correcao", codigos[i].NamespaceURI];
                            resp_erros += "<MensagemRetorno><Codigo>" + codigos[i].InnerText + "</Codigo><Mensagem>" + mensagens[i].InnerText + "</Mensagem><Correcao>" + (correcao == null ? "" : correcao.InnerText) + "</Correcao></MensagemRetorno>";
                            situacao_result = "3";
                            Log.WriteLine("RESP " + resp_erros);
                        }
                    }
                    else
                    {
                        // No number and no codes means the lot is still waiting, Situacao 2, which
                        // makes the polling loop sleep and ask again.
                        resp_erros += "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Lote ainda não processado.</Mensagem><Correcao>Realize a Consulta do Lote mais tarde!</Correcao></MensagemRetorno>";
                        situacao_result = "2";
                    }
                    // Both failure branches share this wrapper; resp_erros already holds every
                    // MensagemRetorno fragment collected above.
                    resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>" + situacao_result + "</Situacao><ListaMensagemRetorno>" + resp_erros +
                          "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
            }
            catch (Exception exc)
            {
                // Any exception from parsing or from a null [0] lookup ends as Situacao 1 with a
                // fixed E99 message; the exception text goes only to the log.
                Log.WriteLine("Nota com erro 2: catch " + exc.Message);
                resposta =
                "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_dbseller_riopardo</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }
            #endregion
        }

        /// <summary>
        /// Sends a cancellation request signed on InfPedidoCancelamento and converts the reply
        /// through ConverteCancelarNfseRespostaOrig, unless the reply text carries the service's
        /// own exception marker. Unlike the other operations, the request keeps the serializer's
        /// namespace declarations and is declared as ISO-8859-1.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_smarapd2 BeltaroCancelarNfse " + VERSAO);
            #region BeltaroCancelarNfse

            // The NFS-e number is shortened by FormataNumero inside this conversion before it is
            // serialized.
            var request = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);
            var stream = new System.IO.MemoryStream(512000);
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(nfse_smarapd.CancelarNfseEnvio));
            serializer.Serialize(stream, request);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
	        stream.Read(bytes, 0, (int)stream.Length);
            string arq = System.Text.Encoding.UTF8.GetString(bytes);
            // Only the declaration text changes; the string itself is still the UTF-8 decoded
            // serializer output, and LoadXml parses it as a string, so the declared encoding does
            // not alter the characters.
            arq = arq.Replace("<?xml version=\"1.0\"?>", "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>");
            Log.WriteLine("ENVIO convertido\r\n" + arq);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(arq);
            // FirstChild is the XML declaration, so NextSibling is the root element;
            // ConverteDecimais walks the tree from there, and it runs before signing so the
            // signature covers the rewritten values.
            ConverteDecimais(doc.FirstChild.NextSibling);

            //assinando o arquivo XML
            if (certificado != null)
            {
                Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());

                // Signs with "Id" as the attribute name, matching the Id copied from the input
                // pedido.
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref doc);
            }

            // From here the transmitted text is the signed document, not the string logged as
            // converted.
            arq = doc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + arq);

            NfseWSService ws = new NfseWSService();
            ws.Url = url;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
            // The certificate setting and the certificate itself are keyed by the CNPJ inside
            // IdentificacaoNfse of the request.
            if (FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "enviaCertificado").Trim().ToLower().Equals("nao"))
                Log.WriteLine("enviaCertificadoPrefeitura: Não");
            else
            {
                if (url.StartsWith("https"))
                {
                    try
                    {
                        X509Certificate2 cert = BuscaCertificadoComunicacao(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);
                        ws.ClientCertificates.Add(cert);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine("Erro ao carregar certificado de comunicação:" + ex.Message);
                        // The error root becomes CancelarNfseResposta, without a Situacao element
                        // since the operation is not the lot query.
                        resposta = RespostaErroCertificado("CancelarNfse", ex.Message);
                        return;
                    }
                }
            }
            // Transport faults from the cancellation call propagate to the caller.
            string result = ws.CancelarNfse(CABECALHO, arq);

            Log.WriteLine("RESPOSTA\r\n" + result);

            // A case-insensitive search for "abrasfcancelarnfse" in the raw reply returns the
            // whole text as a code 99 message; newlines become "|" and SecurityElement.Escape
            // encodes ampersands, angle brackets and quotes so the reply can sit inside Mensagem
            // without breaking the XML.
            if (result.ToLower().Contains("abrasfcancelarnfse"))
            {
                resposta = "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                            "<ListaMensagemRetorno>\n" +
                            " <MensagemRetorno>\n" +
                            "  <Codigo>99</Codigo>\n" +
                            "  <Mensagem>" + System.Security.SecurityElement.Escape(result.Replace("\n", "|")) + "</Mensagem>\n" +
                            "  <Correcao>Verificar Erro de Exceção na PREFEITURA</Correcao>\n" +
                            " </MensagemRetorno>\n" +
                            "</ListaMensagemRetorno>\n" +
                            "</CancelarNfseResposta>";
            }
            else
            {
                //trata a resposta da prefeitura para montar o plugin
                resposta = ConverteCancelarNfseRespostaOrig(result, envio);
                Log.WriteLine("RESPOSTA Convertida\r\n" + resposta);
            }
            #endregion
        }

        /// <summary>
        /// Queries NFS-e by number range and answers with ConsultarNfseFaixaResposta. The request
        /// is sent exactly as serialized, keeping the namespace declarations and the bare
        /// declaration. The try also covers certificate handling and the service call, so here
        /// transport faults come back as a code 99 message instead of propagating.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_smarapd2 BeltaroConsultarNfse " + VERSAO);
            #region ConsultarNfse
            // Range bounds are shortened by FormataNumero inside the conversion.
            var request = ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio);
            var stream = new System.IO.MemoryStream(512000);
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(nfse_smarapd.ConsultarNfseFaixaEnvio));
            serializer.Serialize(stream, request);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string arq = System.Text.Encoding.UTF8.GetString(bytes);
            // No signing follows, so this logged text is exactly what the service receives.
            Log.WriteLine("ENVIO convertido\r\n" + arq);

            NfseWSService ws = new NfseWSService();
            ws.Url = url;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            try
            {
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
                if (FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "enviaCertificado").Trim().ToLower().Equals("nao"))
                    Log.WriteLine("enviaCertificadoPrefeitura: Não");
                else
                {
                    if (url.StartsWith("https"))
                    {
                        try
                        {
                            X509Certificate2 cert = BuscaCertificadoComunicacao(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item);
                            ws.ClientCertificates.Add(cert);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLine("Erro ao carregar certificado de comunicação:" + ex.Message);
                            resposta = RespostaErroCertificado("ConsultarNfsePorFaixa", ex.Message);
                            return;
                        }
                    }
                }
                // The call sits inside the outer try, so a network failure is caught below.
                string result = ws.ConsultarNfsePorFaixa(CABECALHO, arq);
                Log.WriteLine("RESPOSTA\r\n" + result);

                // A reply mentioning "mensagemretorno" in any case is passed through unchanged, so
                // its shape is whatever the service returned rather than a rebuilt ABRASF list.
                if (result.ToLower().Contains("mensagemretorno"))
                    resposta = result;
                else
                {
                    XmlDocument x = new XmlDocument();
                    x.LoadXml(result);
                    XmlNodeList node_list_nfse = x.GetElementsByTagName("CompNfse", "*");
                    if (node_list_nfse != null && node_list_nfse.Count > 0)
                    {
                        // MontaCompNfse rebuilds only the first note it finds, so a range that
                        // returns several CompNfse still yields a single entry in ListaNfse.
                        string CompNfse = MontaCompNfse(result, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item);
                        resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse>" + CompNfse + "</ListaNfse></ConsultarNfseFaixaResposta>";
                    }
                    else
                    {
                        string resp_error = "";
                        XmlNodeList node_list = x.GetElementsByTagName("MensagemRetorno", "*");
                        // Two error shapes are read: Erro elements with ErroID, ErroMensagem and
                        // ErroSolucao, checked first, then MensagemRetorno elements. If neither
                        // appears, resposta is left as the caller passed it.
                        XmlNodeList nodeListaErro = x.GetElementsByTagName("Erro", "*");
                        if (nodeListaErro != null && nodeListaErro.Count > 0)
                        {
                            Log.WriteLine("Erro:" + nodeListaErro.Count + "|" + nodeListaErro[0].InnerText);
                            if (nodeListaErro != null && nodeListaErro.Count > 0)
                            {
                                for (int i = 0; i < nodeListaErro.Count; i++)
                                {
                                    XmlNode node = nodeListaErro[i];
                                    Log.WriteLine("Erro:" + node.InnerText);
                                    string codigo = "";
                                    string mensagem = "";
                                    string correcao = "";
                                    foreach (XmlNode filho in node.ChildNodes)
                                    {
                                        // Children are matched by local name; any child other than
                                        // the three named ones is ignored, and missing ones stay
                                        // empty.
                                        if (filho.LocalName.Equals("ErroID"))
                                            codigo = filho.InnerText;
                                        else
                                            if (filho.LocalName.Equals("ErroMensagem"))
                                            mensagem = filho.InnerText;
                                        else
                                        {
                                            if (filho.LocalName.Equals("ErroSolucao"))
                                               correcao = filho.InnerText;
                                        }
                                    }

                                    // The code is trimmed but the message and correction are
                                    // copied as received.
                                    resp_error += "<MensagemRetorno><Codigo>" + codigo.Trim() + "</Codigo><Mensagem>" + mensagem +
                                           "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno>";
                                }
                            }
                            resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + resp_error +
                            "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                        }
                        else if (node_list != null && node_list.Count > 0)
                        {
                            Log.WriteLine("MensagemRetorno:" + node_list.Count + "|" + node_list[0].InnerText);
                            if (node_list != null && node_list.Count > 0)
                            {
                                for (int i = 0; i < node_list.Count; i++)
                                {
                                    XmlNode node = node_list[i];
                                    Log.WriteLine("erro:" + node.InnerText);
                                    string codigo = "";
                                    string mensagem = "";
                                    foreach (XmlNode filho in node.ChildNodes)
                                    {
                                        if (filho.LocalName.Equals("Codigo"))
                                            codigo = filho.InnerText;
                                        else
                                            if (filho.LocalName.Equals("Mensagem"))
                                            mensagem = filho.InnerText;
                                    }
                                    // MensagemRetorno entries get a fixed correction text because
                                    // only Codigo and Mensagem are read from them.
                                    resp_error += "<MensagemRetorno><Codigo>" + codigo.Trim() + "</Codigo><Mensagem>" + mensagem +
                                           "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno>";
                                }
                            }
                            resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + resp_error +
                            "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // The exception message is placed in Mensagem and no Correcao element is written.
                resposta = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo><Mensagem>" +
                          exc.Message + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }
            #endregion
        }

        /// <summary>
        /// Looks up the NFS-e generated for one RPS and returns ConsultarNfseRpsResposta holding
        /// either the rebuilt CompNfse or the first error the service reported.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_smarapd2 BeltaroConsultarNfseRps " + VERSAO);
            #region BeltaroConsultarNfseRps
            var request = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);
            var stream = new System.IO.MemoryStream(512000);
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(nfse_smarapd.ConsultarNfseRpsEnvio));
            serializer.Serialize(stream, request);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string arq = System.Text.Encoding.UTF8.GetString(bytes);
            // The namespace stripping matches the whole opening tag exactly, leaving the root with
            // only the ABRASF default namespace; the request is then sent unsigned.
            arq = arq.Replace("<ConsultarNfseRpsEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<ConsultarNfseRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            arq = arq.Replace("<?xml version=\"1.0\"?>", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            Log.WriteLine("ENVIO convertido\r\n" + arq);

            NfseWSService ws = new NfseWSService();
            ws.Url = url;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
            // Same client-certificate rule, keyed by the prestador CNPJ of the query.
            if (FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "enviaCertificado").Trim().ToLower().Equals("nao"))
                Log.WriteLine("enviaCertificadoPrefeitura: Não");
            else
            {
                if (url.StartsWith("https"))
                {
                    try
                    {
                        X509Certificate2 cert = BuscaCertificadoComunicacao(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
                        ws.ClientCertificates.Add(cert);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine("Erro ao carregar certificado de comunicação:" + ex.Message);
                        resposta = RespostaErroCertificado("ConsultarNfseRps", ex.Message);
                        return;
                    }
                }
            }
            // Transport faults are outside both try blocks and propagate to the caller.
            string result = ws.ConsultarNfsePorRps(CABECALHO, arq);
            Log.WriteLine("RESPOSTA\r\n" + result);
            try
            {
                XmlDocument doc = new XmlDocument();
                // The outer parse only serves to send a non-XML reply to the code 99 branch at the
                // end; the inner try parses again and handles the content.
                doc.LoadXml(result);
                XmlNodeList nodeCompNfse = null;
                XmlNodeList nodeLista = null;

                try
                {
                    XmlDocument x = new XmlDocument();
                    x.LoadXml(result);
                    nodeCompNfse = x.GetElementsByTagName("CompNfse", "*");
                    nodeLista = x.GetElementsByTagName("ListaMensagemRetorno", "*");
                    if (nodeCompNfse != null && nodeCompNfse.Count > 0)
                    {
                        string CompNfse = MontaCompNfse(result, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
                        // CompNfse is placed directly under the root, without a ListaNfse wrapper,
                        // unlike the range query.
                        resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + CompNfse + "</ConsultarNfseRpsResposta>";
                    }
                    else
                    {
                        // A reply with neither CompNfse nor ListaMensagemRetorno leaves resposta
                        // as the caller passed it.
                        if (nodeLista != null && nodeLista.Count > 0)
                        {
                            // Only the first Codigo, the first Mensagem and the Correcao sibling
                            // of that Codigo are reported, even when the service listed several
                            // errors.
                            XmlNodeList codL = x.GetElementsByTagName("Codigo", "*");
                            XmlNodeList msgL = x.GetElementsByTagName("Mensagem", "*");
                            XmlNode corL = codL[0].ParentNode["Correcao", codL[0].NamespaceURI];
                            resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>" + codL[0].InnerText + "</Codigo><Mensagem>" + msgL[0].InnerText +
                                       "</Mensagem><Correcao>" + (corL == null ? "" : corL.InnerText) + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                        }
                    }

                }
                catch (Exception exc)
                {
                    // Reading errors, such as a list without any Codigo making codL[0] null,
                    // become a code E message with the exception text as correction.
                    Log.WriteLine("Nota com erro 2: catch: " + exc.ToString());
                    resposta =
                    "<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E</Codigo><Mensagem>Verficiar Log do integrador para identificar erro</Mensagem><Correcao>" +
                       exc.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            catch (Exception exc)
            {
                resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo><Mensagem>" +
                          exc.Message + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
            #endregion
        }

        /// <summary>
        /// Emulates a synchronous send: it sends the lot, takes the protocol out of the response
        /// text, then calls BeltaroConsultarLoteRps up to tentativas times, sleeping intervalo
        /// seconds after each pending answer, until Situacao is 3 or 4. The calling thread is
        /// blocked throughout; with tentativas 5 and intervalo 2, a lot that stays pending costs
        /// five queries and about ten seconds before giving up.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_smarapd2 BeltaroEnviarLoteRpsSincrono " + VERSAO);
            #region BeltaroEnviarLoteRpsSincrono
            // The send writes its result into the same resposta the caller receives, so any early
            // return hands back the send output.
            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);

            // A send response without a Protocolo element, such as an error list, is returned at
            // once with its root renamed to ConsultarLoteRpsResposta, giving it the same root as a
            // lot query; a certificate error response already has that root and is unaffected.
            if (!resposta.Contains("<Protocolo>"))
            {
                resposta = resposta.Replace("EnviarLoteRpsResposta", "ConsultarLoteRpsResposta");
                return;
            }

            //Captura Número do Protocolo
            int inicio = resposta.IndexOf("<Protocolo>") + 11;
            // The offset 11 is the length of "<Protocolo>", so inicio points at the first
            // character of the value: with "<Protocolo>15.A.1</Protocolo>" starting at index 100,
            // inicio is 111, fim is 117 and protocolo is "15.A.1".
            int fim = resposta.IndexOf("</Protocolo>");
            string protocolo = resposta.Substring(inicio, fim - inicio);

            // The query is built from the send request's prestador CNPJ, its element kind,
            // municipal registration and credentials, so it runs under the same identity and
            // configuration entry as the send.
            BeltaroConsultarLoteRpsEnvio consulta = new BeltaroConsultarLoteRpsEnvio();
            consulta.ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
            consulta.ConsultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
            consulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
            consulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            consulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName;
            consulta.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            consulta.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            consulta.Credenciais = envio.Credenciais;

            // Starts at "1" so that tentativas of zero or less ends as not processed without any
            // query.
            string Situacao = "1";

            for (int i = 0; i < tentativas; i++)
            {
                // Each attempt overwrites resposta, so after the loop it holds the latest query
                // answer.
                BeltaroConsultarLoteRps(consulta, url, certificado, ref resposta);

                // 10 is the length of "<Situacao>"; every response produced by
                // BeltaroConsultarLoteRps contains this element, so the search finds a value.
                inicio = resposta.IndexOf("<Situacao>") + 10;
                fim = resposta.IndexOf("</Situacao>");
                Situacao = resposta.Substring(inicio, fim - inicio);

                Log.WriteLine("Situacao: " + Situacao);

                // 3 (errors) and 4 (note issued) are final answers; 1 and 2 mean ask again.
                if (Situacao.Equals("3") || Situacao.Equals("4"))
                {
                    break;
                }

                // The wait is in whole seconds turned into milliseconds, so intervalo 3 sleeps
                // 3000 ms; the sleep also happens after the last attempt when the lot is still
                // pending.
                System.Threading.Thread.Sleep(intervalo * 1000);
            }

            // Still 1 or 2 after every attempt: the answer is replaced by the standard
            // not-processed response from Rotinas.LoteNaoProcessado.
            if (Situacao.Equals("1") || Situacao.Equals("2"))
            {
                resposta = Rotinas.LoteNaoProcessado();
            }
            else
            {
                // On a final situation the lot is queried once more, so the returned text comes
                // from a fresh query rather than from the loop's last one.
                BeltaroConsultarLoteRps(consulta, url, certificado, ref resposta);
            }
            #endregion
        }

        /// <summary>
        /// Maps the first RPS of the lot into a GerarNfseEnvio, applying the per-CNPJ settings
        /// "Aliquota_zerada", "EnviaCodigoCnae", "layoutOurinhos", "regimeEspecialTributacao" and
        /// "responsavelRetencao". The local variables below are aliases into the new object, so
        /// assigning through infDest, rpsDest or servDest fills gerar directly.
        /// </summary>
        public nfse_smarapd.GerarNfseEnvio ConverteGerarNfseEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_smarapd.GerarNfseEnvio gerar = new nfse_smarapd.GerarNfseEnvio();
            gerar.Rps = new nfse_smarapd.tcDeclaracaoPrestacaoServico();
            gerar.Rps.InfDeclaracaoPrestacaoServico = new nfse_smarapd.tcInfDeclaracaoPrestacaoServico();
            nfse_smarapd.tcInfDeclaracaoPrestacaoServico infDest = gerar.Rps.InfDeclaracaoPrestacaoServico;
            tcInfDeclaracaoPrestacaoServico infOrig = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            infDest.Rps = new nfse_smarapd.tcInfRps();
            nfse_smarapd.tcInfRps rpsDest = infDest.Rps;
            tcInfRps rpsOrig = infOrig.Rps;
            infDest.Competencia = infOrig.Competencia;
            infDest.Servico = new nfse_smarapd.tcDadosServico();
            nfse_smarapd.tcDadosServico servDest = infDest.Servico;
            tcDadosServico servOrig = infOrig.Servico;

            #region Novo

            rpsDest.IdentificacaoRps = new nfse_smarapd.tcIdentificacaoRps();
            //Verifica se deve zerar aliquota por configuração
            bool zerarAliq = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "Aliquota_zerada").ToLower() == "sim";
            // Kept as read and later compared to "nao" exactly, so case and spaces matter for this
            // setting.
            string enviaCNAE = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "EnviaCodigoCnae");
            //Verifica se o as tags de Serie e Aliquota deve ser omitidas por configuração
            bool omitirSerieAliquotaZero = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "layoutOurinhos").Trim().ToLower() == "sim";

            // Parsing and printing normalizes the number, so "000123" becomes "123"; a non-numeric
            // value throws FormatException and a value beyond int range throws OverflowException.
            int _numero = Convert.ToInt32(rpsOrig.IdentificacaoRps.Numero.Trim());
            rpsDest.IdentificacaoRps.Numero = _numero.ToString();

            if (!omitirSerieAliquotaZero)
                rpsDest.IdentificacaoRps.Serie = rpsOrig.IdentificacaoRps.Serie;
            else
                rpsDest.IdentificacaoRps.Serie = "0";

            rpsDest.IdentificacaoRps.Tipo = rpsOrig.IdentificacaoRps.Tipo;
            rpsDest.DataEmissao = rpsOrig.DataEmissao;
            rpsDest.Status = rpsOrig.Status;
            rpsDest.RpsSubstituido = null;

            //verificar a carga de configuração junto ao cliente para saber se estamos setando informação que não deve ser setada ou se os valores de origem estão incorretos
            string regimeEsp = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "regimeEspecialTributacao").Trim().ToLower();
            if (!string.IsNullOrEmpty(regimeEsp))
            {
                if (infOrig.RegimeEspecialTributacaoSpecified || infOrig.RegimeEspecialTributacao > 0)
                {
                    gerar.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = infOrig.RegimeEspecialTributacao;
                }
                else
                {
                    gerar.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacao =
                        SByte.Parse(!string.IsNullOrEmpty(regimeEsp) ? regimeEsp : "1");
                }
                gerar.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = true;
            }
            else
            {
                gerar.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = infOrig.RegimeEspecialTributacaoSpecified;
                gerar.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = infOrig.RegimeEspecialTributacao;
            }

            infDest.OptanteSimplesNacional = infOrig.OptanteSimplesNacional;
            infDest.IncentivoFiscal = infOrig.IncentivoFiscal;


            #endregion

            servDest.Valores = new nfse_smarapd.tcValoresDeclaracaoServico();
            servDest.Valores.ValorServicos = servOrig.Valores.ValorServicos;
            servDest.Valores.ValorDeducoes = servOrig.Valores.ValorDeducoes;
            servDest.Valores.ValorDeducoesSpecified = servOrig.Valores.ValorDeducoesSpecified;
            servDest.Valores.ValorPis = servOrig.Valores.ValorPis;
            servDest.Valores.ValorPisSpecified = servOrig.Valores.ValorPisSpecified;
            servDest.Valores.ValorCofins = servOrig.Valores.ValorCofins;
            servDest.Valores.ValorCofinsSpecified = servOrig.Valores.ValorCofinsSpecified;
            servDest.Valores.ValorInss = servOrig.Valores.ValorInss;
            servDest.Valores.ValorInssSpecified = servOrig.Valores.ValorInssSpecified;
            servDest.Valores.ValorIr = servOrig.Valores.ValorIr;
            servDest.Valores.ValorIrSpecified = servOrig.Valores.ValorIrSpecified;
            servDest.Valores.ValorCsll = servOrig.Valores.ValorCsll;
            servDest.Valores.ValorCsllSpecified = servOrig.Valores.ValorCsllSpecified;
            // With IssRetido 1 the responsible party comes from the setting: "tomador" gives 1,
            // "intermediario" gives 2, anything else omits the element; with any other IssRetido
            // the element is left at the type's defaults.
            servDest.IssRetido = servOrig.IssRetido;
            string resp;
            if (servDest.IssRetido == 1)
            {
                resp = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "responsavelRetencao").Trim().ToLower();
                Log.WriteLine("responsavelRetencao: " + resp);
                if (resp.Equals("tomador"))
                {
                    servDest.ResponsavelRetencaoSpecified = true;
                    servDest.ResponsavelRetencao = 1;
                }
                else if (resp.Equals("intermediario"))
                {
                    servDest.ResponsavelRetencaoSpecified = true;
                    servDest.ResponsavelRetencao = 2;
                }
                else
                    servDest.ResponsavelRetencaoSpecified = false;
            }

            servDest.Valores.ValorIss = servOrig.Valores.ValorIss;
            // ValorIss is copied but always marked absent, so this conversion never sends it.
            servDest.Valores.ValorIssSpecified = false;
            servDest.Valores.OutrasRetencoes = servOrig.Valores.OutrasRetencoes;
            servDest.Valores.OutrasRetencoesSpecified = servOrig.Valores.OutrasRetencoesSpecified;
            servDest.Valores.AliquotaSpecified = servOrig.Valores.AliquotaSpecified;
            // "Aliquota_zerada" takes precedence and sends 0.00 with the presence flag copied from
            // the source; otherwise "layoutOurinhos" omits the rate; otherwise it is copied.
            if (zerarAliq)
                servDest.Valores.Aliquota = 0.00m;
            else if (omitirSerieAliquotaZero)
            {
                servDest.Valores.AliquotaSpecified = false;
            }
            else
                servDest.Valores.Aliquota = servOrig.Valores.Aliquota;

            servDest.Valores.DescontoCondicionado = servOrig.Valores.DescontoCondicionado;
            servDest.Valores.DescontoCondicionadoSpecified = servOrig.Valores.DescontoCondicionadoSpecified;
            servDest.Valores.DescontoIncondicionado = servOrig.Valores.DescontoIncondicionado;
            servDest.Valores.DescontoIncondicionadoSpecified = servOrig.Valores.DescontoIncondicionadoSpecified;

            // A dotted code is used as is; otherwise the first two and last two characters are
            // joined with a dot, so "1401" becomes "14.01". Input shorter than two characters
            // throws, and codes RetornaItemLista does not know become Item0101.
            if (servOrig.ItemListaServico.Contains("."))
                servDest.ItemListaServico = RetornaItemLista(servOrig.ItemListaServico);
            else
                servDest.ItemListaServico = RetornaItemLista(servOrig.ItemListaServico.Substring(0, 2) + "." + servOrig.ItemListaServico.Substring(servOrig.ItemListaServico.Length - 2, 2));
            Log.WriteLine("ItemListaServico: " + servDest.ItemListaServico);

            // CNAE is omitted when "EnviaCodigoCnae" is exactly "nao" or under "layoutOurinhos";
            // otherwise value and flag are copied.
            if (enviaCNAE.Equals("nao") || omitirSerieAliquotaZero)
            {
                servDest.CodigoCnaeSpecified = false;
            }
            else
            {
                servDest.CodigoCnaeSpecified = servOrig.CodigoCnaeSpecified;
                servDest.CodigoCnae = servOrig.CodigoCnae;
            }

            if (omitirSerieAliquotaZero)
                servDest.CodigoTributacaoMunicipio = null;
            else
                servDest.CodigoTributacaoMunicipio = servOrig.CodigoTributacaoMunicipio;

            servDest.Discriminacao = servOrig.Discriminacao;
            servDest.CodigoMunicipio = servOrig.CodigoMunicipio;
            servDest.ExigibilidadeISS = servOrig.ExigibilidadeISS;

            // MunicipioIncidencia is sent only for ExigibilidadeISS 1, 6 or 7, set to the service
            // municipality; for any other value it is flagged absent.
            servDest.MunicipioIncidenciaSpecified = false;
            if (servDest.ExigibilidadeISS == 1
                || servDest.ExigibilidadeISS == 6
                || servDest.ExigibilidadeISS == 7)
            {
                servDest.MunicipioIncidenciaSpecified = true;
                servDest.MunicipioIncidencia = servOrig.CodigoMunicipio;
            }
            servDest.NumeroProcesso = servOrig.NumeroProcesso;

            infDest.Prestador = new nfse_smarapd.tcIdentificacaoPessoaEmpresa();
            infDest.Prestador.CpfCnpj = new nfse_smarapd.tcCpfCnpj();
            // The CNPJ/CPF kind comes from the declaration's prestador while the number comes from
            // LoteRps; any kind other than Cnpj maps to Cpf.
            infDest.Prestador.CpfCnpj.ItemElementName = infOrig.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_smarapd.ItemChoiceType1.Cnpj : nfse_smarapd.ItemChoiceType1.Cpf;
            infDest.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            infDest.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;

            infDest.TomadorServico = new nfse_smarapd.tcDadosTomador();
            nfse_smarapd.tcDadosTomador tomadorDest = infDest.TomadorServico;
            tcDadosTomador tomadorOrig = infOrig.Tomador;
            // Tomador must be present in the source since it is read unconditionally; only
            // identification and name are copied on this path, not address or contact.
            if (tomadorOrig.IdentificacaoTomador != null)
            {
                tomadorDest.IdentificacaoTomador = new nfse_smarapd.tcIdentificacaoPessoaEmpresa();
                if (tomadorOrig.IdentificacaoTomador.CpfCnpj != null)
                {
                    tomadorDest.IdentificacaoTomador.CpfCnpj = new nfse_smarapd.tcCpfCnpj();
                    tomadorDest.IdentificacaoTomador.CpfCnpj.ItemElementName = tomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_smarapd.ItemChoiceType1.Cnpj : nfse_smarapd.ItemChoiceType1.Cpf;
                    tomadorDest.IdentificacaoTomador.CpfCnpj.Item = tomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                }
                tomadorDest.IdentificacaoTomador.InscricaoMunicipal = tomadorOrig.IdentificacaoTomador.InscricaoMunicipal;
            }
            tomadorDest.RazaoSocial = tomadorOrig.RazaoSocial;

            // For ExigibilidadeISS 4 the country code comes from the first service complement when
            // set, so ComplementoServicos needs at least one entry in that case.
            if (servOrig.ExigibilidadeISS == 4)
            {
                if (orig.ComplementoServicos[0].Servico.CodigoPais != null)
                    servDest.CodigoPais = orig.ComplementoServicos[0].Servico.CodigoPais;
            }
            // Intermediario and RpsSubstituido are left out of every request built here.
            infDest.Intermediario = null;
            return gerar;
        }

        /// <summary>
        /// Converts the whole lot, one nfse_smarapd declaration per RPS, using the same per-CNPJ
        /// settings as ConverteGerarNfseEnvio plus tomador address, contact, complementary text and
        /// the substituted RPS. Lot and declaration Id values are copied through, and the signing
        /// step in BeltaroEnviarLoteRps is given "Id" as the attribute name.
        /// </summary>
        private nfse_smarapd.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(EnviarLoteRpsEnvio orig, BeltaroEnviarLoteRpsEnvio envio)
        {
            nfse_smarapd.EnviarLoteRpsEnvio retorno = new nfse_smarapd.EnviarLoteRpsEnvio();
            retorno.LoteRps = new nfse_smarapd.tcLoteRps();
            retorno.LoteRps.Id = orig.LoteRps.Id;
            retorno.LoteRps.versao = VERSAO_ABRASF;
            retorno.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            retorno.LoteRps.Prestador = new nfse_smarapd.tcIdentificacaoPessoaEmpresa();
            retorno.LoteRps.Prestador.CpfCnpj = new nfse_smarapd.tcCpfCnpj();
            retorno.LoteRps.Prestador.CpfCnpj.ItemElementName = orig.LoteRps.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_smarapd.ItemChoiceType1.Cnpj : nfse_smarapd.ItemChoiceType1.Cpf;
            retorno.LoteRps.Prestador.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            retorno.LoteRps.Prestador.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;

            //Verifica se deve zerar aliquota por configuração
            bool zerarAliq = FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "Aliquota_zerada").ToLower() == "sim";
            string enviaCNAE = FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "EnviaCodigoCnae");
            //Verifica se o as tags de Serie e Aliquota deve ser omitidas por configuração
            bool omitirSerieAliquotaZero = FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "layoutOurinhos").Trim().ToLower() == "sim";

            retorno.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            // The array length comes from QuantidadeRps, not from ListaRps.Length, so ListaRps
            // needs at least that many entries or the loop throws, and any extra entries are
            // ignored.
            retorno.LoteRps.ListaRps = new nfse_smarapd.tcDeclaracaoPrestacaoServico[retorno.LoteRps.QuantidadeRps];
            for (int i = 0; i < retorno.LoteRps.QuantidadeRps; i++)
            {
                retorno.LoteRps.ListaRps[i] = new nfse_smarapd.tcDeclaracaoPrestacaoServico();
                retorno.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_smarapd.tcInfDeclaracaoPrestacaoServico();
                nfse_smarapd.tcInfDeclaracaoPrestacaoServico inf = retorno.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                retorno.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps = new nfse_smarapd.tcInfRps();

                nfse_smarapd.tcInfRps _rps = retorno.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                tcInfRps rps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                tcInfDeclaracaoPrestacaoServico infOrig = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                retorno.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Id = infOrig.Id;

                inf.Servico = new nfse_smarapd.tcDadosServico();
                nfse_smarapd.tcDadosServico serv = inf.Servico;

                tcDadosServico serv_orig = infOrig.Servico;


                _rps.Id = rps.Id;
                _rps.IdentificacaoRps = new nfse_smarapd.tcIdentificacaoRps();
                // The number is copied as text here, unlike the GerarNfse path which normalizes it
                // through int.
                _rps.IdentificacaoRps.Numero = rps.IdentificacaoRps.Numero;
                if (!omitirSerieAliquotaZero)
                    _rps.IdentificacaoRps.Serie = rps.IdentificacaoRps.Serie;
                else
                    _rps.IdentificacaoRps.Serie = "0";
                _rps.IdentificacaoRps.Tipo = rps.IdentificacaoRps.Tipo;
                _rps.DataEmissao = rps.DataEmissao;
                // Competencia takes the RPS emission date, not the source Competencia.
                inf.Competencia = rps.DataEmissao;

                // The prestador's municipality; compared below with the tomador's to decide
                // whether the tomador's municipal registration is sent.
                int x_cidProprio = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;

                //verificar a carga de configuração junto ao cliente para saber se estamos setando informação que não deve ser setada ou se os valores de origem estão incorretos
                string regimeEsp = FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "regimeEspecialTributacao").Trim().ToLower();
                if (!string.IsNullOrEmpty(regimeEsp))
                {
                    if (infOrig.RegimeEspecialTributacaoSpecified || infOrig.RegimeEspecialTributacao > 0)
                    {
                        inf.RegimeEspecialTributacao = infOrig.RegimeEspecialTributacao;
                    }
                    else
                    {
                        inf.RegimeEspecialTributacao =
                            SByte.Parse(!string.IsNullOrEmpty(regimeEsp) ? regimeEsp : "1");
                    }
                    inf.RegimeEspecialTributacaoSpecified = true;
                }
                else
                {
                    inf.RegimeEspecialTributacaoSpecified = infOrig.RegimeEspecialTributacaoSpecified;
                    inf.RegimeEspecialTributacao = infOrig.RegimeEspecialTributacao;
                }
                inf.OptanteSimplesNacional = infOrig.OptanteSimplesNacional;
                inf.IncentivoFiscal = infOrig.IncentivoFiscal;

                _rps.Status = rps.Status;
                if (rps.RpsSubstituido != null)
                {
                    _rps.RpsSubstituido = new nfse_smarapd.tcIdentificacaoRps();
                    _rps.RpsSubstituido.Numero = rps.RpsSubstituido.Numero;
                    _rps.RpsSubstituido.Serie = rps.RpsSubstituido.Serie;
                    _rps.RpsSubstituido.Tipo = rps.RpsSubstituido.Tipo;
                }
                serv.Valores = new nfse_smarapd.tcValoresDeclaracaoServico();
                nfse_smarapd.tcValoresDeclaracaoServico valores = serv.Valores;
                tcValoresDeclaracaoServico valores_ser = serv_orig.Valores;
                //converter o decimal de ponto para virgula td
                valores.ValorServicos = decimal.Parse(valores_ser.ValorServicos.ToString("n2"));
                valores.ValorDeducoes = valores_ser.ValorDeducoes;
                valores.ValorDeducoesSpecified = valores_ser.ValorDeducoesSpecified;
                valores.ValorPis = valores_ser.ValorPis;
                valores.ValorPisSpecified = valores_ser.ValorPisSpecified;
                valores.ValorCofins = valores_ser.ValorCofins;
                valores.ValorCofinsSpecified = valores_ser.ValorCofinsSpecified;
                valores.ValorInss = valores_ser.ValorInss;
                valores.ValorInssSpecified = valores_ser.ValorInssSpecified;
                valores.ValorIr = valores_ser.ValorIr;
                valores.ValorIrSpecified = valores_ser.ValorIrSpecified;
                valores.ValorCsll = valores_ser.ValorCsll;
                valores.ValorCsllSpecified = valores_ser.ValorCsllSpecified;
                serv.IssRetido = serv_orig.IssRetido;
                string resp;
                if (serv.IssRetido == 1)
                {
                    resp = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "responsavelRetencao").Trim().ToLower();
                    Log.WriteLine("responsavelRetencao: " + resp);
                    if (resp.Equals("tomador"))
                    {
                        serv.ResponsavelRetencaoSpecified = true;
                        serv.ResponsavelRetencao = 1;
                    }
                    else if (resp.Equals("intermediario"))
                    {
                        serv.ResponsavelRetencaoSpecified = true;
                        serv.ResponsavelRetencao = 2;
                    }
                    else
                        serv.ResponsavelRetencaoSpecified = false;
                }
                // The flag is copied and then forced false, so the final state is always absent.
                valores.ValorIssSpecified = valores_ser.ValorIssSpecified;
                valores.ValorIss = valores_ser.ValorIss;
                valores.ValorIssSpecified = false;
                valores.OutrasRetencoes = valores_ser.OutrasRetencoes;
                valores.OutrasRetencoesSpecified = valores_ser.OutrasRetencoesSpecified;
                valores.AliquotaSpecified = valores_ser.AliquotaSpecified;
                // Four cases: "Aliquota_zerada" sends 0.00 with the source flag; "layoutOurinhos"
                // with OptanteSimplesNacional 1 sends the rate rounded to two places and flagged
                // present; "layoutOurinhos" with any other option omits it; otherwise the rate is
                // copied.
                if (zerarAliq)
                    valores.Aliquota = 0.00m;
                else   if (omitirSerieAliquotaZero && inf.OptanteSimplesNacional == 1)
                {
                    valores.AliquotaSpecified = true;                   
                    valores.Aliquota = decimal.Parse(valores_ser.Aliquota.ToString("n2"));                  
                }
                else   if (omitirSerieAliquotaZero && inf.OptanteSimplesNacional != 1)                   
                {
                    valores.AliquotaSpecified = false;
                }
                else
                    valores.Aliquota = valores_ser.Aliquota;
                valores.DescontoCondicionado = valores_ser.DescontoCondicionado;
                valores.DescontoCondicionadoSpecified = valores_ser.DescontoCondicionadoSpecified;
                valores.DescontoIncondicionado = valores_ser.DescontoIncondicionado;
                valores.DescontoIncondicionadoSpecified = valores_ser.DescontoIncondicionadoSpecified;

                // Same code normalization as in ConverteGerarNfseEnvio.
                if (serv_orig.ItemListaServico.Contains("."))
                {
                    serv.ItemListaServico = RetornaItemLista(serv_orig.ItemListaServico);
                }
                else
                {
                    serv.ItemListaServico = RetornaItemLista(serv_orig.ItemListaServico.Substring(0, 2) + "." + serv_orig.ItemListaServico.Substring(serv_orig.ItemListaServico.Length - 2, 2));
                }
                Log.WriteLine("ItemListaServico: " + serv.ItemListaServico);
                
                if (enviaCNAE.Equals("nao") || omitirSerieAliquotaZero)
                {
                    serv.CodigoCnaeSpecified = false;
                }
                else
                {
                    serv.CodigoCnaeSpecified = serv_orig.CodigoCnaeSpecified;
                    serv.CodigoCnae = serv_orig.CodigoCnae;
                }
                
                if (omitirSerieAliquotaZero)
                    serv.CodigoTributacaoMunicipio = null;
                else
                    serv.CodigoTributacaoMunicipio = serv_orig.CodigoTributacaoMunicipio;

                serv.Discriminacao = serv_orig.Discriminacao;
                serv.CodigoMunicipio = serv_orig.CodigoMunicipio;
                serv.ExigibilidadeISS = serv_orig.ExigibilidadeISS;
                // The incidence municipality is set only for these three exigibility values;
                // otherwise it keeps the type's default state.
                if (serv_orig.ExigibilidadeISS == 1 ||
                    serv_orig.ExigibilidadeISS == 6 ||
                    serv_orig.ExigibilidadeISS == 7
                )
                {
                    serv.MunicipioIncidenciaSpecified = true;
                    serv.MunicipioIncidencia = serv_orig.CodigoMunicipio;
                }

                //Complemento RPS
                if (envio.ComplementoRps[i] != null)
                {
                    // The scan runs only when the i-th complement exists, then checks every
                    // complement for the same number and series, so the last match sets
                    // InformacoesComplementares; the series compared is the converted one, which
                    // is "0" under "layoutOurinhos".
                    for (int j = 0; j < envio.ComplementoRps.Length; j++)
                    {
                        if (_rps.IdentificacaoRps.Numero == envio.ComplementoRps[j].IdentificacaoRps.Numero &&
                            _rps.IdentificacaoRps.Serie == envio.ComplementoRps[j].IdentificacaoRps.Serie)
                        {
                            inf.InformacoesComplementares = envio.ComplementoRps[j].Observacao;
                        }
                    }
                }

                // Here kind and number both come from LoteRps.
                inf.Prestador = new nfse_smarapd.tcIdentificacaoPessoaEmpresa();
                inf.Prestador.CpfCnpj = new nfse_smarapd.tcCpfCnpj();
                inf.Prestador.CpfCnpj.ItemElementName = orig.LoteRps.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_smarapd.ItemChoiceType1.Cnpj : nfse_smarapd.ItemChoiceType1.Cpf;
                inf.Prestador.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
                inf.Prestador.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;

                // A source without tomador leaves TomadorServico unset.
                if (infOrig.Tomador != null)
                {
                    inf.TomadorServico = new nfse_smarapd.tcDadosTomador();
                    nfse_smarapd.tcDadosTomador tomador = inf.TomadorServico;
                    tcDadosTomador tomador_orig = infOrig.Tomador;
                    if (tomador_orig.IdentificacaoTomador != null)
                    {
                        tomador.IdentificacaoTomador = new nfse_smarapd.tcIdentificacaoPessoaEmpresa();
                        if (tomador_orig.IdentificacaoTomador.CpfCnpj != null)
                        {
                            tomador.IdentificacaoTomador.CpfCnpj = new nfse_smarapd.tcCpfCnpj();
                            tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = tomador_orig.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_smarapd.ItemChoiceType1.Cnpj : nfse_smarapd.ItemChoiceType1.Cpf;
                            tomador.IdentificacaoTomador.CpfCnpj.Item = tomador_orig.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        // The municipal registration is sent only when the tomador's address
                        // municipality equals the prestador's; a tomador without address never
                        // gets it.
                        if (tomador_orig.Endereco != null && x_cidProprio == tomador_orig.Endereco.CodigoMunicipio)
                            tomador.IdentificacaoTomador.InscricaoMunicipal = tomador_orig.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    tomador.RazaoSocial = tomador_orig.RazaoSocial;

                    if (tomador_orig.Endereco != null)
                    {
                        // "EX" in any case marks a foreign tomador: a tcEnderecoExterior gets the
                        // trimmed country code, empty when absent, and the "NomePais" complement
                        // field of this RPS as the full address. Other tomadores get a tcEndereco
                        // whose UF is mapped by SelecionaUF. Uf must not be null.
                        if (tomador_orig.Endereco.Uf.ToUpper().Equals("EX"))
                        {
                            serv.CodigoMunicipio = serv_orig.CodigoMunicipio;

                            if (serv_orig.CodigoPais != null)
                                serv.CodigoPais = serv_orig.CodigoPais;

                            nfse_smarapd.tcEnderecoExterior vEndDest = new nfse_smarapd.tcEnderecoExterior();
                            vEndDest.CodigoPais = (serv_orig.CodigoPais ?? "").Trim();
                            vEndDest.EnderecoCompletoExterior = FunGenericas.BuscaCampoComplementoRps(envio, "NomePais", _rps.IdentificacaoRps.Numero, _rps.IdentificacaoRps.Serie, _rps.IdentificacaoRps.Tipo);
                            tomador.Item = vEndDest;
                        }
                        else
                        {
                            nfse_smarapd.tcEndereco endereco = new nfse_smarapd.tcEndereco();
                            endereco.Endereco = tomador_orig.Endereco.Endereco;
                            endereco.Numero = tomador_orig.Endereco.Numero;
                            endereco.Complemento = tomador_orig.Endereco.Complemento;
                            endereco.Bairro = tomador_orig.Endereco.Bairro;
                            endereco.CodigoMunicipio = tomador_orig.Endereco.CodigoMunicipio;
                            endereco.Uf = SelecionaUF(tomador_orig.Endereco.Uf);
                            endereco.Cep = tomador_orig.Endereco.Cep;
                            tomador.Item = endereco;
                        }
                    }

                    // Contato holds a single choice; when both phone and e-mail exist, the e-mail,
                    // assigned second, is the one sent.
                    if (tomador_orig.Contato != null)
                    {
                        tomador.Contato = new nfse_smarapd.tcContato();
                        if (tomador_orig.Contato.Telefone != null)
                        {
                            tomador.Contato.ItemElementName = nfse_smarapd.ItemChoiceType.Telefone;
                            tomador.Contato.Item = tomador_orig.Contato.Telefone;
                        }
                        if (tomador_orig.Contato.Email != null)
                        {
                            tomador.Contato.ItemElementName = nfse_smarapd.ItemChoiceType.Email;
                            tomador.Contato.Item = tomador_orig.Contato.Email;
                        }
                    }
                }
                inf.Intermediario = null;

            }
            return retorno;
        }

        /// <summary>
        /// Copies the prestador identification and the protocol; the protocol text is passed on as
        /// given, whether it came from the service or was composed by the GerarNfse path.
        /// </summary>
        private nfse_smarapd.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(ConsultarLoteRpsEnvio orig)
        {
            nfse_smarapd.ConsultarLoteRpsEnvio retorno = new nfse_smarapd.ConsultarLoteRpsEnvio();

            retorno.Prestador = new nfse_smarapd.tcIdentificacaoPessoaEmpresa();
            retorno.Prestador.CpfCnpj = new nfse_smarapd.tcCpfCnpj();
            retorno.Prestador.CpfCnpj.ItemElementName = orig.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_smarapd.ItemChoiceType1.Cnpj : nfse_smarapd.ItemChoiceType1.Cpf;
            retorno.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            retorno.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            retorno.Protocolo = orig.Protocolo;

            return retorno;
         }

        /// <summary>
        /// Mirrors the prestador and RPS identification without consulting any setting.
        /// </summary>
        private nfse_smarapd.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(ConsultarNfseRpsEnvio orig)
        {
            nfse_smarapd.ConsultarNfseRpsEnvio consNFS = new nfse_smarapd.ConsultarNfseRpsEnvio();

            consNFS.Prestador = new nfse_smarapd.tcIdentificacaoPessoaEmpresa();
            consNFS.Prestador.CpfCnpj = new nfse_smarapd.tcCpfCnpj();
            consNFS.Prestador.CpfCnpj.ItemElementName = orig.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_smarapd.ItemChoiceType1.Cnpj : nfse_smarapd.ItemChoiceType1.Cpf;
            consNFS.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            consNFS.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;

            consNFS.IdentificacaoRps = new nfse_smarapd.tcIdentificacaoRps();
            consNFS.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
            consNFS.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            consNFS.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;

            return consNFS;
        }

        /// <summary>
        /// Only the CPF/CNPJ number is copied, not its kind; the NFS-e number is shortened by
        /// FormataNumero.
        /// </summary>
        private nfse_smarapd.CancelarNfseEnvio ConverteCancelarNfseEnvio(CancelarNfseEnvio orig)
        {
            nfse_smarapd.CancelarNfseEnvio retorno = new nfse_smarapd.CancelarNfseEnvio();
            retorno.Pedido = new nfse_smarapd.tcPedidoCancelamento();
            retorno.Pedido.InfPedidoCancelamento = new nfse_smarapd.tcInfPedidoCancelamento();
            retorno.Pedido.InfPedidoCancelamento.Id = orig.Pedido.InfPedidoCancelamento.Id;
            retorno.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_smarapd.tcIdentificacaoNfse();
            retorno.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_smarapd.tcCpfCnpj();
            retorno.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;

            retorno.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;

            retorno.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = FormataNumero(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);

            retorno.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;

            retorno.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            return retorno;
        }

        /// <summary>
        /// Both bounds go through FormataNumero, so a 12-character number keeps its last 8
        /// characters.
        /// </summary>
        private nfse_smarapd.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(ConsultarNfseFaixaEnvio orig)
        {
            nfse_smarapd.ConsultarNfseFaixaEnvio consNFSf = new nfse_smarapd.ConsultarNfseFaixaEnvio();
            consNFSf.Prestador = new nfse_smarapd.tcIdentificacaoPessoaEmpresa();
            consNFSf.Prestador.CpfCnpj = new nfse_smarapd.tcCpfCnpj();
            consNFSf.Prestador.CpfCnpj.ItemElementName = orig.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_smarapd.ItemChoiceType1.Cnpj : nfse_smarapd.ItemChoiceType1.Cpf;
            consNFSf.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            consNFSf.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;

            consNFSf.Faixa = new nfse_smarapd.ConsultarNfseFaixaEnvioFaixa();
            consNFSf.Faixa.NumeroNfseInicial = FormataNumero(orig.Faixa.NumeroNfseInicial);
            consNFSf.Faixa.NumeroNfseFinal = FormataNumero(orig.Faixa.NumeroNfseFinal);
            

            return consNFSf;
        }

        /// <summary>
        /// Turns MensagemRetorno nodes into concatenated XML fragments, reading code, message and
        /// correction by position (first, second and third child) rather than by name, and filling
        /// empty ones with fixed texts such as E99 for the code. An empty node list yields an empty
        /// string.
        /// </summary>
        private void ConverteListaMensagemRetorno(XmlNodeList listadeerros, out string msgRetorno)
        {
            msgRetorno = "";
            string codigo = "";
            string mensagem = "";
            string correcao = "";

            foreach (XmlNode node in listadeerros)
            {
                codigo = node.ChildNodes.Item(0)!=null ? node.ChildNodes.Item(0).InnerText : "";
                mensagem = node.ChildNodes.Item(1)!=null ? node.ChildNodes.Item(1).InnerText : "";
                correcao = node.ChildNodes.Item(2)!=null ? node.ChildNodes.Item(2).InnerText : "";

                // Trim is used only for the emptiness test; non-empty values keep their
                // surrounding spaces.
                if (codigo.Trim().Equals(""))
                    codigo = "E99";
                if (mensagem.Trim().Equals(""))
                    mensagem = "Não foi retornada mensagem de retorno!";
                if (correcao.Trim().Equals(""))
                    correcao = "Verficar erro encontrado!";

                msgRetorno = msgRetorno + "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" +
                   mensagem + "</Mensagem><Correcao>" +
                   correcao + "</Correcao></MensagemRetorno>";
            }
        }

        /// <summary>
        /// Object form of the message list: one entry per MensagemRetorno, children matched by
        /// local name, Correcao defaulting to "Verificar Retorno". It returns null after logging
        /// when the reply has no ListaMensagemRetorno or that list has no MensagemRetorno, and
        /// invalid XML throws from LoadXml.
        /// </summary>
        private ListaMensagemRetorno ConverteListaMensagemRetorno(string resp)
        {
            ListaMensagemRetorno retorno = new ListaMensagemRetorno();

            XmlDocument XmlErro = new XmlDocument();
            XmlErro.LoadXml(resp);
            XmlNodeList node_list_erros = XmlErro.GetElementsByTagName("ListaMensagemRetorno", "*");
            if (node_list_erros != null && node_list_erros.Count > 0)
            {
                XmlNodeList node_list = XmlErro.GetElementsByTagName("MensagemRetorno", "*");
                if (node_list != null && node_list.Count > 0)
                {
                    Log.WriteLine("Erros Retornados: " + node_list.Count);

                    retorno.MensagemRetorno = new tcMensagemRetorno[node_list.Count];
                    for (int i = 0; i < node_list.Count; i++)
                    {

                        XmlNode node = node_list[i];

                        string codigo = "";
                        string mensagem = "";
                        string correcao = "Verificar Retorno";
                        foreach (XmlNode filho in node.ChildNodes)
                        {
                            if (filho.LocalName.Equals("Codigo"))
                                codigo = filho.InnerText;
                            else
                                if (filho.LocalName.Equals("Mensagem"))
                                mensagem = filho.InnerText;
                            else
                                if (filho.LocalName.Equals("Correcao"))
                                correcao = filho.InnerText;
                        }

                        retorno.MensagemRetorno[i] = new tcMensagemRetorno();
                        retorno.MensagemRetorno[i].Codigo = codigo;
                        retorno.MensagemRetorno[i].Mensagem = mensagem;
                        retorno.MensagemRetorno[i].Correcao = correcao;
                    }
                    return retorno;
                }

            }
            Log.WriteLine("Não montou lista mensagem retorno");
            return null;
        }

        /// <summary>
        /// Converts a deserialized lot-query reply. A reply text mentioning "mensagemretorno" sets
        /// Situacao 3 and the message list; if orig.Item is a note list, Situacao 4 and the first
        /// note replace that, so a note wins over messages. orig.Item must be non-null because its
        /// type is logged first.
        /// </summary>
        public ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_smarapd.ConsultarLoteRpsResposta orig, string resp)
        {
            ConsultarLoteRpsResposta retorno = new ConsultarLoteRpsResposta();
            Log.WriteLine("orig.Item.GetType():" + orig.Item.GetType());
            if (resp.ToLower().Contains("mensagemretorno"))
            {
                retorno.Situacao = 3;
                retorno.Item = ConverteListaMensagemRetorno(resp);
            }
            if (orig.Item.GetType() == typeof(nfse_smarapd.ConsultarLoteRpsRespostaListaNfse))
            {
                retorno.Situacao = 4;
                retorno.Item = new ConsultarLoteRpsRespostaListaNfse();

                // Only the first CompNfse of the list is converted, and its version is written as
                // "2.00".
                tcCompNfse[] listaCompNfse = new tcCompNfse[1];
                listaCompNfse[0] = new tcCompNfse();

                nfse_smarapd.ConsultarLoteRpsRespostaListaNfse lista = (nfse_smarapd.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                listaCompNfse[0].Nfse = new tcNfse();
                listaCompNfse[0].Nfse.versao = "2.00";
                listaCompNfse[0].Nfse.InfNfse = new tcInfNfse();

                nfse_smarapd.tcInfNfse infOrig = lista.CompNfse[0].Nfse.InfNfse;
                tcInfNfse infDest = listaCompNfse[0].Nfse.InfNfse;
                ConverteNfse(infOrig, infDest);
                ((ConsultarLoteRpsRespostaListaNfse)retorno.Item).CompNfse = listaCompNfse;
            }
            return retorno;

        }

        /// <summary>
        /// Messages take precedence. Otherwise orig.Item is cast to tcRetCancelamento, throwing
        /// InvalidCastException for any other type; when it holds NfseCancelamento, its
        /// confirmation is copied, and when it does not, the response is returned with no Item.
        /// </summary>
        public CancelarNfseResposta ConverteCancelarNfseResposta(nfse_smarapd.CancelarNfseResposta orig, string resp)
        {
            CancelarNfseResposta retorno = new CancelarNfseResposta();
            if (resp.ToLower().Contains("mensagemretorno"))
            {
                retorno.Item = ConverteListaMensagemRetorno(resp);
            }
            else
            {
                nfse_smarapd.tcRetCancelamento cancel = (nfse_smarapd.tcRetCancelamento)orig.Item;
                if (cancel.NfseCancelamento == null)
                    return retorno;

                RetCancelamento ret = new RetCancelamento();
                ret.NfseCancelamento = new tcCancelamentoNfse[1];
                ret.NfseCancelamento[0] = new tcCancelamentoNfse();
                ret.NfseCancelamento[0].versao = "2.00";
                tcConfirmacaoCancelamento confirmacao = new tcConfirmacaoCancelamento();
                nfse_smarapd.tcCancelamentoNfse canc = cancel.NfseCancelamento;
                nfse_smarapd.tcConfirmacaoCancelamento conf = canc.Confirmacao;

                confirmacao.Pedido = new tcPedidoCancelamento();
                confirmacao.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                confirmacao.Pedido.InfPedidoCancelamento.Id = conf.Pedido.InfPedidoCancelamento.Id;
                confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento = conf.Pedido.InfPedidoCancelamento.CodigoCancelamento;
                confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
                // The document kind is always written as Cnpj, whatever kind the service returned.
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                confirmacao.DataHora = conf.DataHora;

                ret.NfseCancelamento[0].Confirmacao = confirmacao;
                retorno.Item = ret;
            }
            return retorno;
        }

        /// <summary>
        /// Fills an ABRASF tcInfNfse from the service's tcInfNfse for the three response
        /// converters. Most optional values are flagged absent, and several are fixed: RPS Status
        /// 1, CodigoPais "1058", no NumeroProcesso, no construction data and no special regime.
        /// </summary>
        private void ConverteNfse(nfse_smarapd.tcInfNfse nfseOrig, tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = nfseOrig.NfseSubstituida;
            nfseDest.OutrasInformacoes = null;
            if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico != null
                && nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores != null)
            {
                nfseDest.ValoresNfse = new tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;
                // Net value is ValorServicos minus each of PIS, COFINS, INSS, IR and CSLL that is
                // flagged present: 1000 with PIS 6.50 and COFINS 30 present and the rest absent
                // gives 963.50. Other retentions and discounts are not subtracted.
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos -
                    (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified ? nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis : 0) -
                    (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified ? nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins : 0) -
                    (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified ? nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss : 0) -
                    (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified ? nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr : 0) -
                    (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified ? nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll : 0);
            }
            nfseDest.ValorCreditoSpecified = false;
            if (nfseOrig.PrestadorServico != null && nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = true;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                // The UF enum is written by name and the CEP's text has hyphens removed.
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf.ToString();
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString().Replace("-", "");
            }

            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf.ToString();
            }
            nfseDest.DeclaracaoPrestacaoServico = new tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
            tcInfDeclaracaoPrestacaoServico infDest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            infDest.Rps = new tcInfRps();
            infDest.Rps.IdentificacaoRps = new tcIdentificacaoRps();
            // Without IdentificacaoRps, the number comes from the RPS Id with "rps_" removed, so
            // "rps_15" gives "15", with series "1" and type 1.
            if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps != null)
            {
                infDest.Rps.IdentificacaoRps.Numero = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
                infDest.Rps.IdentificacaoRps.Serie = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                infDest.Rps.IdentificacaoRps.Tipo = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo;
            }
            else
            {
                infDest.Rps.IdentificacaoRps.Numero = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.Id.Replace("rps_", "");
                infDest.Rps.IdentificacaoRps.Serie = "1";
                infDest.Rps.IdentificacaoRps.Tipo = 1;
            }
            infDest.Rps.DataEmissao = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao;
            infDest.Rps.Status = 1;
            infDest.Rps.RpsSubstituido = null;
            infDest.Competencia = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Competencia;
            infDest.Servico = new tcDadosServico();
            nfse_smarapd.tcDadosServico origServ = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico;
            tcDadosServico destServ = infDest.Servico;
            // Only ValorServicos and IssRetido are carried over; every other value is flagged
            // absent. Without Valores, IssRetido keeps its default.
            if (origServ.Valores != null)
            {
                infDest.Servico.Valores = new tcValoresDeclaracaoServico();
                nfse_smarapd.tcValoresDeclaracaoServico origValores = origServ.Valores;
                tcValoresDeclaracaoServico destValores = destServ.Valores;
                destValores.ValorServicos = origValores.ValorServicos;
                destValores.ValorDeducoesSpecified = false;
                destValores.ValorPisSpecified = false;
                destValores.ValorCofinsSpecified = false;
                destValores.ValorInssSpecified = false;
                destValores.ValorIrSpecified = false;
                destValores.ValorCsllSpecified = false;
                destValores.OutrasRetencoesSpecified = false;
                destValores.ValorIssSpecified = false;
                destValores.AliquotaSpecified = false;
                destValores.DescontoIncondicionadoSpecified = false;
                destValores.DescontoCondicionadoSpecified = false;
                destServ.IssRetido = origServ.IssRetido;
            }
            destServ.ResponsavelRetencaoSpecified = false;
            destServ.ItemListaServico = origServ.ItemListaServico.ToString();
            destServ.CodigoCnaeSpecified = origServ.CodigoCnaeSpecified;
            destServ.CodigoCnae = origServ.CodigoCnae;
            destServ.CodigoTributacaoMunicipio = origServ.CodigoTributacaoMunicipio;
            destServ.Discriminacao = origServ.Discriminacao;
            destServ.CodigoMunicipio = origServ.CodigoMunicipio;
            destServ.CodigoPais = "1058";
            destServ.ExigibilidadeISS = origServ.ExigibilidadeISS;
            destServ.MunicipioIncidenciaSpecified = false;
            destServ.NumeroProcesso = null;
            if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador != null)
            {
                infDest.Prestador = new tcIdentificacaoPrestador();
                infDest.Prestador.CpfCnpj = new tcCpfCnpj();
                infDest.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                infDest.Prestador.CpfCnpj.Item = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item;
                infDest.Prestador.InscricaoMunicipal = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal;
            }
            // The tomador is copied only when TomadorServico, IdentificacaoTomador and its CpfCnpj
            // all exist.
            if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico != null && nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.IdentificacaoTomador != null)
                if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.IdentificacaoTomador.CpfCnpj != null)
            {
                if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico != null)
                {
                    infDest.Tomador = new tcDadosTomador();
                    infDest.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    infDest.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                    infDest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_smarapd.ItemChoiceType1.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
                    infDest.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.IdentificacaoTomador.CpfCnpj.Item;
                    infDest.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
                    infDest.Tomador.RazaoSocial = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.RazaoSocial;
                    if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.Item != null)
                    {
                        // The address type is identified by comparing the runtime type's full name
                        // as text, so only the nfse_smarapd types with exactly these names are
                        // matched.
                        if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.Item.GetType().ToString() == "nfse_smarapd.tcEndereco")
                        {
                            nfse_smarapd.tcEndereco enderecoOrig = (nfse_smarapd.tcEndereco)nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.Item;
                            infDest.Tomador.Endereco = new tcEndereco();
                            infDest.Tomador.Endereco.Endereco = enderecoOrig.Endereco;
                            infDest.Tomador.Endereco.Numero = enderecoOrig.Numero;
                            infDest.Tomador.Endereco.Complemento = enderecoOrig.Complemento;
                            infDest.Tomador.Endereco.Bairro = enderecoOrig.Bairro;
                            infDest.Tomador.Endereco.CodigoMunicipioSpecified = true;
                            infDest.Tomador.Endereco.CodigoMunicipio = enderecoOrig.CodigoMunicipio;
                            infDest.Tomador.Endereco.Uf = enderecoOrig.Uf.ToString();
                            infDest.Tomador.Endereco.CodigoPaisSpecified = false;
                            infDest.Tomador.Endereco.Cep = enderecoOrig.Cep.ToString().Replace("-", "");
                        }
                        else if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.Item.GetType().ToString() == "nfse_smarapd.tcEnderecoExterior")
                        {
                            // A foreign address puts the full text into Endereco and parses the
                            // trimmed country code to int when present; a non-numeric code throws.
                            nfse_smarapd.tcEnderecoExterior enderecoOrig = (nfse_smarapd.tcEnderecoExterior)nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.Item;
                            infDest.Tomador.Endereco = new tcEndereco();
                            infDest.Tomador.Endereco.Endereco = enderecoOrig.EnderecoCompletoExterior;
                            if (enderecoOrig.CodigoPais != null)
                                infDest.Tomador.Endereco.CodigoPais = Convert.ToInt32(enderecoOrig.CodigoPais.Trim());
                        }
                    }
                }
                // The contact field filled depends on the choice element name, Email or Telefone.
                if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.Contato != null)
                {
                    nfse_smarapd.tcContato contatoOrig = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.TomadorServico.Contato;
                    infDest.Tomador.Contato = new tcContato();
                    if (contatoOrig.ItemElementName == nfse_smarapd.ItemChoiceType.Email)
                        infDest.Tomador.Contato.Email = contatoOrig.Item;
                    if (contatoOrig.ItemElementName == nfse_smarapd.ItemChoiceType.Telefone)
                        infDest.Tomador.Contato.Telefone = contatoOrig.Item;
                }
            }
            if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Intermediario != null)
            {
                infDest.Intermediario = new tcDadosIntermediario();
                infDest.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                infDest.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj();
                infDest.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName == nfse_smarapd.ItemChoiceType1.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
                infDest.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item;
                infDest.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal;
                infDest.Intermediario.RazaoSocial = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Intermediario.RazaoSocial;
            }
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.ConstrucaoCivil = null;
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = false;
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional;
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.IncentivoFiscal = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.IncentivoFiscal;

        }

        /// <summary>
        /// Checks the raw text for CompNfse but takes the data from orig.Item cast to the list
        /// type, converting only the first note. Without CompNfse, the whole reply text becomes the
        /// message of a single E01 entry.
        /// </summary>
        public ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_smarapd.ConsultarNfseFaixaResposta orig, string resp, string psCnpj)
        {
            XmlDocument x = new XmlDocument();
            x.LoadXml(resp);
            ConsultarNfseFaixaResposta consultarNFSF = new ConsultarNfseFaixaResposta();
            XmlNodeList node_list_nfse = x.GetElementsByTagName("CompNfse", "*");
            if (node_list_nfse != null && node_list_nfse.Count > 0)
            {
                ConsultarNfseFaixaRespostaListaNfse lista = new ConsultarNfseFaixaRespostaListaNfse();
                lista.CompNfse = new tcCompNfse[1];
                lista.CompNfse[0] = new tcCompNfse();
                lista.CompNfse[0].Nfse = new tcNfse();
                lista.CompNfse[0].Nfse.versao = "2.00";
                lista.CompNfse[0].Nfse.InfNfse = new tcInfNfse();
                nfse_smarapd.ConsultarNfseFaixaRespostaListaNfse listaOrig = (nfse_smarapd.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                nfse_smarapd.tcInfNfse infOrig = listaOrig.CompNfse[0].Nfse.InfNfse;
                tcInfNfse infDest = lista.CompNfse[0].Nfse.InfNfse;
                ConverteNfse(infOrig, infDest);
                consultarNFSF.Item = lista;
            }
            else
            {
                ListaMensagemRetorno lista = new ListaMensagemRetorno();
                lista.MensagemRetorno = new tcMensagemRetorno[1];
                lista.MensagemRetorno[0] = new tcMensagemRetorno();
                lista.MensagemRetorno[0].Codigo = "E01";
                lista.MensagemRetorno[0].Mensagem = resp;
                lista.MensagemRetorno[0].Correcao = "Verificar Mensagem de retorno";
                consultarNFSF.Item = lista;
            }
            return consultarNFSF;
        }

        /// <summary>
        /// Item ends as either the converted note, from orig.Item cast to tcCompNfse, or the
        /// message list; a reply with neither leaves Item null.
        /// </summary>
        public ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_smarapd.ConsultarNfseRpsResposta orig, string resp, string psCnpj)
        {
            XmlDocument x = new XmlDocument();
            x.LoadXml(resp);
            ConsultarNfseRpsResposta consultarNFR = new ConsultarNfseRpsResposta();
            XmlNodeList node_list_nfse = x.GetElementsByTagName("CompNfse", "*");
            if (node_list_nfse != null && node_list_nfse.Count > 0)
            {
                tcCompNfse compNfse = new tcCompNfse();
                compNfse.Nfse = new tcNfse();
                compNfse.Nfse.versao = "2.00";
                compNfse.Nfse.InfNfse = new tcInfNfse();
                nfse_smarapd.tcInfNfse infOrig = ((nfse_smarapd.tcCompNfse)(orig.Item)).Nfse.InfNfse;
                tcInfNfse infDest = compNfse.Nfse.InfNfse;
                ConverteNfse(infOrig, infDest);

                consultarNFR.Item = compNfse;
            }
            else
            {
                ListaMensagemRetorno listaRetorno = new ListaMensagemRetorno();
                XmlNodeList node_list_erros = x.GetElementsByTagName("ListaMensagemRetorno", "*");
                if (node_list_erros != null && node_list_erros.Count > 0)
                {
                    XmlNodeList node_list = x.GetElementsByTagName("MensagemRetorno", "*");
                    if (node_list != null && node_list.Count > 0)
                    {
                        Log.WriteLine("Erros Retornados: " + node_list.Count);

                        listaRetorno.MensagemRetorno = new tcMensagemRetorno[node_list.Count];
                        for (int i = 0; i < node_list.Count; i++)
                        {

                            XmlNode node = node_list[i];

                            string codigo = "";
                            string mensagem = "";
                            string correcao = "Verificar Retorno";
                            foreach (XmlNode filho in node.ChildNodes)
                            {
                                if (filho.LocalName.Equals("Codigo"))
                                    codigo = filho.InnerText;
                                else
                                    if (filho.LocalName.Equals("Mensagem"))
                                    mensagem = filho.InnerText;
                                else
                                    if (filho.LocalName.Equals("Correcao"))
                                    correcao = filho.InnerText;
                            }

                            listaRetorno.MensagemRetorno[i] = new tcMensagemRetorno();
                            listaRetorno.MensagemRetorno[i].Codigo = codigo;
                            listaRetorno.MensagemRetorno[i].Mensagem = mensagem;
                            listaRetorno.MensagemRetorno[i].Correcao = correcao;
                        }
                        consultarNFR.Item = listaRetorno;
                    }

                }
            }
            return consultarNFR;
        }

        /// <summary>
        /// Classifies the raw cancellation reply. The exact unavailable-service text becomes E97,
        /// and a reply with any Codigo becomes its first code, message and sibling correction.
        /// Anything else is treated as a confirmation and handed to TrataRespostaCancelarNfse with
        /// the CNPJ from the request. Parse errors come back as a code E message with the exception
        /// text in Correcao.
        /// </summary>
        public string ConverteCancelarNfseRespostaOrig(string respPref, BeltaroCancelarNfseEnvio envio)
        {
            string retorno = "";
            try
            {
                // Checked before parsing because this reply is plain text and LoadXml would throw
                // on it.
                if (respPref.Equals("Serviço indisponível no momento."))
                {
                    retorno =
                    "<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E97</Codigo><Mensagem>" +
                    respPref + "</Mensagem><Correcao> Tente novamente mais tarde!</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
                    return retorno;
                }
                XmlDocument doc = new XmlDocument();
                XmlNodeList node_list_cod = null;
                XmlNodeList node_list_msg = null;
                XmlNode node_cor = null;

                doc.LoadXml(respPref);
                node_list_cod = doc.GetElementsByTagName("Codigo", "*");
                node_list_msg = doc.GetElementsByTagName("Mensagem", "*");
                if (node_list_cod != null && node_list_cod.Count > 0)
                {
                    node_cor = node_list_cod[0].ParentNode["Correcao", node_list_cod[0].NamespaceURI];
                    retorno =
                        "<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>" +
                        node_list_cod[0].InnerText + "</Codigo><Mensagem>" + node_list_msg[0].InnerText + "</Mensagem><Correcao>" + (node_cor == null ? "" : node_cor.InnerText) + "</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";

                }
                else
                {
                    retorno = TrataRespostaCancelarNfse(respPref, envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);
                }
            }
            catch (Exception e)
            {
                Log.WriteLine("Nota com erro 2: catch: " + e.Message);
                retorno =
                "<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E</Codigo><Mensagem>Verficiar Log do integrador para identificar erro</Mensagem><Correcao>" +
                   e.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }
            return retorno;
        }

        /// <summary>
        /// Loads the client certificate from the per-CNPJ "CERTIFICADO" file name and "SENHA"
        /// password. A name longer than one character with no dot gets ".pfx", so "empresa" becomes
        /// "empresa.pfx". A missing file or wrong password throws from the X509Certificate2
        /// constructor, and every caller here catches that and answers with
        /// RespostaErroCertificado.
        /// </summary>
        public X509Certificate2 BuscaCertificadoComunicacao(String cnpj)
        {
            string nomeCertificado = "";
            string senhaCertificado = "";
            Log.WriteLine("Carregado certificado para comunicar com a prefeitura");
            nomeCertificado = FunGenericas.BuscaComplementosConfigurador(cnpj, "CERTIFICADO");
            if (nomeCertificado.Length > 1 && !(nomeCertificado.Contains(".")))
                nomeCertificado = nomeCertificado + ".pfx";
            senhaCertificado = FunGenericas.BuscaComplementosConfigurador(cnpj, "SENHA");
            Log.WriteLine("Certificado Comunicação:" + nomeCertificado);
            X509Certificate2 cert = new X509Certificate2(nomeCertificado, senhaCertificado);
            Log.WriteLine("Certificado " + nomeCertificado + " Carregado");
            return cert;
        }

        /// <summary>
        /// Wraps one E99 message carrying the load error in "&lt;operacao&gt;Resposta". Only
        /// "ConsultarLoteRps" also gets Situacao 3, which lets the polling loop in
        /// BeltaroEnviarLoteRpsSincrono read a final situation and stop; "CancelarNfse" gives
        /// CancelarNfseResposta without Situacao.
        /// </summary>
        public string RespostaErroCertificado(string operacao, string mensagem)
        {
            string retorno = "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n";
            if (operacao.Equals("ConsultarLoteRps"))
                retorno = retorno + "<Situacao>3</Situacao>\n";
            retorno = retorno + "<ListaMensagemRetorno>\n" +
                      " <MensagemRetorno>\n" +
                      "  <Codigo>E99</Codigo>\n" +
                      "  <Mensagem>Erro ao carregar o certificado para comunicação com a prefeitura:" + mensagem + "</Mensagem>\n" +
                      "  <Correcao>Verificar parâmetros do certificado de comunicação</Correcao>\n" +
                      " </MensagemRetorno>\n" +
                      "</ListaMensagemRetorno>\n</" + operacao + "Resposta>";
            return retorno;
        }

        /// <summary>
        /// Rebuilds an ABRASF cancellation confirmation from the first InscricaoMunicipal,
        /// DataHora, Numero, CodigoCancelamento and CodigoMunicipio found anywhere in the reply,
        /// writing the given CNPJ as Cnpj. A missing element makes its [0] lookup null, and the
        /// resulting exception becomes an E99 message.
        /// </summary>
        private string TrataRespostaCancelarNfse(string resp, string cnpj)
        {
            try
            {
                XmlDocument x = new XmlDocument();
                x.LoadXml(resp);
                XmlNodeList nodeInscMUn = x.GetElementsByTagName("InscricaoMunicipal", "*");
                XmlNodeList nodeData = x.GetElementsByTagName("DataHora", "*");
                XmlNodeList nodeNroNFe = x.GetElementsByTagName("Numero", "*");
                XmlNodeList nodeCod = x.GetElementsByTagName("CodigoCancelamento", "*");
                XmlNodeList nodeCodMun = x.GetElementsByTagName("CodigoMunicipio", "*");

                return "<?xml version=\"1.0\" ?>" +
                "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento><NfseCancelamento versao=\"2.00\">" +
                "<Confirmacao>" +
                "<Pedido>" +
                "<InfPedidoCancelamento>" +
                "<IdentificacaoNfse>" +
                "<Numero>" + nodeNroNFe[0].InnerText + "</Numero>" +
                "<CpfCnpj>" +
                "<Cnpj>" + cnpj + "</Cnpj>" +
                "</CpfCnpj>" +
                "<InscricaoMunicipal>" + nodeInscMUn[0].InnerText + "</InscricaoMunicipal>" +
                "<CodigoMunicipio>" + nodeCodMun[0].InnerText + "</CodigoMunicipio>" +
                "</IdentificacaoNfse>" +
                "<CodigoCancelamento>" + nodeCod[0].InnerText + "</CodigoCancelamento>" +
                "</InfPedidoCancelamento>" +
                "</Pedido>" +
                "<DataHora>" + nodeData[0].InnerText + "</DataHora>" +
                "</Confirmacao>" +
                "</NfseCancelamento>" +
                "</RetCancelamento>" +
                "</CancelarNfseResposta>";
            }
            catch (Exception ex)
            {
                Log.WriteLine("ERRO TrataRespostaCancelarNfse(): " + ex.Message);
                return "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" +
                      ex.Message + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }
        }

        /// <summary>
        /// Maps a "NN.NN" service-list code to the enum by exact string comparison. Codes not
        /// listed, such as "03.01" or "17.07", and any other text fall back to Item0101 without
        /// error, so a wrong code is sent silently as that item.
        /// </summary>
        public nfse_smarapd.tsItemListaServico RetornaItemLista(string itemlista)
        {
            if (itemlista.Equals("01.01"))
                return tsItemListaServico.Item0101;
            else if (itemlista.Equals("01.02"))
                return tsItemListaServico.Item0102;
            else if (itemlista.Equals("01.03"))
                return tsItemListaServico.Item0103;
            else if (itemlista.Equals("01.04"))
                return tsItemListaServico.Item0104;
            else if (itemlista.Equals("01.05"))
                return tsItemListaServico.Item0105;
            else if (itemlista.Equals("01.06"))
                return tsItemListaServico.Item0106;
            else if (itemlista.Equals("01.07"))
                return tsItemListaServico.Item0107;
            else if (itemlista.Equals("01.08"))
                return tsItemListaServico.Item0108;
            else if (itemlista.Equals("02.01"))
                return tsItemListaServico.Item0201;
            else if (itemlista.Equals("03.02"))
                return tsItemListaServico.Item0302;
            else if (itemlista.Equals("03.03"))
                return tsItemListaServico.Item0303;
            else if (itemlista.Equals("03.04"))
                return tsItemListaServico.Item0304;
            else if (itemlista.Equals("03.05"))
                return tsItemListaServico.Item0305;
            else if (itemlista.Equals("04.01"))
                return tsItemListaServico.Item0401;
            else if (itemlista.Equals("04.02"))
                return tsItemListaServico.Item0402;
            else if (itemlista.Equals("04.03"))
                return tsItemListaServico.Item0403;
            else if (itemlista.Equals("04.04"))
                return tsItemListaServico.Item0404;
            else if (itemlista.Equals("04.05"))
                return tsItemListaServico.Item0405;
            else if (itemlista.Equals("04.06"))
                return tsItemListaServico.Item0406;
            else if (itemlista.Equals("04.07"))
                return tsItemListaServico.Item0407;
            else if (itemlista.Equals("04.08"))
                return tsItemListaServico.Item0408;
            else if (itemlista.Equals("04.09"))
                return tsItemListaServico.Item0409;
            else if (itemlista.Equals("04.10"))
                return tsItemListaServico.Item0410;
            else if (itemlista.Equals("04.11"))
                return tsItemListaServico.Item0411;
            else if (itemlista.Equals("04.12"))
                return tsItemListaServico.Item0412;
            else if (itemlista.Equals("04.13"))
                return tsItemListaServico.Item0413;
            else if (itemlista.Equals("04.14"))
                return tsItemListaServico.Item0414;
            else if (itemlista.Equals("04.15"))
                return tsItemListaServico.Item0415;
            else if (itemlista.Equals("04.16"))
                return tsItemListaServico.Item0416;
            else if (itemlista.Equals("04.17"))
                return tsItemListaServico.Item0417;
            else if (itemlista.Equals("04.18"))
                return tsItemListaServico.Item0418;
            else if (itemlista.Equals("04.19"))
                return tsItemListaServico.Item0419;
            else if (itemlista.Equals("04.20"))
                return tsItemListaServico.Item0420;
            else if (itemlista.Equals("04.21"))
                return tsItemListaServico.Item0421;
            else if (itemlista.Equals("04.22"))
                return tsItemListaServico.Item0422;
            else if (itemlista.Equals("04.23"))
                return tsItemListaServico.Item0423;
            else if (itemlista.Equals("05.01"))
                return tsItemListaServico.Item0501;
            else if (itemlista.Equals("05.02"))
                return tsItemListaServico.Item0502;
            else if (itemlista.Equals("05.03"))
                return tsItemListaServico.Item0503;
            else if (itemlista.Equals("05.04"))
                return tsItemListaServico.Item0504;
            else if (itemlista.Equals("05.05"))
                return tsItemListaServico.Item0505;
            else if (itemlista.Equals("05.06"))
                return tsItemListaServico.Item0506;
            else if (itemlista.Equals("05.07"))
                return tsItemListaServico.Item0507;
            else if (itemlista.Equals("05.08"))
                return tsItemListaServico.Item0508;
            else if (itemlista.Equals("05.09"))
                return tsItemListaServico.Item0509;
            else if (itemlista.Equals("06.01"))
                return tsItemListaServico.Item0601;
            else if (itemlista.Equals("06.02"))
                return tsItemListaServico.Item0602;
            else if (itemlista.Equals("06.03"))
                return tsItemListaServico.Item0603;
            else if (itemlista.Equals("06.04"))
                return tsItemListaServico.Item0604;
            else if (itemlista.Equals("06.05"))
                return tsItemListaServico.Item0605;
            else if (itemlista.Equals("07.01"))
                return tsItemListaServico.Item0701;
            else if (itemlista.Equals("07.02"))
                return tsItemListaServico.Item0702;
            else if (itemlista.Equals("07.03"))
                return tsItemListaServico.Item0703;
            else if (itemlista.Equals("07.04"))
                return tsItemListaServico.Item0704;
            else if (itemlista.Equals("07.05"))
                return tsItemListaServico.Item0705;
            else if (itemlista.Equals("07.06"))
                return tsItemListaServico.Item0706;
            else if (itemlista.Equals("07.07"))
                return tsItemListaServico.Item0707;
            else if (itemlista.Equals("07.08"))
                return tsItemListaServico.Item0708;
            else if (itemlista.Equals("07.09"))
                return tsItemListaServico.Item0709;
            else if (itemlista.Equals("07.10"))
                return tsItemListaServico.Item0710;
            else if (itemlista.Equals("07.11"))
                return tsItemListaServico.Item0711;
            else if (itemlista.Equals("07.12"))
                return tsItemListaServico.Item0712;
            else if (itemlista.Equals("07.13"))
                return tsItemListaServico.Item0713;
            else if (itemlista.Equals("07.16"))
                return tsItemListaServico.Item0716;
            else if (itemlista.Equals("07.17"))
                return tsItemListaServico.Item0717;
            else if (itemlista.Equals("07.18"))
                return tsItemListaServico.Item0718;
            else if (itemlista.Equals("07.19"))
                return tsItemListaServico.Item0719;
            else if (itemlista.Equals("07.20"))
                return tsItemListaServico.Item0720;
            else if (itemlista.Equals("07.21"))
                return tsItemListaServico.Item0721;
            else if (itemlista.Equals("07.22"))
                return tsItemListaServico.Item0722;
            else if (itemlista.Equals("08.01"))
                return tsItemListaServico.Item0801;
            else if (itemlista.Equals("08.02"))
                return tsItemListaServico.Item0802;
            else if (itemlista.Equals("09.01"))
                return tsItemListaServico.Item0901;
            else if (itemlista.Equals("09.02"))
                return tsItemListaServico.Item0902;
            else if (itemlista.Equals("09.03"))
                return tsItemListaServico.Item0903;
            else if (itemlista.Equals("10.01"))
                return tsItemListaServico.Item1001;
            else if (itemlista.Equals("10.02"))
                return tsItemListaServico.Item1002;
            else if (itemlista.Equals("10.03"))
                return tsItemListaServico.Item1003;
            else if (itemlista.Equals("10.04"))
                return tsItemListaServico.Item1004;
            else if (itemlista.Equals("10.05"))
                return tsItemListaServico.Item1005;
            else if (itemlista.Equals("10.06"))
                return tsItemListaServico.Item1006;
            else if (itemlista.Equals("10.07"))
                return tsItemListaServico.Item1007;
            else if (itemlista.Equals("10.08"))
                return tsItemListaServico.Item1008;
            else if (itemlista.Equals("10.09"))
                return tsItemListaServico.Item1009;
            else if (itemlista.Equals("10.10"))
                return tsItemListaServico.Item1010;
            else if (itemlista.Equals("11.01"))
                return tsItemListaServico.Item1101;
            else if (itemlista.Equals("11.02"))
                return tsItemListaServico.Item1102;
            else if (itemlista.Equals("11.03"))
                return tsItemListaServico.Item1103;
            else if (itemlista.Equals("11.04"))
                return tsItemListaServico.Item1104;
            else if (itemlista.Equals("12.01"))
                return tsItemListaServico.Item1201;
            else if (itemlista.Equals("12.02"))
                return tsItemListaServico.Item1202;
            else if (itemlista.Equals("12.03"))
                return tsItemListaServico.Item1203;
            else if (itemlista.Equals("12.04"))
                return tsItemListaServico.Item1204;
            else if (itemlista.Equals("12.05"))
                return tsItemListaServico.Item1205;
            else if (itemlista.Equals("12.06"))
                return tsItemListaServico.Item1206;
            else if (itemlista.Equals("12.07"))
                return tsItemListaServico.Item1207;
            else if (itemlista.Equals("12.08"))
                return tsItemListaServico.Item1208;
            else if (itemlista.Equals("12.09"))
                return tsItemListaServico.Item1209;
            else if (itemlista.Equals("12.10"))
                return tsItemListaServico.Item1210;
            else if (itemlista.Equals("12.11"))
                return tsItemListaServico.Item1211;
            else if (itemlista.Equals("12.12"))
                return tsItemListaServico.Item1212;
            else if (itemlista.Equals("12.13"))
                return tsItemListaServico.Item1213;
            else if (itemlista.Equals("12.14"))
                return tsItemListaServico.Item1214;
            else if (itemlista.Equals("12.15"))
                return tsItemListaServico.Item1215;
            else if (itemlista.Equals("12.16"))
                return tsItemListaServico.Item1216;
            else if (itemlista.Equals("12.17"))
                return tsItemListaServico.Item1217;
            else if (itemlista.Equals("13.02"))
                return tsItemListaServico.Item1302;
            else if (itemlista.Equals("13.03"))
                return tsItemListaServico.Item1303;
            else if (itemlista.Equals("13.04"))
                return tsItemListaServico.Item1304;
            else if (itemlista.Equals("13.05"))
                return tsItemListaServico.Item1305;
            else if (itemlista.Equals("14.01"))
                return tsItemListaServico.Item1401;
            else if (itemlista.Equals("14.02"))
                return tsItemListaServico.Item1402;
            else if (itemlista.Equals("14.03"))
                return tsItemListaServico.Item1403;
            else if (itemlista.Equals("14.04"))
                return tsItemListaServico.Item1404;
            else if (itemlista.Equals("14.05"))
                return tsItemListaServico.Item1405;
            else if (itemlista.Equals("14.06"))
                return tsItemListaServico.Item1406;
            else if (itemlista.Equals("14.07"))
                return tsItemListaServico.Item1407;
            else if (itemlista.Equals("14.08"))
                return tsItemListaServico.Item1408;
            else if (itemlista.Equals("14.09"))
                return tsItemListaServico.Item1409;
            else if (itemlista.Equals("14.10"))
                return tsItemListaServico.Item1410;
            else if (itemlista.Equals("14.11"))
                return tsItemListaServico.Item1411;
            else if (itemlista.Equals("14.12"))
                return tsItemListaServico.Item1412;
            else if (itemlista.Equals("14.13"))
                return tsItemListaServico.Item1413;
            else if (itemlista.Equals("15.01"))
                return tsItemListaServico.Item1501;
            else if (itemlista.Equals("15.02"))
                return tsItemListaServico.Item1502;
            else if (itemlista.Equals("15.03"))
                return tsItemListaServico.Item1503;
            else if (itemlista.Equals("15.04"))
                return tsItemListaServico.Item1504;
            else if (itemlista.Equals("15.05"))
                return tsItemListaServico.Item1505;
            else if (itemlista.Equals("15.06"))
                return tsItemListaServico.Item1506;
            else if (itemlista.Equals("15.07"))
                return tsItemListaServico.Item1507;
            else if (itemlista.Equals("15.08"))
                return tsItemListaServico.Item1508;
            else if (itemlista.Equals("15.09"))
                return tsItemListaServico.Item1509;
            else if (itemlista.Equals("15.10"))
                return tsItemListaServico.Item1510;
            else if (itemlista.Equals("15.11"))
                return tsItemListaServico.Item1511;
            else if (itemlista.Equals("15.12"))
                return tsItemListaServico.Item1512;
            else if (itemlista.Equals("15.13"))
                return tsItemListaServico.Item1513;
            else if (itemlista.Equals("15.14"))
                return tsItemListaServico.Item1514;
            else if (itemlista.Equals("15.15"))
                return tsItemListaServico.Item1515;
            else if (itemlista.Equals("15.16"))
                return tsItemListaServico.Item1516;
            else if (itemlista.Equals("15.17"))
                return tsItemListaServico.Item1517;
            else if (itemlista.Equals("15.18"))
                return tsItemListaServico.Item1518;
            else if (itemlista.Equals("16.01"))
                return tsItemListaServico.Item1601;
            else if (itemlista.Equals("17.01"))
                return tsItemListaServico.Item1701;
            else if (itemlista.Equals("17.02"))
                return tsItemListaServico.Item1702;
            else if (itemlista.Equals("17.03"))
                return tsItemListaServico.Item1703;
            else if (itemlista.Equals("17.04"))
                return tsItemListaServico.Item1704;
            else if (itemlista.Equals("17.05"))
                return tsItemListaServico.Item1705;
            else if (itemlista.Equals("17.06"))
                return tsItemListaServico.Item1706;
            else if (itemlista.Equals("17.08"))
                return tsItemListaServico.Item1708;
            else if (itemlista.Equals("17.09"))
                return tsItemListaServico.Item1709;
            else if (itemlista.Equals("17.10"))
                return tsItemListaServico.Item1710;
            else if (itemlista.Equals("17.11"))
                return tsItemListaServico.Item1711;
            else if (itemlista.Equals("17.12"))
                return tsItemListaServico.Item1712;
            else if (itemlista.Equals("17.13"))
                return tsItemListaServico.Item1713;
            else if (itemlista.Equals("17.14"))
                return tsItemListaServico.Item1714;
            else if (itemlista.Equals("17.15"))
                return tsItemListaServico.Item1715;
            else if (itemlista.Equals("17.16"))
                return tsItemListaServico.Item1716;
            else if (itemlista.Equals("17.17"))
                return tsItemListaServico.Item1717;
            else if (itemlista.Equals("17.18"))
                return tsItemListaServico.Item1718;
            else if (itemlista.Equals("17.19"))
                return tsItemListaServico.Item1719;
            else if (itemlista.Equals("17.20"))
                return tsItemListaServico.Item1720;
            else if (itemlista.Equals("17.21"))
                return tsItemListaServico.Item1721;
            else if (itemlista.Equals("17.22"))
                return tsItemListaServico.Item1722;
            else if (itemlista.Equals("17.23"))
                return tsItemListaServico.Item1723;
            else if (itemlista.Equals("17.24"))
                return tsItemListaServico.Item1724;
            else if (itemlista.Equals("18.01"))
                return tsItemListaServico.Item1801;
            else if (itemlista.Equals("19.01"))
                return tsItemListaServico.Item1901;
            else if (itemlista.Equals("20.01"))
                return tsItemListaServico.Item2001;
            else if (itemlista.Equals("20.02"))
                return tsItemListaServico.Item2002;
            else if (itemlista.Equals("20.03"))
                return tsItemListaServico.Item2003;
            else if (itemlista.Equals("21.01"))
                return tsItemListaServico.Item2101;
            else if (itemlista.Equals("22.01"))
                return tsItemListaServico.Item2201;
            else if (itemlista.Equals("23.01"))
                return tsItemListaServico.Item2301;
            else if (itemlista.Equals("24.01"))
                return tsItemListaServico.Item2401;
            else if (itemlista.Equals("25.01"))
                return tsItemListaServico.Item2501;
            else if (itemlista.Equals("25.02"))
                return tsItemListaServico.Item2502;
            else if (itemlista.Equals("25.03"))
                return tsItemListaServico.Item2503;
            else if (itemlista.Equals("25.04"))
                return tsItemListaServico.Item2504;
            else if (itemlista.Equals("26.01"))
                return tsItemListaServico.Item2601;
            else if (itemlista.Equals("27.01"))
                return tsItemListaServico.Item2701;
            else if (itemlista.Equals("28.01"))
                return tsItemListaServico.Item2801;
            else if (itemlista.Equals("29.01"))
                return tsItemListaServico.Item2901;
            else if (itemlista.Equals("30.01"))
                return tsItemListaServico.Item3001;
            else if (itemlista.Equals("31.01"))
                return tsItemListaServico.Item3101;
            else if (itemlista.Equals("32.01"))
                return tsItemListaServico.Item3201;
            else if (itemlista.Equals("33.01"))
                return tsItemListaServico.Item3301;
            else if (itemlista.Equals("34.01"))
                return tsItemListaServico.Item3401;
            else if (itemlista.Equals("35.01"))
                return tsItemListaServico.Item3501;
            else if (itemlista.Equals("36.01"))
                return tsItemListaServico.Item3601;
            else if (itemlista.Equals("37.01"))
                return tsItemListaServico.Item3701;
            else if (itemlista.Equals("38.01"))
                return tsItemListaServico.Item3801;
            else if (itemlista.Equals("39.01"))
                return tsItemListaServico.Item3901;
            else if (itemlista.Equals("40.01"))
                return tsItemListaServico.Item4001;
            else
                return tsItemListaServico.Item0101;
        }

        /// <summary>
        /// Maps a two-letter state code, compared after ToUpper so "sp" gives SP, to the enum;
        /// anything else, including "EX", falls back to DF, and null throws.
        /// </summary>
        public tsUf SelecionaUF(string estado)
        {
            if (estado.ToUpper().Equals("AC"))
                return tsUf.AC;
            else if (estado.ToUpper().Equals("AL"))
                return tsUf.AL;
            else if (estado.ToUpper().Equals("AM"))
                return tsUf.AM;
            else if (estado.ToUpper().Equals("AP"))
                return tsUf.AP;
            else if (estado.ToUpper().Equals("BA"))
                return tsUf.BA;
            else if (estado.ToUpper().Equals("CE"))
                return tsUf.CE;
            else if (estado.ToUpper().Equals("DF"))
                return tsUf.DF;
            else if (estado.ToUpper().Equals("ES"))
                return tsUf.ES;
            else if (estado.ToUpper().Equals("GO"))
                return tsUf.GO;
            else if (estado.ToUpper().Equals("MA"))
                return tsUf.MA;
            else if (estado.ToUpper().Equals("MG"))
                return tsUf.MG;
            else if (estado.ToUpper().Equals("MS"))
                return tsUf.MS;
            else if (estado.ToUpper().Equals("MT"))
                return tsUf.MT;
            else if (estado.ToUpper().Equals("PA"))
                return tsUf.PA;
            else if (estado.ToUpper().Equals("PB"))
                return tsUf.PB;
            else if (estado.ToUpper().Equals("PE"))
                return tsUf.PE;
            else if (estado.ToUpper().Equals("PI"))
                return tsUf.PI;
            else if (estado.ToUpper().Equals("PR"))
                return tsUf.PR;
            else if (estado.ToUpper().Equals("RJ"))
                return tsUf.RJ;
            else if (estado.ToUpper().Equals("RN"))
                return tsUf.RN;
            else if (estado.ToUpper().Equals("RO"))
                return tsUf.RO;
            else if (estado.ToUpper().Equals("RR"))
                return tsUf.RR;
            else if (estado.ToUpper().Equals("RS"))
                return tsUf.RS;
            else if (estado.ToUpper().Equals("SC"))
                return tsUf.SC;
            else if (estado.ToUpper().Equals("SE"))
                return tsUf.SE;
            else if (estado.ToUpper().Equals("SP"))
                return tsUf.SP;
            else if (estado.ToUpper().Equals("TO"))
                return tsUf.TO;
            else
                return tsUf.DF;
        }

        /// <summary>
        /// Rebuilds a minimal CompNfse fragment from the first note in a reply. The number is used
        /// as is when FunGenericas.CarregaParamNumeroNotaPrefeitura(cnpj) is true, and otherwise
        /// passed through FunGenericas.retornaNumeroNfse. RPS fields are read by position:
        /// IdentificacaoRps children 0, 1 and 2 as number, series and type, and the second child of
        /// InfDeclaracaoPrestacaoServico as the date.
        /// </summary>
        private string MontaCompNfse(string respPrefeitura, string cnpj)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(respPrefeitura);
            string numeroNFSe = "";
            XmlNodeList node_list_nfse = doc.GetElementsByTagName("Numero", "*");
            if (node_list_nfse != null && node_list_nfse.Count > 0)
            {
                if (!FunGenericas.CarregaParamNumeroNotaPrefeitura(cnpj))
                {
                    numeroNFSe = FunGenericas.retornaNumeroNfse(node_list_nfse[0].InnerText);
                }
                else
                    numeroNFSe = node_list_nfse[0].InnerText;
            }
            // These two lookups use the qualified name rather than a local name with "*", so only
            // unprefixed elements match; if none is found, the [0] access is null and the next
            // line throws.
            XmlNodeList nodeListaIdrps = doc.GetElementsByTagName("IdentificacaoRps");
            XmlNodeList nodeListainfdeclaracao = doc.GetElementsByTagName("InfDeclaracaoPrestacaoServico");
            string sNroRps = nodeListaIdrps[0].ChildNodes[0].InnerText;
            string sSerieRps = nodeListaIdrps[0].ChildNodes[1].InnerText;
            string sTipoRps = nodeListaIdrps[0].ChildNodes[2].InnerText;
            string sDataEmissaoRPS = nodeListainfdeclaracao[0].ChildNodes[1].InnerText;
            XmlNodeList node_list_data_emissao = null;
            node_list_data_emissao = doc.GetElementsByTagName("DataEmissao", "*");
            XmlNodeList node_list_codVer = null;
            node_list_codVer = doc.GetElementsByTagName("CodigoVerificacao", "*");

            // "T00:00:00" is appended to the RPS date for both emission date and Competencia, so a
            // date-only value is assumed. Status 0, OptanteSimplesNacional 2 and IncentivoFiscal 2
            // are fixed values.
            string resp = "<CompNfse><Nfse><InfNfse><Numero>" + numeroNFSe +
                "</Numero><CodigoVerificacao>" + node_list_codVer[0].InnerText +
                "</CodigoVerificacao><DataEmissao>" + node_list_data_emissao[0].InnerText + "</DataEmissao>" +
                "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico>" +
                "<Rps><IdentificacaoRps><Numero>" + sNroRps +
                "</Numero><Serie>" + sSerieRps +
                "</Serie><Tipo>" + sTipoRps +
                "</Tipo></IdentificacaoRps><DataEmissao>" + sDataEmissaoRPS +
                "T00:00:00</DataEmissao> <Status>0</Status></Rps>" +
                "<Competencia>" + sDataEmissaoRPS +
                "T00:00:00</Competencia>" +
                "<OptanteSimplesNacional>2</OptanteSimplesNacional>" +
                "<IncentivoFiscal>2</IncentivoFiscal>" +
                "</InfDeclaracaoPrestacaoServico>" +
                "</DeclaracaoPrestacaoServico>" +
                "</InfNfse></Nfse></CompNfse>";
            return resp;
        }

        /// <summary>
        /// Walks the subtree recursively and swaps "." for "," in the text of elements whose local
        /// name occurs as a substring of the lowercase list; the test is ordinal, so "aliquota" or
        /// "pis" match while "Aliquota" does not. Text nodes have LocalName "#text" and never
        /// match.
        /// </summary>
        private void ConverteDecimais(XmlNode no)
        {
            if (("pis cofins csll irrf inss valorunitario aliquota").Contains(no.LocalName))
            {
                string valor = no.InnerText.Replace(".",",");
                no.InnerText = valor;
            }
            if (!no.HasChildNodes) return;
            foreach (XmlNode con in no.ChildNodes)
            {
                ConverteDecimais(con);
            }
        }

        /// <summary>
        /// Numbers longer than 9 characters lose their first 4 characters, and shorter ones pass
        /// unchanged: "123456789012" becomes "56789012" and "12345" stays; null throws.
        /// </summary>
        private string FormataNumero(string psnumero)
        {
            if (psnumero.Length > 9)
            {
                return psnumero.Substring(4);
            }
            else
            {
                return psnumero;
            }
        }
    }
}
