/*
 * Turns implementation rows into list DTOs with the extra data the list shows: the steps taken,
 * the linked account's name and CUIT, the implementer's name and the playground demo. Each related
 * table is read once for the whole batch and then matched to rows in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground;
using QuataTia.DTOs.Implementaciones;
using QuataTia.DTOs.Playground;
using QuataTia.Implementaciones;
using SabioDbContext;

namespace SabioAPI.Services.Implementaciones
{
    public sealed partial class ImplementacionesService : ServiceErrorBase, IImplementacionesService
    {
        private static async Task<List<ImplementacionDTO>> ConListaEstadosAsync(Dictionary<string, PlaygroundDemoDTO> demos, List<SabioDbContext.ImplementacionesModel> filas, SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            // With no rows it returns at once, so none of the batch queries runs.
            if (filas.Count == 0) return new List<ImplementacionDTO>();
            List<int> numeros = filas.Select(f => f.Numero).ToList();
            // One query brings the steps of every listed implementation. The lookup yields an
            // empty sequence for a number with no steps, so indexing it below needs no check.
            List<Impl_PasosModel> pasosDeTodas = await db.Impl_Pasos.AsNoTracking().Where(p => numeros.Contains(p.Implem)).ToListAsync(ct);
            ILookup<int, Impl_PasosModel> pasos = pasosDeTodas.ToLookup(p => p.Implem);
            // Only positive account numbers are looked up, and the query is skipped when there are
            // none. Names are trimmed and the CUIT goes through CuitONulo.
            List<int> cuentas = filas.Where(f => f.Cuenta.HasValue && f.Cuenta.GetValueOrDefault() > 0).Select(f => f.Cuenta.Value).Distinct().ToList();
            Dictionary<int, (string Nombre, string Cuit)> nombresCuenta = cuentas.Count == 0 ? new Dictionary<int, (string, string)>() : (await db.Cuentas.AsNoTracking().Where(c => cuentas.Contains(c.Numint))
                .Select(c => new { c.Numint, c.Nombre, c.Cuit }).ToListAsync(ct)).ToDictionary(c => c.Numint, c => ((c.Nombre ?? string.Empty).Trim(), CuitONulo(c.Cuit)));
            // Implementer user numbers are gathered the same way, only positive ones and without
            // repeats.
            List<short> usuarios = filas.Where(f => f.Implementador.HasValue && f.Implementador.GetValueOrDefault() > 0).Select(f => f.Implementador.Value).Distinct().ToList();
            Dictionary<short, string> nombresUsuario = usuarios.Count == 0 ? new Dictionary<short, string>() : (await db.Usuarios.AsNoTracking().Where(u => usuarios.Contains(u.Numero))
                .Select(u => new { u.Numero, u.Nombre }).ToListAsync(ct)).ToDictionary(u => u.Numero, u => (u.Nombre ?? string.Empty).Trim());
            // Read once, so every row's Dias is measured from the same instant.
            DateTime ahora = DateTime.Now;
            // Inicio is the earliest step date, or Falta when there are no steps; steps 3 and 10
            // days old give 10 days ago. UltimaAccion takes the latest step, with the higher
            // Numint winning a tie on date. When no start date exists, Dias gets a zero span. An
            // empty implementer name becomes null, and the demo is matched by Numero as text.
            return filas.Select(f => new ImplementacionDTO
            {
                Numero = f.Numero, Cliente = (f.Cliente ?? string.Empty).Trim(), FechaAlta = f.Falta,
                Cuenta = f.Cuenta, CuentaNombre = f.Cuenta.HasValue && nombresCuenta.TryGetValue(f.Cuenta.Value, out var cuenta) ? cuenta.Nombre : null, CuentaCuit = f.Cuenta.HasValue && nombresCuenta.TryGetValue(f.Cuenta.Value, out var cuenta2) ? cuenta2.Cuit : null,
                Estado = ImplementacionEstados.Normalizar(f.Estado), EtapaCodigo = f.EtapaCodigo ?? string.Empty, EtapaNombre = f.EtapaNombre,
                Establecimiento = ImplementacionEstablecimiento.Etiqueta(f.Establec, f.Base),
                Producto = f.Producto, Cantidad = f.Cantidad,
                Implementador = f.Implementador, ImplementadorNombre = f.Implementador.HasValue && nombresUsuario.TryGetValue(f.Implementador.Value, out string u) && u.Length > 0 ? u : null,
                Arranque = ImplementacionEtapas.Arranque(f.Arranque), OrigenDatos = (f.OrigenDatos ?? string.Empty).Trim(), Encargado = f.Encargado,
                Inicio = pasos[f.Numero].Select(p => p.Fecha).DefaultIfEmpty(f.Falta).Min(),
                UltimaAccion = (pasos[f.Numero].OrderByDescending(p => p.Fecha).ThenByDescending(p => p.Numint).FirstOrDefault()?.Accion ?? string.Empty).Trim(),
                Dias = PlaygroundCrono.Completos(ahora - (pasos[f.Numero].Select(p => p.Fecha).DefaultIfEmpty(f.Falta).Min() ?? ahora)),
                Demo = demos.TryGetValue(f.Numero.ToString(), out PlaygroundDemoDTO dm) ? dm : null
            }).ToList();
        }
    }
}
