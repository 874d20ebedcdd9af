/*
 * Works out which talonario and letter a comprobante uses for a given account, returning an error
 * message instead when none can be used. Configurations with entered numbering are rejected first.
 * Otherwise the letter and its talonarios come from ComprobanteLetraTalonarioHelper, and the
 * Ptovta and Deposi of the requesting user, found through the "UserId" claim, guide the helper's
 * suggestion. The configured default talonario is also passed to the helper.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk;
using SabioAPI.Services.Domain;
using QuataTia.DTOs;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Tiendanube;
using SabioDbContext;
using System.Data;
using System.Security.Claims;
using System.Text.Json.Nodes;

namespace SabioAPI.Services.Tiendanube
{
    public sealed partial class TiendanubeFacturacion
    {
        /// <summary>El talonario y la letra de <paramref name="compro"/> para la cuenta (ver <see cref="ResolverTalonarioBoletaAsync"/>).</summary>
        Task<(short talonario, string letra, string? error)> TalonarioAsync(SabioDbContext.SabioDbContext db, string compro,
            ComprobanteConfigDTO configuracion, int cuenta, CancellationToken ct) => ResolverTalonarioBoletaAsync(configuracion, compro, db, cuenta, ct);

        async Task<(short talonario, string letra, string? error)> ResolverTalonarioBoletaAsync(
            ComprobanteConfigDTO configuracion, string compro, SabioDbContext.SabioDbContext db,
            int cuenta, CancellationToken ct)
        {
            // Entered numbering takes its number from the paper form, so no talonario is resolved
            // and no helper query is made.
            if (configuracion.EsTipnumIngresado)
                return (0, string.Empty, $"{compro} lleva el número del papel (numeración ingresada): elegí un comprobante con numeración automática.");

            // Letra del comprobante para esta cuenta.
            var letra = await ComprobanteLetraTalonarioHelper.ResolverLetraAsync(db, compro, configuracion.Tipo, cuenta);
            var talonarios = await ComprobanteLetraTalonarioHelper.ListarTalonariosAsync(db, compro, letra, false);

            // El puesto del acceso que dispara la factura.
            var ctx = _httpContextAccessor.HttpContext;
            var claim = ctx?.User.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
            // A missing or non-numeric claim leaves usuario at 0, and a user with no matching row
            // yields null, so 0 is sent for both Ptovta and Deposi.
            int.TryParse(claim, out int usuario);
            var u = await db.Usuarios.AsNoTracking()
                .Where(u => u.Numero == usuario)
                .Select(u => new { u.Ptovta, u.Deposi })
                .FirstOrDefaultAsync(ct);

            // El talonario sugerido para esta boleta, o el configurado en el comprobante.
            var talonario = await ComprobanteLetraTalonarioHelper.SugerirTalonarioAsync(db, talonarios,
                u?.Ptovta ?? 0, u?.Deposi ?? 0, configuracion.TalonarioPorDefecto, true);
            // A talonario of 0 means none was found. Otherwise the letter is taken from that
            // talonario's entry in the list, falling back to the resolved letter when the list
            // does not contain it.
            return talonario == 0
                ? ((short)0, letra, $"No hay un talonario para {compro}{(string.IsNullOrEmpty(letra) ? "" : $" letra {letra}")}: configuralo en el comprobante.")
                : (talonario, talonarios.FirstOrDefault(x => x.Numero == talonario)?.Letra ?? letra, null);
        }
    }
}
