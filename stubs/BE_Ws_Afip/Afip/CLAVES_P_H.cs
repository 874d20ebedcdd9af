// Stand-in for BE_Ws_Afip.Afip.CLAVES_P_H (AFIP/ARCA client library: parameter keys read through EN.PH.Setear, BEComproCon.GenerarDetalleAutoAsiento): declared without its text, which is not part of this code.
namespace BE_Ws_Afip.Afip;

public static class CLAVES_P_H
{
    public static readonly string RegX;
}
