/*
 * Checks the cube pivot on fixed data read from PostgreSQL. CargarAsync reads a literal VALUES
 * query through CuboDatos and builds the schema from it. Calcular runs PivotMotor on that data and
 * schema with a layout of rows and measures. Both types are internal, so they are found by name in
 * CuboDatos' assembly and reached through reflection. Valor and Total pick single cells from the
 * result grid.
 */
using Npgsql;
using QuataTia.DTOs.Cubos;
using SabioAPI.Services.Cubos;
using Xunit;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Pivot de cubos: los datos se leen de PostgreSQL (127.0.0.1, postgres/postgres) con CuboDatos,
/// el esquema se arma con CuboEsquema y PivotMotor agrupa y totaliza (los dos internos: por reflexión).
/// </summary>
public class CubosPivotTests
{
    /// <summary>
    /// Zone A has 10 and 5, B has 7 and C has 0.5: four rows, grand sum 22.5. The nro column is
    /// never placed in a layout.
    /// </summary>
    private const string Sql =
        "SELECT * FROM (VALUES ('A', 10.0, 1), ('A', 5.0, 2), ('B', 7.0, 3), ('C', 0.5, 4)) AS t(zona, importe, nro)";

    /// <summary>
    /// throwOnError makes a missing type fail right here instead of leaving a null to fail later.
    /// </summary>
    private static Type Interno(string nombre) =>
        typeof(CuboDatos).Assembly.GetType("SabioAPI.Services.Cubos." + nombre, throwOnError: true)!;

    private static async Task<(CuboDatos Datos, object Esquema)> CargarAsync()
    {
        await using var cn = new NpgsqlConnection("Host=127.0.0.1;Username=postgres;Password=postgres;Database=postgres");
        var datos = await CuboDatos.CargarAsync(cn, Sql, null, null, 1000, null, CancellationToken.None);
        // Desde is static, so it is invoked with no instance, taking the loaded data and a null.
        var esquema = Interno("CuboEsquema").GetMethod("Desde")!.Invoke(null, new object?[] { datos, null })!;
        return (datos, esquema);
    }

    private static PivotResultadoDTO Calcular(CuboDatos datos, object esquema, PivotLayoutDTO layout)
    {
        var tipo = Interno("PivotMotor");
        // Activator chooses the PivotMotor constructor that matches these argument types; Calcular
        // then takes no arguments.
        var motor = Activator.CreateInstance(tipo, datos, esquema, layout, 1000, 100000, null, null)!;
        return (PivotResultadoDTO)tipo.GetMethod("Calcular")!.Invoke(motor, null)!;
    }

    private static double? Valor(PivotResultadoDTO r, string etiqueta, int medida = 0)
    {
        // Labels are trimmed before comparing, so padding in the row labels does not hide a row.
        int fila = r.Filas.FindIndex(f => f.Etiqueta.Trim() == etiqueta);
        Assert.True(fila >= 0, $"no hay fila {etiqueta}");
        int total = r.Columnas.FindIndex(c => c.Tipo == PivotTipoColumna.Total);
        // Each column takes Medidas.Count slots in a row of Valores. If no Total column is found,
        // FindIndex gives -1 and Math.Max falls back to column 0. With the total at column 0 and 4
        // measures, measure 3 sits at slot 3.
        return r.Valores[fila][Math.Max(total, 0) * r.Medidas.Count + medida];
    }

    private static double? Total(PivotResultadoDTO r, int medida = 0)
    {
        int total = r.Columnas.FindIndex(c => c.Tipo == PivotTipoColumna.Total);
        // The last row of Valores is the grand-total row.
        return r.Valores[^1][Math.Max(total, 0) * r.Medidas.Count + medida];
    }

    [Fact]
    public async Task Suma_por_fila_y_total_general()
    {
        var (datos, esquema) = await CargarAsync();
        var layout = new PivotLayoutDTO();
        layout.Filas.Add("zona");
        layout.Medidas.Add(new PivotMedidaDTO { Campo = "importe", Agregado = PivotAgregado.Suma });

        var r = Calcular(datos, esquema, layout);

        // A sums 10 + 5 = 15, and the grand total is 15 + 7 + 0.5 = 22.5.
        Assert.Equal(15.0, Valor(r, "A")!.Value, 6);
        Assert.Equal(7.0, Valor(r, "B")!.Value, 6);
        Assert.Equal(0.5, Valor(r, "C")!.Value, 6);
        Assert.Equal(22.5, Total(r)!.Value, 6);
    }

    [Fact]
    public async Task Cantidad_minimo_maximo_y_promedio_por_fila()
    {
        var (datos, esquema) = await CargarAsync();
        var layout = new PivotLayoutDTO();
        layout.Filas.Add("zona");
        // A count measure takes no field, hence the empty Campo.
        layout.Medidas.Add(new PivotMedidaDTO { Campo = "", Agregado = PivotAgregado.Cantidad });
        layout.Medidas.Add(new PivotMedidaDTO { Campo = "importe", Agregado = PivotAgregado.Minimo });
        layout.Medidas.Add(new PivotMedidaDTO { Campo = "importe", Agregado = PivotAgregado.Maximo });
        layout.Medidas.Add(new PivotMedidaDTO { Campo = "importe", Agregado = PivotAgregado.Promedio });

        var r = Calcular(datos, esquema, layout);

        // For A: 2 rows, minimum 5, maximum 10, average (10 + 5) / 2 = 7.5. Over all rows: 4, 0.5
        // and 10.
        Assert.Equal(2.0, Valor(r, "A", 0)!.Value, 6);
        Assert.Equal(5.0, Valor(r, "A", 1)!.Value, 6);
        Assert.Equal(10.0, Valor(r, "A", 2)!.Value, 6);
        Assert.Equal(7.5, Valor(r, "A", 3)!.Value, 6);
        Assert.Equal(4.0, Total(r, 0)!.Value, 6);
        Assert.Equal(0.5, Total(r, 1)!.Value, 6);
        Assert.Equal(10.0, Total(r, 2)!.Value, 6);
    }

    [Fact]
    public async Task Porcentaje_del_total_general()
    {
        var (datos, esquema) = await CargarAsync();
        var layout = new PivotLayoutDTO();
        layout.Filas.Add("zona");
        layout.Medidas.Add(new PivotMedidaDTO { Campo = "importe", Agregado = PivotAgregado.Suma, MostrarComo = PivotMostrarComo.PctTotalGeneral });

        var r = Calcular(datos, esquema, layout);

        // A is 15 / 22.5 ≈ 0.667 of the grand total, and the grand total row is 1.
        Assert.Equal(15.0 / 22.5, Valor(r, "A")!.Value, 6);
        Assert.Equal(7.0 / 22.5, Valor(r, "B")!.Value, 6);
        Assert.Equal(1.0, Total(r)!.Value, 6);
    }
}
