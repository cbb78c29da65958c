/*
 * Runs the plug-in the way the example integrator does, against a ServicoNfse started on a free
 * local port, inside a new temporary working folder that holds a copy of complementos.txt. xUnit
 * builds a new instance for each test, so each test gets its own folder and a service with no
 * notes. Because the constructor changes the process's current directory, the assembly turns off
 * parallel tests. The conversion tests call ConverteEnviarLoteRpsEnvio directly on the concrete
 * plug-in. The operation tests go through IPluginSolucao and chain send, consult and cancel in the
 * order the cancel depends on.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using nfse_melrodex_sylavio;
using nfsecomum;
using nfsetipos;
using wservice;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    // O plugin como o integrador do exemplo o usa, na pasta de trabalho temporaria, contra o stand-in do web service
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// The provider CNPJ the plug-in uses to name the files it keeps under controle, e.g.
        /// controle\34567890000130.101 after a send.
        /// </summary>
        const string CNPJ = "34567890000130";
        private readonly string pastaOriginal = Environment.CurrentDirectory;
        /// <summary>
        /// A GUID-named folder, so no test sees the controle folder, integrador.log or edited
        /// complementos.txt of another.
        /// </summary>
        private readonly string pastaTeste = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Held as the concrete type to reach ConverteEnviarLoteRpsEnvio and RetornaDescTXT, which
        /// IPluginSolucao does not declare.
        /// </summary>
        private readonly plugins.plugin_melrodex_sylavio plugin_sylavio = new plugins.plugin_melrodex_sylavio();
        private readonly IPluginSolucao plugin;
        private readonly ServicoNfse servico;
        private readonly string url;

        public PluginTests()
        {
            plugin = plugin_sylavio;
            Directory.CreateDirectory(pastaTeste);
            // The source path is built from the assembly folder, so the copy works whatever the
            // current directory is. Tests then edit only this copy, through Configura.
            File.Copy(Amostra("complementos.txt"), Path.Combine(pastaTeste, "complementos.txt"));
            // From here on, the relative paths of the plug-in (complementos.txt, integrador.log,
            // controle) and of these tests resolve inside pastaTeste.
            Environment.CurrentDirectory = pastaTeste;

            TcpListener porta = new TcpListener(IPAddress.Loopback, 0);
            porta.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)porta.LocalEndpoint).Port + "/issqn/wservice/";
            porta.Stop();
            servico = new ServicoNfse(url);
            servico.Inicia();
        }

        /// <summary>
        /// The current directory is restored before the delete, because Windows refuses to delete a
        /// folder that is a process's current directory.
        /// </summary>
        public void Dispose()
        {
            servico.Para();
            Environment.CurrentDirectory = pastaOriginal;
            Directory.Delete(pastaTeste, true);
        }

        #region Auxiliares

        /// <summary>
        /// Samples are read from the test assembly's folder, not from pastaTeste, so they stay
        /// reachable after the directory change.
        /// </summary>
        private static string Amostra(string nome)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nome);
        }

        private static BeltaroEnviarLoteRpsEnvio EnvioDeAmostra()
        {
            return exemplo.Program.Le<BeltaroEnviarLoteRpsEnvio>(Amostra("envelopes/enviar.xml"));
        }

        /// <summary>
        /// The first RPS of the sample lot; these tests rely on the sample having at least one.
        /// </summary>
        private static tcInfDeclaracaoPrestacaoServico Declaracao(BeltaroEnviarLoteRpsEnvio envio)
        {
            return envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
        }

        /// <summary>
        /// A plain text replacement over the whole file, e.g. "FormataNumero;nao" becomes
        /// "FormataNumero;sim". If the exact text is absent, nothing changes and the test runs with
        /// the old setting.
        /// </summary>
        private static void Configura(string de, string para)
        {
            File.WriteAllText("complementos.txt", File.ReadAllText("complementos.txt").Replace(de, para));
        }

        /// <summary>
        /// A null envelope or address falls back to the sample send envelope and to ServicoNfse's
        /// url. Passing another address lets a test aim at a path the service does not serve.
        /// </summary>
        private string Envia(BeltaroEnviarLoteRpsEnvio envio = null, string endereco = null)
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(envio ?? EnvioDeAmostra(), endereco ?? url, null, ref resposta);
            return resposta;
        }

        private string ConsultaRps()
        {
            string resposta = "";
            plugin.BeltaroConsultarNfseRps(exemplo.Program.Le<BeltaroConsultarNfseRpsEnvio>(Amostra("envelopes/consultarrps.xml")), url, null, ref resposta);
            return resposta;
        }

        /// <summary>
        /// Only the note number of the sample cancel envelope is overwritten, so a test can ask for
        /// the plain number 1 or a formatted one.
        /// </summary>
        private string Cancela(string numero = "1", string endereco = null)
        {
            BeltaroCancelarNfseEnvio envio = exemplo.Program.Le<BeltaroCancelarNfseEnvio>(Amostra("envelopes/cancelar.xml"));
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numero;
            string resposta = "";
            plugin.BeltaroCancelarNfse(envio, endereco ?? url, null, ref resposta);
            return resposta;
        }

        /// <summary>
        /// Reads the verification code from the answer the plug-in saved for control 101, which
        /// comes from the nfeautenticacao element that ServicoNfse returns.
        /// </summary>
        private static string CodigoVerificacaoEmitido()
        {
            XmlDocument resposta = new XmlDocument();
            resposta.LoadXml(File.ReadAllText("controle\\" + CNPJ + ".101"));
            return resposta.GetElementsByTagName("nfeautenticacao")[0].InnerText;
        }

        #endregion

        #region Regras da conversao do envio

        /// <summary>
        /// Code 7 is PisNaoRetidoCofinsCsllRetidos. With a company as tomador, the PIS value and
        /// base stay empty while COFINS 45.00 and CSLL 15.00 keep the 1500.00 base.
        /// </summary>
        [Fact]
        public void TomadorPessoaJuridicaMantemSoOsValoresRetidos()
        {
            BeltaroEnviarLoteRpsEnvio envio = EnvioDeAmostra();
            Declaracao(envio).Servico.tpRetPisCofins = "7";

            EnvNfe env = plugin_sylavio.ConverteEnviarLoteRpsEnvio(envio);

            Assert.Equal(new[] { "", "", "45.00", "1500.00", "15.00", "1500.00" }, new[] { env.pis, env.bpis, env.cofins, env.bcofins, env.csll, env.bcsll });
            Assert.Equal("101011100", env.codnbs);
        }

        /// <summary>
        /// With a CPF, 32165498791 is formatted as 321.654.987-91. All six PIS, COFINS and CSLL
        /// fields stay empty, even though code 3 marks all three as retained.
        /// </summary>
        [Fact]
        public void TomadorPessoaFisicaFicaSemPisCofinsCsll()
        {
            BeltaroEnviarLoteRpsEnvio envio = EnvioDeAmostra();
            Declaracao(envio).Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj { Item = "32165498791", ItemElementName = ItemChoiceType.Cpf };
            Declaracao(envio).Servico.tpRetPisCofins = "3";

            EnvNfe env = plugin_sylavio.ConverteEnviarLoteRpsEnvio(envio);

            Assert.Equal("321.654.987-91", env.cnpjcpfnif);
            Assert.All(new[] { env.pis, env.bpis, env.cofins, env.bcofins, env.csll, env.bcsll }, Assert.Empty);
        }

        /// <summary>
        /// An empty code, a non-digit and a number outside the 0..9 range of TSTipoRetPISCofins
        /// each make the conversion throw, naming the field.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("x")]
        [InlineData("42")]
        public void TpRetPisCofinsVazioOuDesconhecidoParaOEnvio(string codigo)
        {
            BeltaroEnviarLoteRpsEnvio envio = EnvioDeAmostra();
            Declaracao(envio).Servico.tpRetPisCofins = codigo;

            InvalidOperationException erro = Assert.Throws<InvalidOperationException>(() => plugin_sylavio.ConverteEnviarLoteRpsEnvio(envio));
            Assert.Contains("[ TpRetPisCofins ]", erro.Message);
        }

        /// <summary>
        /// The tomador's city is matched by its accented name (Florianópolis gives 8105). An
        /// unknown name gives 0000 instead of an error.
        /// </summary>
        [Fact]
        public void MunicipioDoTomadorPeloNomeComAcentoOuCodigoZero()
        {
            BeltaroEnviarLoteRpsEnvio envio = EnvioDeAmostra();
            envio.ComplementoRps[0].NomeMunicipioTomador = "Florianópolis";
            Assert.Equal("8105", plugin_sylavio.ConverteEnviarLoteRpsEnvio(envio).cid);

            envio.ComplementoRps[0].NomeMunicipioTomador = "Cidade Que Nao Existe";
            Assert.Equal("0000", plugin_sylavio.ConverteEnviarLoteRpsEnvio(envio).cid);
        }

        /// <summary>
        /// Ambiente "h" sends no user or password and replaces prf, usr and ctr with fixed values,
        /// so ctr is 999999 instead of the sample's 101.
        /// </summary>
        [Fact]
        public void HomologacaoUsaOsValoresFixosDeTeste()
        {
            BeltaroEnviarLoteRpsEnvio envio = EnvioDeAmostra();
            envio.Ambiente = "h";

            EnvNfe env = plugin_sylavio.ConverteEnviarLoteRpsEnvio(envio);

            Assert.Null(env.usuario);
            Assert.Null(env.pass);
            Assert.Equal(new[] { "00.000.000/0000-00", "57.657.017/0001-33", "999999" }, new[] { env.prf, env.usr, env.ctr });
        }

        /// <summary>
        /// With IssRetido 1, the ISS value 75.00 goes to issret and issrec becomes 0.
        /// </summary>
        [Fact]
        public void IssRetidoVaiEmIssretENaoEmIssrec()
        {
            BeltaroEnviarLoteRpsEnvio envio = EnvioDeAmostra();
            Declaracao(envio).Servico.IssRetido = 1;

            EnvNfe env = plugin_sylavio.ConverteEnviarLoteRpsEnvio(envio);

            Assert.Equal(new[] { "75.00", "0" }, new[] { env.issret, env.issrec });
        }

        /// <summary>
        /// The base is the service value, and each rate is the retained value over it: 22.50 /
        /// 1500.00 = 1.50% for IR and 165.00 / 1500.00 = 11.00% for INSS.
        /// </summary>
        [Fact]
        public void IrEInssRetidosTemBaseNoServicoEAliquotaDoValorRetido()
        {
            BeltaroEnviarLoteRpsEnvio envio = EnvioDeAmostra();
            envio.ComplementoServicos[0].Servico.Valores.ValorIr = 22.50m;
            envio.ComplementoServicos[0].Servico.Valores.ValorInss = 165m;

            EnvNfe env = plugin_sylavio.ConverteEnviarLoteRpsEnvio(envio);

            Assert.Equal(new[] { "1500.00", "1.50", "22.50" }, new[] { env.birrf, env.airrf, env.irrf });
            Assert.Equal(new[] { "1500.00", "11.00", "165.00" }, new[] { env.binss, env.ainss, env.inss });
        }

        /// <summary>
        /// OptanteSimplesNacional 1 turns ssusr to SIM and adds the annex III and start date
        /// 01/03/2015 expected with the sample configuration.
        /// </summary>
        [Fact]
        public void OptanteDoSimplesLevaAnexoEInicioDaAtividade()
        {
            BeltaroEnviarLoteRpsEnvio envio = EnvioDeAmostra();
            Declaracao(envio).OptanteSimplesNacional = 1;

            EnvNfe env = plugin_sylavio.ConverteEnviarLoteRpsEnvio(envio);

            Assert.Equal(new[] { "SIM", "III", "01/03/2015" }, new[] { env.ssusr, env.ssanexo, env.ssdtini });
        }

        /// <summary>
        /// Takes the text after "code-" on the matching line of a code file. A missing file gives
        /// an empty string rather than an exception.
        /// </summary>
        [Fact]
        public void RetornaDescTXTAchaADescricaoDoCodigo()
        {
            File.WriteAllLines("codigos.txt", new[] { "01-Primeira", "02-Segunda" });

            Assert.Equal("Segunda", plugin_sylavio.RetornaDescTXT("02", "codigos.txt"));
            Assert.Equal("", plugin_sylavio.RetornaDescTXT("02", "naoexiste.txt"));
        }

        #endregion

        #region Operacoes contra o web service

        /// <summary>
        /// In production the control number 101 comes back as the protocol, and the service's
        /// answer is kept as controle\&lt;CNPJ&gt;.101.
        /// </summary>
        [Fact]
        public void EnviaEmProducaoComOControleComoProtocolo()
        {
            Assert.Contains("<Protocolo>101</Protocolo>", Envia());
            Assert.True(File.Exists("controle\\" + CNPJ + ".101"));
        }

        /// <summary>
        /// In homologation the fixed control 999999 is the protocol returned, whatever number the
        /// sample RPS has.
        /// </summary>
        [Fact]
        public void EnviaEmHomologacao()
        {
            BeltaroEnviarLoteRpsEnvio envio = EnvioDeAmostra();
            envio.Ambiente = "h";

            Assert.Contains("<Protocolo>999999</Protocolo>", Envia(envio));
        }

        /// <summary>
        /// After a send, the lot consult returns note 1 with the verification code the service
        /// issued. It saves the note both as controle\&lt;CNPJ&gt;.1 and in a subfolder named after
        /// the CNPJ.
        /// </summary>
        [Fact]
        public void ConsultaPorLoteTrazANotaEmitida()
        {
            Envia();
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(exemplo.Program.Le<BeltaroConsultarLoteRpsEnvio>(Amostra("envelopes/consultarlote.xml")), url, null, ref resposta);

            Assert.Contains("<Numero>1</Numero><CodigoVerificacao>" + CodigoVerificacaoEmitido() + "</CodigoVerificacao>", resposta);
            Assert.True(File.Exists("controle\\" + CNPJ + ".1"));
            Assert.True(File.Exists("controle\\" + CNPJ + "\\" + CNPJ + ".1"));
        }

        /// <summary>
        /// Same note and files as the lot consult, plus the RPS identification 101. These saved
        /// files are what the cancel tests need.
        /// </summary>
        [Fact]
        public void ConsultaPorRpsTrazANotaEmitida()
        {
            Envia();
            string resposta = ConsultaRps();

            Assert.Contains("<Numero>1</Numero><CodigoVerificacao>" + CodigoVerificacaoEmitido() + "</CodigoVerificacao>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>101</Numero>", resposta);
            Assert.True(File.Exists("controle\\" + CNPJ + ".1"));
            Assert.True(File.Exists("controle\\" + CNPJ + "\\" + CNPJ + ".1"));
        }

        /// <summary>
        /// The consult must come before the cancel, because the cancel reads the note file the
        /// consult saved.
        /// </summary>
        [Fact]
        public void CancelaDepoisDaConsulta()
        {
            Envia();
            ConsultaRps();

            Assert.Contains("<Confirmacao><Pedido><InfPedidoCancelamento Id=\"\"><IdentificacaoNfse><Numero>1</Numero>", Cancela());
        }

        /// <summary>
        /// With FormataNumero on, the cancel asks for 2026000000001 and is still confirmed for the
        /// note issued as 1.
        /// </summary>
        [Fact]
        public void CancelaComNumeroFormatadoDepoisDaConsulta()
        {
            Configura("FormataNumero;nao", "FormataNumero;sim");
            Envia();
            ConsultaRps();

            Assert.Contains("<Confirmacao>", Cancela("2026000000001"));
        }

        /// <summary>
        /// With CancelarPorNumeroDeControle on, the cancel returns the same confirmation for note
        /// 1.
        /// </summary>
        [Fact]
        public void CancelaPorNumeroDeControle()
        {
            Configura("CancelarPorNumeroDeControle;nao", "CancelarPorNumeroDeControle;sim");
            Envia();
            ConsultaRps();

            Assert.Contains("<Confirmacao><Pedido><InfPedidoCancelamento Id=\"\"><IdentificacaoNfse><Numero>1</Numero>", Cancela());
        }

        /// <summary>
        /// These three operations leave a "não implementada" message in resposta and do not throw.
        /// </summary>
        [Fact]
        public void OperacoesNaoImplementadasRespondemAssim()
        {
            string sincrono = "", gerar = "", consultar = "";
            plugin.BeltaroEnviarLoteRpsSincrono(EnvioDeAmostra(), url, null, 3, 1000, ref sincrono);
            plugin.BeltaroEnviarLoteRpsGerarNfse(EnvioDeAmostra(), url, null, ref gerar);
            plugin.BeltaroConsultarNfse(exemplo.Program.Le<BeltaroConsultarNfseEnvio>(Amostra("envelopes/consultarnfse.xml")), url, null, ref consultar);

            Assert.Contains("EnviarLoteRpsSincrono não implementada", sincrono);
            Assert.Contains("GerarNfse não implementada", gerar);
            Assert.Contains("ConsultarNfse não implementada", consultar);
        }

        /// <summary>
        /// Version "6" is expected, and both URLs end in the /issqn/wservice/ path that ServicoNfse
        /// is started on.
        /// </summary>
        [Fact]
        public void VersaoERetornaURLs()
        {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);

            Assert.Equal("6", versao);
            Assert.EndsWith("/issqn/wservice/", producao);
            Assert.EndsWith("/issqn/wservice/", homologacao);
        }

        #endregion

        #region Caminhos de erro

        /// <summary>
        /// Sending control 101 twice makes the service refuse the second send, and the plug-in
        /// passes that refusal on as an E99 message.
        /// </summary>
        [Fact]
        public void RecusaDoWebServiceVoltaComoE99ComOMotivo()
        {
            Envia();

            Assert.Contains("<Codigo>E99</Codigo><Mensagem>Numero de controle 101 ja utilizado", Envia());
        }

        /// <summary>
        /// Without a prior send, the service knows no note with control 101, and its reason comes
        /// back as E99.
        /// </summary>
        [Fact]
        public void ConsultaDeRpsDesconhecidoDaE99()
        {
            Assert.Contains("<Codigo>E99</Codigo><Mensagem>Nota de controle 101 nao encontrada", ConsultaRps());
        }

        /// <summary>
        /// Without the consult, cancel by note number fails with code 99 because
        /// controle\&lt;CNPJ&gt;.1 is missing, and cancel by control number fails with a generic
        /// E99. The log not naming the cancel page shows that nothing was posted.
        /// </summary>
        [Theory]
        [InlineData("nao", "<Codigo>99</Codigo><Mensagem>Arquivo " + CNPJ + ".1 não encontrado na pasta controle!</Mensagem>")]
        [InlineData("sim", "<Codigo>E99</Codigo><Mensagem>Erro ao cancelar a NF</Mensagem>")]
        public void CancelarSemAConsultaSalvaDaErroSemEnviar(string porControle, string erro)
        {
            Configura("CancelarPorNumeroDeControle;nao", "CancelarPorNumeroDeControle;" + porControle);
            Envia();

            Assert.Contains(erro, Cancela());
            Assert.DoesNotContain("wsnfecancelapn.php", File.ReadAllText("integrador.log"));
        }

        /// <summary>
        /// A path outside /issqn/ makes the request fail over HTTP. The WebException text comes
        /// back as E99, both for a send and for a cancel by control number after a good send and
        /// consult.
        /// </summary>
        [Fact]
        public void FalhaHttpDoWebServiceDaE99ComOMotivo()
        {
            string endereco = url.Replace("/issqn/", "/outro/");
            Assert.Contains("<Codigo>E99</Codigo><Mensagem>The remote server returned an error: (", Envia(null, endereco));

            Configura("CancelarPorNumeroDeControle;nao", "CancelarPorNumeroDeControle;sim");
            Envia();
            ConsultaRps();
            Assert.Contains("<Codigo>E99</Codigo><Mensagem>The remote server returned an error: (", Cancela("1", endereco));
        }

        #endregion
    }
}
