using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.MercadoLibre;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

/// <summary>
/// El embudo de ventas: los tickets del tipo de relación de ventas, repartidos por etapa.
///
/// **Es una lectura, no un reordenamiento.** Cada tarjeta va a su etapa y se lee
/// <i>cuánto hay hoy en cada una</i>; solo las etapas de cierre se acotan por fecha.
///
/// La oportunidad es el ticket. El presupuesto y la factura de una venta cuelgan del
/// ticket por su marca (<c>CrmFacturacion.Marca</c>), y la cuenta de la venta es la
/// empresa del contacto cuando la tiene.
/// </summary>
public sealed class CrmEmbudoService(
    ISabioDbContextFactory dbFactory,
    ICRMTicketsService tickets,
    ICrmServicioConfig servicio,
    MercadoPagoConexiones conexiones,
    CrmCobrosRegistro registro,
    ISistemaConfigService sistema) : ServiceErrorBase, ICrmEmbudoService
{
    /// <summary>
    /// La cuenta 9999 es la empresa indefinida: no cuenta como empresa de un contacto.
    /// </summary>
    private const int EmpresaIndefinida = 9999;

    /// <summary>El tipo de relación de las ventas y sus etapas, sin crearlos si faltan.</summary>
    public Task<(int Tipo, List<CrmEmbudoEtapaDTO> Etapas)> EtapasAsync(string alias, CancellationToken ct = default) =>
        LeerEtapasAsync(alias, false, ct);

    /// <summary>
    /// El tipo de relación de las ventas y sus etapas, en orden de número. Con
    /// <paramref name="crear"/> el tipo y sus etapas se crean si no existen; sin él, si no
    /// existe, devuelve el tipo 0 y ninguna etapa.
    /// </summary>
    private async Task<(int Tipo, List<CrmEmbudoEtapaDTO> Etapas)> LeerEtapasAsync(string alias, bool crear, CancellationToken ct)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        var tipo = crear
            ? await AsegurarTipoAsync(alias, db, ct)
            : (await TipoAsync(db, ct)).GetValueOrDefault();
        // Type 0 means no sales type exists, which yields no stages; callers then filter by type
        // 0.
        if (tipo == 0)
            return (0, []);

        var config = servicio.Leer(alias);
        var estados = await db.Crm_Estados.AsNoTracking()
            .Where(e => e.Tiporelacion == tipo)
            .OrderBy(e => e.Numero)
            .Select(e => new { e.Numero, e.Nombre })
            .ToListAsync(ct);
        return (tipo, estados.Select(e => new CrmEmbudoEtapaDTO
        {
            Numero = e.Numero,
            Nombre = (e.Nombre ?? string.Empty).Trim(),
            Cierre = config.EsCierre(e.Numero, e.Nombre),
        }).ToList());
    }

    /// <summary>Cuáles de los tickets dados están hoy en una etapa en curso del embudo de ventas.</summary>
    public async Task<HashSet<int>> EnCursoAsync(string alias, IReadOnlyCollection<int> tickets, CancellationToken ct = default)
    {
        // An empty list returns at once without reading stages or querying.
        if (tickets.Count == 0)
            return [];

        var (tipo, etapas) = await EtapasAsync(alias, ct);
        var enCurso = etapas.Where(CrmVenta.EnCurso).Select(e => e.Numero).ToList();

        await using var db = dbFactory.CreateDbContext(alias);
        var enEmbudo = await db.Crm_Relaciones.AsNoTracking()
            .Where(r => tickets.Contains(r.Numero) && r.Tiporelacion == tipo && enCurso.Contains(r.Estado))
            .Select(r => r.Numero)
            .ToListAsync(ct);
        return [.. enEmbudo];
    }

    /// <summary>
    /// Las tarjetas que <b>están</b> en cada etapa hoy, con el importe de cada etapa.
    ///
    /// Las etapas en curso no se acotan por fecha. Las de cierre cuentan solo las tarjetas
    /// cuyo último movimiento cae entre <paramref name="desde"/> y <paramref name="hasta"/>.
    /// Los agentes y orígenes que se ofrecen para filtrar salen de todas las ventas.
    /// </summary>
    public async Task<CrmEmbudoDTO> LeerAsync(string alias, DateTime desde, DateTime hasta,
        string? canal, string? origen, int? agente, CancellationToken ct = default)
    {
        var (tipo, etapas) = await EtapasAsync(alias, ct);

        await using var db = dbFactory.CreateDbContext(alias);
        var filas = await db.Crm_Relaciones.AsNoTracking()
            .Where(r => r.Tiporelacion == tipo)
            .Select(r => new
            {
                r.Numero,
                r.Titulo,
                r.Cuenta,
                r.Estado,
                r.Canal,
                r.Origen,
                r.Importe,
                r.Agente,
                AgenteNombre = db.Crm_Agentes.Where(a => a.Numero == r.Agente).Select(a => a.Nombre).FirstOrDefault(),
                Contacto = db.Cuentas.Where(c => c.Numint == r.Cuenta).Select(c => c.Nombre).FirstOrDefault(),
                Alta = db.Crm_Mov_Relaciones.Where(m => m.Relacion == r.Numero).Min(m => m.Fechahora),
                Ultimo = db.Crm_Mov_Relaciones.Where(m => m.Relacion == r.Numero).Max(m => m.Fechahora),
            })
            .ToListAsync(ct);

        // La empresa de cada contacto, para mostrarla en la tarjeta.
        var cuentas = filas.Select(f => f.Cuenta).Distinct().ToList();
        // Links from a contact to itself and to the undefined company are not companies; when a
        // contact has several companies, the first row returned is shown.
        var empresas = (await db.Crm_Contactos.AsNoTracking()
            .Where(cc => cuentas.Contains(cc.Contacto) && cc.Cuenta != cc.Contacto && cc.Cuenta != EmpresaIndefinida)
            .Select(cc => new
            {
                cc.Contacto,
                Nombre = db.Cuentas.Where(c => c.Numint == cc.Cuenta).Select(c => c.Nombre).FirstOrDefault(),
            })
            .ToListAsync(ct))
            .GroupBy(x => x.Contacto)
            .ToDictionary(g => g.Key, g => g.First().Nombre?.Trim());

        var cierre = etapas.Where(e => e.Cierre).Select(e => e.Numero).ToHashSet();

        // Solo para etapas de cierre: un cierre con fecha fuera del rango no entra.
        var finDelPeriodo = hasta.Date.AddDays(1);
        var vigentes = filas
            .Where(f => string.IsNullOrWhiteSpace(canal)
                ? true
                : string.Equals(CrmCanalClave.Desde(f.Canal) ?? "manual", canal, StringComparison.OrdinalIgnoreCase))
            .Where(f => string.IsNullOrWhiteSpace(origen)
                ? true
                : string.Equals(f.Origen?.Trim(), origen.Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(f => !(agente is > 0)
                ? true
                : f.Agente == agente)
            .Where(f =>
            {
                // Only closing stages are bounded by date; a card in a closing stage with no
                // last-movement date never shows. The end bound is exclusive at midnight after the
                // last day, so a range ending on the 10th takes everything up to 23:59:59 of the
                // 10th.
                if (cierre.Contains(f.Estado))
                    return f.Ultimo is { } cierreEn
                        && cierreEn >= desde.Date
                        && cierreEn < finDelPeriodo;
                return true;
            })
            .ToList();

        foreach (var etapa in etapas)
        {
            etapa.Tickets = [.. vigentes
                .Where(f => f.Estado == etapa.Numero)
                .OrderByDescending(f => f.Ultimo)
                .Select(f => new CrmEmbudoTarjetaDTO
                {
                    Numero = f.Numero,
                    Titulo = (f.Titulo ?? string.Empty).Trim(),
                    Contacto = f.Contacto?.Trim() ?? $"Cuenta {f.Cuenta}",
                    Empresa = empresas.GetValueOrDefault(f.Cuenta),
                    Canal = CrmCanalClave.Desde(f.Canal) ?? "manual",
                    Origen = f.Origen?.Trim(),
                    Importe = f.Importe,
                    Agente = f.AgenteNombre?.Trim(),
                    Alta = f.Alta,
                    UltimoMovimiento = f.Ultimo,
                })];
            etapa.Importe = etapa.Tickets.Sum(t => t.Importe ?? 0);
        }

        // Agent and origin options come from every sale of the type, before any filter, so
        // choosing one filter never hides the other options.
        List<CrmOpcionDTO> agentes = [.. filas
            .Where(f => f.Agente > 0
                && f.AgenteNombre is not null)
            .GroupBy(f => f.Agente)
            .Select(g => new CrmOpcionDTO { Numero = g.Key, Nombre = g.First().AgenteNombre!.Trim() })
            .OrderBy(a => a.Nombre)];
        List<string> origenes = [.. filas
            .Select(f => f.Origen?.Trim())
            .Where(o => !string.IsNullOrEmpty(o))
            .ToHashSet()
            .Order()!];

        return new CrmEmbudoDTO
        {
            Tipo = tipo,
            Etapas = etapas,
            Total = etapas.Sum(e => e.Importe),
            Ganado = etapas.Where(e => CrmVenta.Facturada(e.Nombre)).Sum(e => e.Importe),
            Agentes = agentes,
            Origenes = origenes,
        };
    }

    /// <summary>
    /// Mueve una venta de etapa. La etapa tiene que ser del embudo de ventas y el ticket una
    /// venta; si ya está en esa etapa no hace nada.
    /// </summary>
    public async Task MoverAsync(string alias, int ticket, int etapa, CancellationToken ct = default)
    {
        var (tipo, etapas) = await EtapasAsync(alias, ct);
        // Checked before the ticket is read, so an unknown stage fails even for a ticket that does
        // not exist.
        if (etapas.All(e => e.Numero != etapa))
            throw new InvalidOperationException("Esa etapa no es del embudo de ventas.");

        await using var db = dbFactory.CreateDbContext(alias);
        var rel = await db.Crm_Relaciones.AsNoTracking()
            .Where(r => r.Numero == ticket)
            .Select(r => new { r.Tiporelacion, r.Estado })
            .FirstOrDefaultAsync(ct) ?? throw new KeyNotFoundException($"No existe el ticket {ticket}.");
        if (rel.Tiporelacion != tipo)
            throw new InvalidOperationException("El ticket no es una venta.");
        // Moving to the current stage makes no state change, so no history entry or notice is
        // produced.
        if (rel.Estado != etapa)
            await tickets.CambiarEstadoTicketAsync(ticket, etapa, null);
    }

    /// <summary>
    /// El resumen de venta de un ticket: su etapa, el presupuesto vigente, el cobro y la
    /// factura. Si el ticket no es una venta, solo lleva la cabecera.
    /// </summary>
    public async Task<CrmVentaTicketDTO> VentaAsync(string alias, int ticket, CancellationToken ct = default)
    {
        var (tipo, etapas) = await EtapasAsync(alias, ct);

        await using var db = dbFactory.CreateDbContext(alias);
        var rel = await db.Crm_Relaciones.AsNoTracking()
            .Where(r => r.Numero == ticket)
            .Select(r => new { r.Tiporelacion, r.Estado, r.Importe, r.Cuenta, r.Titulo })
            .FirstOrDefaultAsync(ct) ?? throw new KeyNotFoundException($"No existe el ticket {ticket}.");
        // Rules and the header are read even for tickets that are not sales, because the header
        // alone is returned for them.
        var reglas = await conexiones.LeerReglasAsync(alias, ct);
        var etapa = etapas.FirstOrDefault(e => e.Numero == rel.Estado);
        var cuenta = await CuentaDeVentaAsync(db, rel.Cuenta, ct);
        var resumen = new CrmVentaTicketDTO
        {
            EsVenta = rel.Tiporelacion == tipo,
            Etapas = [.. etapas.Select(e => new CrmEmbudoEtapaDTO
            {
                Numero = e.Numero,
                Nombre = e.Nombre,
                Cierre = e.Cierre,
            })],
            Etapa = rel.Estado,
            EtapaNombre = etapa?.Nombre ?? string.Empty,
            Cerrada = etapa?.Cierre ?? false,
            Cobrada = CrmVenta.Cobrada(etapa?.Nombre),
            Titulo = (rel.Titulo ?? string.Empty).Trim(),
            Importe = rel.Importe,
            FacturaSola = reglas.FacturarSola,
            ConFactura = !string.IsNullOrWhiteSpace(reglas.ComprobanteFactura),
            ConMercadoPago = await CrmParametros.CobraConMercadoPagoAsync(db, ct)
                ? await conexiones.LeerAsync(alias, ct) is not null
                : false,
            NoCotiza = await CrmVentasReglas.NoCotizaAsync(sistema, alias, await CrmVentasReglas.LeerAsync(db, ct)),
            Cuenta = cuenta,
            CuentaNombre = (await db.Cuentas.AsNoTracking()
                .Where(c => c.Numint == cuenta)
                .Select(c => c.Nombre)
                .FirstOrDefaultAsync(ct))?.Trim() ?? $"Cuenta {cuenta}",
        };
        if (!resumen.EsVenta)
            return resumen;

        // El presupuesto vigente cuelga del ticket por su marca.
        var marca = CrmFacturacion.Marca(ticket);
        // The highest internal number among non-voided quotes with the ticket mark is taken as the
        // current one.
        var cot = await db.Movnocontables.AsNoTracking()
            .Where(m => m.Atenci == marca && m.Fecanu == null)
            .OrderByDescending(m => m.Numint)
            .Select(m => new
            {
                m.Numint,
                m.Compro,
                m.Nrocom,
                m.Fecha,
                m.Total,
            })
            .FirstOrDefaultAsync(ct);
        if (cot is not null)
        {
            // Child lines are left out so only top-level lines appear in the quote.
            var renglones = await db.Detmovnoconart.AsNoTracking()
                .Where(d => d.Numero == cot.Numint && d.Eshijo != true)
                .OrderBy(d => d.Orden)
                .Select(d => new
                {
                    d.Cantid,
                    d.Descri,
                    d.Preuni,
                    d.Iva,
                    d.Descue,
                })
                .ToListAsync(ct);
            resumen.Presupuesto = new CrmVentaPresupuestoDTO
            {
                Comprobante = MercadoLibreVentasErp.Numero(cot.Compro.Trim(), cot.Nrocom)!,
                Fecha = cot.Fecha,
                Total = cot.Total ?? 0,
                Renglones = [.. renglones.Select(r => new CrmVentaRenglonDTO
                {
                    Cantidad = r.Cantid ?? 0,
                    Descripcion = (r.Descri ?? string.Empty).Trim(),
                    Importe = Math.Round(
                        (r.Cantid ?? 0) * (r.Preuni ?? 0) * (1 - (r.Descue ?? 0) / 100) * (1 + (r.Iva ?? 0) / 100), 2),
                })],
            };
        }

        // El último cobro no rechazado de esta venta en el último año.
        resumen.Cobro = registro.Listar(alias, DateTime.Today.AddDays(-365), DateTime.Today)
            .Where(c => c.Venta == ticket && !c.Rechazado)
            .MaxBy(c => c.PagadoEl ?? c.Creado);

        // La factura: la del cobro o, si no, el último comprobante contable con la marca del ticket.
        resumen.Factura = resumen.Cobro?.Factura
            ?? await db.Movcontables.AsNoTracking()
                .Where(m => m.Nrodes == marca && m.Fecanu == null)
                .OrderByDescending(m => m.Asient)
                .Select(m => (m.Compro.Trim() + " " + m.Nrocom)).FirstOrDefaultAsync(ct);

        return resumen;
    }

    /// <summary>Crea el tipo de relación de las ventas y sus etapas si todavía no existen.</summary>
    public async Task AsegurarTipoDeVentasAsync(string alias, CancellationToken ct = default)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        // The numbering lock keeps two requests from seeding the sales type at the same time; the
        // other callers with crear true go through without it.
        using (await CrmNumeracionCandado.TomarAsync(alias, ct))
            await AsegurarTipoAsync(alias, db, ct);
    }

    /// <summary>
    /// Pasa un ticket al tipo de relación de las ventas, con el motivo de ventas, lo deja en
    /// la primera etapa del embudo y devuelve su resumen de venta.
    /// </summary>
    public async Task<CrmVentaTicketDTO> PasarAVentaAsync(string alias, int ticket, CancellationToken ct = default)
    {
        // Seeds the sales type and stages if missing, so conversion works on a database that has
        // none.
        var (tipo, etapas) = await LeerEtapasAsync(alias, true, ct);

        await using (var db = dbFactory.CreateDbContext(alias))
        {
            var rel = await db.Crm_Relaciones.FirstOrDefaultAsync(r => r.Numero == ticket, ct)
                ?? throw new KeyNotFoundException($"No existe el ticket {ticket}.");
            // The reason is changed only together with the type; a ticket already of the sales
            // type keeps its reason but is still moved to the first stage.
            if (rel.Tiporelacion != tipo)
            {
                rel.Tiporelacion = tipo;
                rel.Motivo = await MotivoDeVentasAsync(db, tipo, ct);
                await db.SaveChangesAsync(ct);
            }
        }

        // With no stages the ticket keeps its current stage.
        if (etapas.FirstOrDefault() is { } primera)
            await tickets.CambiarEstadoTicketAsync(ticket, primera.Numero, "Pasó a venta");
        return await VentaAsync(alias, ticket, ct);
    }

    /// <summary>
    /// Abre una venta nueva a partir de un ticket: a la misma cuenta, con su canal, su
    /// origen y su anuncio, en la primera etapa del embudo. Devuelve el número del ticket
    /// nuevo.
    ///
    /// Para abrir una venta hay que ser agente: <c>AgenteNumero</c> es el autor del ticket.
    /// </summary>
    public async Task<int> AbrirVentaAsync(string alias, int ticket, CancellationToken ct = default)
    {
        var (tipo, etapas) = await LeerEtapasAsync(alias, true, ct);

        await using var db = dbFactory.CreateDbContext(alias);
        var origen = await db.Crm_Relaciones.AsNoTracking()
            .Where(r => r.Numero == ticket)
            .Select(r => new { r.Cuenta, r.Canal, r.Origen, r.Titulo, r.Clicanuncio, r.Contactored })
            .FirstOrDefaultAsync(ct) ?? throw new KeyNotFoundException($"No existe el ticket {ticket}.");
        // Checked after reading the source ticket, so a missing ticket reports not found before a
        // missing agent.
        var agente = await tickets.ValidarAgenteActualAsync()
            ?? throw new UnauthorizedAccessException("Para abrir una venta tenés que ser agente del CRM.");
        var nombre = await db.Cuentas.AsNoTracking()
            .Where(c => c.Numint == origen.Cuenta)
            .Select(c => c.Nombre)
            .FirstOrDefaultAsync(ct);

        var nuevo = await tickets.CrearTicketAsync(new CrearTicketRequestDTO
        {
            Titulo = "Venta a " + (nombre ?? "un contacto").Trim(),
            Cuenta = origen.Cuenta,
            Tiporelacion = tipo,
            Motivo = await MotivoDeVentasAsync(db, tipo, ct),
            Estado = etapas.FirstOrDefault()?.Numero ?? 1,
            Agente = agente.AgenteNumero,
            Canal = origen.Canal,
            Origen = origen.Origen,
            SinAvisos = true,
        });

        // Ad click or network contact from the source ticket is carried over to the new sale only
        // when either one is present.
        if (origen.Clicanuncio.HasValue || origen.Contactored != null)
            await CrmAnunciosClics.ApuntarTicketAsync(db, nuevo, origen.Clicanuncio, origen.Contactored, ct);

        return nuevo;
    }

    /// <summary>
    /// El dato del comprador en el panel de ventas: el total facturado a la cuenta en los
    /// últimos doce meses, la última factura, la condición ante IVA y el CUIT.
    /// </summary>
    public async Task<CrmClienteErpDTO> ClienteAsync(string alias, int cuenta, CancellationToken ct = default)
    {
        await using var db = dbFactory.CreateDbContext(alias);

        var cliente = await db.Cuentas.AsNoTracking()
            .Where(c => c.Numint == cuenta)
            .Select(c => new
            {
                c.Cuit,
                Iva = db.Regiva
                    .Where(ri => ri.Numero == c.Regiva)
                    .Select(ri => ri.Nombre)
                    .FirstOrDefault(),
            })
            .FirstOrDefaultAsync(ct);

        // Invoice document codes are those of accounting type 1 whose description contains
        // "factura", compared in memory because the match ignores case.
        var facturas = (await db.Comprobantes.AsNoTracking()
            .Where(c => c.Tabla == "MOVCONTABLES" && c.Tipo == 1)
            .Select(c => new { c.Codigo, c.Descri })
            .ToListAsync(ct))
            .Where(c => (c.Descri ?? string.Empty).Contains("factura", StringComparison.OrdinalIgnoreCase))
            .Select(c => c.Codigo)
            .ToList();
        // Twelve calendar months back from today's date, counting from midnight.
        var desde = DateTime.Today.AddMonths(-12);
        var movs = await db.Movcontables.AsNoTracking()
            .Where(m => m.Ctacte == cuenta
                && facturas.Contains(m.Compro)
                && m.Fecanu == null
                && m.Fecha >= desde)
            .Select(m => new { m.Compro, m.Nrocom, m.Fecha, m.Total, m.Asient })
            .ToListAsync(ct);
        // When there is no invoice in the last twelve months, the latest invoice ever is still
        // reported as the last purchase, while the twelve-month total stays zero.
        var ultima = movs.MaxBy(m => (m.Fecha, m.Asient))
            ?? await db.Movcontables.AsNoTracking()
                .Where(m => m.Ctacte == cuenta && facturas.Contains(m.Compro) && m.Fecanu == null)
                .OrderByDescending(m => m.Fecha)
                .ThenByDescending(m => m.Asient)
                .Select(m => new { m.Compro, m.Nrocom, m.Fecha, m.Total, m.Asient })
                .FirstOrDefaultAsync(ct);

        return new CrmClienteErpDTO
        {
            Compras12Meses = movs.Sum(m => m.Total),
            UltimaCompra = ultima is null ? null : MercadoLibreVentasErp.Numero(ultima.Compro, ultima.Nrocom),
            UltimaCompraFecha = ultima?.Fecha,
            CondicionIva = cliente?.Iva?.Trim(),
            Cuit = string.IsNullOrWhiteSpace(cliente?.Cuit) ? null : cliente.Cuit.Trim(),
        };
    }

    /// <summary>
    /// El número del tipo de relación de venta, creándolo con <b>sus etapas</b> y su motivo
    /// si falta. La creación va en una transacción bajo la estrategia de ejecución de la
    /// base; las etapas nuevas de cierre (facturada o perdida) se suman a la configuración
    /// de cierres si ya tiene alguna.
    /// </summary>
    private async Task<int> AsegurarTipoAsync(string alias, SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        await CRMTicketsService.AsegurarBaseDelCrmAsync(db);

        // If a sales type already exists nothing is created and the closing configuration is left
        // untouched.
        if (await TipoAsync(db, ct) is { } existente)
            return existente;

        // The new type number is read outside the transaction and the retry loop, so every retry
        // inserts the same number; two processes could both compute it, which is why the public
        // entry point takes the numbering lock first.
        var tipo = await db.Crm_Tipo_Relaciones.AsNoTracking().MaxAsync(t => (int?)t.Numero, ct) is { } m
            ? m + 1
            : 1;

        List<int> nuevos = [];

        var estrategia = db.Database.CreateExecutionStrategy();
        await estrategia.ExecuteAsync(async () =>
        {
            // Cleared here and not outside the lambda, so only the numbers from the attempt that
            // committed reach the closing-stage configuration below.
            nuevos.Clear();
            // The strategy may re-run this lambda after a transient failure, so the tracker is
            // cleared and the stage list reset to keep a retry from re-adding rows or recording
            // stage numbers from the failed attempt.
            db.ChangeTracker.Clear();
            await using var tx = await db.Database.BeginTransactionAsync(ct);

            db.Crm_Tipo_Relaciones.Add(new SabioDbContext.Crm_Tipo_RelacionesModel
            {
                Numero = tipo,
                Nombre = "Ventas",
            });
            // Saved before reading the stage maximum so the type row exists inside the transaction
            // when the stages that point at it are added.
            await db.SaveChangesAsync(ct);

            // Stage numbers are global across all relation types, not per type: with existing
            // stages up to 12, the default stages take 13, 14, 15 and so on in the order of
            // CrmVenta.EtapasPorDefecto.
            int proximo = (await db.Crm_Estados
                .MaxAsync(e => (int?)e.Numero, ct) ?? 0) + 1;
            foreach (var nombre in CrmVenta.EtapasPorDefecto)
            {
                db.Crm_Estados.Add(new SabioDbContext.Crm_EstadosModel
                {
                    Numero = proximo,
                    Nombre = nombre,
                    Tiporelacion = tipo,
                });
                if (CrmVenta.Facturada(nombre) || CrmVenta.Perdida(nombre))
                    nuevos.Add(proximo);
                proximo++;
            }

            int motivo = (await db.Crm_Motivos
                .MaxAsync(m => (int?)m.Numero, ct) ?? 0) + 1;
            db.Crm_Motivos.Add(new SabioDbContext.Crm_MotivosModel
            {
                Numero = motivo,
                Nombre = "Consulta de venta",
                Tiporelacion = tipo,
            });
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        });

        // Las etapas de cierre nuevas se suman a las que ya había, sin pisarlas.
        var config = servicio.Leer(alias);
        // An empty closing configuration is left empty rather than filled with only the new
        // stages; adding to an existing list keeps the stages already configured and never removes
        // them.
        if (config.EstadosCierre.Count > 0)
        {
            config.EstadosCierre = [.. config.EstadosCierre, .. nuevos];
            await servicio.GuardarAsync(alias, config, ct);
        }

        return tipo;
    }

    /// <summary>
    /// El número del tipo de relación de las ventas, o null si no existe: el menor de los
    /// tipos que <see cref="CrmVenta.EsTipoVentas"/> reconoce como de ventas.
    /// </summary>
    private static async Task<int?> TipoAsync(SabioDbContext.SabioDbContext db, CancellationToken ct) =>
        (await db.Crm_Tipo_Relaciones.AsNoTracking()
            .Select(t => new { t.Numero, t.Nombre })
            .ToListAsync(ct))
            .Where(t => CrmVenta.EsTipoVentas(t.Nombre))
            .OrderBy(t => t.Numero)
            .Select(t => (int?)t.Numero)
            .FirstOrDefault();

    /// <summary>El motivo de una relación para ventas: el primero del tipo, a falta de otro.</summary>
    private static async Task<int> MotivoDeVentasAsync(SabioDbContext.SabioDbContext db, int tipo, CancellationToken ct) =>
        await db.Crm_Motivos.AsNoTracking()
            .Where(m => m.Tiporelacion == tipo)
            .OrderBy(m => m.Numero)
            .Select(m => (int?)m.Numero)
            .FirstOrDefaultAsync(ct) ?? 1;

    /// <summary>
    /// La cuenta a la que se le vende: la primera empresa del contacto o, si no tiene, la
    /// cuenta misma.
    /// </summary>
    internal static async Task<int> CuentaDeVentaAsync(SabioDbContext.SabioDbContext db, int cuenta, CancellationToken ct) =>
        await db.Crm_Contactos.AsNoTracking()
            .Where(cc => cc.Contacto == cuenta && cc.Cuenta != cuenta && cc.Cuenta != EmpresaIndefinida)
            .Select(cc => (int?)cc.Cuenta)
            .FirstOrDefaultAsync(ct) ?? cuenta;

    /// <summary>Las empresas de un contacto, sin la empresa indefinida.</summary>
    internal static async Task<List<int>> EmpresasDelContactoAsync(SabioDbContext.SabioDbContext db, int cuenta, CancellationToken ct) =>
        await db.Crm_Contactos.AsNoTracking()
            .Where(cc => cc.Contacto == cuenta && cc.Cuenta != cuenta && cc.Cuenta != EmpresaIndefinida)
            .Select(cc => cc.Cuenta)
            .Distinct()
            .ToListAsync(ct);
}
