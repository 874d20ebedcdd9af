/*
 * Checks or adjusts one company database against survey answers: invoice booklets for the letters
 * its VAT category issues, a requested number of Depositos rows followed by enabling the choice of
 * Depositos on sales documents, and a dollar currency with its screens. Each async step opens its
 * own context through dbFactory for the given alias and reports into a shared Resultado instead of
 * throwing on unmet conditions. The static sets, maps and string helpers support this and other
 * parts of the same class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundRelevamientoBase
{
    /// <summary>
    /// Flags of a purchase document type; LlevaLibroIva combines NoContable and LibroIva.
    /// </summary>
    private sealed record TipoDeCompra
        (string Codigo, bool NoContable, bool MueveStock, bool Entra, bool LibroIva);

    /// <summary>
    /// Collects outcome text for one run: Hechos gets readable messages, Pendientes gets "key: what
    /// is missing" lines, and Aplicadas gets survey keys taken as applied; Fallas is not written by
    /// the methods here.
    /// </summary>
    public sealed class Resultado
    {
        public List<string> Hechos { get; } = [];
        public List<string> Fallas { get; } = [];
        public List<string> Pendientes { get; } = [];
        public List<string> Aplicadas { get; } = [];
    }

    private static readonly string[] PasosDeCompra = ["Orden de compra", "Remito", "Factura"];
    private static readonly string[] FamiliasConPrecio = ["COT", "PED", "FAC", "NCR", "NDB"];
    private static readonly string[] FamiliasFiscales = ["FAC", "NCR", "NDB"];

    /// <summary>
    /// Survey keys in "section.item" form; the set compares them ignoring case.
    /// </summary>
    public static readonly IReadOnlySet<string> SeAplicanSolas = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "empresa.condicion_iva",
            "empresa.sucursales",
            "ventas.circuito",
            "ventas.limite_credito",
            "ventas.percepciones",
            "precios.listas",
            "precios.con_iva",
            "precios.monedas",
            "stock.mueve",
            "stock.series",
            "stock.lotes",
            "stock.depositos",
            "compras.circuito",
            "tesoreria.cajas",
            "b2b.quiere",
            "b2b.stock",
            "b2b.pedido",
            "usuarios.perfiles",
        };

    private static readonly string[] FamiliasDeVenta = ["COT", "PED", "REM", "FAC", "NCR", "NDB"];
    private static readonly string[] FamiliasDeNotas = ["NCR", "NDB"];

    /// <summary>
    /// Keys are condition labels matched ignoring case; the short values are stored as given.
    /// </summary>
    private static readonly Dictionary<string, short> CodivaDeLaCondicion =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Responsable inscripto"] = 1,
            ["Monotributo"] = 6,
            ["Exento"] = 4,
        };

    /// <summary>
    /// Maps a step label to its family code, ignoring case, so "factura" also yields "FAC".
    /// </summary>
    private static readonly Dictionary<string, string> FamiliaDelPaso =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Cotización"] = "COT",
            ["Pedido"] = "PED",
            ["Remito"] = "REM",
            ["Factura"] = "FAC",
        };

    public static readonly IReadOnlySet<string> ParaSelrovik = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "empresa.ingresos_brutos",
            "empresa.puntos_venta",
            "ventas.aprobacion",
            "ventas.espresu",
            "ventas.condiciones",
            "ventas.comisiones",
            "ventas.fce",
            "ventas.exporta",
            "compras.retenciones",
            "precios.descuentos",
            "stock.produce",
            "compras.pagos",
            "tesoreria.bancos",
            "contabilidad.centros_costo",
            "b2b.precios",
        };

    private static readonly string[] PantallasMonedas = ["ABMMONEDAS", "ABMCOTIZA"];

    /// <summary>
    /// A type with NoContable set never counts, even when LibroIva is true.
    /// </summary>
    private static bool LlevaLibroIva(PlaygroundRelevamientoBase.TipoDeCompra c)
    {
        return !c.NoContable && c.LibroIva;
    }

    /// <summary>
    /// Uses the Regiva of the lowest-numbered Empresas row. If there is no row or Regiva is null,
    /// it returns without adding "empresa.condicion_iva" to either Aplicadas or Pendientes.
    /// </summary>
    private async System.Threading.Tasks.Task LetrasDeVentaAsync(string alias, PlaygroundRelevamientoBase.Resultado r, System.Threading.CancellationToken ct)
    {
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        short? cat = await db.Empresas.AsNoTracking()
                                          .OrderBy(e => e.Numero)
                                          .Select(e => e.Regiva)
                                          .FirstOrDefaultAsync(ct);
        if (!cat.HasValue)
        {
            return;
        }

        List<string> letras = await LetrasQueEmiteAsync(db, cat.Value, ct);
        // Codes of Comprobantes rows with Tipo 1 and Libiva 1; the local list is then used as an
        // IN filter on Comproxtal, and an empty list finds no booklets.
        List<string> fiscales = await db.Comprobantes.AsNoTracking()
                                                      .Where(c => c.Tipo == 1 && c.Libiva == 1)
                                                      .Select(c => c.Codigo)
                                                      .ToListAsync(ct);
        List<string> talonarios = await db.Comproxtal.AsNoTracking()
                                                    .Where(x => fiscales.Contains(x.Compro))
                                                    .Select(x => x.Letra)
                                                    .ToListAsync(ct);
        // Null letters become empty and all are trimmed, so a stored " a" covers the letter "A".
        HashSet<string> conTalonario = talonarios.Select(l => (l ?? string.Empty).Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Example: the category issues [A, B] and only A has a booklet, so faltan is [B] and
        // Pendientes gets "…con letra B"; with two missing, they are joined by " y ".
        string[] faltan = letras.Where(l => !conTalonario.Contains(l)).ToArray();
        if (faltan.Length == 0)
        {
            r.Aplicadas.Add("empresa.condicion_iva");
        }
        else
        {
            r.Pendientes.Add("empresa.condicion_iva: falta el talonario para facturar con letra " + string.Join(" y ", faltan));
        }
    }

    /// <summary>
    /// Trims letters, drops blank ones, removes duplicates ignoring case and sorts them ordinally,
    /// which keeps the missing-letter text in a stable order.
    /// </summary>
    private static async System.Threading.Tasks.Task<List<string>> LetrasQueEmiteAsync(SabioDbContext.SabioDbContext db, short categoria, System.Threading.CancellationToken ct)
    {
        List<string> letras = await db.Letras.AsNoTracking()
                                            .Where(l => l.Emite == categoria)
                                            .Select(l => l.Letra)
                                            .ToListAsync(ct);
        return letras.Select(l => (l ?? string.Empty).Trim())
                     .Where(l => l.Length > 0)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(l => l, StringComparer.Ordinal)
                     .ToList();
    }

    /// <summary>
    /// Takes the first word, lowercases it, removes acute accents from the vowels and keeps only
    /// letters and digits, up to LargoLogin characters. Example: " Administración general" becomes
    /// "administracion" before truncation. A null perfil throws.
    /// </summary>
    private static string Login(string perfil)
    {
        string limpio = perfil.Trim().Split(' ')[0].ToLowerInvariant()
                              .Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u");
        return new string(limpio.Where(char.IsLetterOrDigit).Take(LargoLogin).ToArray());
    }

    /// <summary>
    /// A null message counts as empty, so it returns false.
    /// </summary>
    private static bool NadaPendiente(string mensaje)
    {
        return (mensaje ?? "").Contains("No hay nada pendiente", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The comparison is exact after trimming, so "no" or "NO" do not match; a null value throws.
    /// </summary>
    private static bool NoAplica(string valor)
    {
        string v = valor.Trim();
        return v == "No" || v == "Ninguna" || v == "Ninguno" || v == "0";
    }

    /// <summary>
    /// Any answer that starts with s or S after trimming counts, such as "Sí" or "si"; null gives
    /// false.
    /// </summary>
    private static bool Si(string valor)
    {
        return valor != null && valor.Trim().StartsWith("s", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: "A; ;B;" gives [A, B], because blank pieces are dropped after trimming.
    /// </summary>
    private static List<string> Partes(string valor)
    {
        return valor.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>
    /// Adds Depositos rows until the table holds cantidad rows. It then always calls
    /// VerDepositosAsync, even when nothing was inserted.
    /// </summary>
    private async System.Threading.Tasks.Task DepositosAsync(string alias, int cantidad, IReadOnlyDictionary<string, string> ventas, string operador, PlaygroundRelevamientoBase.Resultado r, System.Threading.CancellationToken ct)
    {
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        List<SabioDbContext.DepositosModel> depositos = await db.Depositos.AsNoTracking()
                                                                          .OrderBy(d => d.Numero)
                                                                          .ToListAsync(ct);
        if (depositos.Count >= cantidad)
        {
            r.Hechos.Add($"Depósitos: la base ya tiene {depositos.Count}.");
        }
        else
        {
            // The lowest-numbered existing row serves as the template for sucursal, Moneda and
            // Cencos. With no rows, the lowest Sucursales number is used, or 1 if that table is
            // empty, and Moneda and Cencos stay null.
            SabioDbContext.DepositosModel molde = depositos.FirstOrDefault();
            short sucursal;
            if (molde != null)
            {
                sucursal = molde.Numsuc;
            }
            else
            {
                short? primera = await db.Sucursales.AsNoTracking()
                                                    .OrderBy(s => s.Numero)
                                                    .Select(s => (short?)s.Numero)
                                                    .FirstOrDefaultAsync(ct);
                sucursal = primera.GetValueOrDefault((short)1);
            }

            HashSet<string> nombres = depositos.Select(d => (d.Nombre ?? string.Empty).Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // New numbers continue from the highest existing Numero rather than the count, so gaps
            // are skipped. Example: rows 1 and 5 give new numbers 6, 7 and so on.
            int numero = depositos.Count == 0 ? 1 : depositos.Max(d => d.Numero) + 1;
            List<string> nuevos = new List<string>();
            // Names start at "Depósito {count+1}" and skip any name already in use, ignoring case.
            // Example: 2 rows and cantidad 4 add "Depósito 3" and "Depósito 4". The n < 1000 bound
            // stops the loop even if fewer rows were added than requested.
            for (int n = depositos.Count + 1; nuevos.Count < cantidad - depositos.Count && n < 1000; n++)
            {
                string nombre = $"Depósito {n}";
                if (nombres.Add(nombre))
                {
                    db.Depositos.Add(new SabioDbContext.DepositosModel
                    {
                        Numero = (short)numero++,
                        Nombre = nombre,
                        Numsuc = sucursal,
                        Moneda = molde?.Moneda,
                        Cencos = molde?.Cencos,
                    });
                    nuevos.Add(nombre);
                }
            }

            // All new rows are inserted with one save after the loop.
            await db.SaveChangesAsync(ct);
            r.Hechos.Add($"Depósitos: {nuevos.Count} nuevo(s) ({string.Join(", ", nuevos)}); quedan {cantidad}. " + "Los nombres son provisorios: se cambian en Depósitos.");
        }

        await VerDepositosAsync(alias, ventas, operador, r, ct);
    }

    /// <summary>
    /// Uses a fresh context, so rows just saved by DepositosAsync are counted. With fewer than 2
    /// rows, it returns without doing anything.
    /// </summary>
    private async System.Threading.Tasks.Task VerDepositosAsync(string alias, IReadOnlyDictionary<string, string> ventas, string operador, PlaygroundRelevamientoBase.Resultado r, System.Threading.CancellationToken ct)
    {
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        int cantidad = await db.Depositos.CountAsync(ct);
        if (cantidad < 2)
        {
            return;
        }

        // Adds the "PED" entry from ventas when the list lacks it, comparing ignoring case.
        List<string> comprobantes = await VentasQueMuevenStockAsync(alias, ventas, ct);
        if (ventas.TryGetValue("PED", out string pedido) && !comprobantes.Contains(pedido, StringComparer.OrdinalIgnoreCase))
        {
            comprobantes.Add(pedido);
        }

        // A null or empty result adds no message.
        List<string> habilitados = await ComportamientosAsync(alias, comprobantes, [ComporVerDepositos], [], "depósitos", operador, r, ct);
        if (habilitados != null && habilitados.Count > 0)
        {
            r.Hechos.Add("Depósitos: " + string.Join(", ", habilitados) + " ahora dejan elegir de qué depósito sale o entra la mercadería.");
        }
    }

    /// <summary>
    /// If no option starts with "Dólar" or "Dolar", it records pesos only and marks
    /// "precios.monedas" applied without opening the database.
    /// </summary>
    private async System.Threading.Tasks.Task MonedasAsync(string alias, List<string> opciones, PlaygroundRelevamientoBase.Resultado r, System.Threading.CancellationToken ct)
    {
        if (!opciones.Any(o =>
                                         o.StartsWith("Dólar", StringComparison.OrdinalIgnoreCase) ||
                                         o.StartsWith("Dolar", StringComparison.OrdinalIgnoreCase)))
        {
            r.Hechos.Add("Monedas: trabaja sólo en pesos; no hay cotización que cargar.");
            r.Aplicadas.Add("precios.monedas");
            return;
        }

        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        List<SabioDbContext.MonedasModel> monedas = await db.Monedas.AsNoTracking()
                                                                        .OrderBy(m => m.Numero)
                                                                        .ToListAsync(ct);
        // An existing dollar row is found by its trimmed Codiva matching CodivaDolar ignoring
        // case, not by its name.
        SabioDbContext.MonedasModel dolar = monedas.FirstOrDefault(m =>
                                                              string.Equals(m.Codiva?.Trim(), CodivaDolar, StringComparison.OrdinalIgnoreCase));
        bool creada = false;
        if (dolar == null)
        {
            // Numero is one above the highest existing one, or 1 when there are none; the row is
            // saved immediately, so the Cotizaciones check below uses its number.
            dolar = new SabioDbContext.MonedasModel
            {
                Numero = (short)(monedas.Count == 0 ? 1 : monedas.Max(m => m.Numero) + 1),
                Nombre = "Dólares",
                Simbol = "U$S",
                Codiva = CodivaDolar,
            };
            db.Monedas.Add(dolar);
            await db.SaveChangesAsync(ct);
            creada = true;
        }

        // The screen names returned here are listed in the message when any come back.
        List<string> mostradas = await ajustes.PantallasAsync(
                                                    alias,
                                                    PantallasMonedas,
                                                    false,
                                                    ct);
        // When there is no Cotizaciones row for this currency, the message asks for the day's rate
        // to be loaded.
        bool conCotizacion = await db.Cotizaciones.AsNoTracking()
                                                  .AnyAsync(c => c.Moneda == dolar.Numero, ct);
        r.Hechos.Add(string.Concat(
            "Monedas: ",
            creada ? "se creó" : "la base ya tenía",
            " la moneda ",
            dolar.Nombre.Trim(),
            " (" + CodivaDolar + " para ARCA)",
            mostradas.Count > 0 ? "; quedaron a la vista " + string.Join(" y ", mostradas) : string.Empty,
            conCotizacion ? "." : ". Falta cargar su cotización del día en Cotizaciones: es un dato del cliente."));
        // Marked applied whether the currency was created or already present.
        r.Aplicadas.Add("precios.monedas");
    }
}
