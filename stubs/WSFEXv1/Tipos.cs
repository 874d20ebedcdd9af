// Stand-in for the WSFEXv1 client's message types (AFIP/ARCA export-invoice SOAP web service): only the members the code uses.
namespace WSFEXv1;

/// <summary>
/// Plain property bags for the WSFEXv1 requests and replies. ClsFEXAuthRequest carries token, sign
/// and CUIT, and ClsFEX_LastCMP adds a voucher type and point of sale to it. ClsFEXRequest holds
/// one export invoice with its permits and items. Each FEXResponse type pairs its result with
/// FEXErr and FEXEvents, and none of these types checks or fills in any value.
/// </summary>
public class ClsFEXAuthRequest
{
    public string Token { get; set; }
    public string Sign { get; set; }
    public long Cuit { get; set; }
}

public class ClsFEX_LastCMP : ClsFEXAuthRequest
{
    public short Cbte_Tipo { get; set; }
    public int Pto_venta { get; set; }
}

public class Permiso
{
    public string Id_permiso { get; set; }
    public int Dst_merc { get; set; }
}

public class Item
{
    public string Pro_codigo { get; set; }
    public string Pro_ds { get; set; }
    public decimal Pro_qty { get; set; }
    public int Pro_umed { get; set; }
    public decimal Pro_precio_uni { get; set; }
    public decimal Pro_bonificacion { get; set; }
    public decimal Pro_total_item { get; set; }
}

public class ClsFEXRequest
{
    public long Id { get; set; }
    public string Fecha_cbte { get; set; }
    public short Cbte_Tipo { get; set; }
    public int Punto_vta { get; set; }
    public long Cbte_nro { get; set; }
    public short Tipo_expo { get; set; }
    public string Permiso_existente { get; set; }
    public Permiso[] Permisos { get; set; }
    public int Dst_cmp { get; set; }
    public string Cliente { get; set; }
    public long Cuit_pais_cliente { get; set; }
    public string Domicilio_cliente { get; set; }
    public string Moneda_Id { get; set; }
    public decimal Moneda_ctz { get; set; }
    public decimal Imp_total { get; set; }
    public string Forma_pago { get; set; }
    public string Incoterms { get; set; }
    public short Idioma_cbte { get; set; }
    public Item[] Items { get; set; }
}

public class ClsFEXErr
{
    public int ErrCode { get; set; }
    public string ErrMsg { get; set; }
}

public class ClsFEXEvents
{
    public int EventCode { get; set; }
    public string EventMsg { get; set; }
}

public class ClsFEXOutAuthorize
{
    public string Cae { get; set; }
    public string Fch_venc_Cae { get; set; }
    public string Motivos_Obs { get; set; }
}

public class FEXResponseAuthorize
{
    public ClsFEXOutAuthorize FEXResultAuth { get; set; }
    public ClsFEXErr FEXErr { get; set; }
    public ClsFEXEvents FEXEvents { get; set; }
}

public class ClsFEX_LastCMP_Resultado
{
    public long Cbte_nro { get; set; }
    public string Cbte_fecha { get; set; }
}

public class FEXResponseLast_CMP
{
    public ClsFEX_LastCMP_Resultado FEXResult_LastCMP { get; set; }
    public ClsFEXErr FEXErr { get; set; }
    public ClsFEXEvents FEXEvents { get; set; }
}

public class ClsFEXResponse_Cbte_Tipo
{
    public short Cbte_Id { get; set; }
    public string Cbte_Ds { get; set; }
    public string Cbte_vig_hasta { get; set; }
}

public class FEXResponse_Cbte_Tipo
{
    public ClsFEXResponse_Cbte_Tipo[] FEXResultGet { get; set; }
    public ClsFEXErr FEXErr { get; set; }
    public ClsFEXEvents FEXEvents { get; set; }
}

public class ClsFEXResponse_DST_pais
{
    public int DST_Codigo { get; set; }
    public string DST_Ds { get; set; }
}

public class FEXResponse_DST_pais
{
    public ClsFEXResponse_DST_pais[] FEXResultGet { get; set; }
    public ClsFEXErr FEXErr { get; set; }
    public ClsFEXEvents FEXEvents { get; set; }
}
