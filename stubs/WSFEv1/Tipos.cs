// Stand-in for the WSFEv1 client's message types (AFIP/ARCA electronic-invoice SOAP web service): only the members the code uses; "Obsolmedornes" is the name the callers use for the schema's observations.
namespace WSFEv1;

/// <summary>
/// These message types are bare auto-properties with no XML-serialization attributes, unlike the
/// generated proxy types. Nothing here is ever written to the wire, because the client stub never
/// sends a request.
/// </summary>
public class FEAuthRequest { public string Token { get; set; } public string Sign { get; set; } public long Cuit { get; set; } }

public class Err { public int Code { get; set; } public string Msg { get; set; } }
public class Evt { public int Code { get; set; } public string Msg { get; set; } }
public class Obs { public int Code { get; set; } public string Msg { get; set; } }

public class FECabRequest { public int CantReg { get; set; } public int PtoVta { get; set; } public int CbteTipo { get; set; } }
public class FECAECabRequest : FECabRequest { }
public class FECAEACabRequest : FECabRequest { }

public class FEDetRequest
{
    public int Concepto { get; set; }
    public int DocTipo { get; set; }
    public long DocNro { get; set; }
    public long CbteDesde { get; set; }
    public long CbteHasta { get; set; }
    public string CbteFch { get; set; }
    public double ImpTotal { get; set; }
    public double ImpTotConc { get; set; }
    public double ImpNeto { get; set; }
    public double ImpOpEx { get; set; }
    public double ImpTrib { get; set; }
    public double ImpIVA { get; set; }
    public string FchServDesde { get; set; }
    public string FchServHasta { get; set; }
    public string FchVtoPago { get; set; }
    public string MonId { get; set; }
    public double MonCotiz { get; set; }
    public string CanMisMonExt { get; set; }
    public int CondicionIVAReceptorId { get; set; }
    public CbteAsoc[] CbtesAsoc { get; set; }
    public Tributo[] Tributos { get; set; }
    public AlicIva[] Iva { get; set; }
    public Opcional[] Opcionales { get; set; }
    public Periodo PeriodoAsoc { get; set; }
}
public class FECAEDetRequest : FEDetRequest { }
public class FECAEADetRequest : FEDetRequest { public string CAEA { get; set; } public string CbteFchHsGen { get; set; } }

public class FECAERequest { public FECAECabRequest FeCabReq { get; set; } public FECAEDetRequest[] FeDetReq { get; set; } }
public class FECAEARequest { public FECAEACabRequest FeCabReq { get; set; } public FECAEADetRequest[] FeDetReq { get; set; } }

public class CbteAsoc { public int Tipo { get; set; } public int PtoVta { get; set; } public long Nro { get; set; } public string Cuit { get; set; } public string CbteFch { get; set; } }
public class Tributo { public short Id { get; set; } public string Desc { get; set; } public double BaseImp { get; set; } public double Alic { get; set; } public double Importe { get; set; } }
public class AlicIva { public int Id { get; set; } public double BaseImp { get; set; } public double Importe { get; set; } }
public class Opcional { public string Id { get; set; } public string Valor { get; set; } }
public class Periodo { public string FchDesde { get; set; } public string FchHasta { get; set; } }

public class FECabResponse { public long Cuit { get; set; } public int PtoVta { get; set; } public int CbteTipo { get; set; } public string FchProceso { get; set; } public int CantReg { get; set; } public string Resultado { get; set; } public string Reproceso { get; set; } }
public class FECAECabResponse : FECabResponse { }
public class FECAEACabResponse : FECabResponse { public string CAEA { get; set; } }

public class FEDetResponse
{
    public int Concepto { get; set; }
    public int DocTipo { get; set; }
    public long DocNro { get; set; }
    public long CbteDesde { get; set; }
    public long CbteHasta { get; set; }
    public string CbteFch { get; set; }
    public string Resultado { get; set; }
    public Obs[] Obsolmedornes { get; set; }
}
public class FECAEDetResponse : FEDetResponse { public string CAE { get; set; } public string CAEFchVto { get; set; } }
public class FECAEADetResponse : FEDetResponse { public string CAEA { get; set; } }

public class FECAEResponse { public FECAECabResponse FeCabResp { get; set; } public FECAEDetResponse[] FeDetResp { get; set; } public Evt[] Events { get; set; } public Err[] Errors { get; set; } }
public class FECAEAResponse { public FECAEACabResponse FeCabResp { get; set; } public FECAEADetResponse[] FeDetResp { get; set; } public Evt[] Events { get; set; } public Err[] Errors { get; set; } }

public class FECompConsultaReq { public int CbteTipo { get; set; } public long CbteNro { get; set; } public int PtoVta { get; set; } }
public class FECompConsResponse : FECAEDetRequest
{
    public string Resultado { get; set; }
    public string CodAutorizacion { get; set; }
    public string EmisionTipo { get; set; }
    public string FchVto { get; set; }
    public string FchProceso { get; set; }
    public Obs[] Obsolmedornes { get; set; }
    public int PtoVta { get; set; }
    public int CbteTipo { get; set; }
}
public class FECompConsultaResponse { public FECompConsResponse ResultGet { get; set; } public Err[] Errors { get; set; } public Evt[] Events { get; set; } }
public class FERecuperaLastCbteResponse { public int PtoVta { get; set; } public int CbteTipo { get; set; } public int CbteNro { get; set; } public Err[] Errors { get; set; } public Evt[] Events { get; set; } }
public class FERegXReqResponse { public int RegXReq { get; set; } public Err[] Errors { get; set; } public Evt[] Events { get; set; } }

public class FECAEAGet
{
    public int Periodo { get; set; }
    public short Orden { get; set; }
    public string CAEA { get; set; }
    public string FchVigDesde { get; set; }
    public string FchVigHasta { get; set; }
    public string FchTopeInf { get; set; }
    public string FchProceso { get; set; }
    public Obs[] Obsolmedornes { get; set; }
}
public class FECAEAGetResponse { public FECAEAGet ResultGet { get; set; } public Err[] Errors { get; set; } public Evt[] Events { get; set; } }
public class FECAEASinMovResponse { public string CAEA { get; set; } public string FchProceso { get; set; } public string Resultado { get; set; } public int PtoVta { get; set; } public Err[] Errors { get; set; } public Evt[] Events { get; set; } }

public class CbteTipo { public int Id { get; set; } public string Desc { get; set; } public string FchDesde { get; set; } public string FchHasta { get; set; } }
public class CbteTipoResponse { public CbteTipo[] ResultGet { get; set; } public Err[] Errors { get; set; } public Evt[] Events { get; set; } }
public class TributoTipo { public short Id { get; set; } public string Desc { get; set; } public string FchDesde { get; set; } public string FchHasta { get; set; } }
public class FETributoResponse { public TributoTipo[] ResultGet { get; set; } public Err[] Errors { get; set; } public Evt[] Events { get; set; } }
public class Moneda { public string Id { get; set; } public string Desc { get; set; } public string FchDesde { get; set; } public string FchHasta { get; set; } }
public class MonedaResponse { public Moneda[] ResultGet { get; set; } public Err[] Errors { get; set; } public Evt[] Events { get; set; } }
public class CondicionIvaReceptor { public int Id { get; set; } public string Desc { get; set; } public string Cmp_Clase { get; set; } }
public class CondicionIvaReceptorResponse { public CondicionIvaReceptor[] ResultGet { get; set; } public Err[] Errors { get; set; } public Evt[] Events { get; set; } }
public class Cotizacion { public string MonId { get; set; } public double MonCotiz { get; set; } public string FchCotiz { get; set; } }
public class FECotizacionResponse { public Cotizacion ResultGet { get; set; } public Err[] Errors { get; set; } public Evt[] Events { get; set; } }
public class PtoVenta { public int Nro { get; set; } public string EmisionTipo { get; set; } public string Bloqueado { get; set; } public string FchBaja { get; set; } }
public class FEPtoVentaResponse { public PtoVenta[] ResultGet { get; set; } public Err[] Errors { get; set; } public Evt[] Events { get; set; } }
public class OpcionalTipo { public string Id { get; set; } public string Desc { get; set; } public string FchDesde { get; set; } public string FchHasta { get; set; } }
public class OpcionalTipoResponse { public OpcionalTipo[] ResultGet { get; set; } public Err[] Errors { get; set; } public Evt[] Events { get; set; } }
