/*
 * Checks the permission rules of BuhoPermisos. Con builds a Niveles from permission codes that are
 * all ticked. The tests either read the resulting level of each module or ask Requerido which
 * module and minimum level a route and HTTP method need.
 */
using SabioAPI.Services.BuhoV2;
using static SabioAPI.Services.BuhoV2.BuhoPermisos;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Búho (preparación de pedidos en el depósito): qué puede hacer cada operario según sus permisos
/// y qué nivel pide cada paso del pickeo.
/// </summary>
public class BuhoPermisosTests
{
    /// <summary>
    /// Every code passed maps to true. A code that is not passed is absent from the dictionary, so
    /// Desde receives it only as missing, never as false.
    /// </summary>
    private static Niveles Con(params string[] tildados) =>
        Desde(tildados.ToDictionary(c => c, _ => true));

    [Fact]
    public void Sin_limite_el_operario_puede_todo()
    {
        Assert.Equal(Niveles.Todo, Con(PedidosVer));
    }

    [Fact]
    public void Con_limite_hacer_gana_a_ver_y_lo_no_tildado_queda_apagado()
    {
        // With Limita ticked, PedidosHacer and PedidosVer both present give Completo, and a module
        // with nothing ticked gives Apagado.
        var n = Con(Limita, PedidosVer, PedidosHacer, ReposicionesVer);
        Assert.True(n.Limitado);
        Assert.Equal(Nivel.Completo, n.Pedidos);
        Assert.Equal(Nivel.Ver, n.Reposiciones);
        Assert.Equal(Nivel.Apagado, n.Pickeo);
        Assert.Equal(Nivel.Apagado, n.Consultas);
        Assert.Equal(Nivel.Apagado, n.Articulos);
    }

    [Theory]
    [InlineData("pedidos/{pedido:int}/tomar")]
    [InlineData("pedidos/{pedido:int}/lineas/{linea:int}")]
    [InlineData("pedidos/{pedido:int}/lineas/{linea:int}/faltante")]
    [InlineData("pedidos/{pedido:int}/finalizar")]
    [InlineData("pedidos/{pedido:int}/devolver")]
    public void Cada_paso_de_la_preparacion_pide_pedidos_completo(string ruta)
    {
        var r = Requerido(ruta, "POST");
        // r! asserts that a rule was found, so a null result throws here instead of failing the
        // tuple comparison.
        Assert.Equal((Modulo.Pedidos, Nivel.Completo), (r!.Value.modulo, r.Value.minimo));
    }

    [Fact]
    public void Ver_los_pedidos_alcanza_con_ver_y_contar_stock_pide_pickeo()
    {
        Assert.Equal((Modulo.Pedidos, Nivel.Ver), Requerido("pedidos", "GET") is { } a ? (a.modulo, a.minimo) : default);
        Assert.Equal((Modulo.Pickeo, Nivel.Completo), Requerido("movimientos/conteo", "POST") is { } b ? (b.modulo, b.minimo) : default);
        // A route with no rule yields null.
        Assert.Null(Requerido("otra/cosa", "GET"));
    }

    [Fact]
    public void Leer_un_articulo_es_consulta_y_cambiarlo_es_editar()
    {
        Assert.Equal(Modulo.Consultas, Requerido("articulos/{codigo}", "GET")!.Value.modulo);
        Assert.Equal(Modulo.Articulos, Requerido("articulos/{codigo}", "PUT")!.Value.modulo);
    }
}
