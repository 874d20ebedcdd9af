/*
 * Fills a MercadoLibre settings DTO with option lists read from the ERP tables: deposits, price
 * lists, document types, sellers, payment forms, bank accounts, cash boxes, final-consumer
 * accounts, rubros, subrubros and brands. Nearly every list follows one pattern: a no-tracking
 * query projects only the key and name columns, the rows are materialized, and each is then
 * formatted in memory into a MercadoLibreOpcionDTO with an invariant-culture Clave and a display
 * Texto. The queries share one DbContext and each is awaited before the next starts, because a
 * single EF Core context does not allow concurrent operations. The only input read from the DTO is
 * the configured consumer account.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.MercadoLibre;
using SabioDbContext;
using System.Globalization;

namespace SabioAPI.Services.MercadoLibre
{
    public sealed partial class MercadoLibrePublicacionesService
        : ServiceErrorBase, IMercadoLibrePublicacionesService
    {
        /// <summary>
        /// Writes every result into dto and returns nothing; dto.Reglas must be non-null. If ct
        /// cancels a query partway through, the properties assigned before it stay filled.
        /// </summary>
        public async Task ObtenerCatalogosAsync(
            MercadoLibreAjustesDTO dto,
            SabioDbContext.SabioDbContext db,
            CancellationToken ct = default)
        {
            // Kept so the configured account can be put back into the consumer list later, even
            // when the filters below leave it out.
            int? reglasCuenta = dto.Reglas.CuentaConsumidorFinal;

            // Formatting runs after ToListAsync, so the trimming and fallbacks are done in memory
            // rather than in SQL. A deposit 3 with a blank name becomes "Depósito 3".
            dto.Depositos = (await db.Depositos
                .AsNoTracking()
                .OrderBy(d => d.Numero)
                .Select(d => new { d.Numero, d.Nombre })
                .ToListAsync(ct))
                .Select(d => new MercadoLibreOpcionDTO
                {
                    Clave = d.Numero.ToString(CultureInfo.InvariantCulture),
                    Texto = string.IsNullOrWhiteSpace(d.Nombre)
                        ? $"Depósito {d.Numero}"
                        : d.Nombre.Trim()
                })
                .ToList();

            // A null Descri still keeps the separator, so list 4 shows as "4 · ".
            dto.Listas = (await db.Listaprecios
                .AsNoTracking()
                .OrderBy(l => l.Numero)
                .Select(l => new { l.Numero, l.Descri })
                .ToListAsync(ct))
                .Select(l => new MercadoLibreOpcionDTO
                {
                    Clave = l.Numero.ToString(CultureInfo.InvariantCulture),
                    Texto = $"{l.Numero} · {l.Descri?.Trim()}"
                })
                .ToList();

            // Ordering uses the untrimmed codes in the database, and the keys are trimmed only
            // afterwards.
            dto.ComprobantesPedido = (await db.Comprobantes
                .AsNoTracking()
                .Where(c => c.Tabla == "MOVNOCONTABLES"
                         && c.Tipo == 1)
                .OrderBy(c => c.Codigo)
                .Select(c => new { c.Codigo, c.Descri })
                .ToListAsync(ct))
                .Select(c => new MercadoLibreOpcionDTO
                {
                    Clave = c.Codigo.Trim(),
                    Texto = $"{c.Codigo.Trim()} · {c.Descri?.Trim()}"
                })
                .ToList();

            // One query feeds both the invoice list and the credit-note list, so the table is read
            // once for both.
            var comprobantes = await db.Comprobantes
                .AsNoTracking()
                .Where(c => c.Tabla == "MOVCONTABLES"
                         && c.Tipo == 1)
                .OrderBy(c => c.Codigo)
                .Select(c => new
                {
                    c.Codigo,
                    c.Descri,
                    c.Signo
                })
                .ToListAsync(ct);

            // Any Signo other than "-" after trimming lands here, including null. Together with
            // the next filter, each row goes into exactly one of the two lists.
            dto.ComprobantesFactura = comprobantes
                .Where(c => c.Signo?.Trim() != "-")
                .Select(c => new MercadoLibreOpcionDTO
                {
                    Clave = c.Codigo.Trim(),
                    Texto = $"{c.Codigo.Trim()} · {c.Descri?.Trim()}"
                })
                .ToList();

            dto.ComprobantesNotaCredito = comprobantes
                .Where(c => c.Signo?.Trim() == "-")
                .Select(c => new MercadoLibreOpcionDTO
                {
                    Clave = c.Codigo.Trim(),
                    Texto = $"{c.Codigo.Trim()} · {c.Descri?.Trim()}"
                })
                .ToList();

            // Keeps every seller whose Deshab is anything other than true.
            dto.Vendedores = (await db.Vendedores
                .AsNoTracking()
                .Where(v => v.Deshab != true)
                .OrderBy(v => v.Nombre)
                .Select(v => new { v.Numero, v.Nombre })
                .ToListAsync(ct))
                .Select(v => new MercadoLibreOpcionDTO
                {
                    Clave = v.Numero.ToString(CultureInfo.InvariantCulture),
                    Texto = v.Nombre.Trim()
                })
                .ToList();

            // Only a null name gets the fallback "Forma 7". An empty or blank name trims to an
            // empty Texto.
            dto.FormasPago = (await db.Forpagos
                .AsNoTracking()
                .OrderBy(f => f.Numero)
                .Select(f => new { f.Numero, f.Nombre })
                .ToListAsync(ct))
                .Select(f => new MercadoLibreOpcionDTO
                {
                    Clave = f.Numero.ToString(CultureInfo.InvariantCulture),
                    Texto = f.Nombre?.Trim() ?? $"Forma {f.Numero}"
                })
                .ToList();

            // The Ctaban text is shown as the label, and "Cuenta 2" is used only when it is null.
            dto.CuentasBancarias = (await db.Cuebancos
                .AsNoTracking()
                .OrderBy(b => b.Numero)
                .Select(b => new { b.Numero, b.Ctaban })
                .ToListAsync(ct))
                .Select(b => new MercadoLibreOpcionDTO
                {
                    Clave = b.Numero.ToString(CultureInfo.InvariantCulture),
                    Texto = b.Ctaban?.Trim()
                        ?? $"Cuenta {b.Numero}"
                })
                .ToList();

            // Collection documents are matched on both Tipo and Tipnum and use the same "code ·
            // description" label.
            dto.ComprobantesCobro = (await db.Comprobantes
                .AsNoTracking()
                .Where(c => c.Tabla == "MOVCONTABLES"
                         && c.Tipo == 4
                         && c.Tipnum == 2)
                .OrderBy(c => c.Codigo)
                .Select(c => new { c.Codigo, c.Descri })
                .ToListAsync(ct))
                .Select(c => new MercadoLibreOpcionDTO
                {
                    Clave = c.Codigo.Trim(),
                    Texto = $"{c.Codigo.Trim()} · {c.Descri?.Trim()}"
                })
                .ToList();

            dto.ReglasComprobantes =
                await MercadoLibreVentasErp.ReglasComprobantesAsync(db, ct);

            // Passes a newly built rules object instead of dto.Reglas, so the default order
            // document does not depend on the rules the caller has configured.
            dto.PedidoPorDefecto = await MercadoLibreVentasErp
                .ComprobantePedidoAsync(
                    db,
                    new MercadoLibreReglasDTO(),
                    ct);

            // A box counts as open when it has any movement with no Feccie. Distinct shrinks the
            // result on the server, and the HashSet gives fast lookups in the projection below.
            HashSet<short> abiertas = (await db.Movcajas
                .AsNoTracking()
                .Where(m => m.Feccie == null)
                .Select(m => m.Nrocaj)
                .Distinct()
                .ToListAsync(ct))
                .ToHashSet();

            // Box 2 with an open movement gets "N° 2 · Caja abierta". Texto is the untrimmed
            // Nombre.
            dto.Cajas = (await db.Cajas
                .AsNoTracking()
                .OrderBy(c => c.Numero)
                .Select(c => new { c.Numero, c.Nombre })
                .ToListAsync(ct))
                .Select(c => new MercadoLibreOpcionDTO
                {
                    Clave = c.Numero.ToString(CultureInfo.InvariantCulture),
                    Texto = c.Nombre,
                    Detalle = abiertas.Contains(c.Numero)
                        ? $"N° {c.Numero} · Caja abierta"
                        : $"N° {c.Numero} · Caja cerrada"
                })
                .ToList();

            // The tax-regime numbers are those with Codiva 5 or a name containing CONSUMIDOR in
            // any case, since ToUpper is applied first. The list is then used in the Contains
            // filter below.
            List<short> consumidorFinal = await db.Regiva
                .AsNoTracking()
                .Where(r => r.Codiva == 5
                         || r.Nombre.ToUpper().Contains("CONSUMIDOR"))
                .Select(r => r.Numero)
                .ToListAsync(ct);

            // Take(500) keeps the first 500 accounts by name on the server. The in-memory
            // OrderByDescending is stable, so names containing "CONSUMIDOR" move to the front and
            // both groups stay alphabetical. Clave is Numint, while Detalle shows Numero.
            dto.CuentasConsumidorFinal = (await db.Cuentas
                .AsNoTracking()
                .Where(c =>
                    consumidorFinal.Contains(c.Regiva)
                    && c.Habili != true)
                .OrderBy(c => c.Nombre)
                .Take(500)
                .Select(c => new
                {
                    c.Numint,
                    c.Numero,
                    c.Nombre
                })
                .ToListAsync(ct))
                .OrderByDescending(c =>
                    c.Nombre.Contains(
                        "CONSUMIDOR",
                        StringComparison.OrdinalIgnoreCase))
                .Select(c => new MercadoLibreOpcionDTO
                {
                    Clave = c.Numint.ToString(CultureInfo.InvariantCulture),
                    Texto = c.Nombre.Trim(),
                    Detalle = $"N° {c.Numero}"
                })
                .ToList();

            // An empty list makes All true, so any positive configured account then gets looked
            // up. For example, a rule of 1234 triggers the lookup when no Clave equals "1234".
            bool agregarReferencia = reglasCuenta.HasValue
                && reglasCuenta.Value > 0
                && dto.CuentasConsumidorFinal.All(c =>
                    c.Clave != reglasCuenta.Value.ToString(
                        CultureInfo.InvariantCulture));

            // Looked up by Numint, the same field used as Clave. The result is null when no lookup
            // was needed or no account matched.
            var referencia = agregarReferencia
                ? await db.Cuentas
                    .AsNoTracking()
                    .Where(c => (int?)c.Numint == reglasCuenta)
                    .Select(c => new { c.Numero, c.Nombre })
                    .FirstOrDefaultAsync(ct)
                : null;

            // A configured account that no longer exists is simply not added.
            if (referencia is not null)
            {
                // Inserted at index 0 so the configured account comes first. The null-forgiving
                // operator holds because referencia is only non-null when reglasCuenta has a
                // positive value.
                dto.CuentasConsumidorFinal.Insert(
                    0,
                    new MercadoLibreOpcionDTO
                    {
                        Clave = reglasCuenta!.Value.ToString(
                            CultureInfo.InvariantCulture),
                        Texto = referencia.Nombre.Trim(),
                        Detalle = $"N° {referencia.Numero}"
                    });
            }

            // Rubros are ordered by name, and "Rubro N" is used only when the name is null.
            dto.Rubros = (await db.Rubros_Art
                .AsNoTracking()
                .OrderBy(r => r.Nombre)
                .Select(r => new { r.Numero, r.Nombre })
                .ToListAsync(ct))
                .Select(r => new MercadoLibreOpcionDTO
                {
                    Clave = r.Numero.ToString(CultureInfo.InvariantCulture),
                    Texto = r.Nombre?.Trim() ?? $"Rubro {r.Numero}"
                })
                .ToList();

            // Detalle carries the parent rubro number as text, such as "Rubro 3".
            dto.Subrubros = (await db.Subrubros_Art
                .AsNoTracking()
                .OrderBy(r => r.Nombre)
                .Select(r => new
                {
                    r.Numero,
                    r.Nombre,
                    r.Rubro
                })
                .ToListAsync(ct))
                .Select(r => new MercadoLibreOpcionDTO
                {
                    Clave = r.Numero.ToString(CultureInfo.InvariantCulture),
                    Texto = r.Nombre?.Trim() ?? $"Subrubro {r.Numero}",
                    Detalle = $"Rubro {r.Rubro}"
                })
                .ToList();

            // Brands use the same name ordering and null fallback, and this is the last list the
            // method assigns.
            dto.Marcas = (await db.Marca
                .AsNoTracking()
                .OrderBy(m => m.Nombre)
                .Select(m => new { m.Numero, m.Nombre })
                .ToListAsync(ct))
                .Select(m => new MercadoLibreOpcionDTO
                {
                    Clave = m.Numero.ToString(CultureInfo.InvariantCulture),
                    Texto = m.Nombre?.Trim() ?? $"Marca {m.Numero}"
                })
                .ToList();
        }
    }
}
