/*
 * Reads the CRM chat settings from the Usecase table and lays them over saved sales rules.
 * LeerAsync loads every row that has both Formul and Parame, keeps the rows whose trimmed Formul
 * matches Pantalla, and merges their parsed parameters into one case-insensitive map.
 * CobraConMercadoPagoAsync reads that map for a single flag. Aplicar takes the map and builds a
 * new rules object field by field.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM;

// Los enteros se consumen con TryParse.
public static class CrmParametros
{
    /// <summary>
    /// Compared against the trimmed Formul of each row, ignoring case.
    /// </summary>
    public const string Pantalla = "CrmChat";

    public const string ComprobanteCotizacion = "ComprobanteCotizacion";
    public const string ListaPrecios = "ListaPrecios";
    public const string Deposito = "Deposito";
    public const string FormaPago = "FormaPago";
    public const string DiasValidez = "DiasValidez";
    public const string EtiquetaArticulos = "EtiquetaArticulos";
    public const string SoloTienda = "SoloTienda";
    public const string MercadoPago = "MercadoPago";
    public const string AvisarMeta = "AvisarMeta";
    public const string CodigoPruebaMeta = "CodigoPruebaMeta";

    // La tabla se filtra en memoria. Los valores vacíos se descartan.
    // Si una clave se repite, la primera en el orden de Codigo gana: que el resultado deje de depender del plan de ejecución.
    public static async Task<IReadOnlyDictionary<string, string>> LeerAsync(SabioDbContext.SabioDbContext db, CancellationToken ct = default)
    {
        var resumenes = await db.Usecase.AsNoTracking()
            .Where(u => u.Formul != null && u.Parame != null)
            .Select(u => new { u.Codigo, u.Formul, u.Parame })
            .ToListAsync(ct);

        // Keys ignore case, so "mercadopago" and "MercadoPago" from two rows collide and the row
        // read first keeps its value.
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var uc in resumenes.Where(u => string.Equals(u.Formul!.Trim(), Pantalla, StringComparison.OrdinalIgnoreCase))
                                    .OrderBy(u => u.Codigo, StringComparer.Ordinal))
        {
            // Whitespace-only values are skipped before TryAdd, so they never claim a key that a
            // later row fills in.
            foreach (var (key, val) in SabioIA.Services.ParameParser.Parse(uc.Parame).UseCaseParams)
                if (!string.IsNullOrWhiteSpace(val))
                    merged.TryAdd(key, val.Trim());
        }
        return merged;
    }

    public static async Task<bool> CobraConMercadoPagoAsync(SabioDbContext.SabioDbContext db, CancellationToken ct = default)
    {
        var p = await LeerAsync(db, ct);
        // A missing key gives false without calling EsVerdadero.
        return p.TryGetValue(MercadoPago, out var s) && SabioIA.Services.ParameParser.EsVerdadero(s);
    }

    // La configuración gana clave a clave: una clave ausente significa "no configurado", y en ese caso vale el guardado.
    public static CrmVentasReglasDTO Aplicar(CrmVentasReglasDTO guardadas, IReadOnlyDictionary<string, string> parametros)
    {
        string? Val(string clave) => parametros.TryGetValue(clave, out var v) ? v : null;
        // A value that does not parse as a short, such as "40000", gives null, so the saved value
        // is kept.
        short? Num(string clave) => Val(clave) is { } v && short.TryParse(v, out var n) ? n : null;

        return new CrmVentasReglasDTO
        {
            ComprobanteCotizacion = Val(ComprobanteCotizacion)?.ToUpperInvariant() ?? guardadas.ComprobanteCotizacion,
            Lista = Num(ListaPrecios) ?? guardadas.Lista,
            Deposito = Num(Deposito) ?? guardadas.Deposito,
            FormaPago = Num(FormaPago) ?? guardadas.FormaPago,
            DiasValidez = Val(DiasValidez) is { } d && int.TryParse(d, out var dias) && dias is >= 0 and <= 365 ? dias : guardadas.DiasValidez,
            Etiqueta = Val(EtiquetaArticulos) ?? guardadas.Etiqueta,
            SoloTienda = Val(SoloTienda) is { } s ? SabioIA.Services.ParameParser.EsVerdadero(s) : guardadas.SoloTienda
        };
    }
}
