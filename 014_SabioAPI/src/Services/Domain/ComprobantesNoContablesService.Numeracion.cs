/*
 * Works out the voucher number and the holder name stored with a non-accounting voucher.
 * GenerarNumeracionNoConAsync resolves the account's letter, lists the matching talonarios, and
 * takes the requested one or one suggested from the responsible user's point of sale and depot. It
 * then either checks a typed number against existing movements or draws the next value from that
 * talonario's named sequence. Its NumeracionNoCon result carries the number, the talonario number
 * and a user message; every message path returns a null number. ResolverTitularAsync picks the
 * account name or, for a final-consumer account, the typed holder name.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SabioAPI.Helpers;
using QuataTia.DTOs;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static SabioAPI.Services.Domain.ComprobantesNoContablesService;

namespace SabioAPI.Services.Domain
{
    public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
    {
        private async Task<NumeracionNoCon> GenerarNumeracionNoConAsync(
            SabioDbContext.SabioDbContext db,
            GrabarNoConCabeceraDTO cabReq,
            short responsable,
            string codigoComprobante,
            ComprobanteNoContableConfigDTO config)
        {
            string letraCuenta = await ComprobanteLetraTalonarioHelper.ResolverLetraAsync(db, codigoComprobante, config.Tipo, cabReq.Ctacte);
            List<ComprobanteLetraTalonarioHelper.TalonarioCandidato> candidatos =
                await ComprobanteLetraTalonarioHelper.ListarTalonariosAsync(db, codigoComprobante, letraCuenta, config.EsTipnumIngresado);

            ComprobanteLetraTalonarioHelper.TalonarioCandidato elegido = null;

            // A requested talonario missing from the candidates is rejected only for system
            // numbering; with typed numbers the code goes on and may suggest one instead.
            if (cabReq.Talonario > 0)
            {
                elegido = candidatos.FirstOrDefault(c => c.Numero == cabReq.Talonario);
                if (elegido == null && !config.EsTipnumIngresado)
                {
                    return new NumeracionNoCon(null, 0,
                        $"El talonario elegido no corresponde a la letra {letraCuenta} de la cuenta. Elegí uno de la lista.");
                }
            }

            // If the user row is not found, point of sale and depot are passed as 0; if the
            // suggested number is not among the candidates, elegido stays null.
            if (elegido == null && candidatos.Count > 0)
            {
                var usuario = await db.Usuarios.AsNoTracking()
                    .Where(u => u.Numero == responsable)
                    .Select(u => new { u.Ptovta, u.Deposi })
                    .FirstOrDefaultAsync();

                short sugerido = await ComprobanteLetraTalonarioHelper.SugerirTalonarioAsync(
                    db, candidatos, usuario?.Ptovta ?? 0, usuario?.Deposi ?? 0,
                    config.TalonarioPorDefecto, esContable: false);

                elegido = candidatos.FirstOrDefault(c => c.Numero == sugerido);
            }

            if (config.EsTipnumIngresado)
            {
                // Only digits are counted, so "0001-00000025 A" gives 12; none or more than 12 is
                // rejected.
                string dig = new string((cabReq.NrocomManual ?? string.Empty).Where(char.IsDigit).ToArray());
                if (dig.Length < 1 || dig.Length > 12)
                    return new NumeracionNoCon(null, elegido?.Numero ?? 0,
                        $"Este comprobante lleva el número que figura en el papel: completá punto de venta y número.");

                // Left-padding makes "1-25" and "000100000025" the same stored number: with a
                // separator the point of sale and the number are padded on their own, otherwise
                // all digits are padded to 12.
                // The first 4 digits are the point of sale and the last 8 are the number, as the
                // duplicate message splits them.
                string[] grupos = Regex.Matches(cabReq.NrocomManual ?? string.Empty, @"\d+").Select(m => m.Value).ToArray();
                // "1-25" gives groups "1" and "25", so "0001" + "00000025". "12345-1" has a
                // five-digit first group, so its six digits are padded whole to "000000123451".
                if (grupos.Length == 2 && grupos[0].Length <= 4 && grupos[1].Length <= 8)
                    dig = grupos[0].PadLeft(4, '0') + grupos[1].PadLeft(8, '0');
                else
                    dig = dig.PadLeft(12, '0');
                string letraManual = (cabReq.NrocomManual ?? string.Empty).Trim();
                // A letter typed at the end of the manual number overrides the account's letter.
                string letraEncabezado = letraManual.Length > 0 && char.IsLetter(letraManual[letraManual.Length - 1])
                    ? letraManual[letraManual.Length - 1].ToString()
                    : letraCuenta;
                string sufijo = ComprobanteLetraTalonarioHelper.LetraParaNrocom(letraEncabezado, elegido?.Letra);
                string nrocomManual = dig + sufijo;

                // For Tipo 2 a number counts as a duplicate only within the same account; other
                // types check across all accounts of that voucher code.
                bool esCompras = config.Tipo == 2;
                bool existe = await db.Movnocontables.AsNoTracking()
                    .AnyAsync(m => m.Compro == codigoComprobante && m.Nrocom == nrocomManual
                        && (!esCompras || m.Ctacte == cabReq.Ctacte));

                // nrocomManual always starts with 12 digits, so the message splits it into 4 and
                // 8.
                return existe
                    ? new NumeracionNoCon(null, elegido?.Numero ?? 0,
                        $"¡Comprobante ya existente en sistema! Ya hay un {codigoComprobante} {nrocomManual.Substring(0, 4)}-{nrocomManual.Substring(4, 8)}" +
                        (esCompras ? " de esta cuenta." : "."))
                    : new NumeracionNoCon(nrocomManual, elegido?.Numero ?? 0, null);
            }

            // Only system numbering reaches here.
            if (elegido == null)
                return new NumeracionNoCon(null, 0,
                    $"No hay un talonario para {codigoComprobante}" +
                    (string.IsNullOrEmpty(letraCuenta) ? "" : $" letra {letraCuenta}") +
                    ". Configuralo en el comprobante (talonarios) y volvé a grabar.");

            // Each talonario has its own sequence name, for example talonario 7 uses GEN_TAL7.
            string generador = $"GEN_TAL{elegido.Numero}";
            int proximoNro;
            try
            {
                proximoNro = await _pkSequenceService.GetNextByNameAsync(db, generador);
            }
            catch (Exception exGen)
            {
                // A failing sequence is logged and turned into a message instead of an exception.
                Comunes.MyLogger.logger.Warning(exGen,
                    "NoCon: no existe o no se pudo usar el numerador {Generador} de {Codigo}.", generador, codigoComprobante);
                return new NumeracionNoCon(null, elegido.Numero,
                    $"El talonario {elegido.Nombre} no tiene numerador ({generador}). Grabá un comprobante de ese talonario " +
                    "desde el escritorio (lo crea) o pedí a soporte que lo dé de alta.");
            }

            string letraNrocom = ComprobanteLetraTalonarioHelper.LetraParaNrocom(null, elegido.Letra);
            // Boca 3 and next value 125 give "000300000125" plus the letter suffix; D4 and D8 pad
            // but do not cut longer values.
            string nrocom = $"{elegido.Boca:D4}{proximoNro:D8}{letraNrocom}";
            return new NumeracionNoCon(nrocom, elegido.Numero, null);
        }

        private static async Task<string> ResolverTitularAsync(
            SabioDbContext.SabioDbContext db,
            int cuenta,
            string titulaIngresado)
        {
            var datosCuenta = await db.Cuentas.AsNoTracking()
                .Where(c => c.Numint == cuenta)
                .Select(c => new { c.Nombre, c.Regiva })
                .FirstOrDefaultAsync();

            string nombre = datosCuenta?.Nombre?.Trim() ?? string.Empty;
            // The typed holder name is used only when the account has Regiva 3 and its name
            // contains CONSUMIDOR FINAL, ignoring case.
            bool esConsumidorFinal = datosCuenta?.Regiva == 3
                && nombre.Contains("CONSUMIDOR FINAL", StringComparison.OrdinalIgnoreCase);

            string titular = esConsumidorFinal && !string.IsNullOrWhiteSpace(titulaIngresado)
                ? titulaIngresado.Trim()
                : nombre;

            // Returns null when the account is not found or both names are blank.
            if (titular.Length == 0)
                return null;

            // Names longer than 100 characters keep their first 100.
            return titular.Length > 100 ? titular.Substring(0, 100) : titular;
        }
    }
}
