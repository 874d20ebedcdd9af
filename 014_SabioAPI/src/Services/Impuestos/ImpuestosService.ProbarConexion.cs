/*
 * Tests one named tax-service connection and saves the result. The service is looked up in the
 * base connection list, a check is chosen by service name, and the entry is stamped with the test
 * time. The entry is then merged into a JSON dictionary parameter keyed by service, so each test
 * replaces only its own entry. Any exception is logged and returned as a failed response.
 */
using System.Text.Json;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Afip;
using QuataTia.DTOs.Impuestos;

namespace SabioAPI.Services.Impuestos
{
    public partial class ImpuestosService : ServiceErrorBase, IImpuestosService
    {
        public async Task<ImpuestosConexionRespuestaDTO> ProbarConexionAsync(string servicio, CancellationToken ct)
        {
            var respuesta = new ImpuestosConexionRespuestaDTO();
            try
            {
                await using var db = dbFactory.CreateDbContext(Alias);
                // Unknown service names return early and leave the stored results untouched.
                var conexion = ConexionesBase().FirstOrDefault(x => x.Servicio == servicio);
                if (conexion == null)
                    return Mal(respuesta, "No se conoce ese servicio.");
                // Takes the first company row's CUIT, which is null when no company exists.
                var cuit = await db.Empresas.AsNoTracking().Select(e => e.Cuit).FirstOrDefaultAsync(ct);

                // This case must come before the general constancia branch, or testing
                // environments would fall through to ConsultarPersonaAsync.
                if (servicio == "constancia" && AfipAmbienteHelper.EsTesting(db))
                {
                    conexion.Estado = "SinProbar";
                    conexion.Mensaje = SinConstanciaEnPrueba;
                }
                else if (servicio == "arba-padron")
                {
                    var arba = await LeerArbaAsync(db, ct);
                    if (string.IsNullOrWhiteSpace(arba?.Cit))
                    {
                        conexion.Estado = "SinClave";
                        conexion.Mensaje = "Falta cargar la CIT de ARBA.";
                    }
                    else
                    {
                        var (alicuotas, error) = await fiscales.ArbaAlicuotasAsync(arba.Cit, Solo(cuit), Solo(cuit), DateTime.Today, AfipAmbienteHelper.EsTesting(db), ct);
                        // A result counts as Ok if there is no error or if any rates came back
                        // despite one. For example, an error with two rates still gives Ok, while
                        // the message keeps the error text.
                        conexion.Estado = error == null || alicuotas.Count > 0 ? "Ok" : "Falla";
                        conexion.Mensaje = error ?? "Respondió.";
                    }
                }
                else if (servicio == "constancia")
                {
                    var cuenta = await constancia.ConsultarPersonaAsync(cuit ?? string.Empty, ct);
                    conexion.Estado = cuenta.Success ? "Ok" : "Falla";
                    // On failure, the message is the error detail, then Mensaje, then fixed text.
                    conexion.Mensaje = !cuenta.Success ? cuenta.Error?.Detail ?? cuenta.Mensaje ?? "ARCA no respondió." : $"Respondió: {cuenta.RazonSocial}.";
                }
                else
                {
                    var probada = await fiscales.ProbarAsync(db, Alias, servicio, ct);
                    conexion.Estado = probada.Estado;
                    conexion.Mensaje = probada.Mensaje;
                }
                conexion.ProbadoEl = DateTime.Now;

                // A missing parameter starts an empty dictionary.
                var probadas = await LeerParametroAsync<Dictionary<string, ImpuestosConexionDTO>>(db, ParamConexiones, ct) ?? new Dictionary<string, ImpuestosConexionDTO>();
                probadas[servicio] = conexion;
                await GuardarParametroAsync(db, ParamConexiones, "Impuestos: última prueba de conexiones", JsonSerializer.Serialize(probadas, Json), ct);

                respuesta.Conexion = conexion;
                return respuesta;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ImpuestosService.ProbarConexionAsync");
                return Mal(respuesta, "No se pudo probar la conexión.");
            }
        }
    }
}
