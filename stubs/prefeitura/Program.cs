// Substituto do webservice NFS-e da prefeitura (ABRASF 2.04 em SOAP) para rodar em loopback: emite, consulta e cancela NFS-e, guardadas em memoria.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace prefeitura
{
    public class Nota
    {
        public string Cnpj, Numero, CodigoVerificacao, DataEmissao, Rps, Declaracao;
        public bool Cancelada;
    }

    public class Lote
    {
        public string Cnpj;
        public List<Nota> Notas = new List<Nota>();
    }

    public static class Program
    {
        private const string NS = "http://www.abrasf.org.br/nfse.xsd";
        private static readonly List<Nota> notas = new List<Nota>();
        private static readonly Dictionary<string, Lote> lotes = new Dictionary<string, Lote>();
        private static readonly Dictionary<string, int> ultimoNumero = new Dictionary<string, int>();

        //uso: prefeitura.exe http://127.0.0.1:8080/tbw/services/
        public static void Main(string[] args)
        {
            HttpListener servidor = new HttpListener();
            servidor.Prefixes.Add(args[0]);
            servidor.Start();
            Console.WriteLine("Prefeitura atendendo em " + args[0]);
            while (true)
            {
                HttpListenerContext contexto = servidor.GetContext();
                XmlDocument soap = new XmlDocument();
                soap.Load(contexto.Request.InputStream);
                XmlElement pedido = (XmlElement)soap.GetElementsByTagName("Body", "*")[0].FirstChild;
                string operacao = pedido.LocalName.Replace("Request", "");
                XmlDocument dados = new XmlDocument();
                dados.LoadXml(pedido.GetElementsByTagName("nfseDadosMsg", "*")[0].InnerText);
                string resposta = Responde(operacao, dados.DocumentElement);
                Console.WriteLine(operacao + ": " + resposta);
                byte[] corpo = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" +
                    operacao + "Response xmlns=\"http://nfse.abrasf.org.br\"><outputXML>" + SecurityElement.Escape(resposta) + "</outputXML></" + operacao + "Response></soap:Body></soap:Envelope>");
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                contexto.Response.Close();
            }
        }

        private static string Responde(string operacao, XmlElement envio)
        {
            string cnpj = Elementos(envio, "CpfCnpj")[0].InnerText;
            if (operacao == "GerarNfse")
            {
                XmlElement declaracao = (XmlElement)Elementos(envio, "InfDeclaracaoPrestacaoServico")[0];
                string erros = ValidaRps(declaracao, cnpj);
                if (erros != "")
                    return Recusa("GerarNfseResposta", erros);
                return Resposta("GerarNfseResposta", "<ListaNfse>" + CompNfse(Emite(declaracao, cnpj)) + "</ListaNfse>");
            }
            if (operacao == "RecepcionarLoteRpsSincrono")
            {
                XmlNodeList declaracoes = Elementos(envio, "InfDeclaracaoPrestacaoServico");
                string erros = "";
                if (Texto(envio, "QuantidadeRps") != declaracoes.Count.ToString())
                    erros = Mensagem("E4", "Quantidade de RPS diferente da informada no lote.", "Informe em QuantidadeRps o número de RPS do lote.");
                foreach (XmlElement declaracao in declaracoes)
                    erros += ValidaRps(declaracao, cnpj);
                if (erros != "")
                    return Recusa("EnviarLoteRpsSincronoResposta", erros);
                Lote lote = new Lote();
                lote.Cnpj = cnpj;
                string listaNfse = "";
                foreach (XmlElement declaracao in declaracoes)
                {
                    Nota nota = Emite(declaracao, cnpj);
                    lote.Notas.Add(nota);
                    listaNfse += CompNfse(nota);
                }
                string protocolo = (lotes.Count + 1).ToString().PadLeft(10, '0');
                lotes[protocolo] = lote;
                return Resposta("EnviarLoteRpsSincronoResposta", "<NumeroLote>" + Texto(envio, "NumeroLote") + "</NumeroLote><DataRecebimento>" + Agora() +
                    "</DataRecebimento><Protocolo>" + protocolo + "</Protocolo><ListaNfse>" + listaNfse + "</ListaNfse>");
            }
            if (operacao == "ConsultarLoteRps")
            {
                Lote lote;
                if (!lotes.TryGetValue(Texto(envio, "Protocolo"), out lote) || lote.Cnpj != cnpj)
                    return Recusa("ConsultarLoteRpsResposta", Mensagem("E5", "Lote não encontrado para o prestador.", "Confira o número informado na consulta."));
                string listaNfse = "";
                foreach (Nota nota in lote.Notas)
                    listaNfse += CompNfse(nota);
                // Situacao is fixed at 4 for any lot found, because this stub issues every note
                // while it receives the lot; a real ABRASF service reports the lot's actual
                // processing state.
                return Resposta("ConsultarLoteRpsResposta", "<Situacao>4</Situacao><ListaNfse>" + listaNfse + "</ListaNfse>");
            }
            if (operacao == "ConsultarNfsePorRps")
            {
                Nota nota = notas.Find(n => n.Cnpj == cnpj && n.Rps == ChaveRps(envio));
                if (nota == null)
                    return Recusa("ConsultarNfseRpsResposta", Mensagem("E6", "RPS não encontrado.", "Confira o número, a série e o tipo do RPS."));
                return Resposta("ConsultarNfseRpsResposta", CompNfse(nota));
            }
            if (operacao == "ConsultarNfsePorFaixa")
            {
                long inicial = long.Parse(Texto(envio, "NumeroNfseInicial"));
                long final = long.Parse(Texto(envio, "NumeroNfseFinal"));
                string listaNfse = "";
                foreach (Nota nota in notas.FindAll(n => n.Cnpj == cnpj && long.Parse(n.Numero) >= inicial && long.Parse(n.Numero) <= final))
                    listaNfse += CompNfse(nota);
                if (listaNfse == "")
                    return Recusa("ConsultarNfseFaixaResposta", Mensagem("E7", "Nenhuma NFS-e na faixa informada.", "Confira os números inicial e final."));
                return Resposta("ConsultarNfseFaixaResposta", "<ListaNfse>" + listaNfse + "</ListaNfse>");
            }
            if (operacao == "CancelarNfse")
            {
                XmlElement pedido = (XmlElement)Elementos(envio, "InfPedidoCancelamento")[0];
                Nota nota = notas.Find(n => n.Cnpj == cnpj && long.Parse(n.Numero) == long.Parse(Texto(pedido, "Numero")));
                if (nota == null)
                    return Recusa("CancelarNfseResposta", Mensagem("E8", "NFS-e não encontrada.", "Confira o número da NFS-e."));
                if (nota.Cancelada)
                    return Recusa("CancelarNfseResposta", Mensagem("E9", "NFS-e já cancelada.", "Nenhuma."));
                nota.Cancelada = true;
                return Resposta("CancelarNfseResposta", "<RetCancelamento><NfseCancelamento><Confirmacao><Pedido>" + pedido.OuterXml +
                    "</Pedido><DataHora>" + Agora() + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>");
            }
            return Recusa(operacao + "Resposta", Mensagem("E99", "Operação desconhecida.", "Nenhuma."));
        }

        /// <summary>
        /// Only the description, a positive ValorServicos and a repeated RPS for the same CNPJ are
        /// checked here; a real ABRASF service also validates the message against the schema, which
        /// this stub never does.
        /// </summary>
        private static string ValidaRps(XmlElement declaracao, string cnpj)
        {
            string erros = "";
            string rps = ChaveRps(declaracao);
            if (Texto(declaracao, "Discriminacao").Trim() == "")
                erros += Mensagem("E1", "RPS " + rps + ": Discriminacao não informada.", "Informe a discriminação do serviço.");
            if (decimal.Parse("0" + Texto(declaracao, "ValorServicos"), CultureInfo.InvariantCulture) <= 0)
                erros += Mensagem("E2", "RPS " + rps + ": ValorServicos deve ser maior que zero.", "Informe o valor dos serviços.");
            if (notas.Exists(n => n.Cnpj == cnpj && n.Rps == rps))
                erros += Mensagem("E3", "RPS " + rps + " já convertido em NFS-e.", "Envie um RPS com outro número.");
            return erros;
        }

        private static Nota Emite(XmlElement declaracao, string cnpj)
        {
            int numero;
            ultimoNumero.TryGetValue(cnpj, out numero);
            ultimoNumero[cnpj] = ++numero;
            Nota nota = new Nota();
            nota.Cnpj = cnpj;
            nota.Numero = numero.ToString();
            nota.CodigoVerificacao = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            nota.DataEmissao = Agora();
            nota.Rps = ChaveRps(declaracao);
            nota.Declaracao = declaracao.OuterXml;
            notas.Add(nota);
            return nota;
        }

        private static string CompNfse(Nota nota)
        {
            return "<CompNfse><Nfse versao=\"2.04\"><InfNfse Id=\"nfse" + nota.Numero + "\"><Numero>" + nota.Numero + "</Numero><CodigoVerificacao>" + nota.CodigoVerificacao +
                "</CodigoVerificacao><DataEmissao>" + nota.DataEmissao + "</DataEmissao><DeclaracaoPrestacaoServico>" + nota.Declaracao +
                "</DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
        }

        private static string ChaveRps(XmlElement no)
        {
            XmlElement id = (XmlElement)Elementos(no, "IdentificacaoRps")[0];
            return Texto(id, "Numero") + "-" + Texto(id, "Serie") + "-" + Texto(id, "Tipo");
        }

        private static string Mensagem(string codigo, string mensagem, string correcao)
        {
            return "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + SecurityElement.Escape(mensagem) +
                "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno>";
        }

        private static string Recusa(string raiz, string mensagens)
        {
            return Resposta(raiz, "<ListaMensagemRetorno>" + mensagens + "</ListaMensagemRetorno>");
        }

        private static string Resposta(string raiz, string conteudo)
        {
            return "<" + raiz + " xmlns=\"" + NS + "\">" + conteudo + "</" + raiz + ">";
        }

        private static XmlNodeList Elementos(XmlElement no, string nome)
        {
            return no.GetElementsByTagName(nome, NS);
        }

        private static string Texto(XmlElement no, string nome)
        {
            XmlNodeList lista = Elementos(no, nome);
            return lista.Count > 0 ? lista[0].InnerText : "";
        }

        private static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }
    }
}
