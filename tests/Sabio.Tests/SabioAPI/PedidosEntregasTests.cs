using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services;
using SabioAPI.Services.Comprobantes;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Entregas de pedidos: lo entregado de cada renglón son los renglones de otros comprobantes que salieron de él
// (su CTRCOM lo apunta); lo que falta, el resto; un cliente sólo ve sus pedidos.
public class PedidosEntregasTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Cadena = Servidor + ";Database=sabio_test_pedent";
    private static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Nuevo();
    }

    /// <summary>
    /// The TipoUsuario claim holds the enum's integer value, and UserId carries the user number
    /// that the client test compares against the order's account.
    /// </summary>
    private static PedidosEntregasService Servicio(TipoUsuario tipo, int usuario) => new(new Fabrica(),
        new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext
            {
                User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo"),
                    new Claim("TipoUsuario", ((int)tipo).ToString()), new Claim("UserId", usuario.ToString())], "test"))
            }
        }, null!, null!, null!, null!, null!);

    private static void Preparar()
    {
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        using (var con = new Npgsql.NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_pedent WITH (FORCE)", con).ExecuteNonQuery();
            new Npgsql.NpgsqlCommand("CREATE DATABASE sabio_test_pedent", con).ExecuteNonQuery();
        }
        // Pooled connections from the previous test point at the database just dropped and would
        // fail on reuse, so the pools are emptied.
        Npgsql.NpgsqlConnection.ClearAllPools();
        using var db = Nuevo();
        // Only the three listed tables are created from the model script, with braces doubled for
        // ExecuteSqlRaw.
        foreach (var s in db.Database.GenerateCreateScript().Split(";\n").Select(x => x.Trim()))
            if (new[] { "MOVNOCONTABLES", "DETMOVNOCONART", "CUENTAS" }.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ")))
                db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
        // Drops NOT NULL from every non-key column, so the seed rows can leave most columns unset.
        db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
            FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
            END LOOP; END $$;");
        db.Movnocontables.Add(new MovnocontablesModel { Numint = 100, Compro = "PED", Nrocom = "000100000001", Ctacte = 7, Fecha = DateTime.Today });
        // Each order line's Ctrcom points at itself; with 4 delivered for A and 0 for B, these
        // self links are not counted as deliveries.
        db.Detmovnoconart.Add(new DetmovnoconartModel { Numint = 101, Numero = 100, Orden = 1, Codart = "A", Descri = "TORNILLO", Cantid = 10, Ctrcom = 101 });
        db.Detmovnoconart.Add(new DetmovnoconartModel { Numint = 102, Numero = 100, Orden = 2, Codart = "B", Descri = "TUERCA", Cantid = 5, Ctrcom = 102 });
        // Una hoja de ruta entregó 4 del renglón 101.
        db.Movnocontables.Add(new MovnocontablesModel { Numint = 200, Compro = "HR", Nrocom = "000100000009", Ctacte = 7, Fecha = DateTime.Today });
        // The route sheet line points at 101 with 4 units, which become A's delivered quantity.
        db.Detmovnoconart.Add(new DetmovnoconartModel { Numint = 201, Numero = 200, Orden = 1, Codart = "A", Descri = "TORNILLO", Cantid = 4, Ctrcom = 101 });
        db.SaveChanges();
    }

    [Fact]
    public async Task ElDetalleParteCadaRenglonEnEntregadoYFaltaConSusHojasDeRuta()
    {
        Preparar();

        var r = await Servicio(TipoUsuario.Interno, 1).DetalleAsync(100);

        Assert.True(r.Success);
        // Falta is Pedido minus Entregado: A gives 10 - 4 = 6 and B gives 5 - 0 = 5.
        Assert.Equal([("A", 10m, 4m, 6m), ("B", 5m, 0m, 5m)], r.Renglones.Select(l => (l.CodArt, l.Pedido, l.Entregado, l.Falta)));
        // The totals add up the lines, 15 ordered, 4 delivered and 11 missing, and both articles
        // still have units missing.
        Assert.Equal((15m, 4m, 11m, 2), (r.Resumen.Pedido, r.Resumen.Entregado, r.Resumen.Falta, r.Resumen.ArticulosConFalta));
        // The route sheet appears once, with the 4 units it delivered.
        var hoja = Assert.Single(r.Entregas);
        Assert.Equal(("HR", "000100000009", 4m), (hoja.Compro, hoja.Nrocom, hoja.Unidades));
    }

    [Fact]
    public async Task UnClienteNoVeLoEntregadoDePedidosDeOtraCuenta()
    {
        Preparar();

        // Client 7 matches order 100's account 7 and sees its 4 delivered; client 8 gets no orders
        // at all.
        var propio = await Servicio(TipoUsuario.Cliente, 7).ResumenAsync([100]);
        var ajeno = await Servicio(TipoUsuario.Cliente, 8).ResumenAsync([100]);

        Assert.Equal(4m, Assert.Single(propio.Pedidos).Entregado);
        Assert.Empty(ajeno.Pedidos);
    }
}
