using Comunes;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using SabioDbContext;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services.Comprobantes;

public partial class ConsultaComprobantesService : IConsultaComprobantesService
{
    /// <summary>
    /// Returns null in three cases the caller cannot tell apart: the alias does not resolve, no row
    /// matches the voucher, or any exception is thrown (it is logged first).
    /// </summary>
    public async Task<ComprobanteDetalleDTO?> ObtenerDetalleAsync(ComprobanteDetalleRequestDTO request, string aliasEmpresa)
    {
        string? dbLocation = ResolverAlias(aliasEmpresa);
        if (string.IsNullOrEmpty(dbLocation)) return null;

        try
        {
            using var db = _sabioDbContextFactory.CreateDbContext(dbLocation);

            // Cabecera: primer registro del asiento en V_Comprobantes_Base.
            var fila = await db.V_Comprobantes_Base.AsNoTracking()
                .Where(v => v.Asient == request.Asient)
                .Select(v => new ComprobanteConsultaFila
                {
                    Fecanu = v.Fecanu,
                    Fecha  = v.Fecha,
                    Fecven = v.Fecven,
                    Compro = v.Compro,
                    Nrocom = v.Nrocom,
                    Nomcta = v.Nomcta,
                    Signo  = v.Signo,
                    Total  = v.Total,
                    Saldo  = v.Saldo,
                    Nomest = v.Nomest,
                    Observ = v.Observ,
                    Tasa   = v.Tasa,
                    Descen = v.Descen,
                    Aplica = v.Aplica,
                    Asient = v.Asient,
                    Ctacte = v.Ctacte,
                    Tabla  = v.Tabla,
                    Tipcom = v.Tipcom,
                    Respon = v.Respon,
                    Deposi = v.Deposi,
                    Totcos = v.Totcos,
                    Totvta = v.Totvta,
                    Rentab = v.Rentab,
                    Numest = v.Numest,
                    Contra = v.Contra,
                    Nrocae = v.Nrocae,
                    Nven   = v.Nven,
                    Numtra = v.Numtra,
                    Numcho = v.Numcho,
                    Numveh = v.Numveh
                })
                .FirstOrDefaultAsync();

            // An unknown voucher number gives null rather than a detail with an empty header.
            if (fila is null) return null;

            var cabecera = MapToItemDto(fila);
            // The helpers take lists so they can serve batch queries. Here each gets a one-element
            // list that wraps the same header object, so their changes land on the header returned
            // below.
            await CompletarDatosCabeceraAsync(db, new List<ConsultaComprobantesItemDTO> { cabecera });
            // Also receives dbLocation, unlike the previous helper.
            await CompletarEsLiquidacionAsync(db, dbLocation, new List<ConsultaComprobantesItemDTO> { cabecera });

            // A table sent in the request takes precedence over the one stored on the header. If
            // both are null, null is passed to the line loader.
            string? tabla = request.Tabla ?? cabecera.Tabla;
            var renglones = await CargarRenglonesAsync(db, request.Asient, tabla);

            return new ComprobanteDetalleDTO { Cabecera = cabecera, Renglones = renglones };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ConsultaComprobantesService.ObtenerDetalleAsync");
            return null;
        }
    }
}
