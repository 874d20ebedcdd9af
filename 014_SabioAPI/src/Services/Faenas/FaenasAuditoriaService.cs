/*
 * Builds the audit view of a faena by loading its header, its invoices with their detail lines and
 * supplier names, and a per-concept comparison of invoiced amounts against the totals the costing
 * service computes. It also saves and deletes invoices together with their detail lines. Each
 * public method first resolves the company alias from the request and opens a database context for
 * that alias. Failures come back inside the response object rather than as exceptions. Invoice
 * totals and detail concepts written by GuardarFacturaAsync are what the reconciliation later
 * sums.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Costeo;

namespace SabioAPI.Services.Faenas;

public class FaenasAuditoriaService : FaenasServiceBase, IFaenasAuditoriaService
{
    /// <summary>
    /// Tolerance in percentage points: a reconciliation line is flagged when its absolute
    /// DiferenciaPorcentaje exceeds 1. The same value is echoed to the client as
    /// ToleranciaPorcentaje.
    /// </summary>
    private const decimal Tolerancia = 1m;

    private ISabioDbContextFactory _contextFactory;
    private IPkSequenceService _pkSequenceService;
    private readonly IFaenasCosteoService _costeoService;

    public FaenasAuditoriaService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        IPkSequenceService pkSequenceService,
        IFaenasCosteoService costeoService)
        : base(httpContextAccessor)
    {
        _contextFactory = sabioDbContextFactory;
        _pkSequenceService = pkSequenceService;
        _costeoService = costeoService;
    }

    public async Task<FaenaAuditoriaResponseDTO> ObtenerAsync(int faena)
    {
        FaenaAuditoriaResponseDTO response = new FaenaAuditoriaResponseDTO
        {
            ToleranciaPorcentaje = Tolerancia,
        };

        // Without an alias no database can be chosen, so the method returns before opening any
        // context.
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _contextFactory.CreateDbContext(alias);

            // Read-only query, so entities are not tracked; nothing here is saved back.
            SabioDbContext.Fae_FaenasModel? faenaEncontrada = await db.Fae_Faenas
                .AsNoTracking()
                .FirstOrDefaultAsync(f => f.Numero == faena);

            if (faenaEncontrada is null)
            {
                return FallarNotFound(response, "No se encontró la faena.");
            }

            // A null Kgcanal is reported as 0 instead of null.
            response.Faena = new FaenaCabeceraDTO
            {
                Numero = faenaEncontrada.Numero,
                NumeroFaena = faenaEncontrada.Nrofae,
                Fecha = faenaEncontrada.Fecha,
                Cabezas = faenaEncontrada.Cabeza,
                KgCanal = faenaEncontrada.Kgcanal ?? 0m,
                Estado = faenaEncontrada.Estado,
                NombreEstado = FaenasEtiquetas.EstadoFaena(faenaEncontrada.Estado),
            };

            // Ordering by type and then date fixes the order in which invoices appear in the
            // response.
            List<SabioDbContext.Fae_FacturasModel> facturas = await db.Fae_Facturas
                .AsNoTracking()
                .Where(f => f.Faena == faena)
                .OrderBy(f => f.Tipfac)
                .ThenBy(f => f.Fecha)
                .ToListAsync();

            List<int> numeros = facturas.Select(f => f.Numero).ToList();

            // Detail lines for every invoice of the faena are fetched in one query and grouped in
            // memory below; with no invoices the list is empty and nothing matches.
            List<SabioDbContext.Fae_Fact_DetModel> subItems = await db.Fae_Fact_Det
                .AsNoTracking()
                .Where(d => numeros.Contains(d.Factur))
                .ToListAsync();

            // Null or non-positive suppliers are dropped and duplicates removed, so the name
            // lookup only asks for real supplier accounts.
            List<int> proveedores = facturas
                .Select(f => f.Provee ?? 0)
                .Where(p => p > 0)
                .Distinct()
                .ToList();

            // Duplicate Numint values among the matched accounts would make the dictionary build
            // throw, which the catch below turns into a failure response.
            Dictionary<int, string> nombres = await db.Cuentas
                .AsNoTracking()
                .Where(c => proveedores.Contains(c.Numint))
                .ToDictionaryAsync(c => c.Numint, c => c.Nombre ?? string.Empty);

            // A supplier with no matching account gets an empty name rather than failing.
            response.Facturas = facturas.Select(f => new FacturaFaenaDTO
            {
                Numero = f.Numero,
                Proveedor = f.Provee ?? 0,
                ProveedorNombre = nombres.GetValueOrDefault(f.Provee ?? 0, string.Empty),
                Tipo = f.Tipfac,
                NumeroFactura = f.Nrofac ?? string.Empty,
                Fecha = f.Fecha,
                ImporteTotal = f.Imptot ?? 0m,
                Estado = f.Estado,
                Obsolmedornes = f.Observ ?? string.Empty,
                Archivo = f.Archiv ?? string.Empty,
                SubItems = subItems
                    .Where(d => d.Factur == f.Numero)
                    .Select(d => new FacturaSubItemDTO
                    {
                        Numero = d.Numero,
                        Concepto = d.Concep,
                        Descripcion = d.Descri ?? string.Empty,
                        Importe = d.Importe ?? 0m,
                    })
                    .ToList(),
            }).ToList();

            // Reuses the already loaded invoices and detail lines, so reconciliation sums exactly
            // what is returned in Facturas.
            await ArmarConciliacionAsync(db, response, faena, facturas, subItems);

            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasAuditoriaService.ObtenerAsync");
            // The exception is logged first and then reported through the response.
            return FallarPorExcepcion(response, ex, "No se pudo obtener la auditoría de la faena.");
        }
    }

    /// <summary>
    /// Upsert: a positive Numero edits that invoice, otherwise a new one is created for
    /// request.Faena. The detail lines are always replaced by the ones sent.
    /// </summary>
    public async Task<FaenaAccionResponseDTO> GuardarFacturaAsync(FacturaGuardarRequestDTO request)
    {
        FaenaAccionResponseDTO response = new FaenaAccionResponseDTO();

        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        // Validation runs before any database work, so rejected requests cost no query.
        if (string.IsNullOrWhiteSpace(request.NumeroFactura))
        {
            return FallarParametro(response, "Indicá el número de comprobante.");
        }

        if (request.ImporteTotal < 0 || request.SubItems.Any(s => s.Importe < 0))
        {
            return FallarParametro(response, "Los importes no pueden ser negativos.");
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _contextFactory.CreateDbContext(alias);

            // The faena must exist even when editing an invoice.
            bool faenaExiste = await db.Fae_Faenas.AnyAsync(f => f.Numero == request.Faena);
            if (!faenaExiste)
            {
                return FallarNotFound(response, "No se encontró la faena.");
            }

            SabioDbContext.Fae_FacturasModel factura;

            if (request.Numero > 0)
            {
                SabioDbContext.Fae_FacturasModel? existente = await db.Fae_Facturas
                    .FirstOrDefaultAsync(f => f.Numero == request.Numero);
                if (existente is null)
                {
                    return FallarNotFound(response, "No se encontró la factura.");
                }

                factura = existente;
            }
            else
            {
                // The number comes from the sequence service, and Usucar/Feccar are set only on
                // creation, so edits keep the original loader and load time.
                factura = new SabioDbContext.Fae_FacturasModel
                {
                    Numero = await _pkSequenceService.GetNextAsync<SabioDbContext.Fae_FacturasModel>(db),
                    Faena = request.Faena,
                    Usucar = GetUsuario(),
                    Feccar = DateTime.Now,
                };
                db.Fae_Facturas.Add(factura);
            }

            factura.Provee = request.Proveedor;
            factura.Tipfac = request.Tipo;
            factura.Nrofac = request.NumeroFactura.Trim();
            factura.Fecha = request.Fecha;
            factura.Estado = request.Estado;
            factura.Observ = request.Obsolmedornes;
            factura.Archiv = request.Archivo;
            // With detail lines present, the sent ImporteTotal is ignored and the total is their
            // sum rounded to 4 decimals using the default to-even rounding. For example, 100.12345
            // + 50 = 150.12345 becomes 150.1234. With no lines, ImporteTotal is stored as sent.
            factura.Imptot = request.SubItems.Count > 0
                ? decimal.Round(request.SubItems.Sum(s => s.Importe), 4)
                : request.ImporteTotal;
            // The header is committed on its own. If the detail save below fails, the header
            // changes remain stored.
            await db.SaveChangesAsync();

            // Detail lines are replaced wholesale: all current rows are deleted and the request's
            // rows inserted, so an empty SubItems list clears the invoice's details.
            List<SabioDbContext.Fae_Fact_DetModel> existentes = await db.Fae_Fact_Det
                .Where(d => d.Factur == factura.Numero)
                .ToListAsync();
            db.Fae_Fact_Det.RemoveRange(existentes);

            foreach (FacturaSubItemDTO item in request.SubItems)
            {
                db.Fae_Fact_Det.Add(new SabioDbContext.Fae_Fact_DetModel
                {
                    Numero = await _pkSequenceService.GetNextAsync<SabioDbContext.Fae_Fact_DetModel>(db),
                    Factur = factura.Numero,
                    Concep = item.Concepto,
                    Descri = item.Descripcion,
                    Importe = item.Importe,
                });
            }

            // Deletions and insertions of detail lines are applied in this single save.
            await db.SaveChangesAsync();

            response.Numero = factura.Numero;
            // The message follows the request: a positive Numero means it was an edit.
            response.Mensaje = request.Numero > 0 ? "Factura actualizada." : "Factura registrada.";
            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasAuditoriaService.GuardarFacturaAsync");
            return FallarPorExcepcion(response, ex, "No se pudo guardar la factura.");
        }
    }

    /// <summary>
    /// Removes an invoice and its detail lines together in one save, so neither is deleted without
    /// the other.
    /// </summary>
    public async Task<FaenaAccionResponseDTO> EliminarFacturaAsync(int factura)
    {
        FaenaAccionResponseDTO response = new FaenaAccionResponseDTO();

        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _contextFactory.CreateDbContext(alias);

            SabioDbContext.Fae_FacturasModel? existente = await db.Fae_Facturas
                .FirstOrDefaultAsync(f => f.Numero == factura);
            if (existente is null)
            {
                return FallarNotFound(response, "No se encontró la factura.");
            }

            // Detail rows are loaded and removed explicitly before the header.
            List<SabioDbContext.Fae_Fact_DetModel> subItems = await db.Fae_Fact_Det
                .Where(d => d.Factur == factura)
                .ToListAsync();
            db.Fae_Fact_Det.RemoveRange(subItems);
            db.Fae_Facturas.Remove(existente);

            await db.SaveChangesAsync();

            response.Numero = factura;
            response.Mensaje = "Factura eliminada.";
            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasAuditoriaService.EliminarFacturaAsync");
            return FallarPorExcepcion(response, ex, "No se pudo eliminar la factura.");
        }
    }

    /// <summary>
    /// Fills Conciliacion with six fixed concept lines and the two grand totals.
    /// </summary>
    private async Task ArmarConciliacionAsync(
        SabioDbContext.SabioDbContext db,
        FaenaAuditoriaResponseDTO response,
        int faena,
        List<SabioDbContext.Fae_FacturasModel> facturas,
        List<SabioDbContext.Fae_Fact_DetModel> subItems)
    {
        // If costing yields nothing, the reconciliation and its totals are left unset and the rest
        // of the response is still returned.
        var calculado = await _costeoService.CalcularAsync(db, faena);
        if (calculado is null)
        {
            return;
        }

        // Sums whole-invoice totals (Imptot) for one invoice type across the faena.
        decimal Facturado(string tipo) => facturas
            .Where(f => f.Tipfac == tipo)
            .Sum(f => f.Imptot ?? 0m);

        // Sums detail-line amounts for one concept code across all invoices of the faena, whatever
        // their invoice type.
        decimal FacturadoDetalle(string concepto) => subItems
            .Where(d => d.Concep == concepto)
            .Sum(d => d.Importe ?? 0m);

        // Hacienda and Flete primario are matched against invoice types H and P, while the other
        // four concepts are matched against detail concept codes C, M, B and J. Both sides are
        // rounded to 2 decimals.
        var lineas = new List<ConciliacionLineaDTO>
        {
            new ConciliacionLineaDTO
            {
                Concepto = "Hacienda",
                Calculado = decimal.Round(calculado.TotalCanal, 2),
                Facturado = decimal.Round(Facturado("H"), 2),
            },
            new ConciliacionLineaDTO
            {
                Concepto = "Flete primario",
                Calculado = decimal.Round(calculado.TotalFletePrimario, 2),
                Facturado = decimal.Round(Facturado("P"), 2),
            },
            new ConciliacionLineaDTO
            {
                Concepto = "Cuarteo",
                Calculado = decimal.Round(calculado.TotalCuarteo, 2),
                Facturado = decimal.Round(FacturadoDetalle("C"), 2),
            },
            new ConciliacionLineaDTO
            {
                Concepto = "Mano de obra de desposte",
                Calculado = decimal.Round(calculado.TotalManoObra, 2),
                Facturado = decimal.Round(FacturadoDetalle("M"), 2),
            },
            new ConciliacionLineaDTO
            {
                Concepto = "Bolsas",
                Calculado = decimal.Round(calculado.TotalBolsas, 2),
                Facturado = decimal.Round(FacturadoDetalle("B"), 2),
            },
            new ConciliacionLineaDTO
            {
                Concepto = "Cajas",
                Calculado = decimal.Round(calculado.TotalCajas, 2),
                Facturado = decimal.Round(FacturadoDetalle("J"), 2),
            },
        };

        foreach (ConciliacionLineaDTO linea in lineas)
        {
            // The second condition catches invoiced amounts with nothing calculated. For example,
            // Calculado 0 and Facturado 10 is flagged whatever the percentage reports.
            linea.ConDiferencia = Math.Abs(linea.DiferenciaPorcentaje) > Tolerancia
                || (linea.Calculado == 0m && linea.Facturado != 0m);
        }

        response.Conciliacion = lineas;
        // Grand totals add the already rounded line values and round once more.
        response.TotalCalculado = decimal.Round(lineas.Sum(l => l.Calculado), 2);
        response.TotalFacturado = decimal.Round(lineas.Sum(l => l.Facturado), 2);
    }
}
