using System.Web.Services.Protocols;

// web services da prefeitura: o plugin usa apenas Url e ClientCertificates, o SOAP e postado por Transmite
namespace proxy_envio
{
    public class webservice : SoapHttpClientProtocol
    {
    }
}

namespace proxy_hom_envio
{
    public class webservice : SoapHttpClientProtocol
    {
    }
}

namespace proxy_consultanfse
{
    public class webservice : SoapHttpClientProtocol
    {
    }
}
