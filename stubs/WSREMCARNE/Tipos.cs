// Stand-in for the WSREMCARNE client's message types (AFIP/ARCA meat-transport remitos SOAP web service): only the members the code uses.
using System;

namespace WSREMCARNE;

public enum EstadoRecepcionSimpleType { Item0, Item1, Item2, Item3 }

public enum ResultadoSimpleType { A, O, R, Aprobado, Observado, Rechazado }

public enum TipoMovimientoSimpleType { PROPIOS, TERCEROS }

public enum TipoReceptorSimpleType { CUIT, PROPIO }

public class AuthRequestType
{
    public string token { get; set; }
    public string sign { get; set; }
    public long cuitRepresentada { get; set; }
}

public class RangoFechasType
{
    public DateTime fechaDesde { get; set; }
    public DateTime fechaHasta { get; set; }
}

/// <summary>Un error de formato: su código llega como texto.</summary>
public class CodigoDescripcionStringType
{
    public string codigo { get; set; }
    public string descripcion { get; set; }
}

/// <summary>Un error, observación o elemento de una tabla del servicio.</summary>
public class CodigoDescripcionType
{
    public short codigo { get; set; }
    public string descripcion { get; set; }
}

/// <summary>Un tipo o grupo de carne: su código es texto.</summary>
public class CodigoDescripcionCarneType
{
    public string codigo { get; set; }
    public string descripcion { get; set; }
}

/// <summary>Respuesta de las consultas de tablas: los errores y la tabla pedida.</summary>
public class CodigoDescripcionReturnType
{
    public CodigoDescripcionStringType[] arrayErroresFormato { get; set; }
    public CodigoDescripcionType[] arrayErrores { get; set; }
    public CodigoDescripcionType[] arrayProvincias { get; set; }
    public CodigoDescripcionType[] arrayPuntosEmision { get; set; }
    public CodigoDescripcionType[] arrayTiposComprobante { get; set; }
    public CodigoDescripcionType[] arrayTiposContingencia { get; set; }
    public CodigoDescripcionType[] arrayCategoriasEmisor { get; set; }
    public CodigoDescripcionType[] arrayCategoriasReceptor { get; set; }
    public CodigoDescripcionType[] arrayDomicilios { get; set; }
    public CodigoDescripcionType[] arrayTiposEstado { get; set; }
    public CodigoDescripcionCarneType[] arrayGruposCarne { get; set; }
    public CodigoDescripcionCarneType[] arrayTiposCarne { get; set; }
}

public class RegistrarRecepcionReturnType
{
    public CodigoDescripcionStringType[] arrayErroresFormato { get; set; }
    public CodigoDescripcionType[] arrayErrores { get; set; }
    public CodigoDescripcionType[] arrayObsolmedornes { get; set; }
    public CodigoDescripcionType evento { get; set; }
    public ResultadoSimpleType resultado { get; set; }
}

public class RemitoResumenType
{
    public long idReq { get; set; }
    public short puntoEmision { get; set; }
    public int nroRemito { get; set; }
    public long codRemito { get; set; }
    public string estadoActual { get; set; }
    public short tipoComprobante { get; set; }
    public long cuitEmisor { get; set; }
    public DateTime fechaOper { get; set; }
}

public class ConsultarRemitosReturnType
{
    public CodigoDescripcionStringType[] arrayErroresFormato { get; set; }
    public CodigoDescripcionType[] arrayErrores { get; set; }
    public RemitoResumenType[] arrayRemitos { get; set; }
}

public class DatosEmisionType
{
    public int nroRemito { get; set; }
    public long codAutorizacion { get; set; }
    public DateTime fechaVencimiento { get; set; }
}

public class VehiculoType
{
    public string dominioVehiculo { get; set; }
    public string dominioAcoplado { get; set; }
}

public class ViajeType
{
    public long cuitTransportista { get; set; }
    public long cuitConductor { get; set; }
    public DateTime fechaInicioViaje { get; set; }
    public VehiculoType vehiculo { get; set; }
    public int distanciaKm { get; set; }
}

public class MercaderiaType
{
    public int orden { get; set; }
    public string codTipoProd { get; set; }
    public int tropa { get; set; }
    /// <summary>
    /// These Specified flags, here and in RemitoType, are plain properties that nothing in this
    /// stub reads. In a client generated for XmlSerializer, a value whose Specified flag is false
    /// is left out of the SOAP request, so setting kilos without kilosSpecified sends no kilos.
    /// </summary>
    public bool tropaSpecified { get; set; }
    public decimal kilos { get; set; }
    public bool kilosSpecified { get; set; }
    public decimal unidades { get; set; }
    public bool unidadesSpecified { get; set; }
}

public class RemitoType
{
    public short tipoComprobante { get; set; }
    public TipoMovimientoSimpleType tipoMovimiento { get; set; }
    public short categoriaEmisor { get; set; }
    public bool categoriaEmisorSpecified { get; set; }
    public int puntoEmision { get; set; }
    public bool puntoEmisionSpecified { get; set; }
    public short categoriaReceptor { get; set; }
    public bool categoriaReceptorSpecified { get; set; }
    public TipoReceptorSimpleType tipoReceptor { get; set; }
    public bool tipoReceptorSpecified { get; set; }
    public long cuitReceptor { get; set; }
    public bool cuitReceptorSpecified { get; set; }
    public short codDomDestino { get; set; }
    public bool codDomDestinoSpecified { get; set; }
    public ViajeType viaje { get; set; }
    public MercaderiaType[] arrayMercaderias { get; set; }
    public long codRemito { get; set; }
    public DatosEmisionType datosEmision { get; set; }
    public long cuitDepositario { get; set; }
    public long cuitTitularMercaderia { get; set; }
    public string estado { get; set; }
}

public class ConsultarRemitoReturnType
{
    public CodigoDescripcionStringType[] arrayErroresFormato { get; set; }
    public CodigoDescripcionType[] arrayErrores { get; set; }
    public CodigoDescripcionType[] arrayObsolmedornes { get; set; }
    public long idReq { get; set; }
    public RemitoType remito { get; set; }
    public byte[] qr { get; set; }
}

public class GenerarRemitoReturnType
{
    public CodigoDescripcionStringType[] arrayErroresFormato { get; set; }
    public CodigoDescripcionType[] arrayErrores { get; set; }
    public CodigoDescripcionType[] arrayObsolmedornes { get; set; }
    public ResultadoSimpleType resultado { get; set; }
    public long codRemito { get; set; }
    public DatosEmisionType datosEmision { get; set; }
    public byte[] qr { get; set; }
}
