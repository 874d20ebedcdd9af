// Stand-in for BE_Ws_Afip's AFIPDefs (AFIP/ARCA client library definitions): only the enums the vouchers read (BEComproCon.EliminarAnular); values as the library's are not known, so members carry none.
namespace BE_Ws_Afip;

public static class AFIPDefs
{
    /// <summary>Voucher stock-movement type (COMPROBANTES TIPO_).</summary>
    public enum EIniFiMov
    {
        INICIAL,
        FINAL
    }

    /// <summary>Voucher detail kind (COMPROBANTES DETALL_).</summary>
    public enum EDetalles
    {
        FORMACION_DE_ASIENTOS
    }

    /// <summary>Yes/no flag as stored in voucher columns (COMPROBANTES SIGSTK_).</summary>
    public enum ESiNo
    {
        SI
    }
}
