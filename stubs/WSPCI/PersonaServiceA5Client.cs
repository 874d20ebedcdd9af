// Stand-in for the WSPCI client (AFIP/ARCA taxpayer-register SOAP web service, padrón A5, an outside server that cannot be reached here): only the members the code calls; every call fails as an unreachable server would, so no taxpayer data is ever returned.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace WSPCI;

/// <summary>Cliente del padrón A5 (ws_sr_constancia_inscripcion). El servidor no está al alcance: cada pedido falla al conectar.</summary>
public partial class PersonaServiceA5Client
{
    public enum EndpointConfiguration { PersonaServiceA5Port }

    private readonly string _direccion;

    public PersonaServiceA5Client(EndpointConfiguration endpointConfiguration, string remoteAddress)
    {
        _direccion = remoteAddress;
    }

    public Task<getPersona_v2Response> getPersona_v2Async(string token, string sign, long cuitRepresentada, long idPersona) =>
        Task.FromException<getPersona_v2Response>(new HttpRequestException($"WSPCI getPersona_v2: no se pudo conectar con {_direccion} (servidor de AFIP/ARCA no disponible)."));

    public void Close() { }
    public void Abort() { }
}
