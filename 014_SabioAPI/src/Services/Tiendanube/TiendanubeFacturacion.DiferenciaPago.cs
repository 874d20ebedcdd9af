/*
 * Totals the negative payment differences in a JSON node, summing through nested arrays.
 */
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Stock;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Tiendanube;
using SabioDbContext;

namespace SabioAPI.Services.Tiendanube;

public sealed partial class TiendanubeFacturacion
{

    internal static decimal DiferenciaPagoNegativa(JsonNode nodo)
    {
        // For diffs -5, 3 and missing, the sum is -5 + 0 + 0 = -5; other node kinds give 0.
        return nodo is JsonArray a ? a.Sum(DiferenciaPagoNegativa) : nodo is JsonObject o ? Math.Min(0m, TiendanubeMapa.Numero(o["total_paid_diff"]) ?? 0m) : 0m;
    }

}
