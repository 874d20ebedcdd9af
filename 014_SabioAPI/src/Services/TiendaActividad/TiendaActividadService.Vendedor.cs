using Microsoft.EntityFrameworkCore;
using SabioAPI.Services;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;


namespace SabioAPI.Services.TiendaActividad;

/// <summary>
/// Tienda Actividad. Centro de monitoreo: todo lo que pasa en la tienda web,
/// con un marco de tiempo y un alcance.
///
/// Cada lectura toma las sesiones del periodo y, sobre ESAS sesiones, cruza
/// los eventos (pedidos, productos agregados, clientes) por NÚMERO DE SESIÓN.
/// </summary>
public sealed partial class TiendaActividadService : ServiceErrorBase, ITiendaActividadService
{
    #region Detalle de vendedor (vendedores y usuarios: lo que hicieron)

    /// <summary>
    /// Detail for one salesperson over the period: their activity row, the accounts they worked or
    /// ordered for ranked by amount, and their latest 30 sessions as salesperson.
    /// </summary>
    public async Task<TiendaVendedorDetalleDTO> VendedorAsync(short vendedor, DateTime? desde, DateTime? hasta, CancellationToken ct = default)
    {
        return await ConBaseAsync(async (SabioDbContext.SabioDbContext db, string _) =>
        {
            Periodo p = Rango(desde, hasta);
            System.Collections.Generic.List<B2b_SesionesModel> visitas = await VisitasDelPeriodoAsync(db, p, ct);
            // El periodo COMPLETO: para encontrar su actividad, su ficha y a
            // sus clientes.
            System.Collections.Generic.List<Ev> eventos = await EventosDelPeriodoAsync(db, p, ["PEDIDO", "AGREGA", "CLIENTE"], ct);
            // La lista de arriba sale de aquí, así que quien aparece en ella SIEMPRE
            // abre su detalle.
            System.Collections.Generic.List<TiendaVendedorFilaDTO> lista = await VendedoresDeAsync(db, visitas, eventos, ct);
            // A salesperson with no activity in the period is not in the list, so the catalogue
            // lookup below still lets their detail open with an empty row.
            TiendaVendedorFilaDTO? fila = lista.FirstOrDefault(v => v.Vendedor == vendedor);
            if (fila is null)
            {
                // Sin actividad en el periodo: se busca su nombre en el catálogo
                // de vendedores.
                System.Collections.Generic.Dictionary<short, string> rotulo = await TiendaActividadTextos.VendedoresAsync(db, new short?[] { vendedor }, ct);
                string? nombre = rotulo.GetValueOrDefault(vendedor);
                // Only an id missing from the catalogue too is reported as not found.
                if (nombre is null)
                    return new TiendaVendedorDetalleDTO { Error = CreateNotFoundError("No existe ese vendedor.") };
                fila = new TiendaVendedorFilaDTO { Vendedor = vendedor, Nombre = nombre };
            }
            // Las cuentas salen de los eventos de SUS sesiones (quién capturó)
            // y de las sesiones de clientes que lo tienen como vendedor.
            int usuario = vendedor;   // como int, para compararlo con Usuari
            // Sessions where this salesperson logged in themselves (Tipusu 2); events from these
            // give the accounts they captured orders for.
            System.Collections.Generic.HashSet<int> suyas = [.. visitas
                .Where(v => v.Tipusu == 2 && v.Usuari == usuario)
                .Select(v => v.Numero)];
            System.Collections.Generic.HashSet<int> pedidas = [.. eventos
                .Where(e => e.Sesion is int s && suyas.Contains(s)
                    && e.Cuenta is not null)
                .Select(e => e.Cuenta!.Value)];
            // Adds accounts whose own customer sessions (Tipusu 1) name this salesperson, so an
            // account counts whether the salesperson or the customer acted.
            System.Collections.Generic.HashSet<int> ids = [.. pedidas
                .Concat(visitas
                    .Where(v => v.Tipusu == 1 && v.Vended == vendedor && v.Ctacte is not null)
                    .Select(v => v.Ctacte!.Value))
                .Distinct()];
            System.Collections.Generic.List<B2b_SesionesModel> visitasCuentas = visitas.Where(v => v.Ctacte is int c && ids.Contains(c)).ToList();
            // Sessions of the previous period, filtered to the same accounts, are passed as the
            // comparison profile.
            System.Collections.Generic.List<B2b_SesionesModel> perfil = await TiendaActividadService.VisitasDelPeriodoAsync(db, p.Anterior, ct);
            // Ties on amount go to the most recent visit first.
            System.Collections.Generic.List<TiendaClienteFilaDTO> cuentas = [.. (
                await TiendaActividadService.ClientesDeAsync(db, p, visitasCuentas, perfil.Where(v => v.Ctacte is int c && ids.Contains(c)).ToList(), eventos.Where(e => e.Cuenta is int c && ids.Contains(c)).ToList(), ct))
                .OrderByDescending(c => c.Importe).ThenByDescending(c => c.UltimaVisita)];
            // Sus últimas 30 sesiones como vendedor.
            System.Collections.Generic.List<B2b_SesionesModel> recientes = await db.B2b_Sesiones.AsNoTracking()
                .Where(s => s.Tipusu == 2 && s.Usuari == usuario).OrderByDescending(s => s.Numero).Take(30).ToListAsync(ct);
            return new TiendaVendedorDetalleDTO
            {
                Vendedor = fila,
                Cuentas = cuentas,
                Visitas = await TiendaActividadTextos.VisitasAsync(db, recientes, ct: ct)
            };
        }, "el detalle del vendedor");
    }

    #endregion Detalle de vendedor (vendedores y usuarios: lo que hicieron)
}
