using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Consultas de contabilidad para el frontend. Lee directamente de la base
/// del contador que está autenticado (alias del usuario), así el resultado
/// coincide exacto con lo que ve el contador en SABIO.
/// </summary>
public partial class ContabilidadConsultasService : ServiceErrorBase, IContabilidadConsultasService
{

    /// <summary>
    /// Modifica los renglones existentes de un asiento conservando el Reglon
    /// (clave estable durante la edición de la grilla). Sólo borra los
    /// renglones que el usuario eliminó y agrega renglones nuevos.
    /// </summary>
    private static void ModificarRenglonesConservandoReglon(SabioDbContext.SabioDbContext db, int numero,
        List<DetasientosModel> viejos, List<RenglonNormalizado> renglones)
    {
        // ToDictionary throws if the stored lines contain the same Reglon twice.
        var viejosPorReglon = viejos.ToDictionary(v => v.Reglon);
        var conservados = new HashSet<short>();
        // New lines are numbered above the highest existing Reglon, so a new key never collides
        // with a kept or deleted one. With old keys 1, 2 and 5, the new lines get 6, 7 and so on.
        short contador = viejos.Count == 0 ? (short)0 : viejos.Max(v => v.Reglon);

        foreach (var r in renglones)
        {
            // A Reglon of zero or less, a key not among the old lines, or a key already used
            // earlier in this list is treated as a new line. This means a duplicated key updates
            // the stored row only once.
            if (r.Reglon > 0 && !conservados.Contains(r.Reglon) && viejosPorReglon.TryGetValue(r.Reglon, out var existente))
            {
                conservados.Add(r.Reglon);
                existente.Cuenta = r.Cuenta;
                existente.Tipo = r.Tipo;
                existente.Monto = r.Monto;
                existente.Observ = r.Observ;
                existente.Cencos = r.Cencos;
                existente.Tasa = r.Tasa;
                continue;
            }

            contador++;
            db.Detasientos.Add(new DetasientosModel
            {
                Numero = numero,
                Reglon = contador,
                Cuenta = r.Cuenta,
                Tipo = r.Tipo,
                Monto = r.Monto,
                Observ = r.Observ,
                Cencos = r.Cencos,
                Tasa = r.Tasa
            });
        }

        // This runs after the loop, so only the old lines that no incoming line claimed are
        // deleted. Updated rows are kept and keep their keys.
        db.Detasientos.RemoveRange(viejos.Where(v => !conservados.Contains(v.Reglon)));
    }

    /// <summary>
    /// Renglón ya normalizado: la validación de la partida doble usa los
    /// mismos valores que se graban.
    /// </summary>
    private sealed class RenglonNormalizado
    {
        public short Reglon { get; set; }
        public string Cuenta { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;   // "D" | "H"
        public decimal Monto { get; set; }
        public decimal Tasa { get; set; }
        public string Observ { get; set; }
        public short Cencos { get; set; }
    }

    /// <summary>
    /// Valida que la fecha del asiento esté dentro del período abierto del
    /// ejercicio (FECASIENTO.FECHA1..FECHA2) de la base del contador.
    /// Si el alias no tiene FECASIENTO cargado, no se valida.
    /// </summary>
    private async Task<ErrorModelDTO> ValidarFechaEjercicioAsync(string alias, DateTime fecha)
    {
        var parametros = await this._sistemaConfigService.GetParametrosAsync(alias);
        // If FECASIENTO is missing, or either of its dates is null, the date is not checked.
        if (!parametros.TryGetValue("FECASIENTO", out var fechas))
            return null;

        if (!fechas.Fecha1.HasValue || !fechas.Fecha2.HasValue)
            return null;

        DateTime fechaDate = fecha.Date;
        // Only the dates are compared, and both ends are inclusive. With a range of 01/01 to
        // 31/12, an entry at 31/12 23:59 is accepted.
        if (fechaDate >= fechas.Fecha1.Value.Date && fechaDate <= fechas.Fecha2.Value.Date)
            return null;

        return CreateParameterError(
            $"La fecha {fechaDate:dd/MM/yyyy} no se encuentra en el rango permitido del ejercicio " +
            $"({fechas.Fecha1.Value:dd/MM/yyyy} - {fechas.Fecha2.Value:dd/MM/yyyy}). " +
            $"Revisá la fecha o el período abierto en FECASIENTO.");
    }

    /// <summary>
    /// Centraliza la traducción de errores RAISERROR de los SPs de grabación
    /// de SABIO a mensajes entendibles para el contador. La decisión la toma
    /// el código de error (EX_xxx) cuando aparece en el mensaje, no
    /// escribiendo a mano cada mapeo en cada controller.
    /// </summary>
    private static ErrorModelDTO ErrorDeGrabacion(Exception ex, string porDefecto)
    {
        // Messages from the whole exception chain are joined, so a code raised in an inner
        // exception still matches.
        var mensajes = string.Join(" | ", EnumerarMensajes(ex));

        // The EX_ codes are checked before the generic FOREIGN KEY text, so a specific message
        // takes priority.
        if (mensajes.Contains("EX_ASIENTOS_BLOQUEADOS", StringComparison.OrdinalIgnoreCase))
            return CreateParameterError("La fecha del asiento está fuera del ejercicio abierto (FECASIENTO). Revisá la fecha o el período abierto.");

        if (mensajes.Contains("EX_IVA_CERRADO", StringComparison.OrdinalIgnoreCase))
            return CreateParameterError("El período de IVA está cerrado (FECIVA) y el asiento usa una cuenta de IVA. Revisá la fecha o pedile a un supervisor que lo grabe.");

        if (mensajes.Contains("EX_CUENTA_NO_IMPUTABLE", StringComparison.OrdinalIgnoreCase))
            return CreateParameterError("No se pueden grabar asientos con cuentas títulos, deben ser imputables.");

        if (mensajes.Contains("FOREIGN KEY", StringComparison.OrdinalIgnoreCase))
            return CreateParameterError($"{porDefecto} Hay movimientos de banco, cheques, cupones o comprobantes que usan este asiento o uno de sus renglones.");

        // Anything not recognised becomes a generic error with status 500.
        return CreateGenericError(porDefecto, ex, 500);
    }

    /// <summary>
    /// Recorre la cadena de InnerException: el código EX_xxx de un SP puede
    /// venir en una excepción interna y no en la externa.
    /// </summary>
    private static IEnumerable<string> EnumerarMensajes(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            yield return e.Message;
        }
    }

    /// <summary>
    /// Trunca un texto al largo máximo de la columna destino.
    /// </summary>
    private static string Recortar(string texto, int largo)
    {
        // texto must not be null. A text shorter than or equal to largo is returned unchanged.
        if (texto.Length <= largo) return texto;
        return texto.Substring(0, largo);
    }

    private static AsientoAccionResponseDTO Fallo(AsientoAccionResponseDTO response, ErrorModelDTO error)
    {
        response.Success = false;
        response.Error = error;
        return response;
    }

    /// <summary>
    /// Formatea la cuenta para mostrarla al usuario (X.XX.XX.XXX.XXXX).
    /// La base guarda 12 caracteres planos.
    /// </summary>
    private static string FormatearCuenta(string cuenta)
    {
        var c = cuenta?.Trim() ?? string.Empty;
        // Codes shorter than 12 characters are returned trimmed but unformatted. Characters past
        // 12 are dropped. For example, "110101001000" becomes "1.10.10.100.1000".
        if (c.Length < 12) return c;
        return $"{c[..1]}.{c[1..3]}.{c[3..5]}.{c[5..8]}.{c[8..12]}";
    }

    private sealed class BalanceAgregado
    {
        public string Cuenta { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public decimal Monto { get; set; }
    }
}
