using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using proxy_smarapd2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    //um prestador novo por cenario, com os seus complementos, diante da prefeitura substituta iniciada numa porta livre
    public class Cenario
    {
        public static readonly string Url;
        public static readonly IPluginSolucao Plugin = integrador.Program.CarregaPlugin();
        private static int contador;
        public readonly string Cnpj;
        public readonly BeltaroEnviarLoteRpsEnvio Envio;

        static Cenario()
        {
            // Port 0 makes the system pick a free port; the listener is stopped at once, so the
            // port is only likely, not certain, to still be free when the service binds it.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            Url = "http://127.0.0.1:" + porta + "/tbw/services/";
            // The service's Main loops forever, so it runs on a background thread that does not
            // keep the test process alive.
            new Thread(() => prefeitura.Program.Main(new[] { Url })) { IsBackground = true }.Start();
            File.Delete("complementos.ini");
            // Tries up to 50 connections 100 ms apart, about 5 seconds; if none succeeds the loop
            // simply ends and the first request fails instead.
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", porta).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public Cenario(string complementos, string arquivo = "lote.xml")
        {
            // For example the first scenario gets 10000000000000 + 1 = 10000000000001, a 14-digit
            // string; since the service numbers notes and checks lots per CNPJ, each scenario
            // starts from note 1 and sees only its own notes.
            Cnpj = (10000000000000 + Interlocked.Increment(ref contador)).ToString();
            File.AppendAllText("complementos.ini", "[" + Cnpj + "]\n" + complementos + "\n");
            Envio = Le<BeltaroEnviarLoteRpsEnvio>(arquivo);
        }

        public static X509Certificate2 Certificado()
        {
            return new X509Certificate2(Path.Combine("exemplos", "certificado.pfx"), "1234");
        }

        public string Envia(X509Certificate2 certificado = null)
        {
            string resposta = "";
            Plugin.BeltaroEnviarLoteRps(Envio, Url, certificado, ref resposta);
            return resposta;
        }

        //o envelope do exemplo, com o CNPJ do prestador deste cenario
        public T Le<T>(string arquivo)
        {
            // Both literal CNPJs of the example file become this scenario's CNPJ before the XML is
            // deserialized.
            return De<T>(File.ReadAllText(Path.Combine("exemplos", arquivo)).Replace("11222333000181", Cnpj).Replace("44555666000172", Cnpj));
        }

        public static T De<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        public static XmlDocument Xml(string texto)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(texto);
            return doc;
        }

        public static NfseWSService Prefeitura()
        {
            NfseWSService ws = new NfseWSService();
            ws.Url = Url;
            return ws;
        }

        public string Prestador()
        {
            return "<Prestador><CpfCnpj><Cnpj>" + Cnpj + "</Cnpj></CpfCnpj></Prestador>";
        }

        //o que a prefeitura recebeu: as declaracoes das NFS-e do prestador, na ordem de emissao
        public XmlNodeList Recebido()
        {
            // The range 1 to 99 covers every note of this CNPJ up to 99; when there is none the
            // service answers with a message list, so the returned node list is empty.
            return Xml(Prefeitura().ConsultarNfsePorFaixa("", Faixa())).GetElementsByTagName("InfDeclaracaoPrestacaoServico", "*");
        }

        public string Faixa()
        {
            return "<ConsultarNfseFaixaEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + Prestador() +
                "<Faixa><NumeroNfseInicial>1</NumeroNfseInicial><NumeroNfseFinal>99</NumeroNfseFinal></Faixa></ConsultarNfseFaixaEnvio>";
        }

        public static string Texto(XmlNode no, string nome, int indice = 0)
        {
            XmlNodeList lista = no is XmlDocument ? ((XmlDocument)no).GetElementsByTagName(nome, "*") : ((XmlElement)no).GetElementsByTagName(nome, "*");
            // Gives null when there are no more than indice matches, unlike the service's Texto,
            // which gives an empty string.
            return lista.Count > indice ? lista[indice].InnerText : null;
        }
    }
}
