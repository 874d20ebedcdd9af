/*
 * Turns a Mercado Libre sales or shipment notice into one activity entry. For a shipment, the sale
 * is taken from the in-memory map by its shipment id, or fetched through the shipment's order
 * reference. A known sale whose shipment state has not changed ends with no entry. The sale's
 * articles are completed and the flow is run. The summary is then built from the map's fresh copy
 * of the sale, and it is marked Atencion when any step reports pending work.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre
{
    /// <summary>
    /// Atiende los avisos de Ventas: "orders_v2" y "orders" (venta) y "shipments" (despacho).
    /// </summary>
    public sealed class MercadoLibreVentasTema : IMercadoLibreTema
    {
        private readonly MercadoLibreVentasFlujo _flujo;
        private readonly MercadoLibreVentasMapa _ventas;

        public MercadoLibreVentasTema(MercadoLibreVentasFlujo flujo, MercadoLibreVentasMapa ventas)
        {
            _flujo = flujo;
            _ventas = ventas;
        }

        /// <summary>
        /// Topic matching is exact and case-sensitive, so "Orders" or "SHIPMENTS" is not handled
        /// here.
        /// </summary>
        public bool Atiende(string tema) => tema is "orders_v2" or "orders" or "shipments";

        public async Task<MercadoLibreActividadDTO?> AtenderAsync(
            string alias, MercadoLibreAviso aviso, MercadoLibreApi api,
            MercadoLibreConexion conexion, CancellationToken ct)
        {
            MercadoLibreVentaDTO? venta;
            if (aviso.Tema == "shipments")
            {
                // El envío ya dice su venta. Si no está en el mapa, se la busca por el envío.
                var conocida = _ventas.Todas(alias).FirstOrDefault(v => v.EnvioId == aviso.Id);
                if (conocida == null)
                {
                    var envio = await api.LeerAsync(
                        "shipments/" + Uri.EscapeDataString(aviso.Id), ct,
                        ("x-format-new", "true"));
                    // The order id comes from "order_id", with "external_reference" as the
                    // fallback. If neither is present, null is returned and no activity is
                    // recorded.
                    var id = MercadoLibreApp.Texto(envio?["order_id"]) ?? MercadoLibreApp.Texto(envio?["external_reference"]);
                    if (id == null)
                        return null;
                    venta = await MercadoLibreVentasMapa.LeerAsync(api, id, ct);
                }
                else
                {
                    // Si el estado de envío no cambió, no hay nada que hacer.
                    var antes = conocida.EstadoEnvio + "/" + conocida.SubEstadoEnvio;
                    await MercadoLibreVentasMapa.LeerEnvioAsync(api, conocida, ct);
                    // This comparison only detects a change if LeerEnvioAsync has refreshed the
                    // shipment fields on conocida itself. For example, "shipped/none" before and
                    // "shipped/none" after returns null.
                    if (antes == conocida.EstadoEnvio + "/" + conocida.SubEstadoEnvio)
                        return null;
                    venta = conocida;
                }
            }
            else
                venta = await MercadoLibreVentasMapa.LeerAsync(api, aviso.Id, ct);

            // A sale that can no longer be read yields SinCambios rather than an error.
            if (venta == null)
                return new MercadoLibreActividadDTO
                {
                    Resultado = MercadoLibreResultado.SinCambios,
                    Que = MercadoLibreDescriptor.QueDe(aviso),
                    Detalle = "La venta ya no está en Mercado Libre.",
                };

            // Articles are completed before ProcesarAsync, so the steps work with the sale's ERP
            // articles already filled in.
            await _flujo.CompletarArticulosAsync(alias, conexion.VendedorId, venta, ct);
            var pasos = await _flujo.ProcesarAsync(alias, venta, api, conexion,
                MercadoLibreVentasFlujo.Paso.Segun, ct);
            // The map's copy is reread because processing may have replaced it there. The sale as
            // read is the fallback.
            var ahora = _ventas.Venta(alias, venta.Id) ?? venta;

            var partes = new List<string>();
            partes.Add(aviso.Tema == "shipments"
                ? "Envío: " + MercadoLibreDescriptor.EstadoEnvio(ahora.EstadoEnvio, ahora.SubEstadoEnvio)
                : MercadoLibreDescriptor.EstadoVenta(ahora.Estado));
            partes.Add(MercadoLibreVentasMapa.Resumen(ahora));
            partes.Add(MercadoLibreVentasErp.Pesos(ahora.Total));

            // Un paso que no se pudo dar deja la venta "Anotada" para reintentar: eso es Atencion.
            var pendiente = pasos.FirstOrDefault(pasos => pasos.StartsWith("no ", StringComparison.Ordinal) || pasos.Contains("hay que hacer", StringComparison.Ordinal));
            // The steps are joined and the first letter is capitalized. The example above becomes
            // ". Facturada; no se pudo despachar." The title prefers the fiscal name and falls
            // back to the buyer.
            return new MercadoLibreActividadDTO
            {
                Resultado = pendiente != null ? MercadoLibreResultado.Atencion : MercadoLibreResultado.Ok,
                Que = (aviso.Tema == "shipments" ? "Envío" : "Venta") + " de "
                    + (string.IsNullOrWhiteSpace(ahora.Fiscal?.Nombre) ? ahora.Comprador : ahora.Fiscal.Nombre),
                Detalle = MercadoLibreDescriptor.Unir([.. partes])
                    + (pasos.Count > 0 ? ". " + char.ToUpperInvariant(string.Join("; ", pasos)[0]) + string.Join("; ", pasos)[1..] + "." : "."),
                QueHacer = pendiente != null ? ahora.Problema ?? "Abrí la venta en Ventas para resolverlo." : null,
                Recurso = aviso.Tema == "shipments" ? "/shipments/" + aviso.Id : "/orders/" + aviso.Id,
            };
        }
    }
}
