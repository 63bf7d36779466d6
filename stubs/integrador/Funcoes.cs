// Substituto das funcoes genericas do integrador (Funcoes): os complementos de cada CNPJ vem do arquivo complementos.ini da pasta de trabalho.
using System;
using System.IO;
using nfsetipos;

namespace Funcoes
{
    public static class FunGenericas
    {
        //complementos.ini: uma secao [cnpj] por prestador, com linhas chave=valor
        public static string BuscaComplementosConfigurador(string cnpj, string chave)
        {
            if (!File.Exists("complementos.ini"))
                return "";
            string secao = "";
            foreach (string linha in File.ReadAllLines("complementos.ini"))
            {
                string texto = linha.Trim();
                int igual = texto.IndexOf('=');
                if (texto.StartsWith("["))
                    secao = texto.Trim('[', ']');
                else if (secao == cnpj && igual > 0 && texto.Substring(0, igual).Trim() == chave)
                    return texto.Substring(igual + 1).Trim();
            }
            return "";
        }

        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            return BuscaComplementosConfigurador(cnpj, "NumeroNotaPrefeitura").ToLower() == "sim";
        }

        //numero do integrador: o ano e o numero da prefeitura com 11 digitos
        public static string retornaNumeroNfse(string numero)
        {
            return DateTime.Now.Year + numero.Trim().PadLeft(11, '0');
        }

        public static string BuscaCampoComplementoRps(BeltaroEnviarLoteRpsEnvio envio, string campo, string numero, string serie, sbyte tipo)
        {
            if (envio.ComplementoRps == null)
                return "";
            foreach (ComplementoRps complemento in envio.ComplementoRps)
            {
                tcIdentificacaoRps id = complemento.IdentificacaoRps;
                if (id.Numero == numero && id.Serie == serie && id.Tipo == tipo)
                    return (string)typeof(ComplementoRps).GetField(campo).GetValue(complemento) ?? "";
            }
            return "";
        }
    }
}
