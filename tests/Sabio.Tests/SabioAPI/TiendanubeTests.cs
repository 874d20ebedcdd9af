/*
 * Tests how store orders and the store map feed the ERP. TiendanubePedidosMapa keeps orders per
 * alias and sums what unsent orders reserve. TiendanubeMapaTienda finds SKUs shared by variants,
 * and TiendanubePedidosErp imports or cancels orders. The ERP services are DispatchProxy doubles:
 * one always refuses to cancel, the other records the order it is asked to save and answers
 * default instances. Outcomes are read back from TiendanubeActividad per alias and day, and random
 * aliases keep per-alias entries from mixing.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.Tiendanube;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Diagnostics;
using SabioAPI.Services.Tiendanube;
using SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Tiendanube: lo que se sincroniza (el stock que reservan los pedidos sin pasar al ERP, los SKU repetidos que quedan
/// afuera) y cómo el pedido pasa a comprobantes (la regla pedido→factura, el descuento que ajusta al total cobrado).
/// </summary>
public class TiendanubeTests
{
    [Fact]
    public void Solo_los_pedidos_que_no_pasaron_al_ERP_reservan_stock_y_se_suman_por_mercaderia()
    {
        var mapa = new TiendanubePedidosMapa();
        string alias = "prueba-" + Guid.NewGuid().ToString("N");
        var pedidos = mapa.Todos(alias);
        pedidos[1] = new TiendanubePedidoErp { Id = 1, Reservas = { ["ABC"] = 2m, ["XYZ"] = 1m } };
        pedidos[2] = new TiendanubePedidoErp { Id = 2, Reservas = { ["abc"] = 3m } };
        // Ya entró al ERP (tiene número interno): su mercadería ya está comprometida allá.
        pedidos[3] = new TiendanubePedidoErp { Id = 3, Numint = 77, Reservas = { ["ABC"] = 10m } };

        // ABC 2 + abc 3 = 5, because SKUs match without regard to case. XYZ gives 1, and order 3
        // is skipped because it has a Numint.
        var reservados = mapa.Reservados(alias);

        Assert.Equal(2, reservados.Count);
        Assert.Equal(5m, reservados["ABC"]);
        // The lookup with "xyz" shows the result compares keys without regard to case.
        Assert.Equal(1m, reservados["xyz"]);
    }

    [Fact]
    public void Un_sku_que_usan_dos_variantes_queda_fuera_del_puntero_y_uno_vacio_nunca_cuenta()
    {
        var mapa = new TiendanubeMapaTienda();
        // "abc " and "ABC" match once trimmed and compared without case, so that SKU is repeated.
        // The empty SKU and the missing one on variant 23 never count.
        mapa.Productos[1] = new TiendanubeProductoMapa { Id = 1, Variantes = { new() { Id = 11, Sku = "abc " }, new() { Id = 12, Sku = "" } } };
        mapa.Productos[2] = new TiendanubeProductoMapa { Id = 2, Variantes = { new() { Id = 21, Sku = "ABC" }, new() { Id = 22, Sku = "XYZ" }, new() { Id = 23 } } };

        var repetidos = mapa.Repetidos();

        Assert.Equal(new[] { "ABC" }, repetidos);
    }

    [Fact]
    public void La_factura_da_por_cumplido_el_pedido_solo_con_la_regla_de_ese_sentido()
    {
        List<string> reglas = ["PED->FAC", "REM->FAC"];

        // Spaces and case in the arguments are ignored. Only PED->FAC matches: the reverse
        // direction and another target do not.
        Assert.True(TiendanubeFacturacion.HayRegla(reglas, " ped ", "fac"));
        Assert.False(TiendanubeFacturacion.HayRegla(reglas, "FAC", "PED"));
        Assert.False(TiendanubeFacturacion.HayRegla(reglas, "PED", "FCE"));
    }

    [Theory]
    [InlineData(10, 1000, 1)]
    [InlineData(-5, 400, -1.25)]
    [InlineData(0.0000001, 1000, 0.000001)]
    [InlineData(-0.0000001, 1000, -0.000001)]
    public void El_descuento_que_ajusta_al_total_cobrado_es_la_diferencia_sobre_el_renglon_y_nunca_cero(decimal sobra, decimal importe, decimal paso)
    {
        // The step is the difference as a percentage of the line: 10/1000·100 = 1 and -5/400·100 =
        // -1.25. A tiny difference such as 0.0000001/1000·100 = 0.00000001 is raised to 0.000001
        // in size, keeping its sign, so the step is never zero.
        Assert.Equal(paso, TiendanubePedidosErp.PasoDeDescuento(sobra, importe));
    }

    public class ErpQueNoAnula : DispatchProxy
    {
        /// <summary>
        /// Every call returns a failed action with a message. The task type fits methods that
        /// return Task&lt;ConsultaComprobanteAccionResponseDTO&gt;.
        /// </summary>
        protected override object? Invoke(MethodInfo? metodo, object?[]? args)
            => Task.FromResult(new ConsultaComprobanteAccionResponseDTO { Success = false, Mensaje = "el comprobante está cerrado" });
    }

    [Fact]
    public async Task El_pedido_cancelado_que_el_ERP_no_anula_cuenta_como_error_del_dia()
    {
        string alias = "tn-anular-" + Guid.NewGuid().ToString("N")[..8];
        var pedidos = new TiendanubePedidosMapa();
        // The order is already in the ERP (Numint 77, EnErp), so cancelling it has to go through
        // the actions service.
        pedidos.Todos(alias)[5] = new TiendanubePedidoErp { Id = 5, Numero = 105, Numint = 77, Estado = TiendanubePedidoEnErp.EnErp, Comprobante = "PED", Nrocom = "0001" };
        var actividad = new TiendanubeActividad(new EventosEnLogs(null!, null!, null!));
        var erp = new TiendanubePedidosErp(null!, null!, null!, null!, null!, DispatchProxy.Create<IConsultaComprobantesAccionesService, ErpQueNoAnula>(),
            null!, null!, pedidos, actividad);

        await erp.AnularAsync(alias, 5, 105);

        // The refusal shows up as a single error entry for today under that alias.
        var hoy = actividad.Listar(alias, DateTime.Today);
        Assert.Equal(TiendanubeResultado.Error, Assert.Single(hoy.Items).Resultado);
        Assert.Equal(1, hoy.Errores);
    }

    private sealed class Base(SqliteConnection conexion) : ISabioDbContextFactory
    {
        /// <summary>
        /// Same pattern as above: one open in-memory connection shared by every context.
        /// </summary>
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    // Anota el pedido que se manda a grabar y contesta lo de siempre a lo demás.
    public class ErpQueAnota : DispatchProxy
    {
        /// <summary>
        /// A static field, shared by all proxy instances; the last order sent to be saved wins.
        /// </summary>
        public static GrabarNoConRequest? Grabado;

        protected override object? Invoke(MethodInfo? metodo, object?[]? args)
        {
            if (args?.FirstOrDefault() is GrabarNoConRequest pedido) Grabado = pedido;
            // Builds Task.FromResult<T>(new T()) by reflection. This holds only for methods that
            // return Task<T>, where T has a parameterless constructor.
            Type tipo = metodo!.ReturnType.GetGenericArguments()[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(tipo).Invoke(null, [Activator.CreateInstance(tipo)]);
        }
    }

    [Fact]
    public async Task El_pedido_sin_documento_no_entra_a_la_cuenta_cuyo_mail_solo_contiene_el_del_comprador()
    {
        var cn = new SqliteConnection("Data Source=:memory:");
        cn.Open();
        var db = new Base(cn);
        await using (var c = db.CreateDbContext("x"))
        {
            // EnsureCreated builds the full model schema on the open connection.
            c.Database.EnsureCreated();
            c.Articulos.Add(new ArticulosModel { Codigo = "BAL-01", Descri = "Balanza", Perfil = 1 });
            c.Cuentas.Add(new CuentasModel { Numint = 10, Numero = 1, Tipo = 1, Nombre = "Consumidor final", Regiva = 3 });
            // Account 20's mail contains the buyer's mail as a substring, but the two are not
            // equal.
            c.Cuentas.Add(new CuentasModel { Numint = 20, Numero = 2, Tipo = 1, Nombre = "Mariana", Mail = "mariana@example.com", Regiva = 1 });
            await c.SaveChangesAsync();
        }
        var orden = JsonNode.Parse("""{"id":3001,"number":101,"contact_email":"ana@example.com","total":"100","products":[{"sku":"BAL-01","price":"100","quantity":1}]}""")!.AsObject();
        var erp = new TiendanubePedidosErp(db, DispatchProxy.Create<ISistemaConfigService, ErpQueAnota>(), DispatchProxy.Create<IComprobantesNoContablesService, ErpQueAnota>(),
            null!, null!, null!, null!, new TiendanubeMapa(null!), new TiendanubePedidosMapa(), new TiendanubeActividad(new EventosEnLogs(null!, null!, null!)));

        // CuentaConsumidorFinal 1 is the account with Numero 1, whose Numint is 10.
        await erp.ImportarAsync("tn-cuenta-" + Guid.NewGuid().ToString("N")[..8], new TiendanubeReglasDTO { ComprobantePedido = "PED", CuentaConsumidorFinal = 1 }, orden, 1);

        // Numint 10 means the order fell back to the final-consumer account: matching by mail is
        // not done by containment.
        Assert.Equal(10, ErpQueAnota.Grabado!.Cabecera.Ctacte);
    }
}
