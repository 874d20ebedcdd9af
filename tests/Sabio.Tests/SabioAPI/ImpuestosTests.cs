/*
 * Servicio recreates the PostgreSQL database on each call, creates only the listed tables from the
 * EF Core create script, seeds them through the context, and returns an ImpuestosService whose
 * factory gives every alias a new context on that database. The seed has one sale, one purchase
 * and one annulled sale for the same client, each with a perception of tax 902, plus a register
 * row for a different CUIT.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SabioAPI.Services;
using SabioAPI.Services.Impuestos;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Percepciones del período (ImpuestosService) sobre PostgreSQL: sólo cuentan las de comprobantes de venta no anulados,
// y un cliente percibido que no figura en el padrón cargado del impuesto se avisa.
public class ImpuestosTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Cadena = Servidor + ";Database=sabio_test_impuestos";

    private static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Nuevo();
    }

    private static ImpuestosService Servicio()
    {
        // Npgsql reads this switch, so it is set before the first connection; it lets the seeded
        // DateTime values, of unspecified Kind, be written.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_impuestos WITH (FORCE)", con).ExecuteNonQuery();
            new NpgsqlCommand("CREATE DATABASE sabio_test_impuestos", con).ExecuteNonQuery();
        }
        // Discards pooled connections to the database that was just dropped.
        NpgsqlConnection.ClearAllPools();
        var tablas = new[] { "MOVCONTABLES", "DETIMPUESTOS", "IMPUESTOS", "COMPROBANTES", "CUENTAS", "ALICUOTASPER" };
        using (var db = Nuevo())
        {
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                // Braces in each statement are doubled below because ExecuteSqlRaw reads {n} as
                // placeholders.
                if (tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ")))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Tipo 1 marks FA as a sale and tipo 2 marks FC as a purchase; only the sale is
            // expected to count.
            db.Comprobantes.AddRange(new ComprobantesModel { Codigo = "FA", Descri = "Factura A", Tipo = 1, Signo = "+", Sigstk = "-" },
                                     new ComprobantesModel { Codigo = "FC", Descri = "Factura compra", Tipo = 2, Signo = "-", Sigstk = "+" });
            db.Cuentas.Add(new CuentasModel { Numero = 5, Numint = 5, Nombre = "Cliente SA", Cuit = "30-71234567-1" });
            db.Impuestos.Add(new ImpuestosModel { Numero = 902, Nombre = "IIBB Buenos Aires", Cuenta = "1" });
            // Entries 1 and 3 are FA sales and entry 2 is an FC purchase; entry 3 has an annulment
            // date, so only entry 1 should remain.
            db.Movcontables.AddRange(
                new MovcontablesModel { Asient = 1, Fecha = new DateTime(2026, 3, 10), Compro = "FA", Nrocom = "0001-00000001", Ctacte = 5, Total = 1210m },
                new MovcontablesModel { Asient = 2, Fecha = new DateTime(2026, 3, 11), Compro = "FC", Nrocom = "0001-00000002", Ctacte = 5, Total = 500m },
                new MovcontablesModel { Asient = 3, Fecha = new DateTime(2026, 3, 12), Compro = "FA", Nrocom = "0001-00000003", Ctacte = 5, Total = 99m, Fecanu = new DateTime(2026, 3, 13) });
            // Each perception is tied to its entry by Asiento, so the expected total is the 30 of
            // entry 1, while 12 and 2.4 drop out with their entries.
            db.Detimpuestos.AddRange(
                new DetimpuestosModel { Asiento = 1, Numimp = 902, Baseim = 1000m, Alicuo = 3m, Monto = 30m },
                new DetimpuestosModel { Asiento = 2, Numimp = 902, Baseim = 400m, Alicuo = 3m, Monto = 12m },
                new DetimpuestosModel { Asiento = 3, Numimp = 902, Baseim = 80m, Alicuo = 3m, Monto = 2.4m });
            // The only register row is for another CUIT, so client 5 is missing from it and
            // ClientesNoFiguran is expected at 1.
            db.Alicuotasper.Add(new AlicuotasperModel { Jurisd = 902, Cuit = "20111111112", Vigdsd = new DateTime(2026, 3, 1), Alicuo = 1m });
            db.SaveChanges();
        }
        // Only the factory and the HTTP context accessor are given; every other dependency is
        // null.
        return new ImpuestosService(new Fabrica(), new HttpContextAccessor(), null, null, null, null, null, null);
    }

    [Fact]
    public async Task Las_percepciones_son_las_de_venta_no_anuladas_y_avisan_al_cliente_fuera_del_padron()
    {
        var r = await Servicio().PercepcionesAsync(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));

        Assert.True(r.Success);
        var fila = Assert.Single(r.Filas);
        Assert.Equal(30m, fila.Percibido);
        Assert.Equal("IIBB Buenos Aires", fila.ImpuestoNombre);
        var total = Assert.Single(r.Totales);
        // The total's key joins "PER:" with the tax number.
        Assert.Equal("PER:902", total.Clave);
        Assert.Equal(1, r.ClientesNoFiguran);
    }
}
