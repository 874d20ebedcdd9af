// Otro diseño (fuera del build; ver su línea en SabioAPI.csproj): OpcionesAsync y GuardarAjustesAsync tal como
// estaban en MercadoLibrePublicacionesService.cs, escritos sobre tablas y miembros que ningún archivo tiene
// (PartesContables, CfFormulasc, Bascontas, MercadoLibreVinculos/MercadoLibreCuentas, MercadoLibreReglasDTO.Regla,
// MercadoLibreMapa.AlPublicarAsync). La clase compilada usa las piezas .GuardarAjustes (GuardarAjustesAsync) y .Catalogos (ObtenerCatalogosAsync).
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.MercadoLibre;
using SabioDbContext;
namespace SabioAPI.Services.MercadoLibre
{
    public sealed partial class MercadoLibrePublicacionesService
    {
        /// <summary>
        /// Las opciones que se eligen en Configuración: respuestas rápidas,
        /// perfil, depósitos, partes contables, etiquetas, formas de cobro,
        /// vendedores y bases contables.
        /// </summary>
        private static async Task OpcionesAsync(
            SabioDbContext.SabioDbContext db, MercadoLibreAjustesDTO dto, CancellationToken ct)
        {
            dto.RespuestasRapidas = await MercadoLibreVinculos.RespuestasRapidasAsync(db, ct);
            dto.Perfil = await MercadoLibreVinculos.PerfilCargadoAsync(db, ct);
            dto.Depositos = await db.Depositos.OrderBy(d => d.Nombre).Select(d => d.Nombre).ToListAsync(ct);
            dto.PartesContables = await db.PartesContables.OrderBy(p => p.Nombre).Select(p => p.Nombre).ToListAsync(ct);
            dto.Etiquetas = await MercadoLibreVinculos.EtiquetasAsync(db, ct);

            // The marketplace's own gateway is left out, and only payment methods whose Nocaja
            // value is "N" or "S" are offered. Dollar methods show "en dólares" in place of their
            // code.
            dto.FormasCobro = await db.CfFormulasc
                .Where(f => f.Pasarela != "mercadolibre" && (f.Nocaja == "N" || f.Nocaja == "S"))
                .OrderBy(f => f.Detalle)
                .Select(f => f.Detalle + " (" + (f.Moneda == "USD" ? "en dólares" : f.Codigo) + ")")
                .ToListAsync(ct);

            dto.Vendedores = await db.Vendedores
                .Where(v => v.Baja == null)
                .OrderBy(v => v.Nombre)
                .Select(v => v.Nombre)
                .ToListAsync(ct);

            dto.BasesContables = await db.Bascontas
                .Where(b => b.Inactiva == null || b.Inactiva != "S")
                .OrderBy(b => b.Detalle)
                .Select(b => b.Detalle)
                .ToListAsync(ct);
        }

        /// <summary>
        /// Las reglas se validan antes de guardar.
        /// </summary>
        public async Task<MercadoLibreAjustesDTO> GuardarAjustesAsync(MercadoLibreReglasDTO? reglas, CancellationToken ct = default)
        {
            var dto = new MercadoLibreAjustesDTO();
            var alias = Alias();
            if (alias is null)
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));

            // The incoming rules are serialized and read back through the same parser used for
            // stored rules. The checks and the save then see the same normalized shape that is
            // later read from storage.
            var r = MercadoLibreVinculos.Reglas(JsonSerializer.Serialize(reglas));
            if (Problema(r) is { } problema)
                return Fallar(dto, CreateParameterError(problema));

            var anterior = await conexiones.LeerReglasAsync(alias, ct);
            var trab = MercadoLibreVinculos.Reglas(anterior);

            // Cambiar la regla del vínculo (por código del ERP o por valor
            // único) cambia el significado de los vínculos ya guardados.
            string? enUso = null;
            // Any value other than "Valor", including null, counts as "Clave". Two unknown values
            // therefore never count as a change of rule.
            var reglaNueva = r.Regla == "Valor" ? "Valor" : "Clave";
            var reglaVieja = trab.Regla == "Valor" ? "Valor" : "Clave";
            if (reglaNueva != reglaVieja)
            {
                using var db = dbFactory.CreateDbContext(alias);
                // This lists the keys of links created under the old rule. Distinct and Take(25)
                // keep the warning message short when hundreds of links exist.
                var usados = (from v in db.MercadoLibreVinculos
                              join c in db.MercadoLibreCuentas on v.MercadoLibreCuentaId equals c.MercadoLibreCuentaId
                              where c.Alias == alias || c.Alias.ToUpper() == alias.ToUpper()
                              select reglaVieja == "Valor"
                                  ? (v.Fuente == "valor" ? v.Clave : null)
                                  : (v.Fuente == "erp" ? v.Clave : null)).Distinct().Take(25).ToList();
                if (usados.Count > 0)
                    enUso = $"Hay publicaciones vinculadas por esta regla: {string.Join(", ", usados)}. "
                        + "Cambiarla las deja sin vínculo; confirmá el cambio para seguir.";
            }

            await conexiones.GuardarReglasAsync(alias, JsonSerializer.Serialize(r), ct);

            await mapa.AlPublicarAsync(alias, 0, "ERP", "REGLAS_PUBLICACION", $"Guardar: regla {r.Regla ?? "C&oacute;digo"}", null, anterior, System.Text.Json.JsonSerializer.Serialize(r), null, null, ct);

            if (enUso is not null)
                return Fallar(dto, CreateParameterError(enUso));

            dto.Reglas = r;
            return dto;
        }
    }
}
