// Stand-in for the WSLSP client (AFIP/ARCA livestock-settlement SOAP web service, an outside server that cannot be reached here): only the members the code calls; every call fails as an unreachable server would, so no CAE is ever issued.
using System;
using System.Net.Http;
using System.ServiceModel.Description;
using System.Threading.Tasks;

namespace WSLSP;

/// <summary>Cliente del servicio WSLSP. El servidor no está al alcance: cada pedido falla al conectar.</summary>
public partial class LspPortTypeClient
{
    public enum EndpointConfiguration { LspHttpsPort, LspPort, serviceEPSEngine, LSP }

    /// <summary>
    /// The endpoint configuration is ignored: Endpoint gets only a contract named LspPortType and
    /// the address, with no binding, whereas the generated client picks a binding from this enum
    /// value. A null or non-absolute address still throws here, from EndpointAddress.
    /// </summary>
    public LspPortTypeClient(EndpointConfiguration endpointConfiguration, string remoteAddress)
    {
        Endpoint = new ServiceEndpoint(new ContractDescription("LspPortType")) { Address = new System.ServiceModel.EndpointAddress(remoteAddress) };
    }

    public ServiceEndpoint Endpoint { get; }

    /// <summary>
    /// As in the WSFEv1 stub, the task is faulted with an HttpRequestException that surfaces only
    /// when awaited, rather than a CommunicationException from a real send.
    /// </summary>
    private Task<T> SinServidor<T>(string operacion) =>
        Task.FromException<T>(new HttpRequestException($"WSLSP {operacion}: no se pudo conectar con {Endpoint.Address?.Uri} (servidor de AFIP/ARCA no disponible)."));

    public Task<generarLiquidacionResponse> generarLiquidacionAsync(Auth auth, GenerarLiquidacionSolicitud solicitud) => SinServidor<generarLiquidacionResponse>("generarLiquidacion");
    public Task<generarLiquidacionAvicolaResponse> generarLiquidacionAvicolaAsync(Auth auth, GenerarLiquidacionAvicolaSolicitud solicitud) => SinServidor<generarLiquidacionAvicolaResponse>("generarLiquidacionAvicola");
    public Task<generarAjusteResponse> generarAjusteAsync(Auth auth, GenerarAjusteSolicitud solicitud) => SinServidor<generarAjusteResponse>("generarAjuste");
    public Task<generarAjusteAvicolaResponse> generarAjusteAvicolaAsync(Auth auth, GenerarAjusteAvicolaSolicitud solicitud) => SinServidor<generarAjusteAvicolaResponse>("generarAjusteAvicola");
    public Task<consultarUltimoNroComprobantePorPtoVtaResponse> consultarUltimoNroComprobantePorPtoVtaAsync(Auth auth, ConsultarUltNroComprobantePorPtoVtaSolicitud solicitud) => SinServidor<consultarUltimoNroComprobantePorPtoVtaResponse>("consultarUltimoNroComprobantePorPtoVta");
    public Task<consultarLiquidacionPorNroComprobanteResponse> consultarLiquidacionPorNroComprobanteAsync(Auth auth, ConsultarLiquidacionPorNroComprobanteSolicitud solicitud) => SinServidor<consultarLiquidacionPorNroComprobanteResponse>("consultarLiquidacionPorNroComprobante");
    public Task<consultarLiquidacionAvicolaPorNroCompResponse> consultarLiquidacionAvicolaPorNroCompAsync(Auth auth, ConsultarLiquidacionPorNroComprobanteSolicitud solicitud) => SinServidor<consultarLiquidacionAvicolaPorNroCompResponse>("consultarLiquidacionAvicolaPorNroComp");
    public Task<consultarTiposComprobanteResponse> consultarTiposComprobanteAsync(Auth auth) => SinServidor<consultarTiposComprobanteResponse>("consultarTiposComprobante");
    public Task<consultarTiposLiquidacionResponse> consultarTiposLiquidacionAsync(Auth auth) => SinServidor<consultarTiposLiquidacionResponse>("consultarTiposLiquidacion");
    public Task<consultarTributosResponse> consultarTributosAsync(Auth auth) => SinServidor<consultarTributosResponse>("consultarTributos");
}

public class generarLiquidacionResponse { public LiquidacionDetalleRespuesta respuesta { get; set; } }

public class generarLiquidacionAvicolaResponse { public LiquidacionAvicolaDetalleRespuesta respuesta { get; set; } }

public class generarAjusteResponse { public LiquidacionDetalleRespuesta respuesta { get; set; } }

public class generarAjusteAvicolaResponse { public LiquidacionAvicolaDetalleRespuesta respuesta { get; set; } }

public class consultarUltimoNroComprobantePorPtoVtaResponse { public ConsultarUltNroComprobanteRespuesta respuesta { get; set; } }

public class consultarLiquidacionPorNroComprobanteResponse { public LiquidacionDetalleRespuesta respuesta { get; set; } }

public class consultarLiquidacionAvicolaPorNroCompResponse { public LiquidacionAvicolaDetalleRespuesta respuesta { get; set; } }

public class consultarTiposComprobanteResponse { public CodigoDescripcionListaRespuesta respuesta { get; set; } }

public class consultarTiposLiquidacionResponse { public CodigoDescripcionListaRespuesta respuesta { get; set; } }

public class consultarTributosResponse { public CodigoDescripcionListaRespuesta respuesta { get; set; } }
