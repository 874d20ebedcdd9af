using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes
{
    // Backend de la pantalla "Consultar comprobantes". Reutiliza las mismas queries que el módulo
    // Fastreport (ComprobantesFastReportService / ComprobantesFastReportFirmaDigitalService).
    public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
    {
        private static async Task<string> ObtenerCuitTransportistaAsync(SabioDbContext.SabioDbContext db, int ctacte, string? cuitCab)
        {
            // The carrier is taken from the first delivery address of the account whose transport
            // has a non-empty CUIT; when several qualify, which one comes first is not fixed.
            string? cuitTransporte = await (
                from d in db.Domicilios.AsNoTracking()
                join t in db.Transportes.AsNoTracking() on d.Transp equals t.Cuenta
                where d.Cuenta == ctacte
                      && t.Cuit != null
                      && t.Cuit != ""
                select t.Cuit
            ).FirstOrDefaultAsync();

            if (!string.IsNullOrWhiteSpace(cuitTransporte))
            {
                return cuitTransporte.Trim();
            }

            // The header CUIT is the fallback, and "0" is returned when neither source has a
            // value, so the result is never null.
            return string.IsNullOrWhiteSpace(cuitCab) ? "0" : cuitCab.Trim();
        }

        private async Task<FilaContexto?> ObtenerContextoFilaAsync(string @alias, int asient, string? tabla)
        {
            await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

            // The table hint is normalized to uppercase without padding before it goes to the
            // tie-break, so its case and spacing do not matter.
            string? tablaNorm = tabla?.Trim().ToUpperInvariant();

            // Mismo problema que en los otros endpoints: item.Asient no es unico entre orígenes (FACTURA,
            // FAC_/NCR_/PRE_/MTF_DESPA, VENTAS, nota directa, despachos, MOVIMI/DESPACHA y liquidaciones comparten
            // el espacio de números), y el número es lo único que viaja en la fila de la planilla. Se
            // resuelve: con un solo origen se usa ese; si hay varios, se desempatan por el tipo de
            // comprobante del número (campo c.Tipo del mismo origen, numeración pareja con Asient) y, si
            // el asiento existe en más de un origen aún con el mismo tipo, falla explícito en vez de
            // adivinar.
            string tablaEncontrada;
            string compro;
            short tipoCpbte;

            List<(string tabla, string compro)> candidatos =
                await CargarLineasComprobanteContableAsync(db, asient);
            // An empty list means the number is in no origin; this returns null, which is distinct
            // from the ambiguous case below.
            if (candidatos.Count == 0)
            {
                return null;
            }

            (string tabla, string compro)? desempatado = candidatos.Count == 1
                ? candidatos[0]
                : await DesempatarPorComproAsync(db, asient, tablaNorm, candidatos);

            // A null here means several origins still match after the type tie-break; the row gets
            // only a message and no table, so the caller must check Mensaje first.
            if (desempatado is null)
            {
                string encontrados = string.Join(", ", candidatos.Select(c => $"{c.tabla} ({c.compro.Trim()})"));
                return new FilaContexto(null, null, 0,
                    Error: $"El número interno {asient} existe en más de un origen ({encontrados}) y el tipo "
                              + "de comprobante no alcanza para saber a cuál se refiere esta fila. Operalo desde la pantalla del comprobante.");
            }

            tablaEncontrada = desempatado.Value.tabla;
            compro = desempatado.Value.compro;
            // The tie-break yields only the table and compro, so the type is read here from
            // Comprobantes by code; an unknown code gives 0.
            tipoCpbte = await db.Comprobantes.AsNoTracking()
                .Where(c => c.Codigo == compro)
                .Select(c => (short?)c.Tipo)
                .FirstOrDefaultAsync() ?? (short)0;

            // The rows for the asient are loaded first and then matched on compro in memory,
            // because the same number can belong to several origins in V_Comprobantes_Base.
            V_Comprobantes_BaseModel? cab = (await db.V_Comprobantes_Base.AsNoTracking()
                .Where(x => x.Asient == asient)
                .ToListAsync())
                .FirstOrDefault(x => x.Compro == compro);

            return new FilaContexto(compro, tablaEncontrada, tipoCpbte, cab?.Nrocom, cab?.Observ, cab?.Ctacte);
        }

        /// <summary>
        /// Desempata los orígenes que comparten el número: primero por la tabla pedida; si no, se
        /// queda con los orígenes cuya tabla es la que el tipo del comprobante declara
        /// (COMPROBANTES.TABLA). Devuelve null cuando sigue habiendo más de uno (o ninguno).
        /// </summary>
        private static async Task<(string tabla, string compro)?> DesempatarPorComproAsync(
            SabioDbContext.SabioDbContext db,
            int asient,
            string? tablaNorm,
            List<(string tabla, string compro)> candidatos)
        {
            if (!string.IsNullOrEmpty(tablaNorm))
            {
                var pedidos = candidatos.Where(c => TablasIguales(c.tabla, tablaNorm)).ToList();
                if (pedidos.Count == 1)
                {
                    return pedidos[0];
                }
            }

            var codigos = candidatos.Select(c => c.compro.Trim()).Distinct().ToList();
            var tablasPorCodigo = (await db.Comprobantes.AsNoTracking()
                    .Where(c => codigos.Contains(c.Codigo))
                    .Select(c => new { c.Codigo, c.Tabla })
                    .ToListAsync())
                .GroupBy(c => c.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Tabla, StringComparer.OrdinalIgnoreCase);

            var delTipo = candidatos
                .Where(c => tablasPorCodigo.TryGetValue(c.compro.Trim(), out var t) && TablasIguales(t, c.tabla))
                .ToList();
            return delTipo.Count == 1 ? delTipo[0] : null;
        }
    }
}
