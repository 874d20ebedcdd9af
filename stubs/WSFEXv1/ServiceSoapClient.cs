// Stand-in for the WSFEXv1 client (AFIP/ARCA export-invoice SOAP web service, an outside server that cannot be reached here): only the members the code calls; every call fails as an unreachable server would, so no export CAE is ever issued.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace WSFEXv1;

/// <summary>Cliente del servicio WSFEXv1. El servidor no está al alcance: cada pedido falla al conectar.</summary>
public class ServiceSoapClient
{
    public enum EndpointConfiguration { ServiceSoap, ServiceSoap12 }

    private readonly string _direccion;

    public ServiceSoapClient(EndpointConfiguration endpointConfiguration, string remoteAddress)
    {
        _direccion = remoteAddress;
    }

    private Task<T> SinServidor<T>(string operacion) =>
        Task.FromException<T>(new HttpRequestException($"WSFEXv1 {operacion}: no se pudo conectar con {_direccion} (servidor de AFIP/ARCA no disponible)."));

    public Task<FEXResponseAuthorize> FEXAuthorizeAsync(ClsFEXAuthRequest Auth, ClsFEXRequest Cmp) => SinServidor<FEXResponseAuthorize>("FEXAuthorize");
    public Task<FEXResponseLast_CMP> FEXGetLast_CMPAsync(ClsFEX_LastCMP Auth) => SinServidor<FEXResponseLast_CMP>("FEXGetLast_CMP");
    public Task<FEXResponse_Cbte_Tipo> FEXGetPARAM_Cbte_TipoAsync(ClsFEXAuthRequest Auth) => SinServidor<FEXResponse_Cbte_Tipo>("FEXGetPARAM_Cbte_Tipo");
    public Task<FEXResponse_DST_pais> FEXGetPARAM_DST_paisAsync(ClsFEXAuthRequest Auth) => SinServidor<FEXResponse_DST_pais>("FEXGetPARAM_DST_pais");
}
