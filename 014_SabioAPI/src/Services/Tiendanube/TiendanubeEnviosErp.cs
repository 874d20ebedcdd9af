/*
 * Moves a store order's shipment to the matching Tiendanube step when the order with the same
 * number changes state in the ERP. Avisar keeps only the orders from the alias's order map whose
 * Numint appears in the state changes or in the in-preparation set, then hands copies of the
 * inputs to a background task and returns at once. MoverAsync opens its own service scope and
 * gives up unless the connection exists and its rules are active. It then asks PasoAsync for each
 * order's step, falling back to "preparar" for orders being prepared. Any exception in that work
 * is logged, not thrown to the caller.
 */
namespace SabioAPI.Services.Tiendanube
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using SabioDbContext;
    using QuataTia.DTOs.Tiendanube;
    using Comunes;

    // Mueve el envío solo: según el estado que toma en el ERP el pedido del mismo número, se hace
    // el paso que corresponde en Tiendanube. Solo para las conexiones activas.
    public sealed class TiendanubeEnviosErp
    {
        private IServiceScopeFactory scopes;
        private TiendanubePedidosMapa pedidos;

        public TiendanubeEnviosErp(IServiceScopeFactory scopes, TiendanubePedidosMapa pedidos)
        {
            this.scopes = scopes;
            this.pedidos = pedidos;
        }

        public void Avisar(string alias, IReadOnlyDictionary<int, short> estados, IReadOnlyCollection<int> enPreparacion)
        {
            // With both inputs empty no order can match, so the map is not read at all.
            if (estados.Count == 0 && enPreparacion.Count == 0)
            {
                return;
            }

            // Orders with Numint 0 or below have no ERP order to follow, so they never move.
            var deLaTienda = pedidos.Todos(alias).Values
                .Where(p => p.Numint > 0 && (estados.ContainsKey(p.Numint) || enPreparacion.Contains(p.Numint)))
                .Select(p => (Id: p.Id, Numint: p.Numint))
                .ToList();
            if (deLaTienda.Count == 0)
            {
                return;
            }

            // The task runs after Avisar returns, so it works on its own copies and later changes
            // to the caller's collections do not reach it.
            var copiaEstados = estados.ToDictionary(kv => kv.Key, kv => kv.Value);
            var copiaPreparacion = new HashSet<int>(enPreparacion);
            // The task is discarded, so Avisar never waits for it and its errors only reach the
            // log below.
            _ = Task.Run(async () =>
            {
                try
                {
                    await MoverAsync(alias, deLaTienda, copiaEstados, copiaPreparacion);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "Tiendanube: no se pudo mover el envío de pedidos de {Alias} desde el ERP", alias);
                }
            });
        }

        private async Task MoverAsync(
            string alias,
            List<(long Id, int Numint)> deLaTienda,
            Dictionary<int, short> estados,
            HashSet<int> enPreparacion)
        {
            // A fresh scope gives the background work its own scoped services, independent of
            // whatever scope the caller had.
            using var scope = scopes.CreateScope();
            var servicios = scope.ServiceProvider;

            var conexiones = servicios.GetRequiredService<TiendanubeConexiones>();
            var conexion = await conexiones.LeerAsync(alias);
            if (conexion == null || !(await conexiones.LeerReglasAsync(alias)).Activa)
            {
                return;
            }

            var parametros = await servicios.GetRequiredService<ISistemaConfigService>().GetParametrosAsync(alias);
            var reparto = EstadosRepartoConfig.Leer(parametros.GetValueOrDefault("ESTADOSREP"));

            // Numer1 of CAMBIO-PED names the ERP state meaning "prepared". If it is missing or not
            // positive, it stays null and no state matches it. Decimals truncate, so 3.7 gives 3,
            // and a value beyond the short range throws and ends in the log.
            short? preparado = (parametros.GetValueOrDefault("CAMBIO-PED")?.Numer1) is decimal e && e > 0
                ? (short)e
                : (short?)null;

            var api = servicios.GetRequiredService<TiendanubeApp>().Api(conexion.TiendaId, conexion.Token);
            var envios = servicios.GetRequiredService<TiendanubeEnvios>();

            foreach (var (id, numint) in deLaTienda)
            {
                (TiendanubeEnvioRequestDTO Envio, string Motivo)? paso = null;

                // A mapped state change wins over preparation. An order in both inputs whose state
                // maps to nothing still gets "preparar".
                if (estados.TryGetValue(numint, out var estado))
                {
                    paso = await PasoAsync(servicios, alias, numint, estado, reparto, preparado);
                }

                if (paso == null && enPreparacion.Contains(numint))
                {
                    paso = (new TiendanubeEnvioRequestDTO { Accion = "preparar" }, "Búho empezó a prepararlo");
                }

                if (paso != null)
                {
                    // Orders are moved one after another, so an exception here skips the ones
                    // still left.
                    await envios.MoverAsync(alias, api, id, paso.Value.Envio, "desde el ERP: " + paso.Value.Motivo, default);
                }
            }
        }

        // El paso en Tiendanube que corresponde al estado que el pedido tomó en el ERP, o null si
        // ese estado no mueve el envío.
        private static async System.Threading.Tasks.Task<(QuataTia.DTOs.Tiendanube.TiendanubeEnvioRequestDTO Envio, string Motivo)?> PasoAsync(
            IServiceProvider servicios, string alias, int numint, short estado, EstadosRepartoConfig.Config reparto, short? preparado)
        {
            // The checks run in this order, so if two configured states share a value, the earlier
            // step is the one returned.
            if (reparto.Activo && estado == reparto.PedidoEntregado)
            {
                return (new QuataTia.DTOs.Tiendanube.TiendanubeEnvioRequestDTO { Accion = "entregar" }, "el reparto lo entregó");
            }

            if (reparto.Activo && estado == reparto.PedidoEnViaje)
            {
                await using var db = servicios.GetRequiredService<ISabioDbContextFactory>().CreateDbContext(alias);
                // Takes the order's reparto with the highest Numero. It may find none, which
                // leaves v null.
                var v = await db.V_Repartos.AsNoTracking()
                    .Where(r => r.Idpedido == numint)
                    .OrderByDescending(r => r.Numero)
                    .Select(r => new { r.Numero, r.Nombre_Transporte })
                    .FirstOrDefaultAsync();

                var transporte = v?.Nombre_Transporte;
                // Only dispatch sets Avisar. With Numero 12 and transport " Moto ", the tracking
                // is "Reparto 12" and the reason is "salió en el reparto 12 (Moto)". Without a
                // reparto, the tracking stays null.
                return (
                    new QuataTia.DTOs.Tiendanube.TiendanubeEnvioRequestDTO
                    {
                        Accion = "despachar",
                        Seguimiento = v != null ? $"Reparto {v.Numero}" : null,
                        Avisar = true
                    },
                    transporte is { Length: > 0 } ? $"salió en el reparto {v.Numero} ({transporte.Trim()})" : "salió en el reparto"
                );
            }

            if ((reparto.Activo && estado == reparto.PedidoEnReparto) || (preparado.HasValue && estado == preparado.Value))
            {
                // A state equal to the prepared value is reported as prepared even when it also
                // equals PedidoEnReparto.
                return (new QuataTia.DTOs.Tiendanube.TiendanubeEnvioRequestDTO { Accion = "empaquetar" }, estado == preparado ? "se terminó de preparar" : "se armó el reparto");
            }

            return null;
        }
    }
}
