/*
 * Loads the plugin through the integrator's loader and checks the version it reports and that the
 * production and homologation URLs are the same address.
 */
using nfsecomum;
using Xunit;

namespace tests
{
    public class PluginTests
    {
        private readonly IPluginSolucao plugin = integrador.Program.CarregaPlugin();

        [Fact]
        public void VersaoERetornaURLs()
        {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("13", versao);
            Assert.Equal("http://apps.MUNICIPIO.UF.gov.br:8080/tbw/services", producao);
            Assert.Equal("http://apps.MUNICIPIO.UF.gov.br:8080/tbw/services", homologacao);
        }
    }
}
