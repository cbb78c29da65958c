/*
 * Translates the integrator's NFS-e requests into the flat set of fields a municipal SOAP web
 * service accepts, posts them over HTTP, and rewrites the service's replies as ABRASF response
 * XML. Sending, batch query and RPS query each build a field fragment and pass it to Transmite,
 * which wraps it in a SOAP envelope. The reply is then searched for nfecontrole, nfenumero,
 * nfedata and nfeautenticacao, or for a return message. Replies are stored as files under a
 * relative "controle" folder, keyed by CNPJ and number, and both cancel methods read those files
 * to find the number the service expects, so a send or query has to come first. Per-CNPJ settings
 * are fetched through Funcoes.FunGenericas.BuscaComplementosConfigurador, and some operations only
 * answer with a not-implemented reply.
 */
using nfsecomum;
using nfse_melrodex_sylavio;
using nfsetipos;
using plugin_melrodex_sylavio.ParamsSYLAVIO;
using proxy_consultanfse;
using proxy_envio;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace plugins
{
    /// <summary>
    /// Plugin behind IPluginSolucao; each public Beltaro method takes a request object, a base URL
    /// and a client certificate, and hands its ABRASF-style answer back through the ref string
    /// resposta.
    /// </summary>
    public class plugin_melrodex_sylavio : IPluginSolucao
    {
        /// <summary>
        /// Set only by ConverteCancelarNfseEnvio, from the first Numero element in a control file,
        /// and read as ctr in that same call; because it lives on the instance and is assigned only
        /// when a Numero element exists, a control file without one leaves the previous call's
        /// value (empty on a new instance).
        /// </summary>
        private string gsNumeroRps = "";

        #region CONSTANTES
        /// <summary>
        /// Reported by Versao and shown as the "v" prefix in VersaoFormatada log lines.
        /// </summary>
        const string VERSAONOVA = "6";
        const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        const string CABECALHO = "<cabecalho versao=\"2.01\"><versaoDados>2.01</versaoDados></cabecalho>";
        #endregion

        /// <summary>
        /// Turns the embedded semicolon-separated city list into Municipio objects; nothing is
        /// cached, so each RetornaCodigoMunicipio call re-reads and re-parses the whole resource.
        /// </summary>
        public static class MunicipioLoader
        {
            public static List<Municipio> CarregarDoResource()
            {
                var lista = new List<Municipio>();

                var assembly = Assembly.GetExecutingAssembly();
                // Manifest resource names are the assembly's default namespace plus the file name,
                // so renaming either makes GetManifestResourceStream return null and triggers the
                // exception below.
                string resourceName = "plugin_melrodex_sylavio.CODIGOS_MUNICIPIOS_SEM_ACENTOS.txt";

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        throw new Exception("Resource nao encontrado: " + resourceName);

                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string linha;
                        // The first non-blank line is treated as a header and skipped; blank lines
                        // before it do not count as the header.
                        bool primeira = true;

                        while ((linha = reader.ReadLine()) != null)
                        {
                            if (string.IsNullOrWhiteSpace(linha))
                                continue;

                            if (primeira)
                            {
                                primeira = false;
                                continue;
                            }

                            // A line such as 0001;CIDADE;UF gives Codigo 0001, Nome CIDADE and Uf
                            // UF after trimming; fields after the third are ignored and lines with
                            // fewer than three fields are dropped.
                            var campos = linha.Split(';');

                            if (campos.Length < 3)
                                continue;

                            lista.Add(new Municipio
                            {
                                Codigo = campos[0].Trim(),
                                Nome = campos[1].Trim(),
                                Uf = campos[2].Trim()
                            });
                        }
                    }
                }

                return lista;
            }
        }

        #region Versao

        /// <summary>
        /// Hands VERSAONOVA back to the host through the ref parameter.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Uses the last write time of the assembly file, so each operation's first log line shows
        /// "v6" followed by that file's date as dd/MM/yyyy.
        /// </summary>
        public static string VersaoFormatada()
        {
            DateTime data;
            data = File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location);
            return string.Format("v{0} {1}", VERSAONOVA, data.ToString("dd/MM/yyyy"));
        }
        #endregion

        #region RetornaURLs
        /// <summary>
        /// Both environments share one base address; each operation appends its own script name,
        /// and the send operation picks a different script per environment.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://www.samtributacao.com.br/issqn/wservice/";
            homologacao = "https://www.samtributacao.com.br/issqn/wservice/";
        }
        #endregion


        #region ValidaCertificado
        /// <summary>
        /// Installed process-wide by Transmite for https calls; the server certificate is accepted
        /// only when SslPolicyErrors is None, and its subject is logged on every check.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        #endregion


        #region EnviarLoteRps

        /// <summary>
        /// Converts the first RPS of the batch into EnvNfe, serializes it and strips the XML
        /// declaration and EnvNfe root, so only the field elements remain for Transmite to wrap in
        /// its own EnvNfe operation element. Conversion runs before the try block, so an exception
        /// raised there (for example an invalid tpRetPisCofins) reaches the caller instead of
        /// becoming an E99 reply.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_melrodex_sylavio BeltaroEnviarLoteRps " + VersaoFormatada());
            //converte o XML que o integrador envio para o XML que o ESNFSE espera
            EnvNfe envioConvertido = ConverteEnviarLoteRpsEnvio(envio);

            // 512000 is only the initial capacity; MemoryStream grows if the serialized XML is
            // larger.
            Stream streamenvio = new MemoryStream(512000);
            XmlSerializer serializadorenvio = new XmlSerializer(typeof(EnvNfe));
            serializadorenvio.Serialize(streamenvio, envioConvertido);
            // Serialize leaves the position at the end, so the stream is rewound before reading;
            // otherwise Read would copy nothing.
            streamenvio.Seek(0, SeekOrigin.Begin);
            byte[] bufferenvio = new byte[streamenvio.Length];
            streamenvio.Read(bufferenvio, 0, (int)streamenvio.Length);
            string xmlEnvio = Encoding.UTF8.GetString(bufferenvio);

            // remove as linhas '<?xml version="1.0"?>' e '<EnvNfe xmlns:xsd="http://www.w3.org/2001/XMLSchema" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance">' e '<EnvNfe xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema">' e '</EnvNfe>',
            // pois elas quebram o XML e retornam erro no response denro do SOAP quando chega no SAN
            xmlEnvio = xmlEnvio.Replace("<?xml version=\"1.0\"?>", "")
                    .Replace("<EnvNfe xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">", "")
                    .Replace("<EnvNfe xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">", "")
                    .Replace("</EnvNfe>", "");

            Log.WriteLine("ENVIO convertido\r\n" + OcultarSenha(xmlEnvio));


            proxy_envio.webservice envio_ws = new proxy_envio.webservice ();
            proxy_hom_envio.webservice envio_ws_hom = new proxy_hom_envio.webservice();
            // Only the exact, case-sensitive value "p" selects the production script; any other
            // value sends to the test script.
            if (envio.Ambiente.Equals("p"))
            {
                url += "wsnfeenviapn.php";
                envio_ws.Url = url;
            }
            else
            {
                url += "wsnfe_teste_homologacaopn.php";
                envio_ws_hom.Url = url;
            }
            
            if (url.StartsWith("https"))
            {
                envio_ws.ClientCertificates.Add(certificado);
            }

            // The url now ends with the script name; Transmite attaches the certificate only when
            // that url starts with "https".
            string respostaMelrodex = Transmite(url, certificado, "EnvNfe", xmlEnvio);
            Log.WriteLine("RESPOSTA\r\n" + respostaMelrodex);
            // Dropping the ns1: prefix and the declaration means both the tag lookups below and
            // the stored control file work with plain element names such as nfecontrole.
            respostaMelrodex = respostaMelrodex.Replace("ns1:", "").Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");
            var xmldoc = Funcoes.FunGenericas.CriaXmlDocument(respostaMelrodex);
            var nodelist = xmldoc.GetElementsByTagName("EnvNfeResponse", "*");

            Log.WriteLine("RESPOSTA PADRONIZADA\r\n" + respostaMelrodex);

            // ---------- LOGICA DO RETORNO -----------------------------
            try
            {

                XmlDocument xmlDoc = new XmlDocument();
                XmlNodeList xmlNodelistnfecontrole = null;
                XmlNodeList xmlNodelistnfenumerorps = null;
                XmlNodeList xmlNodelistnfenumero = null;
                XmlNodeList xmlNodelistdata = null;
                // LoadXml runs inside the try, so a reply that is not XML is turned into the E99
                // reply of the catch block.
                xmlDoc.LoadXml(respostaMelrodex);

                xmlNodelistnfecontrole = xmlDoc.GetElementsByTagName("nfecontrole", "*");
                xmlNodelistnfenumerorps = xmlDoc.GetElementsByTagName("nfenumerorps", "*");
                xmlNodelistnfenumero = xmlDoc.GetElementsByTagName("nfenumero", "*");
                xmlNodelistdata = xmlDoc.GetElementsByTagName("nfedata", "*");

                // A control number in the reply means the service accepted the note; the absence
                // of one sends the flow to the return-message branch.
                if (xmlNodelistnfecontrole != null && xmlNodelistnfecontrole.Count > 0)
                {
                    //gera um arquivo no para consulta otimizada depois
                    resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + xmlNodelistnfecontrole[0].InnerText + "</NumeroLote><DataRecebimento>" + xmlNodelistdata[0].InnerText + "</DataRecebimento><Protocolo>" + xmlNodelistnfecontrole[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";
                    if (!Directory.Exists("controle")) Directory.CreateDirectory("controle");
                    // The key is "<CNPJ>.<nfecontrole>", for example 12345678000199.987, giving
                    // the flat file controle\12345678000199.987. resposta is already assigned, so
                    // an IOException from CaminhoControle or the writer is caught below and
                    // replaces it with E99.
                    string chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + xmlNodelistnfecontrole[0].InnerText;
                    StreamWriter sw = new StreamWriter(CaminhoControle(chave));
                    sw.WriteLine(respostaMelrodex);
                    sw.Close();
                }
                else
                {
                    // Each return element overwrites resposta, so the last one decides the reply;
                    // if there is no return element either, resposta keeps whatever value the
                    // caller passed in.
                    XmlNodeList nodeList = xmlDoc.GetElementsByTagName("return", "*");
                    foreach (XmlNode childnode in nodeList)
                    {
                        // Only the exact text "OK" (case-sensitive) counts as acceptance; any
                        // other text is passed through as the error message.
                        if (childnode.InnerText.Equals("OK"))
                        {
                            DateTime _date = DateTime.Today;
                            // The reply carries no control number here, so the first RPS number
                            // stands in as lot and protocol, and today's date at midnight as the
                            // receipt date.
                            string numerorps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
                            resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + numerorps + "</NumeroLote><DataRecebimento>" + _date.ToString("yyyy-MM-ddT00:00:00") + "</DataRecebimento><Protocolo>" + numerorps + "</Protocolo></EnviarLoteRpsResposta>";
                            if (!Directory.Exists("controle")) Directory.CreateDirectory("controle");
                            // Saved as controle\<CNPJ>.<RPS number>, the raw reply being the file
                            // content.
                            string chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + numerorps;
                            StreamWriter sw = new StreamWriter(CaminhoControle(chave));
                            sw.WriteLine(respostaMelrodex);
                            sw.Close();
                        }
                        else
                        {
                            // The service's own text becomes the message under code E99.
                            resposta = "<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + childnode.InnerText + " </Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                Log.WriteLine("Nota com erro 2: catch: " + ex.Message);
                // The exception text goes into Correcao, while Mensagem points the user to the
                // integrator log.
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Verficiar Log do integrador para identificar erro</Mensagem><Correcao>" + ex.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
        }
        #endregion

        #region EnviarLoteRpsSincrono

        /// <summary>
        /// Synchronous sending is not provided; the reply is whatever
        /// Rotinas.OperacaoNaoImplementada returns for "EnviarLoteRpsSincrono".
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_melrodex_sylavio BeltaroEnviarLoteRpsSincrono " + VersaoFormatada());
            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        #endregion


        #region BeltaroEnviarLoteRpsGerarNfse

        /// <summary>
        /// Answers with Rotinas.OperacaoNaoImplementada for "GerarNfse" and sends nothing.
        /// </summary>
        public void BeltaroEnviarLoteRpsGerarNfse(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_melrodex_sylavio BeltaroEnviarLoteRpsGerarNfse " + VersaoFormatada());
            resposta = Rotinas.OperacaoNaoImplementada("GerarNfse");
        }

        #endregion

        #region BeltaroConsultarLoteRps

        /// <summary>
        /// Builds the query envelope, unescapes it, keeps only the six credential and key fields
        /// and sends them as ConsultaNfe. The reply is converted to ABRASF (that converter writes a
        /// flat control file) and the raw reply is also saved in a per-CNPJ subfolder, which is the
        /// file the cancel-by-control path reads.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_melrodex_sylavio BeltaroConsultarLoteRps " + VersaoFormatada());

            //converte o XML que o integrador envio para o XML que o ESNFSE espera
            string xmlenvio = ConverteConsultarLoteRpsEnvio(envio);

            Stream streamenvio = new MemoryStream(512000);
            // Serializing a plain string makes XmlSerializer escape the markup as &lt; and &gt;
            // inside a string element; the replacements below undo that.
            XmlSerializer serializadorenvio = new XmlSerializer(typeof(string));
            serializadorenvio.Serialize(streamenvio, xmlenvio);
            streamenvio.Seek(0, SeekOrigin.Begin);
            byte[] bufferenvio = new byte[streamenvio.Length];
            streamenvio.Read(bufferenvio, 0, (int)streamenvio.Length);
            string xmlEnvio = Encoding.UTF8.GetString(bufferenvio);

            // remove as linhas '&lt;' e '&gt;' e '<string>', que quebram o XML,
            // e que retornam erro no response depois do SOAP quando chega no servicewatcher      
            xmlEnvio = xmlEnvio.Replace("<?xml version=\"1.0\"?>", "");
            // Must run before the general &lt; replacement: once that one ran, the opening string
            // tag would be followed by a bare "<" and nothing would remove it, while "</string>"
            // is removed separately.
            xmlEnvio = xmlEnvio.Replace("<string>&lt;", "<");
            xmlEnvio = xmlEnvio.Replace("&lt;", "<");
            xmlEnvio = xmlEnvio.Replace("&gt;", ">");
            xmlEnvio = xmlEnvio.Replace("</string>", "");
            // ConverteConsultarLoteRpsEnvio writes the envelope opening twice, the second copy
            // after a quote, but closes it once; removing the quoted copy balances the tags so
            // FiltrarXml can load the document.
            xmlEnvio = xmlEnvio.Replace("\"<soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Header/><soapenv:Body><ConsultaNfe soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">","");

            // Only text inside these elements is kept; an element with empty text produces no text
            // node and is left out of the request.
            List<string> tagsPermitidas = new List<string>() { "usuario", "pass", "prf" ,"usr", "ctr", "tipo"};
            string xmlFiltrado = FiltrarXml(xmlEnvio, tagsPermitidas);
            Log.WriteLine("ENVIO convertido\r\n" + OcultarSenha(xmlFiltrado));


            proxy_consultanfse.webservice chamada_ws = new proxy_consultanfse.webservice();
            // The query script name is appended to the base url for both environments.
            url += "wsnfeconsultaxmlpn.php";
            chamada_ws.Url = url;

            string respostaMelrodex = Transmite(url, certificado, "ConsultaNfe", xmlFiltrado);
            Log.WriteLine("RESPOSTA\r\n" + respostaMelrodex);

            // Conversion comes before the save below, so the save's outcome never changes the
            // reply.
            resposta = ConverteConsultarLoteRpsRespostaOrig(respostaMelrodex, envio);
            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);

            //salvar o XML de consulta
            try
            {
                string cnpjemitente = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(respostaMelrodex);
                // This overload matches the qualified name, and this reply still carries any
                // prefix the service uses because it was not stripped as in the send path, so only
                // unprefixed nfecontrole and nfenumero elements are found.
                XmlNodeList xmlNodelistnfecontrole = xmlDoc.GetElementsByTagName("nfecontrole");
                XmlNodeList xmlNodelistnfenumero = xmlDoc.GetElementsByTagName("nfenumero");
                if (xmlNodelistnfecontrole.Count > 0 && !string.IsNullOrEmpty(xmlNodelistnfecontrole[0].InnerText))
                {
                    //gera um arquivo no para consulta otimizada depois
                    Directory.CreateDirectory(CaminhoControle(cnpjemitente));
                    // The file is keyed by the NFS-e number, not by the control number:
                    // controle\12345678000199\12345678000199.55 holding nfecontrole 987 lets a
                    // later cancel of note 55 send ctr 987.
                    var chave = cnpjemitente + "." + xmlNodelistnfenumero[0].InnerText;
                    StreamWriter sw = new StreamWriter(CaminhoControle(cnpjemitente, chave));
                    sw.WriteLine(respostaMelrodex);
                    sw.Close();
                    Log.WriteLine("Arquivo salvo com sucesso ! nfecontrole: " + xmlNodelistnfecontrole[0].InnerText + " nfenumero: " + xmlNodelistnfenumero[0].InnerText);
                }
            }
            catch (Exception ex)
            {
                // Any failure while saving is only logged; resposta was already set above.
                Log.WriteLine("Erro ao salvar arquivo de consulta lote: " + ex.Message);
            }

        }

        #endregion

        #region ConsultarNfseRps
        /// <summary>
        /// Same pipeline as BeltaroConsultarLoteRps, but ctr is the RPS number and the reply goes
        /// through ConverteConsultarNfseRpsRespostaOrig.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_melrodex_sylavio BeltaroConsultarNfseRps " + VersaoFormatada());

            //converte o XML que o integrador envio para o XML que o ESNFSE espera
            string xmlenvio = ConverteConsultarNfseRpsEnvio(envio);

            Stream streamenvio = new MemoryStream(512000);
            XmlSerializer serializadorenvio = new XmlSerializer(typeof(string));
            serializadorenvio.Serialize(streamenvio, xmlenvio);
            streamenvio.Seek(0, SeekOrigin.Begin);
            byte[] bufferenvio = new byte[streamenvio.Length];
            streamenvio.Read(bufferenvio, 0, (int)streamenvio.Length);
            string xmlEnvio = Encoding.UTF8.GetString(bufferenvio);

            // remove as linhas '&lt;' e '&gt;' e '<string>', que quebram o XML,
            // e que retornam erro no response depois do SOAP quando chega no servicewatcher      
            xmlEnvio = xmlEnvio.Replace("<?xml version=\"1.0\"?>", "");
            xmlEnvio = xmlEnvio.Replace("<string>&lt;", "<");
            xmlEnvio = xmlEnvio.Replace("&lt;", "<");
            xmlEnvio = xmlEnvio.Replace("&gt;", ">");
            xmlEnvio = xmlEnvio.Replace("</string>", "");
            xmlEnvio = xmlEnvio.Replace("\"<soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Header/><soapenv:Body><ConsultaNfe soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">", "");

            List<string> tagsPermitidas = new List<string>() { "usuario", "pass", "prf","usr", "ctr", "tipo"};
            string xmlFiltrado = FiltrarXml(xmlEnvio, tagsPermitidas);
            Log.WriteLine("ENVIO convertido\r\n" + OcultarSenha(xmlFiltrado));


            proxy_consultanfse.webservice chamada_ws = new proxy_consultanfse.webservice();
            url += "wsnfeconsultaxmlpn.php";
            chamada_ws.Url = url;

            string respostaMelrodex = Transmite(url, certificado, "ConsultaNfe", xmlFiltrado);
            Log.WriteLine("RESPOSTA\r\n" + respostaMelrodex);

            resposta = ConverteConsultarNfseRpsRespostaOrig(respostaMelrodex, envio);
            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);

            //salvar o XML de consulta
            try
            {
                string cnpjemitente = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(respostaMelrodex);
                XmlNodeList xmlNodelistnfecontrole = xmlDoc.GetElementsByTagName("nfecontrole");
                XmlNodeList xmlNodelistnfenumero = xmlDoc.GetElementsByTagName("nfenumero");
                if (xmlNodelistnfecontrole.Count > 0 && !string.IsNullOrEmpty(xmlNodelistnfecontrole[0].InnerText))
                {
                    //gera um arquivo no para consulta otimizada depois
                    Directory.CreateDirectory(CaminhoControle(cnpjemitente));
                    var chave = cnpjemitente + "." + xmlNodelistnfenumero[0].InnerText;
                    StreamWriter sw = new StreamWriter(CaminhoControle(cnpjemitente, chave));
                    sw.WriteLine(respostaMelrodex);
                    sw.Close();
                    Log.WriteLine("Arquivo salvo com sucesso ! nfecontrole: " + xmlNodelistnfecontrole[0].InnerText + " nfenumero: " + xmlNodelistnfenumero[0].InnerText);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Erro ao salvar arquivo de consulta lote: " + ex.Message);
            }
        }

        #endregion

        #region ConsultarNfse 
        /// <summary>
        /// Answers with Rotinas.OperacaoNaoImplementada for "ConsultarNfse" and sends nothing.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_melrodex_sylavio BeltaroConsultarNfse " + VersaoFormatada());
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfse");
        }

        #endregion

        #region BeltaroCancelarNfse

        /// <summary>
        /// The cancel mode comes from the CancelarPorNumeroDeControle setting of the note's CNPJ;
        /// only "sim" in any letter case selects the control-number path, and every other value
        /// uses the note-number path.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_melrodex_sylavio BeltaroCancelarNfse " + VersaoFormatada());

            string cancelarPorNumeroDeControle = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "CancelarPorNumeroDeControle");
            string xmlenvio = "";
            if (cancelarPorNumeroDeControle.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                xmlenvio = ConverteCancelarNfsePorNumeroControleEnvio(envio);
                // The control-number builder returns either a field fragment or a readable message
                // containing "erro"; finding that word stops the cancel before anything is sent
                // and puts the message in Correcao.
                if (xmlenvio.Contains("erro"))
                {
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro ao cancelar a NF</Mensagem><Correcao>" + xmlenvio + "</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
                    return;
                }
            }
            else
            {
                xmlenvio = ConverteCancelarNfseEnvio(envio);
                // The note-number builder reports an unreadable control file as a
                // ListaMensagemRetorno fragment, which only needs the root element added here.
                if (xmlenvio.StartsWith("<ListaMensagemRetorno>"))
                {
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + xmlenvio + "</CancelarNfseResposta>";
                    return;
                }
            }



            // Same string-serialize and unescape steps as the queries. The control-number fragment
            // has no envelope, so the envelope Replace finds nothing there, and no FiltrarXml step
            // follows in either mode.
            Stream streamenvio = new MemoryStream(512000);
            XmlSerializer serializadorenvio = new XmlSerializer(typeof(string));
            serializadorenvio.Serialize(streamenvio, xmlenvio);
            streamenvio.Seek(0, SeekOrigin.Begin);
            byte[] bufferenvio = new byte[streamenvio.Length];
            streamenvio.Read(bufferenvio, 0, (int)streamenvio.Length);
            string xmlEnvio = Encoding.UTF8.GetString(bufferenvio);

            // remove as linhas '&lt;' e '&gt;' e '<string>', que quebram o XML,
            // e que retornam erro no response depois do SOAP quando chega no servicewatcher      
            xmlEnvio = xmlEnvio.Replace("<?xml version=\"1.0\"?>", "");
            xmlEnvio = xmlEnvio.Replace("<string>&lt;", "<");
            xmlEnvio = xmlEnvio.Replace("&lt;", "<");
            xmlEnvio = xmlEnvio.Replace("&gt;", ">");
            xmlEnvio = xmlEnvio.Replace("</string>", "");
            // Removes the quoted second CancelaNfe envelope opening written by
            // ConverteCancelarNfseEnvio, leaving a single opening for its single set of closing
            // tags.
            xmlEnvio = xmlEnvio.Replace("\"<soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Header/><soapenv:Body><CancelaNfe soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">", "");

            Log.WriteLine("ENVIO convertido\r\n" + OcultarSenha(xmlEnvio));

            proxy_consultanfse.webservice chamada_ws = new proxy_consultanfse.webservice();
            // The cancel script name is appended to the base url for both environments.
            url += "wsnfecancelapn.php";
            chamada_ws.Url = url;

            string respostaMelrodex = Transmite(url, certificado, "CancelaNfe", xmlEnvio);
            Log.WriteLine("RESPOSTA\r\n" + respostaMelrodex);
            // The reply is read by the converter that matches the mode picked above, since the two
            // modes signal success differently.
            if (cancelarPorNumeroDeControle.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                resposta = ConverteCancelarNfsePorControleResposta(respostaMelrodex, envio);
            }
            else
            {
                resposta = ConverteCancelarNfseRespostaOrig(respostaMelrodex, envio);
            }
            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }
        #endregion

        #region MÉTODOS
        /// <summary>
        /// Strips accents, reloads the full list and returns the first entry whose name matches
        /// exactly after ToUpper on both sides, or null when none matches.
        /// </summary>
        public static Municipio RetornaCodigoMunicipio(string nomeMun)
        {
            Log.WriteLine("Procurando município [ " + nomeMun +" ].");

            //retira os acentos do nome do municipio para procurar no codigo do municipio correto!
            nomeMun = RemoverAcentos(nomeMun);

            var municipios = MunicipioLoader.CarregarDoResource();
            Log.WriteLine("Total municípios carregados: { " + municipios.Count +" }");

            var municipio = municipios.Find(m => m.Nome.ToUpper() == nomeMun.ToUpper());

            if (municipio != null)
                Log.WriteLine("Municipio Encontrado: " + municipio.Codigo + "-" + municipio.Nome +"-"+ municipio.Uf);
            else
                Log.WriteLine("Municipio [ " + nomeMun +" ], não encontrado no arquivo 'CODIGOS_MUNICIPIOS_SEM_ACENTOS.txt'");

            return municipio;

        }

        /// <summary>
        /// FormD splits an accented letter into its base letter plus a combining mark, and marks
        /// are dropped: "São José" becomes "Sao Jose" and "ç" becomes "c". Null or whitespace input
        /// is returned unchanged.
        /// </summary>
        public static string RemoverAcentos(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return texto;

            var normalized = texto.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();

            foreach (var c in normalized)
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(c);
                if (category != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }

            // Recomposing with FormC joins back any remaining sequences that were decomposed but
            // had no mark removed.
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        #region CONVERTE EnviarLoteRpsEnvio

        /// <summary>
        /// Only ListaRps[0], ComplementoRps[0] and ComplementoServicos[0] are read, so a batch with
        /// more RPS sends just the first; many service fields are written as fixed values or empty
        /// strings.
        /// </summary>
        public EnvNfe ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {
            tcLoteRps _lote_rps = orig.EnviarLoteRpsEnvio.LoteRps;
            tcInfDeclaracaoPrestacaoServico _declaracaonovo = _lote_rps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            tcComplementoServico[] _servico_completo = orig.ComplementoServicos;
            // All four settings are looked up by the prestador CNPJ of the batch.
            string receitabruta = Funcoes.FunGenericas.BuscaComplementosConfigurador(_lote_rps.CpfCnpj.Item, "ReceitaBruta");
            string datainicioatividade = Funcoes.FunGenericas.BuscaComplementosConfigurador(_lote_rps.CpfCnpj.Item, "DataInicioAtividade");
            string anexo = Funcoes.FunGenericas.BuscaComplementosConfigurador(_lote_rps.CpfCnpj.Item, "Anexo").ToUpper();
            string cnpjprefeitura = Funcoes.FunGenericas.BuscaComplementosConfigurador(_lote_rps.CpfCnpj.Item, "CNPJPrefeitura");


            EnvNfe env = new EnvNfe();
            // In production the credentials, the CNPJPrefeitura setting, the prestador CNPJ and
            // the RPS number are used; in any other environment fixed literal values are sent and
            // the credentials are null.
            if (orig.Ambiente.Equals("p"))
            {
                env.usuario = orig.Credenciais.Usuario;
                env.pass    = orig.Credenciais.Senha;
                env.prf     = formataCpfCnpj(cnpjprefeitura);
                env.usr     = formataCpfCnpj(_lote_rps.CpfCnpj.Item);
                // ctr carries the RPS number, which is also what the "OK" reply branch of
                // BeltaroEnviarLoteRps uses as protocol.
                env.ctr     = _declaracaonovo.Rps.IdentificacaoRps.Numero;
            }
            else
            {
                env.usuario =       null;
                env.pass    =       null;
                env.prf     =       "00.000.000/0000-00";
                env.usr     =       "57.657.017/0001-33";
                env.ctr     =       "999999";
            }
            env.dataemissao = _declaracaonovo.Rps.DataEmissao.ToString("dd/MM/yyyy");

            // UF "EX" marks a foreign tomador: localestab becomes EXTERIOR and both NIF fields
            // "0"; any other UF gives BR with empty NIF fields.
            if (_declaracaonovo.Tomador.Endereco.Uf == "EX")
            {
                env.localestab = "EXTERIOR";
                env.nifinf = "0";
                env.nifmotivo = "0";
            }
            else
            {
                env.localestab = "BR";
                env.nifinf = "";
                env.nifmotivo = "";
            }


                // An 11- or 14-digit document gets its CPF or CNPJ punctuation; any other length
                // is sent as it came.
                env.cnpjcpfnif      = formataCpfCnpj(_declaracaonovo.Tomador.IdentificacaoTomador.CpfCnpj.Item);
                env.cnpjcpfnifnome  = _declaracaonovo.Tomador.RazaoSocial;
                env.im              = !string.IsNullOrEmpty(_declaracaonovo.Tomador.IdentificacaoTomador.InscricaoMunicipal) ? _declaracaonovo.Tomador.IdentificacaoTomador.InscricaoMunicipal : "";
            env.ie = !string.IsNullOrEmpty(orig.ComplementoRps[0].InscricaoEstadualTomador) ? orig.ComplementoRps[0].InscricaoEstadualTomador : "";
                env.lgr             = !string.IsNullOrEmpty(_declaracaonovo.Tomador.Endereco.Endereco)              ? _declaracaonovo.Tomador.Endereco.Endereco : "";
                env.num             = !string.IsNullOrEmpty(_declaracaonovo.Tomador.Endereco.Numero)                ? _declaracaonovo.Tomador.Endereco.Numero : "";
                env.cpl             = !string.IsNullOrEmpty(_declaracaonovo.Tomador.Endereco.Complemento)           ? _declaracaonovo.Tomador.Endereco.Complemento : "";
                env.bai             = !string.IsNullOrEmpty(_declaracaonovo.Tomador.Endereco.Bairro)                ? _declaracaonovo.Tomador.Endereco.Bairro : "";
                env.cep             = !string.IsNullOrEmpty(_declaracaonovo.Tomador.Endereco.Cep)                   ? _declaracaonovo.Tomador.Endereco.Cep : "";
            string nomemunicipiotomador = orig.ComplementoRps[0].NomeMunicipioTomador;

            // The tomador's city code comes from a name lookup on
            // ComplementoRps[0].NomeMunicipioTomador, falling back to "0000" when no name matches.
            Municipio municipio = RetornaCodigoMunicipio(nomemunicipiotomador);
            if (municipio != null && !string.IsNullOrEmpty(municipio.Codigo))
                env.cid = municipio.Codigo;
            else
                env.cid = "0000";

            env.est     = !string.IsNullOrEmpty(_declaracaonovo.Tomador.Endereco.Uf)        ?   _declaracaonovo.Tomador.Endereco.Uf : "";
            env.pais    = "BR";
            env.epr     = "";
            env.fone    = !string.IsNullOrEmpty(_declaracaonovo.Tomador.Contato.Telefone)   ? _declaracaonovo.Tomador.Contato.Telefone : "";
            env.mail    = !string.IsNullOrEmpty(_declaracaonovo.Tomador.Contato.Email)      ? _declaracaonovo.Tomador.Contato.Email : "";
            env.paisloc = "BR";

            int codigomunicipioprestador = orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
            int codigomunicipioservico = _declaracaonovo.Servico.CodigoMunicipio;
            // When the prestador's and the service's city codes differ, loc is looked up by
            // NomeMunicipioPrestador; when they are equal, loc reuses the tomador code in cid.
            if (codigomunicipioprestador != codigomunicipioservico)
            {
                municipio = RetornaCodigoMunicipio(orig.ComplementoLote.NomeMunicipioPrestador);
                if (municipio != null && !string.IsNullOrEmpty(municipio.Codigo))
                    env.loc = municipio.Codigo;
                else
                    env.loc = "0000";
            }
            else
                env.loc = env.cid;

            env.impfederal = "0.00";//fixo
            env.impestadual = "0.00";//fixo
            env.impmunicipal = "0.00";//fixo
            env.txt = _declaracaonovo.Servico.Discriminacao;
            env.Item1 = _declaracaonovo.Servico.ItemListaServico;
            // FormataDecimal returns its default for zero: Aliquota 2 gives "2.00", Aliquota 0
            // gives "0"; val1 falls back to "0.00".
            env.aliq1 = FormataDecimal(_declaracaonovo.Servico.Valores.Aliquota, "0");
            env.impret = "NAO";//fixo
            env.val1 = FormataDecimal(_declaracaonovo.Servico.Valores.ValorServicos, "0.00");

            // retorna este campo através de uma função
            tcInfRps infrps = _declaracaonovo.Rps;
            // NBS code from the service, or else from the RPS complement matched by number, series
            // and type; dots are removed, so 1.0101.10.00 becomes 101011000.
            string coddonbs = _declaracaonovo.Servico.CodigoNbs;
            if (string.IsNullOrEmpty(coddonbs))
                coddonbs = Funcoes.FunGenericas.BuscaCampoComplementoRps(orig, "CodigoNBS", infrps.IdentificacaoRps.Numero, infrps.IdentificacaoRps.Serie, infrps.IdentificacaoRps.Tipo);
            env.codnbs = (coddonbs ?? "").Replace(".", "");

            // A non-null CodigoNbs from the service takes priority over the complement lookup.
            if (_declaracaonovo.Servico.CodigoNbs != null)
                env.codnbs = _declaracaonovo.Servico.CodigoNbs.Replace(".", "");

            // With IBSCBS values present, cClassTrib is read through trib.gIBSCBS, so both must be
            // set; without IBSCBS values "0" is sent.
            if (_declaracaonovo.IBSCBS != null && _declaracaonovo.IBSCBS.valores != null)
            {
                env.clatribscbs = _declaracaonovo.IBSCBS.valores.trib.gIBSCBS.cClassTrib; // só pega do cClassTrib
            }
            else
            {
                env.clatribscbs = "0"; // ou algo que indique desconsiderar
            }

            #region TRATA PIS / COFINS / CSLL

            string retornaRetPisCofins = _declaracaonovo.Servico.tpRetPisCofins;

            // Values comes from the RPS itself, while Valores_servico_completo, from
            // ComplementoServicos[0], supplies the CST, the PIS and COFINS rates and the IR and
            // INSS amounts.
            var Valores = _declaracaonovo.Servico.Valores;
            var Valores_servico_completo = _servico_completo[0].Servico.Valores;

            decimal vlPis = Valores.ValorPis;
            decimal vlCof = Valores.ValorCofins;
            decimal vlCsll = Valores.ValorCsll;
            decimal Base = Valores.BasePis;

            bool exigePis = false;
            bool exigeCof = false;
            bool exigeCsll = false;

            // A document longer than 11 characters (a 14-digit CNPJ) counts as a legal entity; a
            // CPF or a missing document takes the natural-person branch, which clears every
            // retention and never validates tpRetPisCofins.
            if (_declaracaonovo.Tomador.IdentificacaoTomador != null &&
            _declaracaonovo.Tomador.IdentificacaoTomador.CpfCnpj != null &&
            _declaracaonovo.Tomador.IdentificacaoTomador.CpfCnpj.Item != null &&
                _declaracaonovo.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11)
            {
                Log.WriteLine("Tomador é Pessoa Jurídica!!!");

                // Throws InvalidOperationException for an empty or unknown code, and the exception
                // leaves this method unhandled.
                var tpRetPisCofins = ConverteTSTipoRetPISCofins(retornaRetPisCofins);
                switch (tpRetPisCofins)
                {
                    case TSTipoRetPISCofins.NaoRetidos: // Pis,Cof,Csll não retidos
                        break;
                    case TSTipoRetPISCofins.PisCofinsNaoRetido:
                        break;
                    // PisCofinsRetido falls through to the all-retained case, so CSLL is also
                    // required for it.
                    case TSTipoRetPISCofins.PisCofinsRetido:
                    case TSTipoRetPISCofins.PisCofinsCsllRetidos: // Pis,Cof,Csll retidos
                        exigePis = true;
                        exigeCof = true;
                        exigeCsll = true;
                        break;
                    case TSTipoRetPISCofins.PisCofinsRetidosCsllNaoRetido: // Pis, Cof
                        exigePis = true;
                        exigeCof = true;
                        break;
                    case TSTipoRetPISCofins.PisRetidoCofinsCsllNaoRetido: // Pis
                        exigePis = true;
                        break;
                    case TSTipoRetPISCofins.CofinsRetidoPisCsllNaoRetido: // Cof
                        exigeCof = true;
                        break;
                    case TSTipoRetPISCofins.PisNaoRetidoCofinsCsllRetidos: // Cof, Csll
                        exigeCof = true;
                        exigeCsll = true;
                        break;
                    case TSTipoRetPISCofins.PisCofinsNaoRetidosCsllRetido: // Csll
                        exigeCsll = true;
                        break;
                    case TSTipoRetPISCofins.CofinsNaoRetidoPisCsllRetidos: // Pis,Csll
                        exigePis = true;
                        exigeCsll = true;
                        break;
                }

                // Values of taxes not retained are zeroed; the matching fields are written as
                // empty strings further below.
                if (!exigePis) vlPis = 0;
                if (!exigeCof) vlCof = 0;
                if (!exigeCsll) vlCsll = new decimal(0.00);
            }
            else
            {
                Log.WriteLine("Tomador é Pessoa Física!!!");
                vlPis = 0;
                vlCof = 0;
                vlCsll = 0;
                env.bpis = "";
                env.apis = "";
                env.pis = "";
                env.bcofins = "";
                env.acofins = "";
                env.cofins = "";
                env.bcsll = "";
                env.acsll = "";
                env.csll = "";
            }
            // The raw retention code is sent as received, including for a natural-person tomador.
            env.tipretpiscofins = retornaRetPisCofins;
            // Codes "00" to "09" pass through unchanged; any other value, null included, becomes
            // "00".
            switch (Valores_servico_completo.CSTPisCofins)
            {
                case "00":
                    env.sittribpiscofins = "00";
                    break;
                case "01":
                    env.sittribpiscofins = "01";
                    break;
                case "02":
                    env.sittribpiscofins = "02";
                    break;
                case "03":
                    env.sittribpiscofins = "03";
                    break;
                case "04":
                    env.sittribpiscofins = "04";
                    break;
                case "05":
                    env.sittribpiscofins = "05";
                    break;
                case "06":
                    env.sittribpiscofins = "06";
                    break;
                case "07":
                    env.sittribpiscofins = "07";
                    break;
                case "08":
                    env.sittribpiscofins = "08";
                    break;
                case "09":
                    env.sittribpiscofins = "09";
                    break;
                default:
                    env.sittribpiscofins = "00";
                    break;
            }
            // With PIS retained: AliquotaPis 0.65, BasePis 1000 and ValorPis 6.5 become "0.65",
            // "1000.00" and "6.50", and any zero among them becomes "0".
            if (exigePis)
            {
                env.apis = FormataDecimal(Valores_servico_completo.AliquotaPis, "0");
                env.bpis = FormataDecimal(Base, "0");
                env.pis = FormataDecimal(vlPis, "0");
            }
            else
            {
                env.bpis = "";
                env.apis = "";
                env.pis = "";

            }

            if (exigeCof)
            {
                env.acofins = FormataDecimal(Valores_servico_completo.AliquotaCofins, "0");
                // COFINS takes the same BasePis base as PIS.
                env.bcofins = FormataDecimal(Base, "0");
                env.cofins = FormataDecimal(vlCof, "0");
            }
            else
            {
                env.bcofins = "";
                env.acofins = "";
                env.cofins = "";
            }

            if (exigeCsll)
            {
                // CSLL uses the service value as base and a fixed rate of "1.00", while the amount
                // is the ValorCsll from the RPS.
                env.bcsll = FormataDecimal(_declaracaonovo.Servico.Valores.ValorServicos, "0");
                env.acsll = "1.00";
                env.csll = FormataDecimal(vlCsll, "0");
            }
            else
            {
                env.bcsll = "";
                env.acsll = "";
                env.csll = "";
            }
            #endregion

            // The IR rate is derived from the amount: ValorIr 150 on ValorServicos 1000 gives
            // 150*100/1000 = 15, sent as "15.00", with base "1000.00".
            if (_servico_completo[0].Servico.Valores.ValorIr > 0)
            {
                env.birrf = FormataDecimal(_declaracaonovo.Servico.Valores.ValorServicos);
                env.airrf = FormataDecimal(_servico_completo[0].Servico.Valores.ValorIr * 100 / _declaracaonovo.Servico.Valores.ValorServicos, "0");
                env.irrf = FormataDecimal(_servico_completo[0].Servico.Valores.ValorIr);
            }
            else
            {
                env.birrf = "";
                env.airrf = "";
                env.irrf = "";
            }

            // INSS rate is derived the same way: ValorInss 110 on 1000 gives "11.00".
            if (_servico_completo[0].Servico.Valores.ValorInss > 0)
            {
                env.binss = FormataDecimal(_declaracaonovo.Servico.Valores.ValorServicos);
                env.ainss = FormataDecimal(_servico_completo[0].Servico.Valores.ValorInss * 100 / _declaracaonovo.Servico.Valores.ValorServicos, "0");
                env.inss = FormataDecimal(_servico_completo[0].Servico.Valores.ValorInss);
            }
            else
            {
                env.binss = "";
                env.ainss = "";
                env.inss = "";
            }

            // No default argument is passed, so zero discounts are sent as empty strings.
            env.desci = FormataDecimal(_declaracaonovo.Servico.Valores.DescontoIncondicionado);
            env.desco = FormataDecimal(_declaracaonovo.Servico.Valores.DescontoCondicionado);
            env.descoutros = "0";//fixo
            env.per = "0";//fixo
            env.per2 = "0";//fixo
            env.valtrib = FormataDecimal(_declaracaonovo.Servico.Valores.ValorServicos, "0.00");
            env.iss = FormataDecimal(_declaracaonovo.Servico.Valores.ValorIss, "0.00");
            // With IssRetido 1 the ISS value goes to issret and issrec is "0"; otherwise the roles
            // swap.
            if (_declaracaonovo.Servico.IssRetido == 1)
            {
                env.issret = env.iss;
                env.issrec = "0";
            }
            else
            {
                env.issret = "0";
                env.issrec = env.iss;
            }
            // The net value is the gross service value; retentions are not subtracted here.
            env.liqpag = FormataDecimal(_declaracaonovo.Servico.Valores.ValorServicos, "0.00");
            env.ssusr = _declaracaonovo.OptanteSimplesNacional.Equals(1) ? "SIM" : "NAO";
            env.ssanexo = "";
            env.ssdtini = "";
            // Annex and activity start date, both taken from settings, are sent only for Simples
            // Nacional optants (OptanteSimplesNacional equal to 1).
            if (_declaracaonovo.OptanteSimplesNacional.Equals(1)) 
            {
                env.ssanexo = !string.IsNullOrEmpty(anexo) ? anexo : "";
                env.ssdtini = !string.IsNullOrEmpty(datainicioatividade) ? datainicioatividade : "";
            }
            // Fields for construction, event and foreign-trade sections are always sent as empty
            // strings.
            env.infobrasopcao = "";
            env.infobrascodobra = "";
            env.infobrasim = "";
            env.ccib = "";
            env.infobrascep = "";
            env.infobrasmunicipio = "";
            env.infobrasufproviciaregiao = "";
            env.infobraslogradouro = "";
            env.infobrasnumero = "";
            env.infobrascomplemento = "";
            env.infobrasbairro = "";
            env.infoatividadeeventoopcao = "";
            env.infoatividadeeventodatainicial = "";
            env.infoatividadeeventodatafinal = "";
            env.infoatividadeeventodescricao = "";
            env.infoatividadeeventoidentificacao = "";
            env.infoatividadeeventocep = "";
            env.infoatividadeeventomunicipio = "";
            env.infoatividadeeventoufregiaoestado = "";
            env.infoatividadeeventologradouro = "";
            env.infoatividadeeventonumero = "";
            env.infoatividadeeventocomplemento = "";
            env.infoatividadeeventobairro = "";
            env.infocomextmodoprest = "";
            env.infocomextvinculo = "";
            env.infocomextmoeda_codigo = "";
            env.infocomextvlrmoeda = "";
            env.infocomextmecprest = "";
            env.infocomextmectomador = "";
            env.vincopemovtempbens = "";
            env.didsidadri = "";
            env.reaverb = "";
            env.compartdpsmdic = "";


            return env;
        }

        #endregion

        #region CONVERTE ConsultarLoteRpsEnvio
        /// <summary>
        /// The envelope opening appears twice, the second after a quote, and
        /// BeltaroConsultarLoteRps removes the second copy; ctr is the Protocolo returned by the
        /// send, tipo is fixed at 2, and prf comes from the CNPJPrefeitura setting.
        /// </summary>
        public string ConverteConsultarLoteRpsEnvio(BeltaroConsultarLoteRpsEnvio orig)
        {
            return "<soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Header/><soapenv:Body><ConsultaNfe soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">\"<soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Header/><soapenv:Body><ConsultaNfe soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><usuario>" + orig.Credenciais.Usuario+ "</usuario><pass>" + orig.Credenciais.Senha+"</pass><prf>" + formataCpfCnpj(Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "CNPJPrefeitura")) + "</prf><usr>" + formataCpfCnpj(orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item) + "</usr><ctr>" + orig.ConsultarLoteRpsEnvio.Protocolo + "</ctr><tipo>2</tipo></ConsultaNfe></soapenv:Body></soapenv:Envelope>";
        }
        #endregion

        #region CONVERTE ConsultarNfseRpsEnvio
        /// <summary>
        /// Same doubled layout as the batch query builder, with the RPS number as ctr.
        /// </summary>
        public string ConverteConsultarNfseRpsEnvio(BeltaroConsultarNfseRpsEnvio orig)
        {
            return "<soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Header/><soapenv:Body><ConsultaNfe soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">\"<soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Header/><soapenv:Body><ConsultaNfe soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><usuario>" + orig.Credenciais.Usuario+ "</usuario><pass>" + orig.Credenciais.Senha+"</pass><prf>" + formataCpfCnpj(Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "CNPJPrefeitura")) + "</prf><usr>" + formataCpfCnpj(orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item) + "</usr><ctr>" + orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero + "</ctr><tipo>2</tipo></ConsultaNfe></soapenv:Body></soapenv:Envelope>";
        }
        #endregion


        #region CONVERTE CancelarNfseEnvio

        /// <summary>
        /// Formats the number only when the FormataNumero setting is exactly "sim"
        /// (case-sensitive), then reads the control file for "&lt;CNPJ&gt;.&lt;number&gt;" to take
        /// its first Numero. That value, without leading zeros, becomes ctr, with tipo 2 and
        /// CodigoCancelamento as obs.
        /// </summary>
        public string ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio orig)
        {
            string numrps = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "FormataNumero") == "sim")
                numrps = FormataNumero(numrps).TrimStart('0');

            string xml = "";
            string cnpjemitente = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            string chave = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + "." + numrps;
            // When a folder controle\<key> exists, the file controle\<key>\<key> is read;
            // otherwise the flat file controle\<key> written by a send or by a query converter is
            // used.
            string pastaConsulta = "controle\\" + chave;
            if (!Directory.Exists(pastaConsulta))
                pastaConsulta = "controle";

            Log.WriteLine("Chave = " + chave);
            Log.WriteLine("Diretorio = " + pastaConsulta);
            Log.WriteLine("Diretorio Completo = " + pastaConsulta + "\\" + chave);

            try
            {
                StreamReader r = new StreamReader(pastaConsulta.Equals("controle") ? CaminhoControle(chave) : CaminhoControle(chave, chave));
                xml = r.ReadToEnd();
                r.Close();
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xml);
                // In a file written by a query converter the first Numero in document order is
                // InfNfse/Numero (the nfenumero), which comes before the RPS Numero.
                XmlNodeList xmlNodelist = xmlDoc.GetElementsByTagName("Numero", "*");
                if (xmlNodelist.Count > 0)
                    gsNumeroRps = xmlNodelist[0].InnerText;
            }
            catch
            {
                // Any read or parse failure, a missing file included, returns this fragment, which
                // BeltaroCancelarNfse detects by its ListaMensagemRetorno start.
                xml = "<ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo><Mensagem>Arquivo " + chave + " não encontrado na pasta controle!</Mensagem><Correcao>Verifique mensagem retornada</Correcao></MensagemRetorno></ListaMensagemRetorno>";
                return xml;
            }            

            string env = "<soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Header/><soapenv:Body><CancelaNfe soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">\"<soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Header/><soapenv:Body><CancelaNfe soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><usuario>" + orig.Credenciais.Usuario+ "</usuario><pass>" + orig.Credenciais.Senha+"</pass><prf>" + formataCpfCnpj(Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "CNPJPrefeitura")) + "</prf><usr>" + formataCpfCnpj(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item) + "</usr><ctr>" + gsNumeroRps.TrimStart('0') + "</ctr><tipo>2</tipo><obs>" + orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento + "</obs></CancelaNfe></soapenv:Body></soapenv:Envelope>";

            return env;
        }

        /// <summary>
        /// Always applies FormataNumero and strips leading zeros, then reads
        /// controle\&lt;CNPJ&gt;\&lt;CNPJ&gt;.&lt;number&gt;, the file saved by the query methods.
        /// The stored nfenumero must equal that number exactly, and its nfecontrole is then sent as
        /// ctr with tipo 1. The result is a bare field list, or a message containing "erro".
        /// </summary>
        public string ConverteCancelarNfsePorNumeroControleEnvio(BeltaroCancelarNfseEnvio orig)
        {
            string numrps = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            string cpfcnpj = formataCpfCnpj(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);
            string cnpjprefeitura = formataCpfCnpj(Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "CNPJPrefeitura"));
            // Example: 123400000055 (12 characters) loses its first four characters to 00000055,
            // then its leading zeros, giving 55 and the key 12345678000199.55.
            numrps = FormataNumero(numrps).TrimStart('0');
            string xmlenvio = "";
            string cnpjemitente = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            string chave = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + "." + numrps;
            string pastaConsulta = "controle\\" + cnpjemitente + "\\" + chave;
            try
            {
                using StreamReader r = new StreamReader(CaminhoControle(cnpjemitente, chave));
                var xml = r.ReadToEnd();

                r.Close();

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xml);

                XmlNodeList xmlNodelistnfecontrole = xmlDoc.GetElementsByTagName("nfecontrole");
                XmlNodeList xmlNodelistnfenumero = xmlDoc.GetElementsByTagName("nfenumero");

                Log.WriteLine("Numero controle para cancelar: " + xmlNodelistnfecontrole[0].InnerText);
                Log.WriteLine("Numero nota recebido : " + numrps);
                Log.WriteLine("Numero nota do arquivo : " + xmlNodelistnfenumero[0].InnerText);

                if (xmlNodelistnfecontrole.Count > 0 && xmlNodelistnfenumero.Count > 0 && xmlNodelistnfenumero[0].InnerText.Equals(numrps))
                {
                    xmlenvio = "<usuario>" + orig.Credenciais.Usuario + "</usuario><pass>" + orig.Credenciais.Senha + "</pass><prf>" + cnpjprefeitura + "</prf><usr>" + cpfcnpj + "</usr><ctr>" + xmlNodelistnfecontrole[0].InnerText + "</ctr><tipo>1</tipo><obs>" + orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento + "</obs>";
                }
                else
                {
                    // [1] means the file was read but its stored number differs; [2] below covers
                    // every exception, a missing file included.
                    xmlenvio = "[1] - erro ao cancelar nfse: \n A nota fiscal " + numrps + " nao foi localizada no diretorio " + pastaConsulta + ".\nEfetue uma consulta por lote ou por RPS, verifique se a nota foi salva no diretório e tente novamente.";
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Erro [ConverteCancelarNfsePorNumeroControleEnvio]: " + ex.Message);
                xmlenvio = "[2] - erro ao cancelar nfse: \n A nota fiscal " + numrps + " nao foi localizada no diretorio " + pastaConsulta + ".\nEfetue uma consulta por lote ou por RPS, verifique se a nota foi salva no diretório e tente novamente.";
                return xmlenvio;
            }
            return xmlenvio;
        }
        #endregion

        #region FUNÇÃO PARA TRANSMITIR SOAP
        /// <summary>
        /// houve a crescente necessidade de se definir um plugins especifico para as municipalidades
        /// devido os pacotes do TCP/TLS ficarem segmentados, assim desta maneira a função para transmissão da SOAP deve ser criada com base no
        /// seguinte segmento:
        ///  src= https://docs.microsoft.com/pt-br/dotnet/api/system.ServicePointManager?redirectedfrom=MSDN&amp;view=net-5.0
        /// </summary>
        private string Transmite(string url, X509Certificate2 certificado, string operacao, string xml)
        {
            // Example: operacao "ConsultaNfe" with xml "<ctr>1</ctr>" gives a Body holding
            // <ConsultaNfe soapenv:encodingStyle=...><ctr>1</ctr></ConsultaNfe>.
            string env = "<soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Header/><soapenv:Body><" + operacao + " soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" + xml + "</"+ operacao + "></soapenv:Body></soapenv:Envelope>";
            Log.WriteLine("URL DO SOAP: " + url);
            Log.WriteLine("SOAP Enviado\r\n" + OcultarSenha(env));
            
            // Both settings are static on ServicePointManager and apply to every later request in
            // the process, not just this one; without Expect100Continue set to false the client
            // would wait for a 100-continue answer before sending the body.
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            if (url.StartsWith("https"))
            {
                // The validation callback is also process-wide and is assigned again on every
                // https call.
                ServicePointManager.ServerCertificateValidationCallback =
                    new RemoteCertificateValidationCallback(ValidaCertificado);
                request.ClientCertificates.Add(certificado);
            }
            request.Method = "POST";
            request.ContentType = "text/xml;charset=UTF-8";
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();            
            // ContentLength must be the UTF-8 byte count, not the character count, because
            // accented text takes more than one byte per character.
            byte[] data = encoding.GetBytes(env);
            request.ContentLength = data.Length;

            string response = "";
            try
            {
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(data, 0, data.Length);
                requestStream.Close();

                // GetResponse throws WebException both for network failures and for non-success
                // HTTP statuses, so those bodies are never read; other exception types are not
                // caught here and reach the caller.
                System.Net.WebResponse webresponse = request.GetResponse();
                StreamReader reader = new StreamReader(webresponse.GetResponseStream());
                response = reader.ReadToEnd();
                reader.Close();
            }
            catch (WebException ex)
            {
                Log.WriteLine("WebException: " + ex.Message);
                // a falha volta como recusa do web service, que o chamador responde com E99 e o motivo
                response = "<return><okk>" + System.Security.SecurityElement.Escape(ex.Message) + "</okk></return>";
            }
            return response;
        }
        #endregion

        private static string OcultarSenha(string xml)
        {
            // The lazy .*? masks each pass element on its own rather than everything between the
            // first and the last, and Singleline lets it span line breaks: "<pass>abc</pass>"
            // becomes "<pass>***</pass>". Null input yields an empty string.
            return Regex.Replace(xml ?? "", "<pass>.*?</pass>", "<pass>***</pass>", RegexOptions.Singleline);
        }

        public string formataCpfCnpj(string item)
        {
            // 12345678000199 becomes 12.345.678/0001-99 and 12345678901 becomes 123.456.789-01;
            // leading zeros lost in ToUInt64 come back from the zero-padded format, and an 11- or
            // 14-character value with non-digits makes Convert.ToUInt64 throw FormatException.
            if (item.Length == 11)
                return Convert.ToUInt64(item).ToString(@"000\.000\.000\-00");
            else if (item.Length == 14)
                return Convert.ToUInt64(item).ToString(@"00\.000\.000\/0000\-00");
            else
                return item;
        }


        /// <summary>
        /// Finds the line whose text before the first '-' equals cod and returns the text between
        /// the first and second '-', so "01-A-B" with cod "01" gives "A"; a missing file or no
        /// match returns "".
        /// </summary>
        public string RetornaDescTXT(string cod, string nomeArq)
        {
            string descricao = "";

            try
            {
                using StreamReader sr = new StreamReader(nomeArq);
                string linha;
                while ((linha = sr.ReadLine()) is not null)
                {
                    string[] tabela = linha.Split('-');

                    if (tabela[0].Equals(cod))
                    {
                        descricao = tabela[1];
                        break;
                    }
                }
                if (descricao.Equals("") || descricao is null)
                {
                    Log.WriteLine("Não foi encontrado o Código no arquivo.");
                }

            }
            catch
            {
                Log.WriteLine("Arquivo não encontrado.");
            }

            return descricao;
        }

        /// <summary>
        /// On a control number, builds Situacao 4 and one CompNfse from the first nfenumero,
        /// nfeautenticacao (as CodigoVerificacao) and nfedata with T00:00:00 appended, using fixed
        /// Serie A1, Tipo 1 and Status 0. It saves that converted XML as
        /// controle\&lt;CNPJ&gt;.&lt;nfenumero&gt;, the flat file the note-number cancel reads. A
        /// refusal gives Situacao 1 with E99 and the last return text, an exception gives E97, and
        /// neither gives "".
        /// </summary>
        public string ConverteConsultarLoteRpsRespostaOrig(string respostaprimax, BeltaroConsultarLoteRpsEnvio envio)
        {
            string stretorno = "";
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlNodeList xmlNodelistnfecontrole = null;
                XmlNodeList xmlNodelistnfenumerorps = null;
                XmlNodeList xmlNodelistnfenumero = null;
                XmlNodeList xmlNodelistdata = null;
                XmlNodeList xmlNodelistautenticacao = null;
                xmlDoc.LoadXml(respostaprimax);

                xmlNodelistnfecontrole = xmlDoc.GetElementsByTagName("nfecontrole", "*");
                xmlNodelistnfenumerorps = xmlDoc.GetElementsByTagName("nfenumerorps", "*");
                xmlNodelistnfenumero = xmlDoc.GetElementsByTagName("nfenumero", "*");
                xmlNodelistdata = xmlDoc.GetElementsByTagName("nfedata", "*");
                xmlNodelistautenticacao = xmlDoc.GetElementsByTagName("nfeautenticacao", "*");

                if (xmlNodelistnfecontrole != null && xmlNodelistnfecontrole.Count > 0)
                {
                    stretorno = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"nfse.xsd\"><Situacao>4</Situacao><ListaNfse>\n" +
                                "<CompNfse><Nfse><InfNfse><Numero>" + xmlNodelistnfenumero[0].InnerText + "</Numero><CodigoVerificacao>" + xmlNodelistautenticacao[0].InnerText + "</CodigoVerificacao><DataEmissao>" + xmlNodelistdata[0].InnerText + "T00:00:00</DataEmissao>"+
                                "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + xmlNodelistnfenumerorps[0].InnerText + "</Numero><Serie>A1</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + xmlNodelistdata[0].InnerText + "T00:00:00</DataEmissao> <Status>0</Status></Rps><Competencia>" + xmlNodelistdata[0].InnerText + "T00:00:00</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";

                    //gera um arquivo no para consulta otimizada depois
                    if (!Directory.Exists("controle")) Directory.CreateDirectory("controle");
                    string chave = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + xmlNodelistnfenumero[0].InnerText;
                    StreamWriter sw = new StreamWriter(CaminhoControle(chave));
                    sw.WriteLine(stretorno);
                    sw.Close();
                }
                else
                {
                    XmlNodeList nodeList = xmlDoc.GetElementsByTagName("return", "*");
                    foreach (XmlNode childnode in nodeList)
                    {
                        stretorno = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + childnode.InnerText + "</Mensagem><Correcao>" + childnode.InnerText + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                    }
                }

            }
            catch (Exception ex)
            {
                stretorno = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E97</Codigo><Mensagem>" + ex.Message + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }

            return stretorno;
        }

        #region ConsultarNfseRpsRespostaOrig
        public string ConverteConsultarNfseRpsRespostaOrig(string respostaprimax, BeltaroConsultarNfseRpsEnvio envio)
        {
            string stretorno = "";
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlNodeList xmlNodelistnfecontrole = null;
                XmlNodeList xmlNodelistnfenumerorps = null;
                XmlNodeList xmlNodelistnfenumero = null;
                XmlNodeList xmlNodelistdata = null;
                XmlNodeList xmlNodelistautenticacao = null;
                xmlDoc.LoadXml(respostaprimax);

                xmlNodelistnfecontrole = xmlDoc.GetElementsByTagName("nfecontrole", "*");
                xmlNodelistnfenumerorps = xmlDoc.GetElementsByTagName("nfenumerorps", "*");
                xmlNodelistnfenumero = xmlDoc.GetElementsByTagName("nfenumero", "*");
                xmlNodelistdata = xmlDoc.GetElementsByTagName("nfedata", "*");
                xmlNodelistautenticacao = xmlDoc.GetElementsByTagName("nfeautenticacao", "*");

                if (xmlNodelistnfecontrole != null && xmlNodelistnfecontrole.Count > 0)
                {


                    // DateTime.Parse follows the current culture; an unparsable date throws and
                    // ends up as the E97 reply.
                    DateTime dataCompetencia = DateTime.Parse(xmlNodelistdata[0].InnerText);

                    // DataEmissao is reformatted from the parsed date, while Competencia still
                    // appends T00:00:00 to the raw nfedata text.
                    stretorno = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"nfse.xsd\"><CompNfse><Nfse><InfNfse><Numero>" + xmlNodelistnfenumero[0].InnerText + "</Numero><CodigoVerificacao>" + xmlNodelistautenticacao[0].InnerText + "</CodigoVerificacao><DataEmissao>" + dataCompetencia.ToString("yyyy-MM-ddT00:00:00") + "</DataEmissao>" +
                                "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + xmlNodelistnfenumerorps[0].InnerText + "</Numero><Serie>A1</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + dataCompetencia.ToString("yyyy-MM-ddT00:00:00")+ "</DataEmissao> <Status>0</Status></Rps><Competencia>" + xmlNodelistdata[0].InnerText + "T00:00:00</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";

                    //gera um arquivo no para consulta otimizada depois
                    if (!Directory.Exists("controle")) Directory.CreateDirectory("controle");
                    // Same flat key and file as the batch query converter, overwriting a file that
                    // either converter wrote earlier.
                    string chave = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + xmlNodelistnfenumero[0].InnerText;
                    StreamWriter sw = new StreamWriter(CaminhoControle(chave));
                    sw.WriteLine(stretorno);
                    sw.Close();



                }
                else
                {
                    XmlNodeList nodeList = xmlDoc.GetElementsByTagName("return", "*");
                    foreach (XmlNode childnode in nodeList)
                    {
                        stretorno = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + childnode.InnerText + "</Mensagem><Correcao></Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";

                    }
                }

            }
            catch (Exception ex)
            {
                stretorno = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E97</Codigo><Mensagem>" + ex.Message + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }

            return stretorno;
        }
        #endregion

        #region CancelarNfseRespostaOrig
        /// <summary>
        /// A control number in the reply, or a return text containing a fixed substring, produces a
        /// confirmation echoing the request's number, CNPJ, InscricaoMunicipal and CodigoMunicipio,
        /// with CodigoCancelamento fixed at 2 and the local time now. Other return texts give E99
        /// (the last one wins), exceptions give E97, and a reply with neither gives "".
        /// </summary>
        public string ConverteCancelarNfseRespostaOrig(string respostaprimax, BeltaroCancelarNfseEnvio envio)
        {
            string stretorno = "";
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlNodeList xmlNodelistnfecontrole = null;
                XmlNodeList xmlNodelistnfenumerorps = null;
                XmlNodeList xmlNodelistnfenumero = null;
                XmlNodeList xmlNodelistdata = null;
                xmlDoc.LoadXml(respostaprimax);

                xmlNodelistnfecontrole = xmlDoc.GetElementsByTagName("nfecontrole", "*");
                xmlNodelistnfenumerorps = xmlDoc.GetElementsByTagName("nfenumerorps", "*");
                xmlNodelistnfenumero = xmlDoc.GetElementsByTagName("nfenumero", "*");
                xmlNodelistdata = xmlDoc.GetElementsByTagName("nfedata", "*");

                if (xmlNodelistnfecontrole != null && xmlNodelistnfecontrole.Count > 0)
                {
                    string datacancel = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    stretorno = "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento><NfseCancelamento versao=\"2.00\"><Confirmacao><Pedido><InfPedidoCancelamento Id=\"\"><IdentificacaoNfse><Numero>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + "</Numero><CpfCnpj><Cnpj>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</InscricaoMunicipal><CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + datacancel + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";

                }
                else
                {
                    XmlNodeList nodeList = xmlDoc.GetElementsByTagName("return", "*");
                    foreach (XmlNode childnode in nodeList)
                    {
                        if (childnode.InnerText.Contains("www.primaxonline.com.br"))
                        {
                            string datacancel = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                            stretorno = "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento><NfseCancelamento versao=\"2.00\"><Confirmacao><Pedido><InfPedidoCancelamento Id=\"\"><IdentificacaoNfse><Numero>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + "</Numero><CpfCnpj><Cnpj>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</InscricaoMunicipal><CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + datacancel + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
                        }
                        else
                        {
                            stretorno = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + childnode.InnerText + "</Mensagem><Correcao>" + childnode.InnerText + "</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                stretorno = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E97</Codigo><Mensagem>" + ex.Message + "</Mensagem><Correcao>Verifcar erro retornado!</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }

            return stretorno;
        }
        #endregion

        #region ConverteCancelarNfsePorControleResposta
        /// <summary>
        /// LoadXml sits outside any try, so a reply that is not XML throws to BeltaroCancelarNfse
        /// and on to its caller.
        /// </summary>
        public string ConverteCancelarNfsePorControleResposta(string resp, BeltaroCancelarNfseEnvio envio)
        {
            string stretorno = "";
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(resp);
            // Transmite's transport-failure wrapper also uses an okk element, so an exception
            // message lands here too.
            XmlNode nfecontrole = xmlDoc.SelectSingleNode("//okk");
            if (nfecontrole != null)
            {
                string nfecontroletexto = nfecontrole.InnerText;
                // Only text starting with "www" in any letter case counts as a successful cancel;
                // any other text becomes an E99 reply that repeats it in Mensagem and Correcao.
                if (nfecontroletexto.StartsWith("www", StringComparison.OrdinalIgnoreCase))
                {
                    string datacancel = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    stretorno = "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento><NfseCancelamento versao=\"2.00\"><Confirmacao><Pedido><InfPedidoCancelamento Id=\"\"><IdentificacaoNfse><Numero>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + "</Numero><CpfCnpj><Cnpj>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</InscricaoMunicipal><CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + datacancel + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";

                }
                else
                {
                    stretorno = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + nfecontroletexto + "</Mensagem><Correcao>" + nfecontroletexto + "</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";

                }
            }

            // Without an okk element the empty string is returned as the whole reply.
            return stretorno;
        }

        #endregion

        /// <summary>
        /// Numbers longer than nine characters lose their first four: 123400000055 gives 00000055;
        /// numbers of nine or fewer characters pass through unchanged.
        /// </summary>
        private string FormataNumero(string psnumero)
        {
            if (psnumero.Length > 9)
            {
                return psnumero.Substring(4);
            }
            else
            {
                return psnumero;
            }
        }

        /// <summary>
        /// Each part becomes one path segment under the relative "controle" folder, so files land
        /// beneath the process's current directory. Null, "." and "..", or a part holding an
        /// invalid file-name character (separators included), throw IOException. ("12345678000199",
        /// "12345678000199.55") gives controle\12345678000199\12345678000199.55.
        /// </summary>
        private static string CaminhoControle(params string[] partes)
        {
            foreach (string parte in partes)
            {
                if (parte == null || parte == "." || parte == ".." || parte.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new IOException("Nome invalido para a pasta controle: " + parte);
            }
            return "controle\\" + string.Join("\\", partes);
        }

        private string FiltrarXml(string xml, List<string> tagsPermitidas)
        {
            XmlDocument originalDoc = new XmlDocument();
            originalDoc.LoadXml(xml);

            XmlDocument novoDoc = new XmlDocument();
            XmlElement root = novoDoc.CreateElement("Root");
            novoDoc.AppendChild(root);

            // Percorre todos os nós de texto no XML
            foreach (XmlNode node in originalDoc.DocumentElement.SelectNodes("//*/text()"))
            {
                var parent = node.ParentNode as XmlElement;
                if (parent != null && tagsPermitidas.Contains(parent.LocalName))
                {
                    var newElement = novoDoc.CreateElement(parent.LocalName);
                    newElement.InnerText = node.Value;
                    root.AppendChild(newElement);
                }
            }

            // Removing the temporary Root wrapper leaves a flat sequence such as
            // <usuario>u</usuario><pass>p</pass>...<tipo>2</tipo>, which is not a document by
            // itself and is meant to be wrapped by Transmite.
            return novoDoc.OuterXml.Replace("<Root>", "").Replace("</Root>", "");
        }


        private decimal ParseToDecimal(string valor)
        {
            CultureInfo cultura = CultureInfo.InvariantCulture;
            bool sucesso = decimal.TryParse(valor, NumberStyles.Number, cultura, out decimal resultado);

            if (sucesso)
                return Math.Round(resultado, 2);
            else
                return 0.00m;
        }

        /// <summary>
        /// Positive values are formatted with two decimals, and Replace turns a comma decimal
        /// separator from the current culture into a dot, so 1234.5 gives "1234.50" under pt-BR;
        /// null, zero and negative values return vlDefault.
        /// </summary>
        public static string FormataDecimal(decimal? valor, string vlDefault = "")
        {
            decimal vl = valor.GetValueOrDefault(0);

            return (vl > 0) ? vl.ToString("F2").Replace(",", ".") : vlDefault;
        }

        /// <summary>
        /// Enum.TryParse here is case-sensitive and accepts a member name or a numeric string;
        /// IsDefined then rejects a number with no matching member, so a numeric string outside the
        /// enum fails even though it parses. Empty input, a failed parse and an undefined value all
        /// throw the same InvalidOperationException.
        /// </summary>
        public static TSTipoRetPISCofins ConverteTSTipoRetPISCofins(string codigoStr)
        {
            if (string.IsNullOrEmpty(codigoStr))
                throw new InvalidOperationException(RetornoErrotpRetPisCofins("TpRetPisCofins"));

            bool isValid = Enum.TryParse(codigoStr, out TSTipoRetPISCofins enumValue);
            bool isDefined = Enum.IsDefined(typeof(TSTipoRetPISCofins), enumValue);
            if (isValid == false || !isDefined)
                throw new InvalidOperationException(RetornoErrotpRetPisCofins("TpRetPisCofins"));

            return enumValue;
        }

        /// <summary>
        /// Builds the message for that exception, naming the given field twice: once as missing or
        /// invalid and once in the request to resend it.
        /// </summary>
        public static string RetornoErrotpRetPisCofins(string campoTpRetPisCofins)
        {
            string retorno = $"O campo obrigatório [ {campoTpRetPisCofins} ] não foi informado no XML enviado pelo BeltaroDMS ou está inválido!" + "Verifique os dados de envio, realize acerto ou atualização no BeltaroDMS para que seja enviado o campo obrigatório [" + campoTpRetPisCofins + " ]";
            return retorno;
        }
        #endregion
    }
}
