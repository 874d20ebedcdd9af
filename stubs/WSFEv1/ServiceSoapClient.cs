// Stand-in for the WSFEv1 client (AFIP/ARCA electronic-invoice SOAP web service, an outside server that cannot be reached here): only the members the code calls; every call fails as an unreachable server would, so no CAE/CAEA is ever issued.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace WSFEv1;

/// <summary>Cliente del servicio WSFEv1. El servidor no está al alcance: cada pedido falla al conectar.</summary>
public partial class ServiceSoapClient
{
    public enum EndpointConfiguration { ServiceSoap, ServiceSoap12 }

    private readonly string _direccion;

    /// <summary>
    /// The endpoint configuration is ignored and no binding is built. Only the address is kept, and
    /// it is used only in the error text.
    /// </summary>
    public ServiceSoapClient(EndpointConfiguration endpointConfiguration, string remoteAddress)
    {
        _direccion = remoteAddress;
    }

    /// <summary>
    /// The returned task is faulted rather than the exception being thrown, so the error shows up
    /// only when the call is awaited. A generated WCF client would actually send the SOAP request
    /// and would report an unreachable host as a CommunicationException such as
    /// EndpointNotFoundException, not as an HttpRequestException.
    /// </summary>
    private Task<T> SinServidor<T>(string operacion) =>
        Task.FromException<T>(new HttpRequestException($"WSFEv1 {operacion}: no se pudo conectar con {_direccion} (servidor de AFIP/ARCA no disponible)."));

    public Task<FECAESolicitarResponse> FECAESolicitarAsync(FEAuthRequest Auth, FECAERequest FeCAEReq) => SinServidor<FECAESolicitarResponse>("FECAESolicitar");
    public Task<FECompConsultarResponse> FECompConsultarAsync(FEAuthRequest Auth, FECompConsultaReq FeCompConsReq) => SinServidor<FECompConsultarResponse>("FECompConsultar");
    public Task<FECompUltimoAutorizadoResponse> FECompUltimoAutorizadoAsync(FEAuthRequest Auth, int PtoVta, int CbteTipo) => SinServidor<FECompUltimoAutorizadoResponse>("FECompUltimoAutorizado");
    public Task<FECompTotXRequestResponse> FECompTotXRequestAsync(FEAuthRequest Auth) => SinServidor<FECompTotXRequestResponse>("FECompTotXRequest");
    public Task<FECAEASolicitarResponse> FECAEASolicitarAsync(FEAuthRequest Auth, int Periodo, short Orden) => SinServidor<FECAEASolicitarResponse>("FECAEASolicitar");
    public Task<FECAEAConsultarResponse> FECAEAConsultarAsync(FEAuthRequest Auth, int Periodo, short Orden) => SinServidor<FECAEAConsultarResponse>("FECAEAConsultar");
    public Task<FECAEASinMovimientoInformarResponse> FECAEASinMovimientoInformarAsync(FEAuthRequest Auth, int PtoVta, string CAEA) => SinServidor<FECAEASinMovimientoInformarResponse>("FECAEASinMovimientoInformar");
    public Task<FECAEARegInformativoResponse> FECAEARegInformativoAsync(FEAuthRequest Auth, FECAEARequest FeCAEARegInfReq) => SinServidor<FECAEARegInformativoResponse>("FECAEARegInformativo");
    public Task<FEParamGetTiposCbteResponse> FEParamGetTiposCbteAsync(FEAuthRequest Auth) => SinServidor<FEParamGetTiposCbteResponse>("FEParamGetTiposCbte");
    public Task<FEParamGetTiposTributosResponse> FEParamGetTiposTributosAsync(FEAuthRequest Auth) => SinServidor<FEParamGetTiposTributosResponse>("FEParamGetTiposTributos");
    public Task<FEParamGetTiposMonedasResponse> FEParamGetTiposMonedasAsync(FEAuthRequest Auth) => SinServidor<FEParamGetTiposMonedasResponse>("FEParamGetTiposMonedas");
    public Task<FEParamGetCondicionIvaReceptorResponse> FEParamGetCondicionIvaReceptorAsync(FEAuthRequest Auth, string ClaseCmp) => SinServidor<FEParamGetCondicionIvaReceptorResponse>("FEParamGetCondicionIvaReceptor");
    public Task<FEParamGetCotizacionResponse> FEParamGetCotizacionAsync(FEAuthRequest Auth, string MonId, string FchCotiz) => SinServidor<FEParamGetCotizacionResponse>("FEParamGetCotizacion");
    public Task<FEParamGetPtosVentaResponse> FEParamGetPtosVentaAsync(FEAuthRequest Auth) => SinServidor<FEParamGetPtosVentaResponse>("FEParamGetPtosVenta");
    public Task<FEParamGetTiposOpcionalResponse> FEParamGetTiposOpcionalAsync(FEAuthRequest Auth) => SinServidor<FEParamGetTiposOpcionalResponse>("FEParamGetTiposOpcional");

    /// <summary>
    /// Close and Abort are empty here, whereas on the generated client they close or abort the
    /// underlying channel.
    /// </summary>
    public void Close() { }
    public void Abort() { }
}
