/*
 * Adds the counterpart entry of a given entry to a list of application lines. It reads the
 * counterpart's number from the comprobantes view, returns early if there is none or if it is
 * already listed, then reads that entry's header fields and appends one new line built from them.
 * The caller's list is changed in place.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using Microsoft.OpenApi;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes
{
    public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
    {

        /// <summary>
        /// Agrega a las líneas el asiento de contrapartida (Contra) del asiento indicado, si aún no figura.
        /// </summary>
        static async Task CompletarContraAsientos(SabioDbContext.SabioDbContext db, int asient, List<ComprobanteAplicacionLineaDTO> lineas)
        {
            // Takes the Contra of the first matching row that has a positive value. It is null
            // when no row for the entry has one.
            int? contra = await db.V_Comprobantes_Base.AsNoTracking()
                .Where(v => v.Asient == asient && v.Contra != null && v.Contra > 0)
                .Select(v => v.Contra)
                .FirstOrDefaultAsync();

            // Returning when the counterpart is already listed keeps that entry from being added
            // twice.
            if (!contra.HasValue || contra.Value <= 0 || lineas.Any(l => l.Asient == contra.Value))
                return;

            var vContra = await db.V_Comprobantes_Base.AsNoTracking()
                .Where(v => v.Asient == contra.Value)
                .Select(v => new
                {
                    v.Asient,
                    v.Fecha,
                    v.Compro,
                    v.Nrocom,
                    v.Tabla,
                    v.Tipcom,
                    v.Total
                })
                .FirstOrDefaultAsync();

            // A null result means the view has no row for the counterpart, so nothing is added.
            if (vContra?.Asient == null || vContra.Asient <= 0)
                return;

            // This is the same list object as lineas, so the Add below is visible to the caller.
            List<ComprobanteAplicacionLineaDTO> lista = lineas;
            ComprobanteAplicacionLineaDTO linea = new ComprobanteAplicacionLineaDTO();
            int? asientoContra = vContra.Asient;
            linea.Asient = asientoContra.Value;
            // A blank Tabla falls back to TablaNoContables. Otherwise it is trimmed and
            // upper-cased, so " abc " becomes "ABC".
            linea.Tabla = string.IsNullOrWhiteSpace(vContra.Tabla)
                ? TablaNoContables
                : vContra.Tabla.Trim().ToUpperInvariant();
            linea.Tipcom = vContra.Tipcom.GetValueOrDefault();
            linea.Compro = vContra.Compro ?? string.Empty;
            linea.Nrocom = FormatearNroCom(vContra.Nrocom);
            linea.Fecha = vContra.Fecha;
            linea.Total = vContra.Total;
            // Importe becomes 0 when Total is null, while Total itself stays null.
            linea.Importe = vContra.Total.GetValueOrDefault();
            lista.Add(linea);
        }

    }
}
