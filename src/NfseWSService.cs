// Cliente SOAP do webservice ABRASF 2.04 da prefeitura, no estilo do wsdl.exe (document/literal).
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace proxy_smarapd2
{
    [WebServiceBinding(Name = "NfseWSServiceSoapBinding", Namespace = "http://nfse.abrasf.org.br")]
    public partial class NfseWSService : SoapHttpClientProtocol
    {
        /// <summary>
        /// In wrapped literal style the request body is a GerarNfseRequest element in the abrasf
        /// namespace whose children are named after the parameters, nfseCabecMsg then nfseDadosMsg,
        /// and the reply is read from outputXML inside GerarNfseResponse; the first string is the
        /// SOAPAction header sent with the call.
        /// </summary>
        [SoapDocumentMethod("http://nfse.abrasf.org.br/GerarNfse", RequestElementName = "GerarNfseRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "GerarNfseResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string GerarNfse(string nfseCabecMsg, string nfseDadosMsg)
        {
            // Invoke finds this method by the name given, reads the attributes above and posts to
            // the inherited Url property; the array must hold the arguments in parameter order,
            // and a SOAP fault from the server comes back as a SoapException instead of a result.
            object[] results = this.Invoke("GerarNfse", new object[] { nfseCabecMsg, nfseDadosMsg });
            // Element zero is the outputXML text; the header and data strings, like this result,
            // travel as escaped text inside their elements rather than as nested XML, so callers
            // pass and receive whole XML documents as strings.
            return ((string)(results[0]));
        }

        /// <summary>
        /// Same request shape as GerarNfse; only the action URI and the Request and Response
        /// wrapper names differ, so a change to any of them changes what the server receives.
        /// </summary>
        [SoapDocumentMethod("http://nfse.abrasf.org.br/RecepcionarLoteRpsSincrono", RequestElementName = "RecepcionarLoteRpsSincronoRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "RecepcionarLoteRpsSincronoResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string RecepcionarLoteRpsSincrono(string nfseCabecMsg, string nfseDadosMsg)
        {
            // The first Invoke argument has to stay equal to the method name; renaming the method
            // without changing this string breaks the lookup Invoke does.
            object[] results = this.Invoke("RecepcionarLoteRpsSincrono", new object[] { nfseCabecMsg, nfseDadosMsg });
            return ((string)(results[0]));
        }

        [SoapDocumentMethod("http://nfse.abrasf.org.br/ConsultarLoteRps", RequestElementName = "ConsultarLoteRpsRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "ConsultarLoteRpsResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string ConsultarLoteRps(string nfseCabecMsg, string nfseDadosMsg)
        {
            object[] results = this.Invoke("ConsultarLoteRps", new object[] { nfseCabecMsg, nfseDadosMsg });
            return ((string)(results[0]));
        }

        [SoapDocumentMethod("http://nfse.abrasf.org.br/CancelarNfse", RequestElementName = "CancelarNfseRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "CancelarNfseResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string CancelarNfse(string nfseCabecMsg, string nfseDadosMsg)
        {
            object[] results = this.Invoke("CancelarNfse", new object[] { nfseCabecMsg, nfseDadosMsg });
            return ((string)(results[0]));
        }

        [SoapDocumentMethod("http://nfse.abrasf.org.br/ConsultarNfsePorFaixa", RequestElementName = "ConsultarNfsePorFaixaRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "ConsultarNfsePorFaixaResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string ConsultarNfsePorFaixa(string nfseCabecMsg, string nfseDadosMsg)
        {
            object[] results = this.Invoke("ConsultarNfsePorFaixa", new object[] { nfseCabecMsg, nfseDadosMsg });
            return ((string)(results[0]));
        }

        [SoapDocumentMethod("http://nfse.abrasf.org.br/ConsultarNfsePorRps", RequestElementName = "ConsultarNfsePorRpsRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "ConsultarNfsePorRpsResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string ConsultarNfsePorRps(string nfseCabecMsg, string nfseDadosMsg)
        {
            object[] results = this.Invoke("ConsultarNfsePorRps", new object[] { nfseCabecMsg, nfseDadosMsg });
            return ((string)(results[0]));
        }
    }
}
