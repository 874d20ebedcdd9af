using OfficeOpenXml;
using SabioAPI.Services.Domain;

namespace Sabio.Tests.SabioAPI;

// Supplier price lists (ImportacionesListaService): a sheet is read as a list only where a title row
// names a code column and a price column, and a proposal is refused before anything is read when the
// factor would wipe out or blow up every price.
public class DomainTests
{
    private static ImportacionesListaService Servicio() => new(null!, null!, null!, null!, null!, null!, null!, null!);

    private static byte[] Libro(params (string Hoja, object[][] Filas)[] hojas)
    {
        ExcelPackage.LicenseContext = LicenseContext.Commercial;
        using var paquete = new ExcelPackage();
        foreach (var (nombre, filas) in hojas)
        {
            var ws = paquete.Workbook.Worksheets.Add(nombre);
            for (int r = 0; r < filas.Length; r++)
                for (int c = 0; c < filas[r].Length; c++)
                    ws.Cells[r + 1, c + 1].Value = filas[r][c];
        }
        return paquete.GetAsByteArray();
    }

    [Fact]
    public void ListaPrecios_lee_codigo_y_precio_bajo_sus_titulos()
    {
        var bytes = Libro(("Lista", new[]
        {
            new object[] { "Código", "Descripción", "Precio" },
            new object[] { "AB-100", "Tornillo", 150.5m },
            new object[] { "AB-200", "Tuerca", 80m },
        }));

        string texto = Servicio().Resumir(bytes, "lista.xlsx");

        Assert.Contains("tabla, 2 filas, código en CODIGO, precio en PRECIO", texto);
        Assert.Contains("AB-100 → 150,5", texto);
        Assert.Contains("AB-200 → 80", texto);
    }

    [Fact]
    public void ListaPrecios_hoja_sin_codigo_y_precio_no_es_lista()
    {
        var bytes = Libro(("Notas", new[]
        {
            new object[] { "Condiciones", "Vigencia" },
            new object[] { "Contado", "30 días" },
        }));

        string texto = Servicio().Resumir(bytes, "lista.xlsx");

        Assert.Contains("Hoja \"Notas\": no parece una lista", texto);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1001)]
    public async Task ListaPrecios_factor_fuera_de_rango_no_propone(int factor)
    {
        var pedido = new ListaPreciosPedido { CampoDestino = "PRELIS", Factor = factor };

        var (texto, id, propuesta) = await Servicio().ProponerAsync(
            Libro(("Lista", new[] { new object[] { "Código", "Precio" }, new object[] { "A1", 10m } })),
            "lista.xlsx", pedido, "demo", "ana", "", CancellationToken.None);

        Assert.StartsWith("El factor tiene que ser mayor que cero", texto);
        Assert.Null(id);
        Assert.Null(propuesta);
    }
}
