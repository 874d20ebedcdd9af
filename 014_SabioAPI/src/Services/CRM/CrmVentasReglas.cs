using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM;

/// <summary>Las reglas propias del módulo Ventas del CRM, guardadas como un JSON en el Memo1 del parámetro CRMVENTA.</summary>
public static class CrmVentasReglas
{
    public const string Codigo = "CRMVENTA";
    /// <summary>
    /// Web defaults make property names case-insensitive and camelCase when reading the stored
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>Prefijo del caso de uso que habilita cotizar con cada comprobante: "CNOCON-" seguido del comprobante.</summary>
    public const string PrefijoCasoDeUso = "CNOCON-";

    /// <summary>Las reglas del negocio: lo guardado en Memo1 con los parámetros del CRM aplicados encima.</summary>
    public static async Task<CrmVentasReglasDTO> LeerAsync(SabioDbContext.SabioDbContext db, CancellationToken ct = default)
    {
        var reglas = await GuardadasAsync(db, ct);
        var parametros = await CrmParametros.LeerAsync(db, ct);
        // Order matters: the CRM parameters are applied over the stored rules, not the other way
        // round.
        return CrmParametros.Aplicar(reglas, parametros);
    }

    private static async Task<CrmVentasReglasDTO> GuardadasAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        var memo1 = await db.Parametros.AsNoTracking().Where(p => p.Codigo == Codigo).Select(p => p.Memo1).FirstOrDefaultAsync(ct);
        // An empty or missing Memo1 yields default rules rather than an error.
        if (string.IsNullOrWhiteSpace(memo1))
            return new CrmVentasReglasDTO();
        try
        {
            return JsonSerializer.Deserialize<CrmVentasReglasDTO>(memo1, Json) ?? new CrmVentasReglasDTO();
        }
        catch (JsonException)
        {
            return new CrmVentasReglasDTO();
        }
    }

    /// <summary>Lo que falta para cotizar: nombrar el comprobante en los parámetros y autorizarlo con el caso de uso del prefijo seguido del comprobante. Null si el comprobante está habilitado.</summary>
    public static async Task<string?> NoCotizaAsync(ISistemaConfigService sistema, string? alias, CrmVentasReglasDTO reglas)
    {
        if (string.IsNullOrWhiteSpace(reglas.ComprobanteCotizacion))
            return "Todavía no está definido con qué comprobante cotiza el CRM: lo configura Sabio en los parámetros del CRM.";
        // The receipt is trimmed so that, for example, " FAC " checks the use case "CNOCON-FAC".
        var caso = PrefijoCasoDeUso + reglas.ComprobanteCotizacion.Trim();
        return await sistema.TienePermisoAsync(alias, caso)
            ? null
            : $"No tenés permiso para cotizar con {reglas.ComprobanteCotizacion.Trim()}: pedile a un supervisor el caso de uso {PrefijoCasoDeUso}{reglas.ComprobanteCotizacion.Trim()}.";
    }

    /// <summary>Los parámetros del caso de uso de cotizar con el comprobante, leídos de su Parame.</summary>
    public static async Task<Dictionary<string, string>> ParametrosAsync(SabioDbContext.SabioDbContext db, string comprobante, CancellationToken ct = default)
    {
        // Must build the code the same way as the permission check, so both refer to the same use
        // case row.
        var codigo = PrefijoCasoDeUso + comprobante.Trim();
        var parame = await db.Usecase.AsNoTracking().Where(u => u.Codigo == codigo).Select(u => u.Parame).FirstOrDefaultAsync(ct);
        // A missing use case passes a null Parame to the parser.
        return SabioIA.Services.ParameParser.Parse(parame).UseCaseParams;
    }
}
