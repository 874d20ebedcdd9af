/*
 * Turns a page of raw listing rows into CRM opportunity DTOs, filling in type names, user names,
 * result names and per-type labels. Catalogs are read once per call and user names come from a
 * single query limited to the distinct user ids on the page. Both are then kept in dictionaries,
 * so projecting each row needs no further database access. Numeric flag columns become booleans,
 * and any lookup that finds nothing leaves its name null.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;
using System.Runtime.CompilerServices;
using Npgsql;

namespace SabioAPI.Services.CRM
{
    /// <summary>
    /// Servicio de acceso a datos/negocio del modulo CRM Comercial.
    /// </summary>
    public partial class CrmComercialService : ServiceErrorBase, ICrmComercialService
    {

        // ========================================================================
        // Ensamblado compartido del listado: resuelve nombre de tipo, usuario
        // y deshabilitado de cada fila.
        // ========================================================================
        private static async Task<List<CrmOportunidadDTO>> EnsamblarDTOsAsync(List<Fila> filas, SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            // An empty page returns a new empty list before the catalog or user queries run.
            if (filas.Count == 0) return new List<CrmOportunidadDTO>();

            // Catalogos de tipos y responsables (una sola lectura para toda la pagina).
            Catalogos catalogos = await LeerCatalogosAsync(db, ct);

            // Keeps only non-null, positive user ids without repeats, so rows with users 3, 3,
            // null, 0 and 7 give [3, 7]. Rows whose user is zero or negative are never looked up
            // and end with a null UsuarioNombre.
            List<short> idsUsuarios = filas.Where(f => f.Usuario != null && f.Usuario.Value > 0).Select(f => f.Usuario!.Value).Distinct().ToList();
            // Skips the query when no ids remain. Names are trimmed, and a null name becomes an
            // empty string rather than a missing entry.
            Dictionary<short, string> usuarios = idsUsuarios.Count == 0
                ? new Dictionary<short, string>()
                : (await db.Usuarios.AsNoTracking().Where(u => idsUsuarios.Contains(u.Numero))
                    .Select(u => new { u.Numero, u.Nombre }).ToListAsync(ct))
                    .ToDictionary(u => u.Numero, u => (u.Nombre ?? string.Empty).Trim());

            // Indexes type names by number so each row's name lookup avoids scanning the list.
            // ToDictionary throws if two types share a number. The label fields further down
            // search catalogos.Tipos directly instead.
            Dictionary<int, string> tipos = catalogos.Tipos.ToDictionary(t => t.Numero, t => t.Nombre);
            // Captured once so that every row's ActualizacionMinutos is measured against the same
            // instant. An update 90 minutes earlier gives 90.0, and a future date gives a negative
            // value.
            DateTime ahora = DateTime.Now;
            // Each flag is true only when its value is above zero, so null, 0 and negatives all
            // give false. When no type matches, including a null Tipo, the labels fall back to
            // "Problema", "Solución" and "Realizada".
            return filas.Select(f => new CrmOportunidadDTO
            {
                ActualizacionMinutos = ahora.Subtract(f.Actualizar).TotalMinutes,
                AutoRefrescar = f.ActualizarAutoRefrescar.HasValue && f.ActualizarAutoRefrescar.Value > 0,
                TipoCuenta = f.TipoCuenta,
                ClienteProveedor = f.ClienteProveedor,
                CodigoCuenta = f.CodigoCuenta,
                Codigo2 = f.Codigo2,
                Codigo3 = f.Codigo3,
                Codigo4 = f.Codigo4,
                CodigoCuenta2 = f.CodigoCuenta2,
                Nombre = f.Nombre,
                Numero = f.NumeroOport,
                Tipo = f.Tipo,
                TipoNombre = f.Tipo.HasValue && tipos.TryGetValue(f.Tipo.Value, out string? tipoNombre) ? tipoNombre : null,
                Estado = f.Estado,
                Avance = f.Avance,
                FechaVencimiento = f.Vencimiento,
                EnProceso = f.EnProceso.HasValue && f.EnProceso.Value > 0,
                Responsable = f.Responsable,
                ContactoEnCliente = f.ContactoEnCliente,
                Telefono = f.Telefono,
                ProximaAccion = f.ProximaAccion,
                Prioridad = f.Prioridad,
                Asunto = f.Asunto,
                FechaProximaAccion = f.ProximaAccionFecha,
                FechaActualizacion = f.Actualizar,
                Usuario = f.Usuario,
                Deshabilitado = f.Deshab.HasValue && f.Deshab.Value > 0,
                Color = f.Color,
                Seg = f.Seg,
                Numero1 = f.Numero1,
                Tpr = f.Tpr,
                Si = f.Si,
                No = f.No,
                Archivo = f.Archivo,
                UsuarioNombre = f.Usuario.HasValue && usuarios.TryGetValue(f.Usuario.Value, out string? usuarioNombre) ? usuarioNombre : null,
                ProblematicaSolicitud = f.Problema,
                SolucionResultado = f.Solucion,
                TipoAccionRealizada = f.ResultadoNumero,
                TipoAccionRealizadaNombre = f.ResultadoNumero.HasValue && catalogos.Resultados.TryGetValue(f.ResultadoNumero.Value, out string? resultadoNombre) ? resultadoNombre : null,
                FechaRegistro = f.FechaRegistro,
                TieneDetalle = f.TieneDetalle.HasValue && f.TieneDetalle.Value > 0,
                RotuloProblema = catalogos.Tipos.FirstOrDefault(t => t.Numero == f.Tipo)?.RotuloProblema ?? "Problema",
                RotuloSolucion = catalogos.Tipos.FirstOrDefault(t => t.Numero == f.Tipo)?.RotuloSolucion ?? "Solución",
                RotuloResultado = catalogos.Tipos.FirstOrDefault(t => t.Numero == f.Tipo)?.RotuloResultado ?? "Realizada",
                Detalle = f.Detalle
            }).ToList();
        }

    }
}
