using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using RalbeTia.Sdk;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Providers;
using RalbeTia.Sdk.Specialists;
using RalbeTia.Sdk.Tools;
using RalbeTia.Sdk.UseCases;
using QuataTia.DTOs;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.RalbeTia;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Diagnostics;
using Serilog;

namespace SabioAPI.RalbeTia;

public static partial class RalbeTiaMinimalController
{
    /// <summary>
    /// Keeps the HTTP context and service provider of the request that owns the card, together with
    /// its alias, user and demo flag.
    /// </summary>
    private sealed record DuenoTarjeta(string Alias, string Usuario, HttpContext Contexto,
        IServiceProvider Servicios, bool EnDemo);

    /// <summary>
    /// Elige la propuesta para grabar dentro de una respuesta de lectura: la que coincide con la
    /// clave del selector si viene una; si no, la única que no es remito, o la principal si es la
    /// única propuesta. Si no queda ninguna, devuelve null.
    /// </summary>
    private static CargaFacturaPreviewDTO? ComprobanteDeCargaFactura(
        CargaFacturaPreviewDTO propuesta, string clave)
    {
        // The main proposal goes first, so it wins on duplicate keys. A null Otras counts as an
        // empty list.
        var todas = new List<CargaFacturaPreviewDTO> { propuesta };
        todas.AddRange(propuesta.Otras ?? new List<CargaFacturaPreviewDTO>());

        var pedida = (clave ?? "").Trim();
        if (pedida.Length > 0)
        {
            // When a key was asked for and nothing matches, the result is null. It never falls
            // back to the automatic choice.
            return todas.FirstOrDefault(p =>
                string.Equals(ClaveDeCargaFactura(p), pedida, StringComparison.OrdinalIgnoreCase));
        }

        // Sin clave explícita se toma la única propuesta que no es remito; si hay una sola
        // propuesta, se toma esa.
        var facturas = todas.Where(p => !EsRemitoDeCarga(p)).ToList();
        // With several non-remito proposals there is no way to pick one, so only an exact single
        // match is accepted. A lone remito is still returned by the next check.
        if (facturas.Count == 1) return facturas[0];
        if (todas.Count == 1) return propuesta;
        return null;
    }

    /// <summary>
    /// Es un remito (valorado o no) en lugar de un comprobante de venta comun.
    /// </summary>
    private static bool EsRemitoDeCarga(CargaFacturaPreviewDTO p)
        => p.DraftRemito != null || (p.Lectura?.EsRemito ?? false);

    /// <summary>
    /// Clave para una propuesta al cargar el comprobante.
    /// </summary>
    private static string ClaveDeCargaFactura(CargaFacturaPreviewDTO p)
        => HojaBorradorVenComService.ClaveDe(p);

    /// <summary>
    /// Keys of up to 64 characters are kept as they are. Longer ones become the prefix plus the
    /// first 48 hex digits of SHA-256 over "id:clave", giving 62 characters. The same id and clave
    /// always yield the same key.
    /// </summary>
    private static string ClaveIdempotenciaCargaFactura(string id, string clave)
    {
        var bruta = $"carga-factura:{id}:{clave}";
        if (bruta.Length <= 64) return bruta;
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes($"{id}:{clave}")));
        return $"carga-factura:{hash[..48]}";
    }

    /// <summary>
    /// Builds one user-facing rejection detail from the structured and plain-text
    /// validation channels of VenCom.GrabarVenCOM.
    /// </summary>
    private static string DetalleDelRechazoDeGrabacion(GrabarVenComResponse resultado)
    {
        var detalles = new List<string?>
        {
            resultado.Error?.Detail
        };
        detalles.AddRange(resultado.ErroresValidacion ?? new List<string>());
        detalles.AddRange((resultado.ErroresCampos ?? new List<GrabarVenComErrorCampoDTO>())
            .Select(e => e.Mensaje));

        var vistos = new List<string>();
        foreach (var detalle in detalles)
        {
            var limpio = (detalle ?? "").Trim();
            if (limpio.Length == 0) continue;
            // A message is dropped if an earlier one already contains it, ignoring case. This
            // means a field message repeated inside Error.Detail is shown only once. Order
            // matters: Detail comes first, so it is the one that absorbs the later duplicates.
            if (vistos.Any(p => p.Contains(limpio, StringComparison.OrdinalIgnoreCase))) continue;
            vistos.Add(limpio);
        }

        return vistos.Count > 0 ? string.Join(" ", vistos) : "No se pudo grabar la factura.";
    }

    private static readonly JsonSerializerOptions EventSerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Interval between keepalive pings on the live channel.
    /// </summary>
    private static readonly TimeSpan LatidoEnVivo = TimeSpan.FromSeconds(25);

    /// <summary>
    /// Interval between keepalive pings on the SSE stream.
    /// </summary>
    private static readonly TimeSpan LatidoSse = TimeSpan.FromSeconds(15);

}
