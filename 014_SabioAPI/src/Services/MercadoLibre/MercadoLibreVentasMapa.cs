/*
 * Keeps, per account alias, the Mercado Libre sales of the last Dias days, keyed by pack id or
 * order id, in a memory cache that is loaded once from a JSON file and rewritten on every change.
 * Guardar merges a freshly fetched sale with the stored one, so the local order, invoice, receipt
 * and credit note links survive a refresh, and it folds in orders that were saved alone before
 * their pack was known. Each public instance method works on the cached dictionary while holding
 * that alias's lock. The static LeerAsync builds a sale from the API, reading the order, its pack
 * siblings, the shipment with its costs and deadline, and the buyer's billing data, then derives
 * the totals and the net.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre
{
    /// <summary>
    /// Cada venta con todos sus datos hasta donde Mercado Libre los contesta:
    /// detalle, comprador, envío y el mapeo local en Ralnevel (pedido /
    /// factura / cobro). Persiste en disco.
    /// </summary>
    public sealed class MercadoLibreVentasMapa
    {
        /// <summary>
        /// Folder that holds one JSON file per alias.
        /// </summary>
        private readonly string _raiz = Path.Combine(FuncionesComunes.PUBLIC_PATH, "mercadolibre", "ventas");
        /// <summary>
        /// Cache per alias; the dictionary returned by Cargar is the one stored here and is changed
        /// in place, so every change is visible to later reads before any file is written.
        /// </summary>
        private readonly ConcurrentDictionary<string, Dictionary<string, MercadoLibreVentaDTO>> _ventas
            = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One lock object per alias, so two accounts never wait on each other; the inner
        /// dictionaries are plain Dictionary and rely on this lock for thread safety.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _locks = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Web defaults: camelCase property names on write and case-insensitive property matching
        /// on read.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        /// <summary>
        /// Used only by Resumen to format quantities with Argentine separators.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Ar =
            System.Globalization.CultureInfo.GetCultureInfo("es-AR");

        /// <summary>Los días que se guardan las ventas.</summary>
        public const int Dias = 60;

        /// <summary>Todo lo guardado, para volcar el mapeo a Ralnevel.</summary>
        public List<MercadoLibreVentaDTO> Todas(string alias)
        {
            lock (Lock(alias))
            {
                // Returns a new list that the caller can enumerate outside the lock; it holds the
                // same DTO objects as the cache.
                return Cargar(alias).Values.ToList();
            }
        }

        /// <summary>Una venta, buscada por su id (pack u orden) o por cualquiera de sus ordenes.</summary>
        public MercadoLibreVentaDTO? Venta(string alias, string id)
        {
            lock (Lock(alias))
            {
                Dictionary<string, MercadoLibreVentaDTO> m = Cargar(alias);
                // The direct key is tried first, then a linear scan of each sale's Ordenes; for
                // example, a pack stored as "P1" with Ordenes ["O1","O2"] is found by "O2".
                return m.GetValueOrDefault(id)
                    ?? m.Values.FirstOrDefault(v => v.Ordenes.Contains(id));
            }
        }

        public void Guardar(string alias, MercadoLibreVentaDTO venta)
        {
            lock (Lock(alias))
            {
                Dictionary<string, MercadoLibreVentaDTO> ventas = Cargar(alias);
                // Merge rule: each field the new sale leaves null is taken from the stored one,
                // and each flag is ORed, so once it is true it stays true.
                if (ventas.TryGetValue(venta.Id, out MercadoLibreVentaDTO? previo))
                {
                    // Los datos a mano, de una respuesta que no los trae.
                    venta.Pedido ??= previo.Pedido;
                    venta.PedidoNumint ??= previo.PedidoNumint;
                    venta.Factura ??= previo.Factura;
                    venta.FacturaAsiento ??= previo.FacturaAsiento;
                    venta.FacturaSubida |= previo.FacturaSubida;
                    venta.Recibo ??= previo.Recibo;
                    venta.ReciboAsiento ??= previo.ReciboAsiento;
                    // The old pending-payment flag carries over only while no receipt entry exists
                    // after the merge above; once ReciboAsiento is set, only the new sale's own
                    // flag counts.
                    venta.CobroPendiente |= previo.CobroPendiente && venta.ReciboAsiento == null;
                    // Same rule for the invoice to confirm, tied to FacturaAsiento.
                    venta.FacturaAConfirmar |= previo.FacturaAConfirmar && venta.FacturaAsiento == null;
                    venta.NotaCredito ??= previo.NotaCredito;
                    venta.NotaCreditoAsiento ??= previo.NotaCreditoAsiento;
                    venta.Fiscal ??= previo.Fiscal;
                    venta.Devolucion ??= previo.Devolucion;
                    // Los anteriores ya guardados se mantienen si la venta nueva no trae ninguno.
                    if (venta.Anteriores.Count == 0)
                    {
                        // The stored list is reused by reference, not copied.
                        venta.Anteriores = previo.Anteriores;
                    }
                    venta.ConReclamo |= previo.ConReclamo;
                    venta.Problema ??= previo.Problema;
                }

                // Las ordenes guardadas sueltas que ahora pertenecen a esta venta:
                // ésta se queda con su pedido y la vieja ya no existe.
                foreach (string id in venta.Ordenes.Where(o => o != venta.Id && ventas.ContainsKey(o)).ToList())
                {
                    // An order saved on its own before its pack was known hands its local order,
                    // invoice, receipt and credit note links to the pack, then its own entry is
                    // dropped so the order lives under only one key.
                    MercadoLibreVentaDTO absorbida = ventas[id];
                    // Values already on the pack win, and an absorbed order only fills gaps; if
                    // several are absorbed, the first one in Ordenes fills a gap first.
                    venta.Pedido ??= absorbida.Pedido;
                    venta.PedidoNumint ??= absorbida.PedidoNumint;
                    venta.Factura ??= absorbida.Factura;
                    venta.FacturaAsiento ??= absorbida.FacturaAsiento;
                    venta.FacturaSubida |= absorbida.FacturaSubida;
                    venta.Recibo ??= absorbida.Recibo;
                    venta.ReciboAsiento ??= absorbida.ReciboAsiento;
                    venta.NotaCredito ??= absorbida.NotaCredito;
                    venta.NotaCreditoAsiento ??= absorbida.NotaCreditoAsiento;
                    // Removing inside the loop is possible because the ids were copied with ToList
                    // first; the o != venta.Id filter keeps the pack from deleting its own key.
                    ventas.Remove(id);
                }

                // Replaces any stored entry; the cache already holds the new sale even if Grabar
                // then fails to write.
                ventas[venta.Id] = venta;
                Grabar(alias, ventas);
            }
        }

        /// <summary>Cambia a mano una venta guardada y la graba.</summary>
        public void Cambiar(string alias, string id, Action<MercadoLibreVentaDTO> cambio)
        {
            lock (Lock(alias))
            {
                Dictionary<string, MercadoLibreVentaDTO> ventas = Cargar(alias);
                if (!ventas.TryGetValue(id, out MercadoLibreVentaDTO? venta))
                {
                    // An unknown id does nothing: the callback is not run and the file is not
                    // rewritten.
                    return;
                }
                // The callback changes the cached object in place while the alias lock is held.
                cambio(venta);
                Grabar(alias, ventas);
            }
        }

        /// <summary>
        /// GetOrAdd hands every caller the same stored object, even when two threads race to create
        /// it.
        /// </summary>
        private object Lock(string alias) => _locks.GetOrAdd(alias, _ => new object());

        /// <summary>
        /// The alias goes through MercadoLibreActividad.NombreSeguro before it becomes part of the
        /// file name.
        /// </summary>
        private string Archivo(string alias) => Path.Combine(_raiz, MercadoLibreActividad.NombreSeguro(alias) + ".json");

        private Dictionary<string, MercadoLibreVentaDTO> Cargar(string alias)
        {
            // The file is read only on the first use of an alias; later calls return the cached
            // dictionary, so changes made to the file afterwards are not picked up.
            return _ventas.GetOrAdd(alias, a =>
            {
                try
                {
                    if (File.Exists(Archivo(a)))
                    {
                        // A file containing the JSON literal null gives an empty dictionary.
                        return JsonSerializer.Deserialize<Dictionary<string, MercadoLibreVentaDTO>>(File.ReadAllText(Archivo(a)), Json)
                            ?? new Dictionary<string, MercadoLibreVentaDTO>(StringComparer.OrdinalIgnoreCase);
                    }
                }
                catch (Exception ex) when (ex is IOException or JsonException)
                {
                    // Unreadable or malformed files start the alias empty, and the next Grabar
                    // overwrites them; other exception types, such as access denied, propagate to
                    // the caller.
                    MyLogger.logger.Warning(ex, "Mercado Libre: no se pudieron leer las ventas guardadas de {Alias}; se arman de nuevo con los avisos", a);
                }
                return new Dictionary<string, MercadoLibreVentaDTO>(StringComparer.OrdinalIgnoreCase);
            });
        }

        private void Grabar(string alias, Dictionary<string, MercadoLibreVentaDTO> ventas)
        {
            // Se recorta lo que ya quedó fuera de los días que se guardan.
            DateTime limite = DateTime.Now.AddDays(-Dias);
            // Trims against local time, e.g. with Dias = 60 a sale dated 61 days ago is removed
            // from the cache too, not only from the file.
            foreach (string id in ventas.Where(v => v.Value.Fecha < limite).Select(v => v.Key).ToList())
            {
                ventas.Remove(id);
            }
            try
            {
                Directory.CreateDirectory(_raiz);
                // Writing to a .tmp file and then moving it over the real one means an interrupted
                // write leaves the previous file whole.
                string nuevo = Archivo(alias) + ".tmp";
                File.WriteAllText(nuevo, JsonSerializer.Serialize(ventas, Json));
                File.Move(nuevo, Archivo(alias), overwrite: true);
            }
            catch (IOException ex)
            {
                // Only IOException is caught; after a failed write, memory keeps the change while
                // the file keeps the old data until the next successful write.
                MyLogger.logger.Error(ex, "Mercado Libre: no se pudieron grabar las ventas de {Alias}", alias);
            }
        }

        /// <summary>
        /// Toda la venta desde la orden o el pack que se avisó: detalle, comprador,
        /// envío y los datos fiscales del comprador.
        /// </summary>
        public static async Task<MercadoLibreVentaDTO?> LeerAsync(MercadoLibreApi api, string ordenId, CancellationToken ct)
        {
            // If the notified order can't be read, no sale is built.
            JsonNode orden = await api.LeerAsync($"orders/{Uri.EscapeDataString(ordenId)}", ct);
            if (orden == null)
            {
                return null;
            }
            string packId = MercadoLibreApp.Texto(orden["pack_id"]);
            var ordenes = new List<JsonNode> { orden };
            if (!string.IsNullOrEmpty(packId))
            {
                var pack = await api.LeerAsync($"packs/{Uri.EscapeDataString(packId)}", ct);
                if (pack != null)
                {
                    // Each sibling listed in the pack is fetched on its own, skipping the order
                    // already read; unreadable siblings are left out, and the notified order stays
                    // first in the list.
                    foreach (string? hermano in pack["orders"] is JsonArray arr
                        ? arr.Select(o => MercadoLibreApp.Texto(o?["id"])).OfType<string>() : [])
                    {
                        if (hermano != MercadoLibreApp.Texto(orden["id"]))
                        {
                            var todavia = await api.LeerAsync($"orders/{Uri.EscapeDataString(hermano)}", ct);
                            if (todavia != null)
                            {
                                ordenes.Add(todavia);
                            }
                        }
                    }
                }
            }

            // Id is the pack id, else the order's id, else the requested id; e.g. order "O2" in
            // pack "P1" gives Id "P1" and Ordenes ["O2","O1"]. Date, buyer and shipment come from
            // the notified order only, while Estado and ConReclamo look at every order.
            var venta = new MercadoLibreVentaDTO
            {
                Id = !string.IsNullOrEmpty(packId) ? packId : MercadoLibreApp.Texto(orden["id"]) ?? ordenId,
                Ordenes = ordenes.Select(o => MercadoLibreApp.Texto(o["id"])!).OfType<string>().ToList(),
                Fecha = Fecha(orden["date_created"]) ?? DateTime.Now,
                Comprador = MercadoLibreApp.Texto(orden["buyer"]?["nickname"]) ?? string.Empty,
                CompradorId = long.TryParse(MercadoLibreApp.Texto(orden["buyer"]?["id"]), out long cid) ? cid : 0,
                Estado = Estado(ordenes),
                ConReclamo = ordenes.Any(o => (o["mediations"] as JsonArray)?.Count > 0),
                Actualizada = DateTime.Now
            };
            foreach (var o in ordenes)
            {
                // Totals add up across every order of the pack.
                venta.Total += MercadoLibreApp.Numero(o["total_amount"]) ?? 0;
                foreach (JsonNode? oi in o["order_items"] as JsonArray ?? [])
                {
                    if (oi == null)
                    {
                        continue;
                    }
                    // A missing quantity counts as 1 and a missing fee as 0; e.g. 2 units with
                    // sale_fee 150 add 300 to Cargos.
                    decimal cantidad = MercadoLibreApp.Numero(oi["quantity"]) ?? 1;
                    decimal? cargo = MercadoLibreApp.Numero(oi["sale_fee"]);
                    venta.Cargos += (cargo ?? 0) * cantidad;
                    venta.Renglones.Add(new MercadoLibreRenglonDTO
                    {
                        ItemId = MercadoLibreApp.Texto(oi["item"]?["id"]) ?? string.Empty,
                        VarianteId = long.TryParse(MercadoLibreApp.Texto(oi["item"]?["variation_id"]), out long v) ? v : null,
                        Titulo = MercadoLibreApp.Texto(oi["item"]?["title"]) ?? string.Empty,
                        Combinacion = oi["item"]?["variation_attributes"] is JsonArray atr && atr.Count > 0
                            ? string.Join(" · ", atr.Select(a => MercadoLibreApp.Texto(a?["name"]) + ": " + MercadoLibreApp.Texto(a?["value_name"])))
                            : null,
                        Sku = MercadoLibreApp.Texto(oi["item"]?["seller_sku"]) ?? MercadoLibreApp.Texto(oi["item"]?["seller_custom_field"]),
                        Cantidad = cantidad,
                        Precio = MercadoLibreApp.Numero(oi["unit_price"]) ?? 0,
                        Cargo = cargo
                    });
                }
                // Only approved payments add their shipping_cost to Envio.
                foreach (JsonNode? pago in o["payments"] as JsonArray ?? [])
                {
                    if (MercadoLibreApp.Texto(pago?["status"]) == "approved")
                    {
                        venta.Envio += MercadoLibreApp.Numero(pago?["shipping_cost"]) ?? 0;
                    }
                }
            }

            string? envio = MercadoLibreApp.Texto(orden["shipping"]?["id"]);
            if (!string.IsNullOrEmpty(envio))
            {
                venta.EnvioId = envio;
                // Fills the shipment fields and EnvioVendedor before the net is worked out below.
                await LeerEnvioAsync(api, venta, ct);
            }

            string? billingId = MercadoLibreApp.Texto(orden["buyer"]?["billing_info"]?["id"]);
            if (!string.IsNullOrEmpty(billingId))
            {
                venta.Fiscal = await FiscalAsync(api, billingId, ct);
            }

            // Neto = Total − Cargos − EnvioVendedor, e.g. 10000 − 1300 − 900 = 7800; without a
            // shipment EnvioVendedor stays at its default.
            venta.Neto = venta.Total - venta.Cargos - venta.EnvioVendedor;
            return venta;
        }

        /// <summary>Destinatario y envío de una venta, de su shipment.</summary>
        public static async Task LeerEnvioAsync(MercadoLibreApi api, MercadoLibreVentaDTO venta, CancellationToken ct)
        {
            if (venta.EnvioId == null)
            {
                // Without a shipment id the sale is left unchanged.
                return;
            }
            // El shipment sin x-format-new no trae el destinatario.
            JsonNode? envio = await api.LeerAsync($"shipments/{Uri.EscapeDataString(venta.EnvioId)}", ct, ("x-format-new", "true"));
            if (envio == null)
            {
                return;
            }
            venta.EstadoEnvio = MercadoLibreApp.Texto(envio["status"]);
            venta.SubEstadoEnvio = MercadoLibreApp.Texto(envio["substatus"]);
            // Takes the nested logistic type, falling back to the flat field.
            venta.Logistica = MercadoLibreApp.Texto(envio["logistic"]?["type"]) ?? MercadoLibreApp.Texto(envio["logistic_type"]);
            JsonNode? destino = envio["destination"];
            JsonNode? dir = destino?["shipping_address"];
            // Blank parts are dropped, so a missing city leaves no empty segment between the
            // commas.
            venta.Entrega = string.Join(", ", new[] {
                MercadoLibreApp.Texto(destino?["receiver_name"]),
                MercadoLibreApp.Texto(dir?["address_line"]),
                MercadoLibreApp.Texto(dir?["city"]?["name"]),
                MercadoLibreApp.Texto(dir?["state"]?["name"])
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
            JsonNode? costo = await api.LeerAsync($"shipments/{Uri.EscapeDataString(venta.EnvioId)}/costs", ct);
            // Adds the cost of every sender entry; if the costs can't be read, the seller pays 0.
            venta.EnvioVendedor = costo?["senders"] is JsonArray ss
                ? ss.Sum(s => MercadoLibreApp.Numero(s?["cost"]) ?? 0) : 0;
            // Worked out again here so that refreshing only the shipment also updates the net.
            venta.Neto = venta.Total - venta.Cargos - venta.EnvioVendedor;
            // The dispatch deadline is looked up only while the shipment has not left; in any
            // other state it is cleared.
            if (venta.EstadoEnvio is "ready_to_ship" or "handling" or "pending")
            {
                JsonNode? sla = await api.LeerAsync($"shipments/{Uri.EscapeDataString(venta.EnvioId)}/sla", ct);
                venta.DespacharAntes = Fecha(sla?["expected_date"]);
            }
            else
            {
                venta.DespacharAntes = null;
            }
        }

        /// <summary>Los datos fiscales para poder facturar, del comprador al que se cobró.</summary>
        public static async Task<MercadoLibreFiscalDTO?> FiscalAsync(MercadoLibreApi api, string billingInfoId, CancellationToken ct)
        {
            JsonNode? info = await api.LeerAsync($"orders/billing-info/MLA/{Uri.EscapeDataString(billingInfoId)}", ct);
            // Without billing_info in the response, there are no fiscal data.
            JsonNode? f = info?["buyer"]?["billing_info"];
            if (f == null)
            {
                return null;
            }
            string nombre = string.Join(' ', new[] { MercadoLibreApp.Texto(f["name"]), MercadoLibreApp.Texto(f["last_name"]) }.Where(x => !string.IsNullOrWhiteSpace(x)));
            string? doc = MercadoLibreApp.Texto(f["identification"]?["type"]);
            string? cond = MercadoLibreApp.Texto(f["taxes"]?["taxpayer_type"]?["description"]);
            JsonNode? dir = f["address"];
            // Letra is "A" only for a CUIT whose tax condition doesn't contain "Exento"
            // (case-insensitive); a CUIT with no condition also gets "A", "IVA Exento" gets "B",
            // and a DNI gets "B".
            return new MercadoLibreFiscalDTO
            {
                Nombre = nombre,
                TipoDocumento = doc,
                Documento = MercadoLibreApp.Texto(f["identification"]?["number"]),
                Condicion = cond,
                Letra = doc == "CUIT" && cond?.Contains("Exento", StringComparison.OrdinalIgnoreCase) != true ? "A" : "B",
                Direccion = string.Join(' ', new[] { MercadoLibreApp.Texto(dir?["street_name"]), MercadoLibreApp.Texto(dir?["street_number"]) }.Where(x => !string.IsNullOrWhiteSpace(x))),
                Localidad = string.Join(", ", new[] { MercadoLibreApp.Texto(dir?["city_name"]), MercadoLibreApp.Texto(dir?["state"]?["name"]) }.Where(x => !string.IsNullOrWhiteSpace(x))),
                CodigoPostal = MercadoLibreApp.Texto(dir?["zip_code"])
            };
        }

        private static string Estado(List<JsonNode> ordenes)
        {
            // A missing status counts as an empty string.
            List<string> estados = ordenes.Select(o => MercadoLibreApp.Texto(o["status"]) ?? string.Empty).ToList();
            if (estados.All(e => e == "cancelled"))
            {
                return "cancelled";
            }
            if (estados.All(e => e == "paid"))
            {
                return "paid";
            }
            // A mix gives the first status that isn't paid, e.g. ["paid","cancelled"] gives
            // "cancelled", and ["paid","" ] gives "".
            return estados.FirstOrDefault(e => e != "paid") ?? string.Empty;
        }

        /// <summary>La fecha de un nodo de Mercado Libre, en hora local.</summary>
        public static DateTime? Fecha(JsonNode? nodo) =>
            DateTimeOffset.TryParse(MercadoLibreApp.Texto(nodo), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTimeOffset f) ? f.LocalDateTime : null;

        /// <summary>
        /// E.g. 2 units of the first line in a sale with three lines gives "2 × &lt;title cut to
        /// 50&gt; y 2 más"; a quantity of 1234.5 prints as "1.234,5".
        /// </summary>
        public static string Resumen(MercadoLibreVentaDTO v) => v.Renglones.Count == 0 ? string.Empty
            : v.Renglones[0].Cantidad.ToString("#,0.##", Ar) + " × " + MercadoLibreDescriptor.Recortar(v.Renglones[0].Titulo, 50)
              + (v.Renglones.Count > 1 ? $" y {v.Renglones.Count - 1} más" : string.Empty);
    }
}
