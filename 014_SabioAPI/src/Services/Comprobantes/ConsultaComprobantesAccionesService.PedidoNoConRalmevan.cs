/*
 * Sends one non-accounting order to the Ralmevan API. It reads the order header by its internal
 * number, then its detail rows, and builds an anonymous payload that is posted to "/api/pedidos"
 * through PostRalmevanAsync. A missing header or an order with no usable rows returns a Spanish
 * message instead of posting.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.ComprobantesNoCon;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes
{
    public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
    {
        private async Task<string> EnviarPedidoNoConRalmevan(
            string alias,
            int numint,
            ConfigRalmevanApi cfg)
        {
            // The context is opened for the given alias and disposed when the method ends.
            await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
            MovnocontablesModel? mov = await db.Movnocontables
                .AsNoTracking()
                .FirstOrDefaultAsync(m => m.Numint == numint);
            if (mov == null)
                return "No se encontro el pedido para enviar.";

            // Rows with null or zero quantity or a blank article code are dropped. The rest are
            // ordered by Orden and rounded to 4 decimals, so a quantity of 2.123456 is sent as
            // 2.1235 and a null price as 0.
            var renglones = await db.Detmovnoconart
                .AsNoTracking()
                .Where(d => d.Numero == numint
                            && d.Cantid != null
                            && d.Cantid != 0
                            && d.Codart != null
                            && d.Codart != "")
                .OrderBy(d => d.Orden)
                .Select(d => new
                {
                    articuloSG = d.Codart!,
                    cantidad = Math.Round(d.Cantid ?? 0, 4),
                    precio = Math.Round(d.Preuni ?? 0, 4)
                })
                .ToListAsync();

            if (renglones.Count == 0)
                return "El pedido no tiene renglones para enviar.";

            string codEmp = cfg.CodEmp;
            string codFor = cfg.CodForPedido;
            // The property names become the payload field names, so renaming them changes the
            // request. A null date falls back to today, formatted as yyyy-MM-dd.
            var payload = new
            {
                codEmp,
                codFor,
                fecha = (mov.Fecha ?? DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                cuenta = CuentaRalmevan(cfg, mov.Ctacte),
                nroDireccion = cfg.NroDireccion,
                referencia = ReferenciaSabio(mov.Nrocom),
                renglones
            };

            // Whatever string PostRalmevanAsync produces is returned unchanged.
            return await PostRalmevanAsync(cfg, "/api/pedidos", payload);
        }
    }
}
