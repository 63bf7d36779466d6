// Substituto das bibliotecas comuns do integrador (nfsecomum): a interface dos plug-ins, o log, a assinatura e as rotinas.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using nfsetipos;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void RetornaURLs(ref string producao, ref string homologacao);
        void Versao(ref string versao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        public static void WriteLine(string linha)
        {
            File.AppendAllText("integrador.log", DateTime.Now.ToString("s") + " " + linha + Environment.NewLine);
        }
    }

    public static class AssinadorXml
    {
        //assina cada elemento com a tag, referenciando o seu atributo id (o documento inteiro quando nao ha id); reservado e sempre null no plug-in
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string reservado, ref XmlDocument doc)
        {
            XmlNodeList elementos = doc.GetElementsByTagName(tag, "*");
            XmlElement[] lista = new XmlElement[elementos.Count];
            for (int i = 0; i < elementos.Count; i++)
                lista[i] = (XmlElement)elementos[i];
            foreach (XmlElement elemento in lista)
            {
                SignedXml assinado = new SignedXml(doc);
                assinado.SigningKey = certificado.PrivateKey;
                Reference referencia = new Reference(atributoId == null ? "" : "#" + elemento.GetAttribute(atributoId));
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinado.AddReference(referencia);
                KeyInfo chave = new KeyInfo();
                chave.AddClause(new KeyInfoX509Data(certificado));
                assinado.KeyInfo = chave;
                assinado.ComputeSignature();
                elemento.ParentNode.InsertAfter(doc.ImportNode(assinado.GetXml(), true), elemento);
            }
        }
    }

    public static class Rotinas
    {
        public static string LoteNaoProcessado()
        {
            return "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>2</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E4</Codigo><Mensagem>Lote ainda não processado.</Mensagem><Correcao>Consulte o lote mais tarde.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
        }
    }
}
