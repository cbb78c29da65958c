using System.Web.Services;
using System.Web.Services.Protocols;

// web services da prefeitura: o plugin usa apenas Url e ClientCertificates, o SOAP e postado por Transmite
namespace proxy_envio
{
    [WebServiceBinding(Name = "webserviceBinding")]
    public class webservice : SoapHttpClientProtocol
    {
    }
}

namespace proxy_hom_envio
{
    [WebServiceBinding(Name = "webserviceBinding")]
    public class webservice : SoapHttpClientProtocol
    {
    }
}

namespace proxy_consultanfse
{
    [WebServiceBinding(Name = "webserviceBinding")]
    public class webservice : SoapHttpClientProtocol
    {
    }
}
