using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using Microsoft.Win32;
using System.Xml;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Xml.Schema;
using plugins;
using nfse_melrodex_sylavio;



namespace nfse_melrodex_sylavio
{
    //***************************************************************************************************************
    // COM REQUEST
    //***************************************************************************************************************        
    #region XML

    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public partial class NewDataSet
    {

        private EnvNfe[] itemsField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("EnvNfe")]
        public EnvNfe[] Items
        {
            get
            {
                return this.itemsField;
            }
            set
            {
                this.itemsField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public partial class EnvNfe
    {

        private string usuarioField;

        private string passField;

        private string prfField;

        private string usrField;

        private string ctrField;

        private string dataemissaoField;

        private string localestabField;

        private string nifinfField;

        private string nifmotivoField;

        private string cnpjcpfnifField;

        private string cnpjcpfnifnomeField;

        private string imField;

        private string ieField;

        private string lgrField;

        private string numField;

        private string cplField;

        private string baiField;

        private string cepField;

        private string cidField;

        private string estField;

        private string paisField;

        private string eprField;

        private string foneField;

        private string mailField;

        private string paislocField;

        private string locField;

        private string txtField;

        private string impfederalField;

        private string impestadualField;

        private string impmunicipalField;

        private string item1Field;

        private string aliq1Field;

        private string impretField;

        private string val1Field;

        private string codnbsField;

        private string clatribscbsField;

        private string sittribpiscofinsField;

        private string tipretpiscofinsField;

        private string bpisField;

        private string apisField;

        private string pisField;

        private string bcofinsField;

        private string acofinsField;

        private string cofinsField;

        private string birrfField;

        private string airrfField;

        private string irrfField;

        private string bcsllField;

        private string acsllField;

        private string csllField;

        private string binssField;

        private string ainssField;

        private string inssField;

        private string desciField;

        private string descoField;

        private string descoutrosField;

        private string perField;

        private string per2Field;

        private string valtribField;

        private string issField;

        private string issretField;

        private string issrecField;

        private string liqpagField;

        private string ssusrField;

        private string ssanexoField;

        private string ssdtiniField;

        private string infobrasopcaoField;

        private string infobrascodobraField;

        private string infobrasimField;

        private string ccibField;

        private string infobrascepField;

        private string infobrasmunicipioField;

        private string infobrasufproviciaregiaoField;

        private string infobraslogradouroField;

        private string infobrasnumeroField;

        private string infobrascomplementoField;

        private string infobrasbairroField;

        private string infoatividadeeventoopcaoField;

        private string infoatividadeeventodatainicialField;

        private string infoatividadeeventodatafinalField;

        private string infoatividadeeventodescricaoField;

        private string infoatividadeeventoidentificacaoField;

        private string infoatividadeeventocepField;

        private string infoatividadeeventomunicipioField;

        private string infoatividadeeventoufregiaoestadoField;

        private string infoatividadeeventologradouroField;

        private string infoatividadeeventonumeroField;

        private string infoatividadeeventocomplementoField;

        private string infoatividadeeventobairroField;

        private string infocomextmodoprestField;

        private string infocomextvinculoField;

        private string infocomextmoeda_codigoField;

        private string infocomextvlrmoedaField;

        private string infocomextmecprestField;

        private string infocomextmectomadorField;

        private string vincopemovtempbensField;

        private string didsidadriField;

        private string reaverbField;

        private string compartdpsmdicField;

        /// <remarks/>
        public string usuario
        {
            get
            {
                return this.usuarioField;
            }
            set
            {
                this.usuarioField = value;
            }
        }

        /// <remarks/>
        public string pass
        {
            get
            {
                return this.passField;
            }
            set
            {
                this.passField = value;
            }
        }

        /// <remarks/>
        public string prf
        {
            get
            {
                return this.prfField;
            }
            set
            {
                this.prfField = value;
            }
        }

        /// <remarks/>
        public string usr
        {
            get
            {
                return this.usrField;
            }
            set
            {
                this.usrField = value;
            }
        }

        /// <remarks/>
        public string ctr
        {
            get
            {
                return this.ctrField;
            }
            set
            {
                this.ctrField = value;
            }
        }

        /// <remarks/>
        public string dataemissao
        {
            get
            {
                return this.dataemissaoField;
            }
            set
            {
                this.dataemissaoField = value;
            }
        }

        /// <remarks/>
        public string localestab
        {
            get
            {
                return this.localestabField;
            }
            set
            {
                this.localestabField = value;
            }
        }

        /// <remarks/>
        public string nifinf
        {
            get
            {
                return this.nifinfField;
            }
            set
            {
                this.nifinfField = value;
            }
        }

        /// <remarks/>
        public string nifmotivo
        {
            get
            {
                return this.nifmotivoField;
            }
            set
            {
                this.nifmotivoField = value;
            }
        }

        /// <remarks/>
        public string cnpjcpfnif
        {
            get
            {
                return this.cnpjcpfnifField;
            }
            set
            {
                this.cnpjcpfnifField = value;
            }
        }

        /// <remarks/>
        public string cnpjcpfnifnome
        {
            get
            {
                return this.cnpjcpfnifnomeField;
            }
            set
            {
                this.cnpjcpfnifnomeField = value;
            }
        }

        /// <remarks/>
        public string im
        {
            get
            {
                return this.imField;
            }
            set
            {
                this.imField = value;
            }
        }

        /// <remarks/>
        public string ie
        {
            get
            {
                return this.ieField;
            }
            set
            {
                this.ieField = value;
            }
        }

        /// <remarks/>
        public string lgr
        {
            get
            {
                return this.lgrField;
            }
            set
            {
                this.lgrField = value;
            }
        }

        /// <remarks/>
        public string num
        {
            get
            {
                return this.numField;
            }
            set
            {
                this.numField = value;
            }
        }

        /// <remarks/>
        public string cpl
        {
            get
            {
                return this.cplField;
            }
            set
            {
                this.cplField = value;
            }
        }

        /// <remarks/>
        public string bai
        {
            get
            {
                return this.baiField;
            }
            set
            {
                this.baiField = value;
            }
        }

        /// <remarks/>
        public string cep
        {
            get
            {
                return this.cepField;
            }
            set
            {
                this.cepField = value;
            }
        }

        /// <remarks/>
        public string cid
        {
            get
            {
                return this.cidField;
            }
            set
            {
                this.cidField = value;
            }
        }

        /// <remarks/>
        public string est
        {
            get
            {
                return this.estField;
            }
            set
            {
                this.estField = value;
            }
        }

        /// <remarks/>
        public string pais
        {
            get
            {
                return this.paisField;
            }
            set
            {
                this.paisField = value;
            }
        }

        /// <remarks/>
        public string epr
        {
            get
            {
                return this.eprField;
            }
            set
            {
                this.eprField = value;
            }
        }

        /// <remarks/>
        public string fone
        {
            get
            {
                return this.foneField;
            }
            set
            {
                this.foneField = value;
            }
        }

        /// <remarks/>
        public string mail
        {
            get
            {
                return this.mailField;
            }
            set
            {
                this.mailField = value;
            }
        }

        /// <remarks/>
        public string paisloc
        {
            get
            {
                return this.paislocField;
            }
            set
            {
                this.paislocField = value;
            }
        }

        /// <remarks/>
        public string loc
        {
            get {
                return this.locField;
            }
            set {
                this.locField = value;
            }
        }

        /// <remarks/>
        public string txt
        {
            get {
                return this.txtField;
            }
            set {
                this.txtField = value;
            }
        }

        /// <remarks/>
        public string impfederal {
            get {
                return this.impfederalField;
            }
            set {
                this.impfederalField = value;
            }
        }

        /// <remarks/>
        public string impestadual {
            get {
                return this.impestadualField;
            }
            set {
                this.impestadualField = value;
            }
        }

        /// <remarks/>
        public string impmunicipal {
            get {
                return this.impmunicipalField;
            }
            set {
                this.impmunicipalField = value;
            }
        }

        /// <remarks/>
        public string Item1 {
            get {
                return this.item1Field;
            }
            set {
                this.item1Field = value;
            }
        }

        /// <remarks/>
        public string aliq1 {
            get {
                return this.aliq1Field;
            }
            set {
                this.aliq1Field = value;
            }
        }

        /// <remarks/>
        public string impret {
            get {
                return this.impretField;
            }
            set {
                this.impretField = value;
            }
        }

        /// <remarks/>
        public string val1 {
            get {
                return this.val1Field;
            }
            set {
                this.val1Field = value;
            }
        }

        /// <remarks/>
        public string codnbs {
            get {
                return this.codnbsField;
            }
            set {
                this.codnbsField = value;
            }
        }

        /// <remarks/>
        public string clatribscbs {
            get {
                return this.clatribscbsField;
            }
            set {
                this.clatribscbsField = value;
            }
        }

        /// <remarks/>
        public string sittribpiscofins {
            get {
                return this.sittribpiscofinsField;
            }
            set {
                this.sittribpiscofinsField = value;
            }
        }

        /// <remarks/>
        public string tipretpiscofins {
            get {
                return this.tipretpiscofinsField;
            }
            set {
                this.tipretpiscofinsField = value;
            }
        }

        /// <remarks/>
        public string bpis {
            get {
                return this.bpisField;
            }
            set {
                this.bpisField = value;
            }
        }

        /// <remarks/>
        public string apis {
            get {
                return this.apisField;
            }
            set {
                this.apisField = value;
            }
        }

        /// <remarks/>
        public string pis {
            get {
                return this.pisField;
            }
            set {
                this.pisField = value;
            }
        }

        /// <remarks/>
        public string bcofins {
            get {
                return this.bcofinsField;
            }
            set {
                this.bcofinsField = value;
            }
        }

        /// <remarks/>
        public string acofins {
            get {
                return this.acofinsField;
            }
            set {
                this.acofinsField = value;
            }
        }

        /// <remarks/>
        public string cofins {
            get {
                return this.cofinsField;
            }
            set {
                this.cofinsField = value;
            }
        }

        /// <remarks/>
        public string birrf {
            get {
                return this.birrfField;
            }
            set {
                this.birrfField = value;
            }
        }

        /// <remarks/>
        public string airrf {
            get {
                return this.airrfField;
            }
            set {
                this.airrfField = value;
            }
        }

        /// <remarks/>
        public string irrf {
            get {
                return this.irrfField;
            }
            set {
                this.irrfField = value;
            }
        }

        /// <remarks/>
        public string bcsll {
            get {
                return this.bcsllField;
            }
            set {
                this.bcsllField = value;
            }
        }

        /// <remarks/>
        public string acsll {
            get {
                return this.acsllField;
            }
            set {
                this.acsllField = value;
            }
        }

        /// <remarks/>
        public string csll {
            get {
                return this.csllField;
            }
            set {
                this.csllField = value;
            }
        }

        /// <remarks/>
        public string binss {
            get {
                return this.binssField;
            }
            set {
                this.binssField = value;
            }
        }

        /// <remarks/>
        public string ainss {
            get {
                return this.ainssField;
            }
            set {
                this.ainssField = value;
            }
        }

        /// <remarks/>
        public string inss {
            get {
                return this.inssField;
            }
            set {
                this.inssField = value;
            }
        }

        /// <remarks/>
        public string desci {
            get {
                return this.desciField;
            }
            set {
                this.desciField = value;
            }
        }

        /// <remarks/>
        public string desco {
            get {
                return this.descoField;
            }
            set {
                this.descoField = value;
            }
        }

        /// <remarks/>
        public string descoutros {
            get {
                return this.descoutrosField;
            }
            set {
                this.descoutrosField = value;
            }
        }

        /// <remarks/>
        public string per {
            get {
                return this.perField;
            }
            set {
                this.perField = value;
            }
        }

        /// <remarks/>
        public string per2 {
            get {
                return this.per2Field;
            }
            set {
                this.per2Field = value;
            }
        }

        /// <remarks/>
        public string valtrib {
            get {
                return this.valtribField;
            }
            set {
                this.valtribField = value;
            }
        }

        /// <remarks/>
        public string iss {
            get {
                return this.issField;
            }
            set {
                this.issField = value;
            }
        }

        /// <remarks/>
        public string issret {
            get {
                return this.issretField;
            }
            set {
                this.issretField = value;
            }
        }
        /// <remarks/>
        public string issrec {
            get {
                return this.issrecField;
            }
            set {
                this.issrecField = value;
            }
        }

        /// <remarks/>
        public string liqpag {
            get {
                return this.liqpagField;
            }
            set {
                this.liqpagField = value;
            }
        }

        /// <remarks/>
        public string ssusr {
            get {
                return ssusrField;
            }
            set {
                ssusrField = value;
            }
        }

        /// <remarks/>
        public string ssanexo
        {
            get
            {
                return ssanexoField;
            }
            set
            {
                ssanexoField = value;
            }
        }

        /// <remarks/>
        public string ssdtini
        {
            get
            {
                return ssdtiniField;
            }
            set
            {
                ssdtiniField = value;
            }
        }

        /// <remarks/>
        public string infobrasopcao {
            get {
                return this.infobrasopcaoField;
            }
            set {
                this.infobrasopcaoField = value;
            }
        }

        /// <remarks/>
        public string infobrascodobra {
            get {
                return this.infobrascodobraField;
            }
            set {
                this.infobrascodobraField = value;
            }
        }

        /// <remarks/>
        public string infobrasim {
            get {
                return this.infobrasimField;
            }
            set {
                this.infobrasimField = value;
            }
        }

        /// <remarks/>
        public string ccib {
            get {
                return this.ccibField;
            }
            set {
                this.ccibField = value;
            }
        }

        /// <remarks/>
        public string infobrascep {
            get {
                return this.infobrascepField;
            }
            set {
                this.infobrascepField = value;
            }
        }

        /// <remarks/>
        public string infobrasmunicipio {
            get {
                return this.infobrasmunicipioField;
            }
            set {
                this.infobrasmunicipioField = value;
            }
        }

        /// <remarks/>
        public string infobrasufproviciaregiao {
            get {
                return this.infobrasufproviciaregiaoField;
            }
            set {
                this.infobrasufproviciaregiaoField = value;
            }
        }

        /// <remarks/>
        public string infobraslogradouro {
            get {
                return this.infobraslogradouroField;
            }
            set {
                this.infobraslogradouroField = value;
            }
        }

        /// <remarks/>
        public string infobrasnumero {
            get {
                return this.infobrasnumeroField;
            }
            set {
                this.infobrasnumeroField = value;
            }
        }

        /// <remarks/>
        public string infobrascomplemento {
            get {
                return this.infobrascomplementoField;
            }
            set {
                this.infobrascomplementoField = value;
            }
        }

        /// <remarks/>
        public string infobrasbairro {
            get {
                return this.infobrasbairroField;
            }
            set {
                this.infobrasbairroField = value;
            }
        }

        /// <remarks/>
        public string infoatividadeeventoopcao {
            get {
                return this.infoatividadeeventoopcaoField;
            }
            set {
                this.infoatividadeeventoopcaoField = value;
            }
        }

        /// <remarks/>
        public string infoatividadeeventodatainicial {
            get {
                return this.infoatividadeeventodatainicialField;
            }
            set {
                this.infoatividadeeventodatainicialField = value;
            }
        }

        /// <remarks/>
        public string infoatividadeeventodatafinal {
            get {
                return this.infoatividadeeventodatafinalField;
            }
            set {
                this.infoatividadeeventodatafinalField = value;
            }
        }

        /// <remarks/>
        public string infoatividadeeventodescricao {
            get {
                return this.infoatividadeeventodescricaoField;
            }
            set {
                this.infoatividadeeventodescricaoField = value;
            }
        }

        /// <remarks/>
        public string infoatividadeeventoidentificacao {
            get {
                return this.infoatividadeeventoidentificacaoField;
            }
            set {
                this.infoatividadeeventoidentificacaoField = value;
            }
        }

        /// <remarks/>
        public string infoatividadeeventocep {
            get {
                return this.infoatividadeeventocepField;
            }
            set {
                this.infoatividadeeventocepField = value;
            }
        }

        /// <remarks/>
        public string infoatividadeeventomunicipio {
            get {
                return this.infoatividadeeventomunicipioField;
            }
            set {
                this.infoatividadeeventomunicipioField = value;
            }
        }

        /// <remarks/>
        public string infoatividadeeventoufregiaoestado {
            get {
                return this.infoatividadeeventoufregiaoestadoField;
            }
            set {
                this.infoatividadeeventoufregiaoestadoField = value;
            }
        }

        /// <remarks/>
        public string infoatividadeeventologradouro {
            get {
                return this.infoatividadeeventologradouroField;
            }
            set {
                this.infoatividadeeventologradouroField = value;
            }
        }

        /// <remarks/>
        public string infoatividadeeventonumero {
            get {
                return this.infoatividadeeventonumeroField;
            }
            set {
                this.infoatividadeeventonumeroField = value;
            }
        }

        /// <remarks/>
        public string infoatividadeeventocomplemento {
            get {
                return this.infoatividadeeventocomplementoField;
            }
            set {
                this.infoatividadeeventocomplementoField = value;
            }
        }

        /// <remarks/>
        public string infoatividadeeventobairro {
            get {
                return this.infoatividadeeventobairroField;
            }
            set {
                this.infoatividadeeventobairroField = value;
            }
        }

        /// <remarks/>
        public string infocomextmodoprest {
            get {
                return this.infocomextmodoprestField;
            }
            set {
                this.infocomextmodoprestField = value;
            }
        }

        /// <remarks/>
        public string infocomextvinculo {
            get {
                return this.infocomextvinculoField;
            }
            set {
                this.infocomextvinculoField = value;
            }
        }

        /// <remarks/>
        public string infocomextmoeda_codigo {
            get {
                return this.infocomextmoeda_codigoField;
            }
            set {
                this.infocomextmoeda_codigoField = value;
            }
        }

        /// <remarks/>
        public string infocomextvlrmoeda {
            get {
                return this.infocomextvlrmoedaField;
            }
            set {
                this.infocomextvlrmoedaField = value;
            }
        }

        /// <remarks/>
        public string infocomextmecprest {
            get {
                return this.infocomextmecprestField;
            }
            set {
                this.infocomextmecprestField = value;
            }
        }

        /// <remarks/>
        public string infocomextmectomador {
            get {
                return this.infocomextmectomadorField;
            }
            set
            {
                this.infocomextmectomadorField = value;
            }
        }

        /// <remarks/>
        public string vincopemovtempbens {
            get
            {
                return vincopemovtempbensField;
            }
            set
            {
                vincopemovtempbensField = value;
            }
        }

        /// <remarks/>
        public string didsidadri {
            get
            {
                return didsidadriField;
            }
            set
            {
                didsidadriField = value;
            }
        }

        /// <remarks/>
        public string reaverb {
            get
            {
                return reaverbField;
            }
            set
            {
                reaverbField = value;
            }
        }

        /// <remarks/>
        public string compartdpsmdic {
            get {
                return compartdpsmdicField;
            }
            set {
                compartdpsmdicField = value;
            }            
        }
    }

    #endregion
    
    //***************************************************************************************************************
    // FIM COM REQUEST
    //***************************************************************************************************************      

}

namespace plugins
{
    public class Municipio
    {
        private string codigo;
        private string uf;
        private string nome;

        public string Codigo { get => codigo; set => codigo = value; }

        public string Uf { get => uf; set => uf = value; }

        public string Nome { get => nome; set => nome = value; }
    }
}
