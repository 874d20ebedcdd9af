// Stand-in for the WSLSP client's message types (AFIP/ARCA livestock-settlement SOAP web service): only the members the code uses.
namespace WSLSP;

public enum TipoAjuste { FINANCIERO, Parcial }

public class Auth
{
    public string token { get; set; }
    public string sign { get; set; }
    public long cuit { get; set; }
}

public class CodigoDescripcion
{
    public string codigo { get; set; }
    public string descripcion { get; set; }
}

public class TributoSolicitud
{
    public short codTributo { get; set; }
    public decimal importe { get; set; }
    /// <summary>
    /// The ...Specified flags are plain booleans in this stub and change nothing. In the generated
    /// proxy, XmlSerializer leaves out the matching value-type element when the flag is false, so
    /// callers must still set it to true for the value to be sent.
    /// </summary>
    public bool importeSpecified { get; set; }
    public decimal baseImponible { get; set; }
    public bool baseImponibleSpecified { get; set; }
    public decimal alicuota { get; set; }
    public bool alicuotaSpecified { get; set; }
}

public class GastoSolicitud
{
    public short codGasto { get; set; }
    public decimal importe { get; set; }
    public bool importeSpecified { get; set; }
    public decimal baseImponible { get; set; }
    public bool baseImponibleSpecified { get; set; }
    public decimal alicuota { get; set; }
    public bool alicuotaSpecified { get; set; }
    public decimal alicuotaIVA { get; set; }
    public bool alicuotaIVASpecified { get; set; }
}

public class EmisorSolicitud
{
    public short codCaracter { get; set; }
    public short tipoComprobante { get; set; }
    public int puntoVenta { get; set; }
    public long nroComprobante { get; set; }
    public long nroRUCA { get; set; }
    public bool nroRUCASpecified { get; set; }
}

public class EmisorAvicolaSolicitud
{
    public short codCaracter { get; set; }
    public short tipoComprobante { get; set; }
    public int puntoVenta { get; set; }
    public long nroComprobante { get; set; }
    public long nroRUCA { get; set; }
    public bool nroRUCASpecified { get; set; }
}

public class EmisorAjusteSolicitud
{
    public int puntoVenta { get; set; }
    public long nroComprobante { get; set; }
    public ComprobanteAAjustar comprobanteAAjustar { get; set; }
}

public class ComprobanteAAjustar
{
    public short tipoComprobante { get; set; }
    public int puntoVenta { get; set; }
    public long nroComprobante { get; set; }
}

public class ReceptorSolicitud
{
    public short codCaracter { get; set; }
    public ReceptorOperadorSolicitud operador { get; set; }
}

public class ReceptorOperadorSolicitud
{
    public long cuit { get; set; }
    public long nroRUCA { get; set; }
    public bool nroRUCASpecified { get; set; }
    public string nroRenspa { get; set; }
}

public class ReceptorAvicolaSolicitud
{
    public short codCaracter { get; set; }
    public long nroRUCA { get; set; }
    public bool nroRUCASpecified { get; set; }
    public short tipoDoc { get; set; }
    public long nroDoc { get; set; }
}

public class FrigorificoSolicitud
{
    public long cuit { get; set; }
    public int nroPlanta { get; set; }
}

public class DatosLiquidacionSolicitud
{
    public short codMotivo { get; set; }
    public System.DateTime fechaComprobante { get; set; }
    public System.DateTime fechaOperacion { get; set; }
    public System.DateTime fechaRecepcion { get; set; }
    public bool fechaRecepcionSpecified { get; set; }
    public System.DateTime fechaFaena { get; set; }
    public bool fechaFaenaSpecified { get; set; }
    public FrigorificoSolicitud frigorifico { get; set; }
}

public class DatosLiquidacionAvicolaSolicitud
{
    public short codMotivo { get; set; }
    public System.DateTime fechaComprobante { get; set; }
    public System.DateTime fechaOperacion { get; set; }
    public CondicionVentaSolicitud[] condicionVenta { get; set; }
}

public class CondicionVentaSolicitud
{
    public short codigo { get; set; }
}

public class DTESolicitud
{
    public string nroDTE { get; set; }
    public string nroRenspa { get; set; }
}

public class GuiaSolicitud
{
    public string nroGuia { get; set; }
}

public class RemitoSolicitud
{
    public string nroRemito { get; set; }
}

public class Raza
{
    public short codRaza { get; set; }
}

public class ItemDetalleLiquidacionSolicitud
{
    public short tipoLiquidacion { get; set; }
    public decimal alicuotaIVA { get; set; }
    public bool alicuotaIVASpecified { get; set; }
    public int cantidad { get; set; }
    public int cantidadCabezas { get; set; }
    public bool cantidadCabezasSpecified { get; set; }
    public decimal cantidadKgVivo { get; set; }
    public bool cantidadKgVivoSpecified { get; set; }
    public decimal cantidadPorCorte { get; set; }
    public bool cantidadPorCorteSpecified { get; set; }
    public long codCategoria { get; set; }
    public short codCorte { get; set; }
    public bool codCorteSpecified { get; set; }
    public long cuitCliente { get; set; }
    public bool cuitClienteSpecified { get; set; }
    public int nroTropa { get; set; }
    public bool nroTropaSpecified { get; set; }
    public decimal precioRecupero { get; set; }
    public bool precioRecuperoSpecified { get; set; }
    public decimal precioUnitario { get; set; }
    public Raza raza { get; set; }
}

public class ItemDetalleLiquidacionAvicolaSolicitud
{
    public short tipoLiquidacion { get; set; }
    public decimal alicuotaIVA { get; set; }
    public bool alicuotaIVASpecified { get; set; }
    public int cantidad { get; set; }
    public long codCategoria { get; set; }
    public bool codCategoriaSpecified { get; set; }
    public long cuitCliente { get; set; }
    public bool cuitClienteSpecified { get; set; }
    public decimal precioUnitario { get; set; }
    public short tipoCarneAviar { get; set; }
    public bool tipoCarneAviarSpecified { get; set; }
}

public class GenerarLiquidacionSolicitud
{
    public short codOperacion { get; set; }
    public EmisorSolicitud emisor { get; set; }
    public ReceptorSolicitud receptor { get; set; }
    public DatosLiquidacionSolicitud datosLiquidacion { get; set; }
    public GuiaSolicitud[] guia { get; set; }
    public DTESolicitud[] dte { get; set; }
    public RemitoSolicitud[] remito { get; set; }
    public ItemDetalleLiquidacionSolicitud[] itemDetalleLiquidacion { get; set; }
    public GastoSolicitud[] gasto { get; set; }
    public TributoSolicitud[] tributo { get; set; }
}

public class GenerarLiquidacionAvicolaSolicitud
{
    public short codOperacion { get; set; }
    public EmisorAvicolaSolicitud emisor { get; set; }
    public ReceptorAvicolaSolicitud receptor { get; set; }
    public DatosLiquidacionAvicolaSolicitud datosLiquidacion { get; set; }
    public RemitoSolicitud[] remito { get; set; }
    public ItemDetalleLiquidacionAvicolaSolicitud[] itemDetalleLiquidacion { get; set; }
    public GastoSolicitud[] gasto { get; set; }
    public TributoSolicitud[] tributo { get; set; }
}

public class AjusteFisicoSolicitud
{
    public int cantidad { get; set; }
}

public class AjusteAvicolaFisicoSolicitud
{
    public int cantidad { get; set; }
}

public class AjusteFinancieroSolicitud
{
    public GastoSolicitud[] gasto { get; set; }
    public TributoSolicitud[] tributo { get; set; }
}

public class ItemDetalleAjusteSolicitud
{
    public short nroItemAjustar { get; set; }
    public AjusteFisicoSolicitud ajusteFisico { get; set; }
}

public class ItemDetalleAjusteAvicolaSolicitud
{
    public short nroItemAjustar { get; set; }
    public AjusteAvicolaFisicoSolicitud ajusteFisico { get; set; }
}

public class GenerarAjusteSolicitud
{
    public TipoAjuste tipoAjuste { get; set; }
    public string datosAdicionales { get; set; }
    public System.DateTime fechaComprobante { get; set; }
    public EmisorAjusteSolicitud emisor { get; set; }
    public ItemDetalleAjusteSolicitud[] itemDetalleAjusteLiquidacion { get; set; }
    public AjusteFinancieroSolicitud ajusteFinanciero { get; set; }
}

public class GenerarAjusteAvicolaSolicitud
{
    public TipoAjuste tipoAjuste { get; set; }
    public string datosAdicionales { get; set; }
    public System.DateTime fechaComprobante { get; set; }
    public EmisorAjusteSolicitud emisor { get; set; }
    public ItemDetalleAjusteAvicolaSolicitud[] itemDetalleAjusteLiquidacion { get; set; }
    public AjusteFinancieroSolicitud ajusteFinanciero { get; set; }
}

public class ConsultarUltNroComprobantePorPtoVtaSolicitud
{
    public int puntoVenta { get; set; }
    public short tipoComprobante { get; set; }
}

public class ConsultarLiquidacionPorNroComprobanteSolicitud
{
    public int puntoVenta { get; set; }
    public short tipoComprobante { get; set; }
    public long nroComprobante { get; set; }
}

public class CabeceraLiquidacionRespuesta
{
    public long cae { get; set; }
    public bool caeSpecified { get; set; }
    public System.DateTime fechaVencimientoCae { get; set; }
    public string nroCodigoBarras { get; set; }
    public System.DateTime fechaProcesoAFIP { get; set; }
}

public class EmisorRespuesta
{
    public int puntoVenta { get; set; }
    public long nroComprobante { get; set; }
    public string razonSocial { get; set; }
}

public class ResumenTotalesRespuesta
{
    public decimal importeBruto { get; set; }
    public decimal importeTotalGastos { get; set; }
    public decimal importeTotalTributos { get; set; }
    public decimal importeTotalNeto { get; set; }
}

public class TributoRespuesta
{
    public short codTributo { get; set; }
    public decimal importe { get; set; }
}

public class GastoRespuesta
{
    public short codGasto { get; set; }
    public decimal importe { get; set; }
    public decimal alicuotaIVA { get; set; }
}

public class ItemDetalleLiquidacionRespuesta
{
    public short nroItem { get; set; }
    public int cantidad { get; set; }
}

public class CodigoDescripcionRespuesta
{
    public short codigo { get; set; }
    public string descripcion { get; set; }
}

public class LiquidacionDetalleRespuesta
{
    public CabeceraLiquidacionRespuesta cabecera { get; set; }
    public EmisorRespuesta emisor { get; set; }
    public CodigoDescripcion[] errores { get; set; }
    public byte[] pdf { get; set; }
    public ResumenTotalesRespuesta resumenTotales { get; set; }
    public GastoRespuesta[] gasto { get; set; }
    public TributoRespuesta[] tributo { get; set; }
    public ItemDetalleLiquidacionRespuesta[] itemDetalleLiquidacion { get; set; }
    public DatosLiquidacionSolicitud datosLiquidacion { get; set; }
    public object ajuste { get; set; }
}

public class LiquidacionAvicolaDetalleRespuesta
{
    public CabeceraLiquidacionRespuesta cabecera { get; set; }
    public EmisorRespuesta emisor { get; set; }
    public CodigoDescripcion[] errores { get; set; }
    public byte[] pdf { get; set; }
    public ResumenTotalesRespuesta resumenTotales { get; set; }
    public GastoRespuesta[] gasto { get; set; }
    public TributoRespuesta[] tributo { get; set; }
    public ItemDetalleLiquidacionRespuesta[] itemDetalleLiquidacion { get; set; }
    public DatosLiquidacionSolicitud datosLiquidacion { get; set; }
    public object ajuste { get; set; }
}

public class ConsultarUltNroComprobanteRespuesta
{
    public long nroComprobante { get; set; }
    public CodigoDescripcion[] errores { get; set; }
}

public class Metadata
{
    public System.DateTime fechaHora { get; set; }
    public string servidor { get; set; }
}

public class CodigoDescripcionListaRespuesta
{
    public CodigoDescripcion[] tipoComprobante { get; set; }
    public CodigoDescripcion[] tipoLiquidacion { get; set; }
    public CodigoDescripcion[] tributo { get; set; }
    public CodigoDescripcion[] tributoPorcino { get; set; }
    public CodigoDescripcion[] tributoAvicola { get; set; }
    public CodigoDescripcion[] errores { get; set; }
    public Metadata metadata { get; set; }
}
