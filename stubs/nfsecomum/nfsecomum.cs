// Stand-in for the SDK of the NFS-e integrator that loads this plug-in (the integrator is not in this repository):
// its plug-in interface, log, settings and routines, with only the members that the plug-in calls.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using nfsetipos;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroEnviarLoteRpsGerarNfse(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        public static void WriteLine(string linha)
        {
            File.AppendAllText("integrador.log", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + linha + Environment.NewLine);
        }
    }

    public static class Funcoes
    {
        public static class FunGenericas
        {
            public static XmlDocument CriaXmlDocument(string xml)
            {
                XmlDocument documento = new XmlDocument();
                documento.LoadXml(xml);
                return documento;
            }

            // configuracao "nome" do emitente "cnpj": linhas cnpj;nome;valor do arquivo complementos.txt
            public static string BuscaComplementosConfigurador(string cnpj, string nome)
            {
                if (!File.Exists("complementos.txt"))
                    return "";

                foreach (string linha in File.ReadAllLines("complementos.txt"))
                {
                    string[] campos = linha.Split(new[] { ';' }, 3);
                    if (campos.Length == 3 && campos[0].Trim() == cnpj && campos[1].Trim() == nome)
                        return campos[2].Trim();
                }
                return "";
            }

            public static string BuscaCampoComplementoRps(BeltaroEnviarLoteRpsEnvio envio, string campo, string numero, string serie, sbyte tipo)
            {
                foreach (tcComplementoRps complemento in envio.ComplementoRps ?? new tcComplementoRps[0])
                {
                    tcIdentificacaoRps identificacao = complemento.IdentificacaoRps;
                    if (identificacao != null && identificacao.Numero == numero && identificacao.Serie == serie && identificacao.Tipo == tipo)
                        return typeof(tcComplementoRps).GetProperty(campo)?.GetValue(complemento) as string;
                }
                return null;
            }
        }
    }

    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Operação " + operacao + " não implementada por este plugin</Mensagem></MensagemRetorno></ListaMensagemRetorno>";
        }
    }
}
