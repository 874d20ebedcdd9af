/*
 * Builds the "aplicaciones" lines of a queried document: the documents linked to it, each with its
 * amounts, its dates and its step (Salto) relative to the queried one. Accounting entries,
 * non-accounting documents and stock movements each have their own path. Each path reads the links
 * first, then loads the linked headers and turns each one into a ComprobanteAplicacionLineaDTO.
 * DeduplicarAplicaciones then keeps one line per (Asient, Tabla) and sorts the result.
 * ArmarHistorial assembles the final history from those steps and an optional trace chain. The
 * public method uses the instance config service; the private helpers are static and share only
 * the DbContext passed to them.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.Comprobantes.Trazabilidad;
using SabioDbContext;
using System.Linq.Expressions;

namespace SabioAPI.Services.Comprobantes;

public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
{
    #region Métodos públicos

    /// <summary>
    /// Lists the document codes the current alias may create next from the origin code. Without
    /// cruzado these are codes of the same Tipo as the origin, the origin included. With cruzado
    /// they are codes of Tipo 1 or 2. A code is kept only when at least one of its two load
    /// permissions is granted. The result is sorted by name, then by code.
    /// </summary>
    public async Task<List<ConsultaComprobanteDestinoHacerOtroDTO>> ObtenerDestinosHacerOtroAsync(string compro, bool cruzado)
    {
        // A null alias or a blank code returns an empty list before any config or permission
        // lookup is made.
        var alias = ObtenerAlias();
        // A null code becomes an empty string, so the length check below also catches it.
        var origen = (compro ?? string.Empty).Trim();
        if (alias == null || origen.Length == 0)
        {
            return [];
        }

        // The lookup below uses the trimmed code as given, so it matches only as the dictionary's
        // own key comparer allows.
        Dictionary<string, ComprobantesModel> comprobantes = await _sistemaConfigService.GetComprobantesAsync(alias);
        // An origin code with no definition yields an empty list rather than an error.
        if (!comprobantes.TryGetValue(origen, out var defOrigen))
        {
            return [];
        }

        // With cruzado the origin's Tipo plays no part. For example, an origin of Tipo 5 still
        // yields every Tipo 1 and 2 code, while without cruzado it yields only Tipo 5 codes. Codes
        // are upper-cased here, and null descriptions become empty names.
        var candidatos = comprobantes
            .Where(c =>
            {
                return cruzado
                    ? c.Value.Tipo is 1 or 2
                    : c.Value.Tipo == defOrigen.Tipo;
            })
            .Select(c => (Codigo: c.Key.ToUpperInvariant(), Nombre: (c.Value.Descri ?? string.Empty).Trim()))
            .ToList();

        // Skips the permission round trip when nothing qualifies.
        if (candidatos.Count == 0)
        {
            return [];
        }

        // Each candidate needs two permission keys, both checked in a single call. For code "FA"
        // these are PermisoCargaContable + "FA" and PermisoCargaNoContable + "FA".
        var permisosNecesarios = candidatos
            .SelectMany(c => new[] { $"{PermisoCargaContable}{c.Codigo}", $"{PermisoCargaNoContable}{c.Codigo}" });
        var permisos = await _sistemaConfigService.CheckPermisosAsync(alias, permisosNecesarios);

        // GetValueOrDefault yields false for a key missing from the answer, so a candidate stays
        // only if one of its keys came back true. Names are compared culture-aware and
        // case-insensitively, with ties broken by the ordinal code.
        return candidatos
            .Where(c =>
                permisos.GetValueOrDefault($"{PermisoCargaContable}{c.Codigo}") ||
                permisos.GetValueOrDefault($"{PermisoCargaNoContable}{c.Codigo}"))
            .OrderBy(c => c.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(c => c.Codigo, StringComparer.Ordinal)
            .Select(c => new ConsultaComprobanteDestinoHacerOtroDTO
            {
                Codigo = c.Codigo,
                Nombre = c.Nombre
            })
            .ToList();
    }


    #endregion

    #region Métodos privados

    /// <summary>
    /// Resolves the entry's trace identity, classifies its links, then takes either the same-table
    /// path (DETAPLICACIONES) or the cross-table path. The result passes through
    /// DeduplicarAplicaciones.
    /// </summary>
    private static async Task<List<ComprobanteAplicacionLineaDTO>> ObtenerAplicacionesContablesAsync(
        SabioDbContext.SabioDbContext db,
        int asient)
    {
        // An asient missing from V_Comprobantes_Base makes ResolverIdentidadPorAsientAsync return
        // null, which is turned into an InvalidOperationException here rather than an empty list.
        var identidad = await ResolverIdentidadPorAsientAsync(db, asient)
            ?? throw new InvalidOperationException(
                $"No se encontró el asiento base {asient} en los objetos contables de trazabilidad.");

        var (esConsultado, esSiguiente, esAnterior) = await ClasificarVinculosContablesAsync(
            db,
            identidad.TablaOrigen,
            identidad.TablaDestino,
            asient);

        // The table comparison goes through TablasIguales, so the choice of path follows that
        // helper's notion of equality, not raw string equality.
        List<ComprobanteAplicacionLineaDTO> lineas = TablasIguales(identidad.TablaOrigen, identidad.TablaDestino)
            ? await ObtenerRelacionMismaTablaAsync(db, asient, identidad.TablaOrigen, identidad.TablaDestino, esConsultado)
            : await ObtenerRelacionContableCruzadaAsync(db, asient, identidad.TablaOrigen, identidad.TablaDestino, esConsultado);

        return DeduplicarAplicaciones(lineas);
    }

    /// <summary>
    /// Builds the lines of a non-accounting document: its own Movcomproc header, when there is one,
    /// plus one line per Movcompro detail whose Nint equals numint, joined to that detail's header
    /// by Cabid.
    /// </summary>
    private static async Task<List<ComprobanteAplicacionLineaDTO>> ObtenerAplicacionesNoContablesAsync(
        SabioDbContext.SabioDbContext db,
        int numint)
    {
        // Passing TablaContables makes the classifier also count, in esSiguiente, rows of
        // DETCONXNOCONXART that invoiced this document's lines.
        var (esConsultado, esSiguiente, esAnterior) = await ClasificarVinculosNoContablesAsync(
            db,
            TablaContables,
            numint);

        List<ComprobanteAplicacionLineaDTO> lineas = [];

        // Takes the first header row with this Numint; no ordering is applied.
        var cabeceraOrigen = await db.Movcomproc
            .AsNoTracking()
            .Where(m => m.Numint == numint)
            .Select(m => new
            {
                m.Compro,
                m.Nrocom,
                m.Fecha,
                m.Monto,
                m.Saldo,
                m.Salto,
                m.Estado,
                m.Anulado,
                m.Observ,
                m.Nomcomer
            })
            .FirstOrDefaultAsync();

        // With no header row, only the detail-based lines below are returned.
        if (cabeceraOrigen != null)
        {
            // Importe falls back to Monto when Saldo is zero: Monto 1000 and Saldo 0 give 1000,
            // and Saldo 250 gives 250. A Fecha of DateTime.MinValue is shown as null. Paso and
            // TipoVinculo read "Este"/"Consultado" or "Anterior"/"Origen", depending on
            // esConsultado.
            lineas.Add(new ComprobanteAplicacionLineaDTO
            {
                Asient = 0,
                Tabla = "MOVCOMPROC",
                Compro = cabeceraOrigen.Compro ?? string.Empty,
                Nrocom = cabeceraOrigen.Nrocom ?? string.Empty,
                Fecha = cabeceraOrigen.Fecha == DateTime.MinValue ? null : cabeceraOrigen.Fecha,
                Importe = cabeceraOrigen.Saldo == 0 ? cabeceraOrigen.Monto : cabeceraOrigen.Saldo,
                Total = cabeceraOrigen.Monto,
                Saldo = cabeceraOrigen.Saldo,
                Salto = cabeceraOrigen.Salto,
                EsConsultado = esConsultado,
                EsAnterior = esAnterior,
                Nombre = cabeceraOrigen.Nomcomer,
                Observ = cabeceraOrigen.Observ,
                Anulado = cabeceraOrigen.Anulado,
                Estado = cabeceraOrigen.Estado,
                Paso = esConsultado ? "Este" : "Anterior",
                TipoVinculo = esConsultado ? "Consultado" : "Origen",
                Origen = FormatearComproNro(cabeceraOrigen.Compro, cabeceraOrigen.Nrocom)
            });
        }

        // Importe and Salto come from the detail row d, while Total, Saldo and the descriptive
        // fields come from the joined header c. Paso, TipoVinculo and Origen are left unset on
        // these lines.
        lineas.AddRange(await (
            from d in db.Movcompro.AsNoTracking()
            join c in db.Movcomproc.AsNoTracking() on d.Cabid equals c.Cabid
            where d.Nint == numint
            select new ComprobanteAplicacionLineaDTO
            {
                Asient = 0,
                Tabla = "MOVCOMPROC",
                Compro = c.Compro ?? string.Empty,
                Nrocom = c.Nrocom ?? string.Empty,
                Fecha = c.Fecha == DateTime.MinValue ? null : c.Fecha,
                Importe = d.Saldo == 0 ? d.Monto : d.Saldo,
                Total = c.Monto,
                Saldo = c.Saldo,
                Salto = d.Salto,
                EsConsultado = esConsultado,
                EsAnterior = esAnterior,
                Nombre = c.Nomcomer,
                Observ = c.Observ,
                Anulado = c.Anulado,
                Estado = c.Estado
            }).ToListAsync());

        // Deduplication keys on (Asient, Tabla), so lines sharing both collapse into one.
        return DeduplicarAplicaciones(lineas);
    }

    /// <summary>
    /// Lists the documents linked to a stock movement. Each one comes from the Movcomproc headers
    /// whose Nint1 is a linked number and carries the quantity the movement discounted. The result
    /// is ordered by the document definition's Tipo, then newest date, then Asient, and it is not
    /// deduplicated.
    /// </summary>
    private static async Task<List<ComprobanteAplicacionLineaDTO>> ObtenerAplicacionesStockAsync(
        SabioDbContext.SabioDbContext db,
        int nroint)
    {
        // Every link returned carries the same total quantity of the movement (see
        // ObtenerVinculosConsultaStockAsync).
        var vinculos = await ObtenerVinculosConsultaStockAsync(db, nroint);

        var lineas = new List<ComprobanteAplicacionLineaDTO>();

        // Without links there is nothing to look up, so the header query is skipped.
        if (vinculos.Count == 0)
        {
            return lineas;
        }

        // Distinct keys keep the SQL IN list short; the Contains below is translated into that
        // filter.
        var nint1s = vinculos
            .Select(v => v.NintRef)
            .Distinct()
            .ToList();

        // Links that point at the same associated document are added together, so each
        // NintRef appears once in this map.
        var montos = vinculos
            .GroupBy(v => v.NintRef)
            .ToDictionary(
                g => g.Key,
                g => g.Sum(v => v.Monto ?? 0),
                EqualityComparer<long>.Default);

        // The inner join with Comprobantes drops any header whose code has no definition.
        // TipoComprobante exists only to drive the first sort key.
        var comprobantes = await (
            from c in db.Movcomproc
            join sc in db.Comprobantes
                on c.Compro equals sc.Codigo
            where nint1s.Contains(c.Nint1)
            select new
            {
                c.Nint1,
                c.Compro,
                c.Nrocom,
                c.Fecha,
                c.Monto,
                c.Saldo,
                c.Salto,
                Asient = c.Nint1 == nroint ? 0 : c.Nint1,

                TipoComprobante = sc.Tipo
            })
            .OrderBy(x => x.TipoComprobante)
            .ThenByDescending(x => x.Fecha)
            .ThenBy(x => x.Asient)
            .ToListAsync();
        foreach (var c in comprobantes)
        {
            // A header with no entry in montos gets 0. The link amount is negated and truncated to
            // int for Salto: 5 gives -5, 2.5 gives -2. An amount of 0 keeps the header's own
            // Salto.
            var montoVinculo = montos.TryGetValue(c.Nint1, out var m)
                ? m
                : 0;

            // Dirección stock <- comprobante asociado.
            // El comprobante asociado viene de la cabecera del asociado.
            var salto = -montoVinculo != 0
                ? (int)-montoVinculo
                : c.Salto;

            // Each header sharing the same Nint1 gets the full summed amount of that number, and
            // every stock line is marked as not consulted.
            lineas.Add(new ComprobanteAplicacionLineaDTO
            {
                Asient = c.Asient,
                Tabla = "MOVCOMPROC",
                Compro = c.Compro ?? string.Empty,
                Nrocom = c.Nrocom ?? string.Empty,
                Fecha = c.Fecha == DateTime.MinValue ? null : c.Fecha,

                // Lo que descontó el stock:
                Importe = montoVinculo,

                // Contexto del comprobante asociado:
                Total = c.Monto,
                Saldo = c.Saldo,

                Salto = salto,
                EsConsultado = false
            });
        }

        return lineas;
    }

    /// <summary>
    /// Picks the table to use for an asient's applications. It returns the requested table when the
    /// asient exists under it, otherwise the only table the asient exists under, otherwise the
    /// requested table anyway, and only then the first existing one or TablaContables.
    /// </summary>
    private static async Task<string> ResolverTablaAplicacionesAsync(
        SabioDbContext.SabioDbContext db,
        int asient,
        string tablaSolicitada)
    {
        // Busca la tabla real del asiento base.
        var tablasExistentes = await db.V_Comprobantes_Base
            .AsNoTracking()
            .Where(v => v.Asient == asient)
            .Select(v => v.Tabla)
            .ToListAsync();

        // Blank names are dropped, and the rest are trimmed, upper-cased and made distinct, so
        // Count == 1 truly means a single table.
        tablasExistentes = tablasExistentes
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim().ToUpperInvariant())
            .Distinct()
            .ToList();

        // A null request stays null, and a padded or lower-case request is normalised the same way
        // as the stored names.
        var pedida = tablaSolicitada?.Trim().ToUpperInvariant();

        // Example: existing {A, B} with request " b" returns "B". Existing {A} with request "C"
        // returns "A". Existing {A, B} with request "C" returns "C".
        if (!string.IsNullOrEmpty(pedida) && tablasExistentes.Contains(pedida))
        {
            return pedida;
        }

        if (tablasExistentes.Count == 1)
        {
            return tablasExistentes[0];
        }

        if (!string.IsNullOrEmpty(pedida))
        {
            return pedida;
        }

        // Reached only with no request, so it yields the first of several tables, or
        // TablaContables when the asient has none.
        return tablasExistentes.FirstOrDefault() ?? TablaContables;
    }


    /// <summary>
    /// Returns the pending, unlinked documents of Tipo 11 whose Facturado points at this asient.
    /// Each table name is normalised through TablaObjetoAMovcomproc, and Importe carries the
    /// original balance while Saldo carries the current one.
    /// </summary>
    private static async Task<List<ComprobanteAplicacionLineaDTO>> ObtenerOrigenesFacturadosAsync(
        SabioDbContext.SabioDbContext db,
        int asient)
    {
        return await (
            from v in db.V_Comprobantes_NoVinculados_Pendientes
            where v.Tipo == 11
              && v.Facturado == asient
            select new ComprobanteAplicacionLineaDTO
            {
                Asient = v.Asient,
                Tabla = TablaObjetoAMovcomproc.Normalizar(v.Tablaorigen),
                Compro = v.Compro ?? string.Empty,
                Nrocom = v.Nrocom ?? string.Empty,
                Fecha = v.Fecha,
                Importe = v.SaldoOriginal,
                Total = v.Monto,
                Saldo = v.SaldoActual,
                Salto = v.Salto,
                EsConsultado = false,
                Nombre = v.Nomcomer,
                Observ = v.Observ,
                Anulado = v.Anulado,
                Estado = v.Estado
            }).ToListAsync();
    }

    /// <summary>
    /// Turns grouped DETAPLICACIONES links into accounting lines. All headers are read in one
    /// query, then one line is added per group that has a header. grupos is enumerated twice, once
    /// here and once in the loop, so callers pass a materialised list.
    /// </summary>
    private static async Task AgregarCabecerasContablesAsync(
        SabioDbContext.SabioDbContext db,
        List<ComprobanteAplicacionLineaDTO> lineas,
        IEnumerable<(int Asient, decimal Importe, decimal TotalVinculo, int Salto)> grupos)
    {
        // Headers come from Movcontables, with Saldo always null and Estado empty (see
        // LeerDatosCabecerasContablesAsync).
        var datosCabecera = await LeerDatosCabecerasContablesAsync(db, grupos);

        foreach (var grupo in grupos)
        {
            // A group whose asient has no header row adds no line.
            if (!TryObtenerDatosCabecera(datosCabecera, grupo.Asient, out var cabecera)) continue;

            // An Importe of 0 means no line amount was given, so the invoice total stands in. For
            // example, Importe 0 with a header Total of 1210 passes 1210 on.
            var importeRenglonContable = grupo.Importe == 0
                ? ObtenerMontoFactura(cabecera)
                : grupo.Importe;
            var importeDescontado = IdentidadContable.CalcularImporteDescontado(
                grupo.TotalVinculo,
                importeRenglonContable);

            lineas.Add(new ComprobanteAplicacionLineaDTO
            {
                Asient = grupo.Asient,
                Tabla = TablaContables,
                Compro = cabecera.Compro,
                Nrocom = cabecera.Nrocom,
                Fecha = cabecera.Fecha == DateTime.MinValue ? null : cabecera.Fecha,
                Importe = importeDescontado,
                Total = ObtenerMontoFactura(cabecera),
                Saldo = cabecera.Saldo,
                Salto = grupo.Salto,
                Nombre = cabecera.Nomcomer,
                Observ = cabecera.Observ,
                Anulado = cabecera.Anulado,
                Estado = cabecera.Estado
            });
        }
    }

    /// <summary>
    /// Same as the accounting variant, but the headers come from Movnocontables, so Saldo and
    /// Estado are filled, and the line's Tabla is "MOVCOMPROC".
    /// </summary>
    private static async Task AgregarCabecerasNoContablesAsync(
        SabioDbContext.SabioDbContext db,
        List<ComprobanteAplicacionLineaDTO> lineas,
        IEnumerable<(int Asient, decimal Importe, decimal TotalVinculo, int Salto)> grupos)
    {
        var datosCabecera = await LeerDatosCabecerasNoContablesAsync(db, grupos);

        foreach (var grupo in grupos)
        {
            if (!TryObtenerDatosCabecera(datosCabecera, grupo.Asient, out var cabecera)) continue;

            // An Importe of 0 again falls back to the header's invoice total before the discounted
            // amount is computed.
            var importeRenglonNoContable = grupo.Importe == 0
                ? ObtenerMontoFactura(cabecera)
                : grupo.Importe;
            var importeDescontado = IdentidadContable.CalcularImporteDescontado(
                grupo.TotalVinculo,
                importeRenglonNoContable);

            lineas.Add(new ComprobanteAplicacionLineaDTO
            {
                Asient = grupo.Asient,
                Tabla = "MOVCOMPROC",
                Compro = cabecera.Compro,
                Nrocom = cabecera.Nrocom,
                Fecha = cabecera.Fecha == DateTime.MinValue ? null : cabecera.Fecha,
                Importe = importeDescontado,
                Total = ObtenerMontoFactura(cabecera),
                Saldo = cabecera.Saldo,
                Salto = grupo.Salto,
                Nombre = cabecera.Nomcomer,
                Observ = cabecera.Observ,
                Anulado = cabecera.Anulado,
                Estado = cabecera.Estado
            });
        }
    }

    /// <summary>
    /// Adds one line per document on the other side of a direct link of this asient, taken from
    /// V_Comprobante_Vincu_Directo. Links are grouped by contra table, and only the keys
    /// TablaContables, "NOCONTABLES", "STKLIBROS" and "AUTOSTOCK" produce lines; links under any
    /// other table add nothing.
    /// </summary>
    private static async Task AgregarVinculoContraAsync(
    SabioDbContext.SabioDbContext db,
    List<ComprobanteAplicacionLineaDTO> lineas,
    int asient)
    {
        // This anonymous shape is reused by the fallback Add below. Both must keep the same
        // property names, types and order, or the two anonymous types differ and the code no
        // longer compiles.
        var relaciones = await (
            from v in db.V_Comprobante_Vincu_Directo(asient).AsNoTracking()
            select new
            {
                v.AsientContra,
                v.TablaContra,
                v.Importe,
                v.ImporteDescontado,
                v.ClaseInterna,
                v.PermiteExpandir
            }).ToListAsync();

        // The fallback runs only when the view returns no links at all.
        if (relaciones.Count == 0)
        {
            // A '*' in Informatiny selects the origin side (TablaOrigen, Nbase1); any other value
            // selects the destination side (TablaDestino, Nbase2). The filter keeps the identity
            // whose Nbase1, its contra, is this asient.
            var identidad = await ResolverIdentidadPorAsientAsync(db, asient);
            var contraIdentity = identidad == null
                ? null
                : await ResolverIdentidadContableAsync(
                    db,
                    identidad.Informatiny == '*'
                        ? identidad.TablaOrigen
                        : identidad.TablaDestino,
                    identidad.Informatiny == '*'
                        ? identidad.Nbase1
                        : identidad.Nbase2,
                    x => x.Nbase1 == asient);

            // A link is built only when that identity carries a decimal Nrocom.
            if (contraIdentity?.Nrocom is decimal nroContra)
            {
                var saldo = await db.Claven.AsNoTracking()
                    .Where(c => c.Asiento == contraIdentity.Nbase2)
                    .Select(c => new {
                        c.Totopesald,
                        c.Total,
                        c.Iva1,
                        c.Iva2,
                        c.Iva3,
                        c.Iva4,
                        c.Iva5
                    })
                    .FirstOrDefaultAsync();
                // Example: Total 1000, Iva1 210 and the rest null give 1210. With Totopesald 300
                // the consumed amount is 910; with Totopesald 1500 it is -290, floored to 0. A
                // missing Claven row gives 0.
                var totalBaseContra = saldo == null ? 0m :
                    (saldo.Total ?? 0m) + (saldo.Iva1 ?? 0m) + (saldo.Iva2 ?? 0m) +
                    (saldo.Iva3 ?? 0m) + (saldo.Iva4 ?? 0m) + (saldo.Iva5 ?? 0m);
                var consumidoContra = Math.Max(0, totalBaseContra - (saldo?.Totopesald ?? 0m));
                // The consumed amount is used both as Importe and as ImporteDescontado, with the
                // standard class and expansion allowed.
                relaciones.Add(new
                {
                    AsientContra = contraIdentity.Nbase2,
                    TablaContra = contraIdentity.Tabla,
                    Importe = consumidoContra,
                    ImporteDescontado = consumidoContra,
                    ClaseInterna = ClaseInternaComprobante.Estandar,
                    PermiteExpandir = true
                });
            }
        }

        // Still empty after the fallback: nothing to add.
        if (relaciones.Count == 0)
        {
            return;
        }

        // Blank contra tables count as accounting ones, and the rest are trimmed and upper-cased,
        // so " stklibros" lands under "STKLIBROS".
        var contrasPorTabla = relaciones
            .GroupBy(r => string.IsNullOrWhiteSpace(r.TablaContra)
                ? TablaContables
                : r.TablaContra.Trim().ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.ToList());

        // Accounting contras: the header is Claven. Total is the header total plus all five VAT
        // amounts, and Saldo is Totopesald.
        if (contrasPorTabla.TryGetValue(TablaContables, out var contrasContables) && contrasContables.Count > 0)
        {
            // Left as a deferred sequence; EF Core translates the Contains below into an SQL IN
            // filter.
            var listaAsientes = contrasContables.Select(r => r.AsientContra);
            var datosCabecera = await db.Claven
                .AsNoTracking()
                .Where(c => listaAsientes.Contains(c.Asiento))
                .Select(c => new
                {
                    c.Asiento,
                    c.Compro,
                    c.Nrocom,
                    c.Fecha,
                    c.TipoTran,
                    c.Nomcomer,
                    c.Observ,
                    c.Anulado,
                    c.Estado,
                    c.Salto,
                    MontoCabecera = c.Total ?? 0m,
                    SaldoCabecera = c.Totopesald ?? 0m,
                    IvaCabecera = (c.Iva1 ?? 0m) + (c.Iva2 ?? 0m) + (c.Iva3 ?? 0m) + (c.Iva4 ?? 0m) + (c.Iva5 ?? 0m)
                })
                .ToListAsync();

            // The loop runs over headers, not links, so a link without a header row adds no line.
            // When several links share one AsientContra, the first one supplies the amounts and
            // flags.
            foreach (var cabecera in datosCabecera)
            {
                var relacion = contrasContables.FirstOrDefault(r => r.AsientContra == cabecera.Asiento);
                if (relacion == null) continue;

                var relacionRaw = contrasContables.First(r => r.AsientContra == cabecera.Asiento);
                lineas.Add(new ComprobanteAplicacionLineaDTO
                {
                    Asient = cabecera.Asiento,
                    Tabla = TablaContables,
                    Compro = cabecera.Compro ?? string.Empty,
                    Nrocom = cabecera.Nrocom ?? string.Empty,
                    Fecha = cabecera.Fecha == DateTime.MinValue ? null : cabecera.Fecha,
                    Importe = IdentidadContable.CalcularImporteDescontado(relacion.Importe, relacion.ImporteDescontado),
                    Total = cabecera.MontoCabecera + cabecera.IvaCabecera,
                    Saldo = cabecera.SaldoCabecera,
                    Salto = cabecera.Salto,
                    Nombre = cabecera.Nomcomer,
                    Observ = cabecera.Observ,
                    TipoTransac = cabecera.TipoTran,
                    ClaseInterna = relacionRaw.ClaseInterna,
                    PermiteExpandir = relacionRaw.PermiteExpandir,
                    Anulado = cabecera.Anulado,
                    Estado = cabecera.Estado
                });
            }
        }

        // Non-accounting contras are matched on Movcomproc.Nint. Links without an AsientContra are
        // dropped, and both Total and Saldo show the header's Monto.
        if (contrasPorTabla.TryGetValue("NOCONTABLES", out var contrasNoContables) && contrasNoContables.Count > 0)
        {
            var listaNumints = contrasNoContables.Select(r => r.AsientContra).Where(n => n.HasValue).Select(n => n!.Value);
            var datosCabecera = await db.Movcomproc
                .AsNoTracking()
                .Where(m => listaNumints.Contains(m.Nint))
                .Select(m => new
                {
                    Numint = m.Nint,
                    m.Compro,
                    m.Nrocom,
                    m.Fecha,
                    m.Nomcomer,
                    m.Observ,
                    m.Anulado,
                    m.Estado,
                    m.Salto,
                    MontoCabecera = m.Monto
                })
                .ToListAsync();

            foreach (var cabecera in datosCabecera)
            {
                var relacion = contrasNoContables.FirstOrDefault(r => r.AsientContra == cabecera.Numint);
                if (relacion == null) continue;

                var relacionRaw = contrasNoContables.First(r => r.AsientContra == cabecera.Numint);
                lineas.Add(new ComprobanteAplicacionLineaDTO
                {
                    Asient = cabecera.Numint,
                    Tabla = "MOVCOMPROC",
                    Compro = cabecera.Compro ?? string.Empty,
                    Nrocom = cabecera.Nrocom ?? string.Empty,
                    Fecha = cabecera.Fecha == DateTime.MinValue ? null : cabecera.Fecha,
                    Importe = IdentidadContable.CalcularImporteDescontado(relacion.Importe, relacion.ImporteDescontado),
                    Total = cabecera.MontoCabecera,
                    Saldo = cabecera.MontoCabecera,
                    Salto = cabecera.Salto,
                    Nombre = cabecera.Nomcomer,
                    Observ = cabecera.Observ,
                    ClaseInterna = relacionRaw.ClaseInterna,
                    PermiteExpandir = relacionRaw.PermiteExpandir,
                    Anulado = cabecera.Anulado,
                    Estado = cabecera.Estado
                });
            }
        }

        // STKLIBROS contras take two steps: Stklibros rows whose Nintrefer matches give the
        // Nintegral, which then selects the Movcomproc header by Nint. The line's Asient is that
        // header's Nint, not the stock key.
        if (contrasPorTabla.TryGetValue("STKLIBROS", out var contrasStkLibros) && contrasStkLibros.Count > 0)
        {
            var listaAsientes = contrasStkLibros.Select(r => r.AsientContra);
            // The normalised key, as the stored decimal, so the filter runs in SQL.
            var clavesStock = listaAsientes.Where(a => a > 0).Select(a => (decimal?)a).ToList();
            var nrosIntegrados = await db.Stklibros
                .AsNoTracking()
                .Where(s => clavesStock.Contains(s.Nintrefer))
                .Select(s => new { Nint = IdentidadContable.NormalizarClaveStock(s.Nintrefer), s.Nintegral })
                .ToListAsync();

            // Only maps whose normalised key has a value are kept. Convert.ToInt32 throws on an
            // Nintegral outside the int range.
            var listaNumints = nrosIntegrados.Where(mapa => mapa.Nint.HasValue).Select(mapa => Convert.ToInt32(mapa.Nintegral)).ToList();

            var datosCabecera = await db.Movcomproc
                .AsNoTracking()
                .Where(m => listaNumints.Contains(m.Nint))
                .Select(m => new
                {
                    m.Nint,
                    m.Compro,
                    m.Nrocom,
                    m.Fecha,
                    m.Nomcomer,
                    m.Observ,
                    m.Anulado,
                    m.Estado,
                    m.Salto,
                    MontoCabecera = m.Monto
                })
                .ToListAsync();

            // The loop runs over map rows, so two Stklibros rows pointing at the same Nintegral
            // add two lines.
            foreach (var mapa in nrosIntegrados)
            {
                var cabecera = datosCabecera.FirstOrDefault(d => d.Nint == mapa.Nintegral);
                if (cabecera == null || mapa.Nint == null) continue;

                // The link is found through the normalised stock key, the same form the filter
                // above used.
                var relacion = contrasStkLibros.FirstOrDefault(r => r.AsientContra == mapa.Nint);
                if (relacion == null) continue;

                var relacionRaw = contrasStkLibros.First(r => r.AsientContra == mapa.Nint);
                lineas.Add(new ComprobanteAplicacionLineaDTO
                {
                    Asient = cabecera.Nint,
                    Tabla = "MOVCOMPROC",
                    Compro = cabecera.Compro ?? string.Empty,
                    Nrocom = cabecera.Nrocom ?? string.Empty,
                    Fecha = cabecera.Fecha == DateTime.MinValue ? null : cabecera.Fecha,
                    Importe = IdentidadContable.CalcularImporteDescontado(relacion.Importe, relacion.ImporteDescontado),
                    Total = cabecera.MontoCabecera,
                    Saldo = cabecera.MontoCabecera,
                    Salto = cabecera.Salto,
                    Nombre = cabecera.Nomcomer,
                    Observ = cabecera.Observ,
                    ClaseInterna = relacionRaw.ClaseInterna,
                    PermiteExpandir = relacionRaw.PermiteExpandir,
                    Anulado = cabecera.Anulado,
                    Estado = cabecera.Estado
                });
            }
        }

        // AUTOSTOCK contras are matched on Movcomproc.Nint1, joined to Comprobantes so that codes
        // without a definition drop out. These lines carry no name, remarks, void flag or state.
        if (contrasPorTabla.TryGetValue("AUTOSTOCK", out var contrasStock) && contrasStock.Count > 0)
        {
            var listaNumints = contrasStock.Select(r => r.AsientContra).Where(n => n.HasValue).Select(n => n!.Value).ToList();

            var comprobantes = await (
                from c in db.Movcomproc
                join sc in db.Comprobantes
                    on c.Compro equals sc.Codigo
                where listaNumints.Contains(c.Nint1)
                select new
                {
                    c.Nint1,
                    c.Compro,
                    c.Nrocom,
                    c.Fecha,
                    c.Monto,
                    c.Saldo,
                    c.Salto
                }).ToListAsync();

            foreach (var c in comprobantes)
            {
                var relacion = contrasStock.FirstOrDefault(r => r.AsientContra == c.Nint1);
                if (relacion == null) continue;

                var relacionRaw = contrasStock.First(r => r.AsientContra == c.Nint1);
                lineas.Add(new ComprobanteAplicacionLineaDTO
                {
                    Asient = c.Nint1,
                    Tabla = "MOVCOMPROC",
                    Compro = c.Compro ?? string.Empty,
                    Nrocom = c.Nrocom ?? string.Empty,
                    Fecha = c.Fecha == DateTime.MinValue ? null : c.Fecha,
                    Importe = IdentidadContable.CalcularImporteDescontado(relacion.Importe, relacion.ImporteDescontado),
                    Total = c.Monto,
                    Saldo = c.Saldo,
                    Salto = c.Salto,
                    ClaseInterna = relacionRaw.ClaseInterna,
                    PermiteExpandir = relacionRaw.PermiteExpandir
                });
            }
        }
    }

    /// <summary>
    /// Keeps one line per (Asient, upper-cased Tabla), preferring the consulted line and otherwise
    /// the first in input order. Lines are then sorted by Salto, consulted before others, Fecha,
    /// and Nrocom ordinally ignoring case. A null Tabla groups as "", and a null Fecha sorts before
    /// any date.
    /// </summary>
    private static List<ComprobanteAplicacionLineaDTO> DeduplicarAplicaciones(
        List<ComprobanteAplicacionLineaDTO> lineas)
    {
        return lineas
            // Deduplica por comprobante físico: una sola línea por comprobante.
            .GroupBy(l => (l.Asient, Tabla: (l.Tabla ?? string.Empty).ToUpperInvariant()))
            .Select(g => g.FirstOrDefault(x => x.EsConsultado) ?? g.First())
            .OrderBy(l => l.Salto)
            .ThenBy(l => l.EsConsultado ? 0 : 1)
            .ThenBy(l => l.Fecha)
            .ThenBy(l => l.Nrocom, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Maps document codes to their (Tipo, Tabla) definitions. Codes are trimmed, upper-cased and
    /// made distinct first, and an empty set skips the query. A null Tabla becomes "".
    /// </summary>
    private static async Task<Dictionary<string, (short Tipcom, string Tabla)>> CargarDefinicionesComprobanteAsync(
        SabioDbContext.SabioDbContext db,
        IEnumerable<string> codigos)
    {
        var normalizados = codigos
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim().ToUpperInvariant())
            .Distinct()
            .ToList();

        if (normalizados.Count == 0)
        {
            return [];
        }

        // The filter compares the normalised codes in SQL, so stored codes that differ in case or
        // padding match only as the database's comparison allows.
        var definiciones = await db.Comprobantes
            .AsNoTracking()
            .Where(c => normalizados.Contains(c.Codigo))
            .Select(c => new { Compro = c.Codigo, c.Tipo, c.Tabla })
            .ToListAsync();

        // ToDictionary throws if two returned codes normalise to the same key.
        return definiciones.ToDictionary(
            d => d.Compro.Trim().ToUpperInvariant(),
            d => (d.Tipo, Tabla: d.Tabla ?? string.Empty));
    }

    /// <summary>
    /// Turns a trace chain into one line per node, ordered by Salto, then Fecha. Paso follows the
    /// sign of Salto: "Vino de" below zero, "Siguió a" above zero, "Relacionado" at zero. The
    /// consulted node is labelled "Este" instead.
    /// </summary>
    private static List<ComprobanteAplicacionLineaDTO> MapearHistorialDesdeCadena(
        TrazabilidadComprobanteDTO cadena,
        int asient,
        string tabla)
    {
        // The chain's own Consultado table wins over the argument. When the chain has none, tabla
        // must not be null, since it is trimmed directly.
        var tablaConsultada = (cadena.Consultado?.Tabla ?? tabla).Trim().ToUpperInvariant();
        var lineas = new List<ComprobanteAplicacionLineaDTO>();

        foreach (var nodo in cadena.Nodos.OrderBy(n => n.Salto).ThenBy(n => n.Fecha))
        {
            // A node counts as consulted only when both its asient and its table match, so the
            // same asient under another table is not marked.
            var esConsultado = nodo.Asient == asient && TablasIguales(nodo.Tabla, tablaConsultada);
            // Without a link the node's own Monto becomes Importe, EsParcial is false, and Origen
            // and Destino are formatted from null nodes.
            var vinculo = VinculoDeNodo(cadena, nodo);
            var origenNodo = vinculo == null ? null : BuscarNodo(cadena.Nodos, vinculo.DesdeAsient, vinculo.DesdeTabla);
            var destinoNodo = vinculo == null ? null : BuscarNodo(cadena.Nodos, vinculo.HastaAsient, vinculo.HastaTabla);
            lineas.Add(new ComprobanteAplicacionLineaDTO
            {
                Asient = nodo.Asient,
                Tabla = (nodo.Tabla ?? string.Empty).Trim().ToUpperInvariant(),
                Compro = nodo.Compro ?? string.Empty,
                Nrocom = nodo.Nrocom ?? string.Empty,
                Fecha = nodo.Fecha == DateTime.MinValue ? null : nodo.Fecha,
                Total = nodo.Monto,
                Saldo = nodo.Saldo,
                Importe = vinculo?.Monto ?? nodo.Monto,
                Salto = nodo.Salto,
                EsConsultado = esConsultado,
                Nombre = nodo.Nombre,
                Observ = nodo.Observ,
                Anulado = nodo.Anulado,
                Estado = nodo.Estado,
                EsParcial = vinculo?.Parcial ?? false,
                Paso = esConsultado
                    ? "Este"
                    : nodo.Salto < 0
                        ? "Vino de"
                        : nodo.Salto > 0
                            ? "Siguió a"
                            : "Relacionado",
                TipoVinculo = esConsultado
                    ? "Consultado"
                    : TextoTipoVinculo(vinculo?.Tipo, destinoNodo?.Compro, nodo.Salto),
                Origen = FormatearComproNro(origenNodo?.Compro, origenNodo?.Nrocom),
                Destino = FormatearComproNro(destinoNodo?.Compro, destinoNodo?.Nrocom)
            });
        }

        return lineas;
    }

    /// <summary>
    /// Builds the history result from steps and an optional chain. Non-stock steps are
    /// deduplicated, their steps are recalculated from the history links, and then they are
    /// deduplicated again. Success holds when the chain has no error or at least one step survived:
    /// an error with 3 steps still succeeds, and with 0 steps it fails.
    /// </summary>
    private static ComprobanteHistorialDTO ArmarHistorial(
        List<ComprobanteAplicacionLineaDTO> pasos,
        TrazabilidadComprobanteDTO? cadena,
        bool esStock,
        int asient,
        string tabla)
    {
        // Runs first, so deduplication, which keeps each group's EsConsultado line, sees its
        // effect on pasos.
        AsegurarConsultadoEnPasos(pasos, cadena, asient, tabla);

        // Stock steps keep their incoming order and duplicates; all others go through
        // DeduplicarAplicaciones.
        var paraHistorial = esStock
            ? pasos
            : DeduplicarAplicaciones(pasos);

        // When no step is flagged, the first step with the same asient is used, whatever its
        // table.
        var consultado = paraHistorial.FirstOrDefault(p => p.EsConsultado)
            ?? paraHistorial.FirstOrDefault(p => p.Asient == asient);
        var encabezadoConsultado = cadena?.Consultado;
        // The title falls back to the chain's Consultado and then to "". Blank parts are trimmed
        // away, so two empty parts give an empty title.
        var compro = consultado?.Compro ?? encabezadoConsultado?.Compro ?? string.Empty;
        var nrocom = consultado?.Nrocom ?? encabezadoConsultado?.Nrocom ?? string.Empty;
        var vinculosHistorial = ArmarVinculosHistorial(paraHistorial, cadena, asient, tabla);

        if (!esStock)
        {
            // DeduplicarAplicaciones also sorts by Salto, so calling it after
            // RecalcularSaltosDesdeOrigen puts the steps back in Salto order.
            RecalcularSaltosDesdeOrigen(paraHistorial, vinculosHistorial);
            paraHistorial = DeduplicarAplicaciones(paraHistorial);
        }

        // A blank chain error is reported as null, and a null tabla is reported as "".
        return new ComprobanteHistorialDTO
        {
            Success = string.IsNullOrEmpty(cadena?.Error) || paraHistorial.Count > 0,
            Error = string.IsNullOrWhiteSpace(cadena?.Error) ? null : cadena.Error,
            Titulo = $"{compro} {nrocom}".Trim(),
            Nombre = consultado?.Nombre ?? encabezadoConsultado?.Nombre,
            Diagnostico = cadena?.DondeSeCorto,
            Truncado = cadena?.Truncado ?? false,
            EsStock = esStock,
            AsientConsultado = asient,
            TablaConsultada = tabla ?? string.Empty,
            Pasos = paraHistorial,
            Vinculos = vinculosHistorial
        };
    }

    #endregion

    #region Vínculos del historial de aplicaciones

    /// <summary>Datos de la cabecera de un comprobante vinculado, para armar su línea del historial.</summary>
    private sealed record DatosCabecera(
        string Compro,
        string Nrocom,
        DateTime Fecha,
        decimal? Saldo,
        string Nomcomer,
        string Observ,
        bool Anulado,
        string Estado,
        decimal Total);

    /// <summary>
    /// Identidad de trazabilidad de un asiento, leída de V_COMPROBANTES_BASE: Nbase1 es el asiento
    /// base y Nbase2 su contra; '*' en Informatiny marca un asiento sin contra (él mismo es el origen).
    /// </summary>
    private static async Task<IdentidadContable?> ResolverIdentidadPorAsientAsync(
        SabioDbContext.SabioDbContext db,
        int asient)
    {
        // Takes the first view row for this asient. If the asient exists under several tables,
        // which row is used depends on the database's row order.
        var fila = await db.V_Comprobantes_Base.AsNoTracking()
            .Where(v => v.Asient == asient)
            .Select(v => new { v.Tabla, v.Contra, v.Nrocom })
            .FirstOrDefaultAsync();
        if (fila == null)
        {
            return null;
        }

        // The contra's table is looked up in a second query only when Contra is positive; a null,
        // zero or negative Contra leaves it null.
        string? tablaContra = fila.Contra is > 0
            ? await db.V_Comprobantes_Base.AsNoTracking()
                .Where(v => v.Asient == fila.Contra)
                .Select(v => v.Tabla)
                .FirstOrDefaultAsync()
            : null;

        return IdentidadContable.Desde(fila.Tabla, tablaContra, asient, fila.Contra, fila.Nrocom);
    }

    /// <summary>
    /// Identidades de la tabla dada vinculadas al número nbase (por asiento o por contra), vistas
    /// desde su base: Nbase1 es la contra que apuntan y Nbase2 la fila misma. La primera que cumple
    /// el filtro.
    /// </summary>
    private static async Task<IdentidadContable?> ResolverIdentidadContableAsync(
        SabioDbContext.SabioDbContext db,
        string tabla,
        int? nbase,
        Expression<Func<IdentidadContable, bool>> filtro)
    {
        // A null, zero or negative nbase returns null without querying.
        if (nbase is not > 0)
        {
            return null;
        }

        // Compares Tabla exactly in SQL without normalising it, and matches rows where nbase is
        // either the row's own asient or its contra.
        var filas = await db.V_Comprobantes_Base.AsNoTracking()
            .Where(v => v.Tabla == tabla && (v.Asient == nbase || v.Contra == nbase))
            .Select(v => new { v.Tabla, v.Asient, v.Contra, v.Nrocom })
            .ToListAsync();

        // The filter is compiled and applied in memory. Desde is given (Tabla, Tabla, Contra,
        // Asient, Nrocom), with contra before asient, the reverse of
        // ResolverIdentidadPorAsientAsync, which is what makes Nbase1 the contra here.
        var cumple = filtro.Compile();
        return filas
            .Select(f => IdentidadContable.Desde(f.Tabla, f.Tabla, f.Contra, f.Asient, f.Nrocom))
            .FirstOrDefault(cumple);
    }

    /// <summary>
    /// (esConsultado, esSiguiente, esAnterior) de un asiento contable: si está en su tabla de origen,
    /// si otros comprobantes se le aplicaron (es Origen en DETAPLICACIONES) y si él se aplicó a otro
    /// (es Destin).
    /// </summary>
    private static async Task<(bool EsConsultado, bool EsSiguiente, bool EsAnterior)> ClasificarVinculosContablesAsync(
        SabioDbContext.SabioDbContext db,
        string tablaOrigen,
        string tablaDestino,
        int asient)
    {
        // The three queries are awaited one after another. A single DbContext does not allow
        // concurrent operations, so they cannot be run with Task.WhenAll.
        var esConsultado = await db.V_Comprobantes_Base.AsNoTracking()
            .AnyAsync(v => v.Asient == asient && (v.Tabla == tablaOrigen || v.Tabla == tablaDestino));
        var esSiguiente = await db.Detaplicaciones.AsNoTracking().AnyAsync(d => d.Origen == asient);
        var esAnterior = await db.Detaplicaciones.AsNoTracking().AnyAsync(d => d.Destin == asient);
        return (esConsultado, esSiguiente, esAnterior);
    }

    /// <summary>
    /// (esConsultado, esSiguiente, esAnterior) de un comprobante no contable: si existe, si otros
    /// renglones (o, con la tabla contable, asientos) lo toman como origen, y si sus renglones vienen
    /// de otro comprobante (Ctrcom).
    /// </summary>
    private static async Task<(bool EsConsultado, bool EsSiguiente, bool EsAnterior)> ClasificarVinculosNoContablesAsync(
        SabioDbContext.SabioDbContext db,
        string tablaContable,
        int numint)
    {
        // Existence in Movnocontables decides esConsultado.
        var esConsultado = await db.Movnocontables.AsNoTracking().AnyAsync(m => m.Numint == numint);
        // Collects the Numint of every detail line of this document; these are what other lines
        // may point at through Ctrcom.
        var renglones = await db.Detmovnoconart.AsNoTracking()
            .Where(d => d.Numero == numint)
            .Select(d => d.Numint)
            .ToListAsync();

        // Without detail lines esSiguiente is false and no further query runs. Otherwise it is
        // true when another document's line has its Ctrcom in these lines, or, for the accounting
        // table, when DETCONXNOCONXART references one of them.
        var esSiguiente = renglones.Count > 0
            && (await db.Detmovnoconart.AsNoTracking().AnyAsync(d => renglones.Contains(d.Ctrcom) && d.Numero != numint)
                || (tablaContable == TablaContables
                    && await db.Detconxnoconxart.AsNoTracking().AnyAsync(c => renglones.Contains(c.Numint))));
        // A line whose Ctrcom is positive and differs from its own Numint came from another
        // document.
        var esAnterior = await db.Detmovnoconart.AsNoTracking()
            .AnyAsync(d => d.Numero == numint && d.Ctrcom > 0 && d.Ctrcom != d.Numint);
        return (esConsultado, esSiguiente, esAnterior);
    }

    /// <summary>
    /// Aplicaciones entre asientos de la misma tabla (DETAPLICACIONES, en los dos sentidos): una línea
    /// por comprobante del otro lado, con lo aplicado descontado del total de su factura.
    /// </summary>
    private static async Task<List<ComprobanteAplicacionLineaDTO>> ObtenerRelacionMismaTablaAsync(
        SabioDbContext.SabioDbContext db,
        int asient,
        string tablaOrigen,
        string tablaDestino,
        bool esConsultado)
    {
        // Loads every application with this asient on either side.
        var apps = await db.Detaplicaciones.AsNoTracking()
            .Where(d => d.Origen == asient || d.Destin == asient)
            .ToListAsync();

        // Groups are keyed by the counterpart, and self-applications key to this asient and are
        // dropped. Example for asient 5: rows (5→9, 100) and (5→9, 50) give group 9 with
        // TotalVinculo 150 and Salto +1. If a counterpart appears on both sides, the first row in
        // the group sets its Salto.
        List<ComprobanteAplicacionLineaDTO> lineas = [];
        // Importe 0 makes the header's invoice amount stand in, so the line shows the applied sum
        // capped at that amount. Documents applied to this one come after it (+1), the ones it was
        // applied to come before it (-1).
        await AgregarCabecerasContablesAsync(db, lineas, apps
            .GroupBy(a => a.Origen == asient ? a.Destin : a.Origen)
            .Where(g => g.Key != asient)
            .Select(g => (Asient: g.Key, Importe: 0m, TotalVinculo: g.Sum(a => a.Monto), Salto: g.First().Origen == asient ? 1 : -1))
            .ToList());

        // Salto is only ever +1 or -1 here, so the two labels cover every line.
        foreach (var l in lineas)
        {
            l.EsAnterior = l.Salto < 0;
            l.Paso = l.Salto < 0 ? "Vino de" : "Siguió a";
            l.TipoVinculo = l.Salto < 0 ? "Origen" : "Aplicado";
        }

        return lineas;
    }

    /// <summary>
    /// Vínculos de un asiento con comprobantes de otra tabla: los no contables cuyos renglones
    /// facturó (DETCONXNOCONXART), como los carga CargarAplicacionesPorAsientoBidireccionalAsync.
    /// </summary>
    private static Task<List<ComprobanteAplicacionLineaDTO>> ObtenerRelacionContableCruzadaAsync(
        SabioDbContext.SabioDbContext db,
        int asient,
        string tablaOrigen,
        string tablaDestino,
        bool esConsultado)
        => CargarAplicacionesPorAsientoBidireccionalAsync(db, asient);

    /// <summary>
    /// Comprobantes asociados a un movimiento de stock (MOV_ARTICULOS.NROCON, distinto de él mismo)
    /// con la cantidad que el movimiento descontó.
    /// </summary>
    private static async Task<List<(long NintRef, decimal? Monto)>> ObtenerVinculosConsultaStockAsync(
        SabioDbContext.SabioDbContext db,
        int nroint)
    {
        // Linked document numbers are the distinct Nrocon values of the movement's rows, excluding
        // null, non-positive values and the movement itself.
        var asociados = await db.Mov_Articulos.AsNoTracking()
            .Where(m => m.Nroint == nroint && m.Nrocon != null && m.Nrocon > 0 && m.Nrocon != nroint)
            .Select(m => m.Nrocon!.Value)
            .Distinct()
            .ToListAsync();
        if (asociados.Count == 0)
        {
            return [];
        }

        // The total is the sum of Cantid over all detail lines of the movement, with null counted
        // as 0. It is not split per linked document.
        var cantidad = await db.Det_Mov_Articulos.AsNoTracking()
            .Where(d => d.Nroint == nroint)
            .SumAsync(d => d.Cantid ?? 0m);
        // Every link gets the same total. For example, links 40 and 41 with detail quantities 3
        // and 2 give (40, 5) and (41, 5).
        return asociados.Select(n => ((long)n, (decimal?)cantidad)).ToList();
    }

    private static async Task<Dictionary<int, DatosCabecera>> LeerDatosCabecerasContablesAsync(
        SabioDbContext.SabioDbContext db,
        IEnumerable<(int Asient, decimal Importe, decimal TotalVinculo, int Salto)> grupos)
    {
        // Duplicate asients are removed, and an empty set returns an empty map without a query.
        var asientos = grupos.Select(g => g.Asient).Distinct().ToList();
        if (asientos.Count == 0)
        {
            return [];
        }

        // Anulado means Fecanu is set, Saldo is left null, and Estado is empty for accounting
        // headers.
        var filas = await db.Movcontables.AsNoTracking()
            .Where(m => asientos.Contains(m.Asient))
            .Select(m => new { m.Asient, m.Compro, m.Nrocom, m.Fecha, m.Titula, m.Observ, m.Fecanu, m.Total })
            .ToListAsync();
        return filas
            .GroupBy(m => m.Asient)
            .ToDictionary(g => g.Key, g =>
            {
                // Several Movcontables rows can share an asient, and only the first one read is
                // used.
                var m = g.First();
                return new DatosCabecera(m.Compro ?? string.Empty, m.Nrocom ?? string.Empty, m.Fecha, null,
                    m.Titula ?? string.Empty, m.Observ ?? string.Empty, m.Fecanu != null, string.Empty, m.Total);
            });
    }

    private static async Task<Dictionary<int, DatosCabecera>> LeerDatosCabecerasNoContablesAsync(
        SabioDbContext.SabioDbContext db,
        IEnumerable<(int Asient, decimal Importe, decimal TotalVinculo, int Salto)> grupos)
    {
        // Duplicates are removed, and an empty set returns an empty map without a query.
        var numints = grupos.Select(g => g.Asient).Distinct().ToList();
        if (numints.Count == 0)
        {
            return [];
        }

        var filas = await db.Movnocontables.AsNoTracking()
            .Where(m => numints.Contains(m.Numint))
            .Select(m => new { m.Numint, m.Compro, m.Nrocom, m.Fecha, m.Saldo, m.Titula, m.Observ, m.Fecanu, m.Estado, m.Total })
            .ToListAsync();
        return filas
            .GroupBy(m => m.Numint)
            .ToDictionary(g => g.Key, g =>
            {
                var m = g.First();
                // A null Fecha becomes DateTime.MinValue, which the line builders then show as
                // null. A null Total becomes 0, and Estado is its string form.
                return new DatosCabecera(m.Compro ?? string.Empty, m.Nrocom ?? string.Empty, m.Fecha ?? DateTime.MinValue, m.Saldo,
                    m.Titula ?? string.Empty, m.Observ ?? string.Empty, m.Fecanu != null, m.Estado.ToString(), m.Total ?? 0m);
            });
    }

    /// <summary>
    /// When the key is missing the method returns false and cabecera is left at its default, so
    /// callers must skip the entry, as both callers do.
    /// </summary>
    private static bool TryObtenerDatosCabecera(
        Dictionary<int, DatosCabecera> datos,
        int asient,
        out DatosCabecera cabecera)
        => datos.TryGetValue(asient, out cabecera!);

    /// <summary>El importe total de la factura de la cabecera.</summary>
    private static decimal ObtenerMontoFactura(DatosCabecera cabecera) => cabecera.Total;

    #endregion
}
