/*
 * Checks a comprobante's COMPORTAMIENTOS text for settings that contradict each other or are
 * malformed. It lazily yields one validation for each rule that fails, in the order the checks
 * appear, so several can come back together. A flag counts as on only when LeerValorCompor finds
 * its code and EstaPrendida accepts the value.
 */
using System.Collections.Generic;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using Microsoft.EntityFrameworkCore;
using QuataTia.Tools;

namespace SabioAPI.Services;

public sealed partial class ComprobantesAdminService : ServiceErrorBase, IComprobantesAdminService
{
    /// <summary>
    /// Reglas de coherencia del comprobante ya clasificado: avisa de las combinaciones
    /// de comportamientos que no cierran antes de que se use esa configuración.
    /// </summary>
    private static IEnumerable<ComprobanteValidacionDTO> ValidarCompor(string? compor)
    {
        // A blank or missing configuration has nothing to check, so the sequence comes back empty.
        if (string.IsNullOrWhiteSpace(compor))
            yield break;

        bool Vale(string codigo)
        {
            string? raw = LeerValorCompor(compor, codigo);
            return raw is not null && EstaPrendida(raw);
        }

        if (Vale("PASAPADRES") && Vale("PASAHIJOS"))
            yield return Error("Pasa padres e hijos a la vez",
                "PASAPADRES y PASAHIJOS son excluyentes: deje solo uno.");

        if (Vale("NOIMPPADRE") && Vale("NOIMPHIJOS"))
            yield return Error("No imprime padres e hijos a la vez",
                "NOIMPPADRE y NOIMPHIJOS son excluyentes: deje solo uno.");

        if (Vale("BLOQUEARFFUT") && Vale("BLOQUEARFPAS"))
            yield return Error("Fecha bloqueada en ambos sentidos",
                "Con BLOQUEARFFUT y BLOQUEARFPAS juntos sólo se puede usar la fecha del día.");

        // The first flag only matters when the second one is on, so the rule fires when the second
        // flag is absent or off.
        if (Vale("CCSILENCIO") && !Vale("HACECONTRACOM"))
            yield return Error("Contracomprobante silencioso sin contracomprobante",
                "CCSILENCIO no hace nada si no está activo HACECONTRACOM.");

        if (Vale("IMPREREPO") && !Vale("HACEREPO"))
            yield return Error("Impresora de reporte sin reporte",
                "IMPREREPO no hace nada si no está configurado HACEREPO.");

        // This fires only when neither plazo source is on; either one alone is enough.
        if (Vale("BLOQUEARFECVEN") && !Vale("DIASVENCE") && !Vale("SUMAFECVEN"))
            yield return Error("Vencimiento bloqueado sin plazo",
                "La fecha de vencimiento no se puede editar y no hay plazo configurado " +
                "(DIASVENCE o SUMAFECVEN).");

        string? talxdef = LeerValorCompor(compor, "TALXDEF");
        // An absent TALXDEF is accepted, but a present value must fit a short, so "abc" or "40000"
        // is reported.
        if (talxdef is not null && !short.TryParse(talxdef, out _))
            yield return Error("Talonario por defecto inválido",
                $"TALXDEF debe ser el número de un talonario; hoy dice «{talxdef}».");

        string? limlineas = LeerValorCompor(compor, "LIMLINEAS");
        // "0" and "-3" parse but fail the positive check, while "50" passes.
        if (limlineas is not null && !(int.TryParse(limlineas, out int lineas) && lineas > 0))
            yield return Error("Límite de líneas inválido",
                $"LIMLINEAS debe ser un número mayor que cero; hoy dice «{limlineas}».");
    }
}
