// Substituto do integrador: carrega o plug-in como o integrador carrega os seus, le o envelope da operacao e chama o plug-in.
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace integrador
{
    public static class Program
    {
        //uso: integrador.exe Versao | RetornaURLs
        //     integrador.exe OPERACAO arquivo.xml URL [tentativas intervalo] [certificado.pfx senha]   (tentativas e intervalo so em EnviarLoteRpsSincrono)
        public static void Main(string[] args)
        {
            Console.WriteLine(Executa(args));
        }

        public static IPluginSolucao CarregaPlugin()
        {
            return (IPluginSolucao)Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin_smarapd2.dll")).CreateInstance("plugins.plugin_smarapd2");
        }

        private static T LeEnvelope<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }

        private static string Executa(string[] args)
        {
            IPluginSolucao plugin = CarregaPlugin();
            string resposta = "";
            string operacao = args[0];
            if (operacao == "Versao")
            {
                plugin.Versao(ref resposta);
                return resposta;
            }
            if (operacao == "RetornaURLs")
            {
                string homologacao = "";
                plugin.RetornaURLs(ref resposta, ref homologacao);
                return resposta + Environment.NewLine + homologacao;
            }
            string arquivo = args[1];
            string url = args[2];
            int proximo = operacao == "EnviarLoteRpsSincrono" ? 5 : 3;
            X509Certificate2 certificado = args.Length > proximo + 1 ? new X509Certificate2(args[proximo], args[proximo + 1], X509KeyStorageFlags.Exportable) : null;
            if (operacao == "EnviarLoteRps")
                plugin.BeltaroEnviarLoteRps(LeEnvelope<BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, ref resposta);
            else if (operacao == "EnviarLoteRpsSincrono")
                plugin.BeltaroEnviarLoteRpsSincrono(LeEnvelope<BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, int.Parse(args[3]), int.Parse(args[4]), ref resposta);
            else if (operacao == "ConsultarLoteRps")
                plugin.BeltaroConsultarLoteRps(LeEnvelope<BeltaroConsultarLoteRpsEnvio>(arquivo), url, certificado, ref resposta);
            else if (operacao == "ConsultarNfseRps")
                plugin.BeltaroConsultarNfseRps(LeEnvelope<BeltaroConsultarNfseRpsEnvio>(arquivo), url, certificado, ref resposta);
            else if (operacao == "ConsultarNfse")
                plugin.BeltaroConsultarNfse(LeEnvelope<BeltaroConsultarNfseEnvio>(arquivo), url, certificado, ref resposta);
            else if (operacao == "CancelarNfse")
                plugin.BeltaroCancelarNfse(LeEnvelope<BeltaroCancelarNfseEnvio>(arquivo), url, certificado, ref resposta);
            else
                resposta = "Operação desconhecida: " + operacao;
            return resposta;
        }
    }
}
