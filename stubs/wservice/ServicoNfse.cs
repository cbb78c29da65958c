// Stand-in for the municipal NFS-e web service (.../issqn/wservice/) that the plug-in posts SOAP to, which can't be had here:
// a small working replacement on HttpListener that issues (EnvNfe), consults (ConsultaNfe) and cancels (CancelaNfe) notes,
// kept in memory while it runs. Start: wservice.exe http://127.0.0.1:8089/issqn/wservice/
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace wservice
{
    public class Nota
    {
        public string Usr, Ctr, Numero, Data, Hora, Autenticacao, Link;
        public bool Cancelada;
    }

    public class ServicoNfse
    {
        private readonly HttpListener ouvinte = new HttpListener();
        private readonly List<Nota> notas = new List<Nota>();

        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("uso: wservice.exe http://127.0.0.1:8089/issqn/wservice/");
                return;
            }
            new ServicoNfse(args[0]).Inicia();
            Console.WriteLine("web service da NFS-e (stand-in) em " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public ServicoNfse(string prefixo)
        {
            ouvinte.Prefixes.Add(prefixo);
        }

        public void Inicia()
        {
            ouvinte.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = ouvinte.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string pagina = Path.GetFileName(contexto.Request.Url.AbsolutePath);
                string resposta;
                try
                {
                    string corpo = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    resposta = Responde(pagina, corpo);
                }
                catch (XmlException ex)
                {
                    contexto.Response.StatusCode = 500;
                    resposta = ex.Message;
                }
                if (resposta == null)
                    contexto.Response.StatusCode = 404;

                byte[] dados = Encoding.UTF8.GetBytes(resposta ?? "");
                contexto.Response.ContentType = "text/xml; charset=UTF-8";
                contexto.Response.ContentLength64 = dados.Length;
                contexto.Response.OutputStream.Write(dados, 0, dados.Length);
                contexto.Response.Close();
            }
        }

        #region Operacoes

        private string Responde(string pagina, string corpo)
        {
            XmlDocument documento = new XmlDocument();
            documento.LoadXml(corpo);
            Func<string, string> campo = nome =>
            {
                XmlNodeList nos = documento.GetElementsByTagName(nome);
                return nos.Count > 0 ? nos[0].InnerText.Trim() : "";
            };

            lock (notas)
            {
                switch (pagina)
                {
                    case "wsnfeenviapn.php":
                        return Emite(campo, true);
                    case "wsnfe_teste_homologacaopn.php":
                        return Emite(campo, false);
                    case "wsnfeconsultaxmlpn.php":
                        return Consulta(campo);
                    case "wsnfecancelapn.php":
                        return Cancela(campo);
                    default:
                        return null;
                }
            }
        }

        private string Emite(Func<string, string> campo, bool producao)
        {
            if (producao && (campo("usuario") == "" || campo("pass") == ""))
                return Resposta("EnvNfe", "Usuario ou senha nao informados", null);
            foreach (string obrigatorio in new[] { "usr", "ctr", "prf", "cnpjcpfnif", "Item1" })
            {
                if (campo(obrigatorio) == "")
                    return Resposta("EnvNfe", "Campo " + obrigatorio + " nao informado", null);
            }
            decimal.TryParse(campo("val1"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal valor);
            if (valor <= 0)
                return Resposta("EnvNfe", "Valor do servico (val1) deve ser maior que zero", null);

            string usr = campo("usr");
            string ctr = campo("ctr");
            if (notas.Any(n => n.Usr == usr && n.Ctr == ctr))
                return Resposta("EnvNfe", "Numero de controle " + ctr + " ja utilizado", null);

            DateTime agora = DateTime.Now;
            Nota nota = new Nota
            {
                Usr = usr,
                Ctr = ctr,
                Numero = (notas.Count(n => n.Usr == usr) + 1).ToString(),
                Data = agora.ToString("yyyy-MM-dd"),
                Hora = agora.ToString("HH:mm:ss")
            };
            string dados = string.Join("|", usr, ctr, nota.Numero, nota.Data, nota.Hora, campo("cnpjcpfnif"), campo("val1"));
            using (SHA1 sha = SHA1.Create())
                nota.Autenticacao = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(dados))).Replace("-", "").Substring(0, 10);
            nota.Link = "www.nfse.wservice.local/autenticidade.php?cod=" + nota.Autenticacao;
            if (producao)
                notas.Add(nota);
            return Resposta("EnvNfe", "OK", nota);
        }

        private string Consulta(Func<string, string> campo)
        {
            if (campo("tipo") != "2")
                return Resposta("ConsultaNfe", "Tipo de consulta " + campo("tipo") + " nao suportado", null);
            Nota nota = notas.FirstOrDefault(n => n.Usr == campo("usr") && n.Ctr == campo("ctr"));
            if (nota == null)
                return Resposta("ConsultaNfe", "Nota de controle " + campo("ctr") + " nao encontrada", null);
            return Resposta("ConsultaNfe", "OK", nota);
        }

        private string Cancela(Func<string, string> campo)
        {
            Nota nota;
            if (campo("tipo") == "1")
                nota = notas.FirstOrDefault(n => n.Usr == campo("usr") && n.Ctr == campo("ctr"));
            else if (campo("tipo") == "2")
                nota = notas.FirstOrDefault(n => n.Usr == campo("usr") && n.Numero == campo("ctr"));
            else
                return Resposta("CancelaNfe", "Tipo de cancelamento " + campo("tipo") + " nao suportado", null);

            if (nota == null)
                return Resposta("CancelaNfe", "Nota " + campo("ctr") + " nao encontrada", null);
            if (nota.Cancelada)
                return Resposta("CancelaNfe", "Nota " + nota.Numero + " ja cancelada", null);
            nota.Cancelada = true;
            return Resposta("CancelaNfe", nota.Link, nota);
        }

        private static string Resposta(string operacao, string okk, Nota nota)
        {
            XElement retorno = new XElement("return", new XElement("okk", okk));
            if (nota != null)
            {
                retorno.Add(new XElement("nfecontrole", nota.Ctr), new XElement("nfenumero", nota.Numero), new XElement("nfenumerorps", nota.Ctr),
                    new XElement("nfedata", nota.Data), new XElement("nfehora", nota.Hora), new XElement("nfeautenticacao", nota.Autenticacao),
                    new XElement("nfelink", nota.Link), new XElement("nfestatus", nota.Cancelada ? "SIM" : "NAO"));
            }
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ns1=\"urn:wsnfe\"><SOAP-ENV:Body>" +
                "<ns1:" + operacao + "Response>" + retorno.ToString(SaveOptions.DisableFormatting) + "</ns1:" + operacao + "Response>" +
                "</SOAP-ENV:Body></SOAP-ENV:Envelope>";
        }

        #endregion
    }
}
