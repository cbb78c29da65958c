// Exemplo do papel do integrador: cria o plugin, le o envelope com XmlSerializer e chama a operacao por IPluginSolucao.
// Uso: exemplo.exe versao | exemplo.exe <operacao> <envelope.xml> <url do web service>
using System;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace exemplo
{
    /// <summary>
    /// Command-line front end that creates the plug-in, deserializes the envelope file into the
    /// type the chosen operation takes, and prints whatever the plug-in leaves in resposta. The
    /// tests also reuse Le to load their sample envelopes.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // versao is accepted with any number of extra arguments, since the length check
            // applies only to other operations. "enviar a.xml" (two arguments) exits with 1 before
            // the plug-in is created.
            if (args.Length == 0 || (args[0] != "versao" && args.Length != 3))
            {
                Console.Error.WriteLine("uso: exemplo.exe versao | exemplo.exe enviar|enviarsincrono|gerarnfse|consultarlote|consultarrps|consultarnfse|cancelar <envelope.xml> <url do web service>");
                return 1;
            }

            IPluginSolucao plugin = new plugins.plugin_melrodex_sylavio();
            string resposta = "";
            try
            {
                switch (args[0])
                {
                    case "versao":
                        // versao ignores the file and URL and prints the version and the
                        // production and homologation URLs on three lines.
                        string versao = "", producao = "", homologacao = "";
                        plugin.Versao(ref versao);
                        plugin.RetornaURLs(ref producao, ref homologacao);
                        resposta = "versao " + versao + Environment.NewLine + "producao " + producao + Environment.NewLine + "homologacao " + homologacao;
                        break;
                    case "enviar":
                        // Every operation passes null as the certificate, together with the URL
                        // given on the command line.
                        plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], null, ref resposta);
                        break;
                    case "enviarsincrono":
                        // The synchronous send fixes the attempts at 3 and passes 1000 as the
                        // interval argument.
                        plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], null, 3, 1000, ref resposta);
                        break;
                    case "gerarnfse":
                        plugin.BeltaroEnviarLoteRpsGerarNfse(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], null, ref resposta);
                        break;
                    case "consultarlote":
                        plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), args[2], null, ref resposta);
                        break;
                    case "consultarrps":
                        plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), args[2], null, ref resposta);
                        break;
                    case "consultarnfse":
                        plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), args[2], null, ref resposta);
                        break;
                    case "cancelar":
                        plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), args[2], null, ref resposta);
                        break;
                    // An unknown operation given with three arguments reaches here and exits with
                    // 1 without printing any response.
                    default:
                        Console.Error.WriteLine("operacao desconhecida: " + args[0]);
                        return 1;
                }
            }
            catch (Exception ex)
            {
                // Failures while reading the envelope (missing file, XML that does not fit T) and
                // failures thrown by the plug-in go to standard output, not standard error, with
                // exit code 1.
                Console.WriteLine(ex.Message);
                return 1;
            }
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// The reader is disposed when the using block ends, even if Deserialize throws.
        /// </summary>
        public static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }
    }
}
