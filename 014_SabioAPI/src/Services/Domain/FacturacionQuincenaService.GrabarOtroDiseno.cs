/*
 * Turns one fortnightly billing order into a new invoice. It fills a single request from three
 * sources: the voucher configuration (price list, cost centre, currency, accounts, seller, zone
 * and similar), the order's billing fields, and every collected line. It then hands that request
 * to afwv.CrearFacturaSabioAsync on the caller's context and converts the outcome with
 * ToResultado.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using SabioAPI.Interfaces;
using SabioAPI.Services.Mail;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.FacturacionQuincena;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class FacturacionQuincenaService
    {
        /// <summary>
        /// The caller supplies the open context, the voucher code, the point of sale, the VAT book
        /// and the shift. todas must hold at least one line, because the invoice date is read from
        /// todas[0].
        /// </summary>
        async Task<FacturacionQuincenaResultadoDTO> GrabarFacturaNuevaAsync(SabioDbContext.SabioDbContext db, ComprobanteConfigDTO config, string compro, short boca, short? libiva, int turno, FacturacionQuincenaFacturarDTO pedido, List<Linea> todas)
        {
            // The invoice date is the first line's Fecha, or today when that is null, and Vence is
            // always today. Text fields that are null become "", and the references are cut with
            // Truncar to 200 characters. Optional codes go through CodigoOpcional, a null Libiva
            // becomes 0, and each line's article code passes through CodArt. The fixed label
            // "FacturacionQuincena" and default are passed as the last two arguments.
            return (await afwv.CrearFacturaSabioAsync(db, new()
            {
                Compro = compro,
                Boca = boca,
                Lp = config.Lp,
                Codcco = config.Codcco,
                Cuenta = pedido.CuentaFacturacion,
                Moneda = config.Moneda,
                Fecha = todas[0].Fecha ?? DateTime.Today,
                Vence = DateTime.Today,
                Gtacom = config.Gtacom,
                Gtavta = config.Gtavta,
                Impint = config.Impint,
                Percep = config.Percep,
                Eq = config.Eq,
                Cotiza = config.Cotiza,
                Vendedor = config.Vendedor,
                Agencia = config.Agencia,
                Zona = config.Zona,
                Fletero = config.Fletero,
                Docfoh = config.Docfoh,
                Fcsucu = config.Fcsucu,
                Fcrefe = Truncar(pedido.FactCttasReferencias ?? "", 200),
                Fcdacl = pedido.FacturadoCliente ?? "",
                Fcpeco = pedido.PedidoCompra ?? "",
                Fcctve = CodigoOpcional(pedido.FactCttasVendedor),
                Fcmesc = CodigoOpcional(pedido.FactCttasMesa),
                Fccod1 = CodigoOpcional(pedido.FactCttasAdicional1),
                Fccod2 = CodigoOpcional(pedido.FactCttasAdicional2),
                Fccod3 = CodigoOpcional(pedido.FactCttasAdicional3),
                Fccod4 = CodigoOpcional(pedido.FactCttasAdicional4),
                Fcdev = pedido.RemitoDevolucion ?? "",
                Fccosto = CodigoOpcional(pedido.FacturarCodigo),
                Libiva = libiva ?? (short)0,
                Turno = turno,
                Lineas = todas.Select(linea => new CrearFacturaSabioLineaDTO(CodArt(linea.CodArt), linea.Descripcion, linea.CantidadTotal, linea.Precio, linea.Lispre, linea.NroRemito)).ToList(),
            }, "FacturacionQuincena", default))
                .ToResultado();
        }
    }
}
