namespace plugin_melrodex_sylavio.ParamsSYLAVIO
{
    // tpRetPisCofins da NFS-e nacional: o integrador envia o digito do codigo
    public enum TSTipoRetPISCofins
    {
        NaoRetidos = 0,
        PisCofinsRetido = 1,
        PisCofinsNaoRetido = 2,
        PisCofinsCsllRetidos = 3,
        PisCofinsRetidosCsllNaoRetido = 4,
        PisRetidoCofinsCsllNaoRetido = 5,
        CofinsRetidoPisCsllNaoRetido = 6,
        PisNaoRetidoCofinsCsllRetidos = 7,
        PisCofinsNaoRetidosCsllRetido = 8,
        CofinsNaoRetidoPisCsllRetidos = 9
    }
}
