// Stand-in for the WSREMCARNE client (AFIP/ARCA meat-transport remitos SOAP web service, an outside server that cannot be reached here): only the members the code calls; every call fails as an unreachable server would, so no remito is ever authorised.
using System;
using System.Net.Http;
using System.ServiceModel.Description;
using System.Threading.Tasks;

namespace WSREMCARNE;

/// <summary>Cliente del servicio WSREMCARNE. El servidor no está al alcance: cada pedido falla al conectar.</summary>
public class RemCarneServicePortTypeClient
{
    public enum EndpointConfiguration { RemCarneServicePort, RemCarnePort }

    /// <summary>
    /// The endpointConfiguration argument is ignored; the client that dotnet-svcutil generates uses
    /// it to choose the binding. This stub only keeps remoteAddress.
    /// </summary>
    public RemCarneServicePortTypeClient(EndpointConfiguration endpointConfiguration, string remoteAddress)
    {
        Endpoint = new ServiceEndpoint(new ContractDescription("RemCarneServicePortType")) { Address = new System.ServiceModel.EndpointAddress(remoteAddress) };
    }

    public ServiceEndpoint Endpoint { get; }

    /// <summary>
    /// Every operation returns this task, which has already failed, without reading its arguments
    /// or contacting any server, so awaiting any call throws HttpRequestException naming the
    /// operation and address. The generated client sends the SOAP request and returns the response
    /// it parses.
    /// </summary>
    private Task<T> SinServidor<T>(string operacion) =>
        Task.FromException<T>(new HttpRequestException($"WSREMCARNE {operacion}: no se pudo conectar con {Endpoint.Address?.Uri} (servidor de AFIP/ARCA no disponible)."));

    public Task<consultarProvinciasResponse> consultarProvinciasAsync(AuthRequestType auth) => SinServidor<consultarProvinciasResponse>("consultarProvincias");
    public Task<consultarPuntosEmisionResponse> consultarPuntosEmisionAsync(AuthRequestType auth) => SinServidor<consultarPuntosEmisionResponse>("consultarPuntosEmision");
    public Task<consultarTiposComprobanteResponse> consultarTiposComprobanteAsync(AuthRequestType auth) => SinServidor<consultarTiposComprobanteResponse>("consultarTiposComprobante");
    public Task<consultarTiposContingenciaResponse> consultarTiposContingenciaAsync(AuthRequestType auth) => SinServidor<consultarTiposContingenciaResponse>("consultarTiposContingencia");
    public Task<consultarTiposCategoriaEmisorResponse> consultarTiposCategoriaEmisorAsync(AuthRequestType auth) => SinServidor<consultarTiposCategoriaEmisorResponse>("consultarTiposCategoriaEmisor");
    public Task<consultarTiposCategoriaReceptorResponse> consultarTiposCategoriaReceptorAsync(AuthRequestType auth) => SinServidor<consultarTiposCategoriaReceptorResponse>("consultarTiposCategoriaReceptor");
    public Task<consultarCodigosDomicilioResponse> consultarCodigosDomicilioAsync(AuthRequestType auth, long cuitTitularDomicilio) => SinServidor<consultarCodigosDomicilioResponse>("consultarCodigosDomicilio");
    public Task<consultarTiposEstadoResponse> consultarTiposEstadoAsync(AuthRequestType auth) => SinServidor<consultarTiposEstadoResponse>("consultarTiposEstado");
    public Task<consultarGruposCarneResponse> consultarGruposCarneAsync(AuthRequestType auth) => SinServidor<consultarGruposCarneResponse>("consultarGruposCarne");
    public Task<consultarTiposCarneResponse> consultarTiposCarneAsync(AuthRequestType auth, string codGrupoCarne) => SinServidor<consultarTiposCarneResponse>("consultarTiposCarne");
    public Task<registrarRecepcionResponse> registrarRecepcionAsync(AuthRequestType auth, long codRemito, EstadoRecepcionSimpleType estado, MercaderiaType[] arrayMercaderias, short tipoProceso) => SinServidor<registrarRecepcionResponse>("registrarRecepcion");
    public Task<consultarRemitosEmisorResponse> consultarRemitosEmisorAsync(AuthRequestType auth, RangoFechasType rangoFechas, short puntoEmision, short tipoComprobante, string estado, short nroPagina) => SinServidor<consultarRemitosEmisorResponse>("consultarRemitosEmisor");
    public Task<consultarRemitosReceptorResponse> consultarRemitosReceptorAsync(AuthRequestType auth, EstadoRecepcionSimpleType estado, long cuitEmisor, RangoFechasType rangoFechas, short nroPagina) => SinServidor<consultarRemitosReceptorResponse>("consultarRemitosReceptor");
    public Task<consultarUltimoRemitoEmitidoResponse> consultarUltimoRemitoEmitidoAsync(AuthRequestType auth, short tipoComprobante, int puntoEmision) => SinServidor<consultarUltimoRemitoEmitidoResponse>("consultarUltimoRemitoEmitido");
    public Task<consultarRemitoResponse> consultarRemitoAsync(AuthRequestType auth, long codRemito, long idReq, long cuitEmisor, short tipoComprobante, short puntoEmision, int nroComprobante) => SinServidor<consultarRemitoResponse>("consultarRemito");
    public Task<generarRemitoResponse> generarRemitoAsync(AuthRequestType auth, long idReq, RemitoType remito) => SinServidor<generarRemitoResponse>("generarRemito");
}

public class consultarProvinciasResponse { public CodigoDescripcionReturnType consultarProvinciasReturn { get; set; } }
public class consultarPuntosEmisionResponse { public CodigoDescripcionReturnType consultarPuntosEmisionReturn { get; set; } }
public class consultarTiposComprobanteResponse { public CodigoDescripcionReturnType consultarTiposComprobanteReturn { get; set; } }
public class consultarTiposContingenciaResponse { public CodigoDescripcionReturnType consultarTiposContingenciaReturn { get; set; } }
public class consultarTiposCategoriaEmisorResponse { public CodigoDescripcionReturnType consultarCategoriasEmisorReturn { get; set; } }
public class consultarTiposCategoriaReceptorResponse { public CodigoDescripcionReturnType consultarCategoriasReceptorReturn { get; set; } }
public class consultarCodigosDomicilioResponse { public CodigoDescripcionReturnType consultarCodigosDomicilioReturn { get; set; } }
public class consultarTiposEstadoResponse { public CodigoDescripcionReturnType consultarTiposEstadoReturn { get; set; } }
public class consultarGruposCarneResponse { public CodigoDescripcionReturnType consultarGruposCarneReturn { get; set; } }
public class consultarTiposCarneResponse { public CodigoDescripcionReturnType consultarTiposCarneReturn { get; set; } }
public class registrarRecepcionResponse { public RegistrarRecepcionReturnType registrarRecepcionReturn { get; set; } }
public class consultarRemitosEmisorResponse { public ConsultarRemitosReturnType consultarRemitosReturn { get; set; } }
public class consultarRemitosReceptorResponse { public ConsultarRemitosReturnType consultarRemitosReturn { get; set; } }
public class consultarUltimoRemitoEmitidoResponse { public ConsultarRemitoReturnType consultarUltimoRemitoReturn { get; set; } }
public class consultarRemitoResponse { public ConsultarRemitoReturnType consultarRemitoReturn { get; set; } }
public class generarRemitoResponse { public GenerarRemitoReturnType generarRemitoReturn { get; set; } }
