/*
 * Feeds solid-colour PNGs built in memory to ImagenesSkia and checks the results through Medidas,
 * which reads width and height back from the encoded output.
 */
using SabioAPI.Services;
using SkiaSharp;

namespace Sabio.Tests.SabioAPI;

// Photo normalising (ImagenesSkia): articles are only shrunk to the longest side, Mercado Libre photos
// come out square within the two limits, centred on white.
public class ImagenesSkiaTests
{
    /// <summary>
    /// Encodes a bitmap of the given size filled with one colour, so the only content a test can
    /// check is size and colour.
    /// </summary>
    private static byte[] Png(int ancho, int alto, SKColor color)
    {
        using var bitmap = new SKBitmap(ancho, alto);
        bitmap.Erase(color);
        using var imagen = SKImage.FromBitmap(bitmap);
        using var datos = imagen.Encode(SKEncodedImageFormat.Png, 100);
        return datos.ToArray();
    }

    [Fact]
    public void La_foto_de_articulo_se_achica_al_lado_maximo_y_nunca_se_agranda()
    {
        // 4000x3000 against a longest side of 1600 scales by 0.4 to 1600x1200; 400x300 is already
        // under the limit and keeps its size.
        Assert.Equal((1600, 1200), ImagenesSkia.Medidas(ImagenesSkia.FotoArticulo(Png(4000, 3000, SKColors.Red), 1600)!));
        Assert.Equal((400, 300), ImagenesSkia.Medidas(ImagenesSkia.FotoArticulo(Png(400, 300, SKColors.Red), 1600)!));
    }

    [Fact]
    public void La_foto_de_Mercado_Libre_queda_cuadrada_entre_los_limites_sobre_blanco()
    {
        // 400x300 is below the 600 minimum, so it comes out 600x600 with the picture at 600x450
        // inside; 4000x1000 is capped at 1600x1600.
        var chica = ImagenesSkia.FotoMercadoLibre(Png(400, 300, SKColors.Blue), 600, 1600)!;
        Assert.Equal((600, 600), ImagenesSkia.Medidas(chica));
        Assert.Equal((1600, 1600), ImagenesSkia.Medidas(ImagenesSkia.FotoMercadoLibre(Png(4000, 1000, SKColors.Blue), 600, 1600)!));

        using var leida = SKBitmap.Decode(chica);
        var borde = leida.GetPixel(300, 10);      // 600x450 centred: rows 0-74 are the white band
        var centro = leida.GetPixel(300, 300);
        Assert.True(borde.Red > 240 && borde.Green > 240 && borde.Blue > 240);
        // Pixel 300,300 lies inside the scaled blue picture, not the band.
        Assert.True(centro.Blue > 200 && centro.Red < 60);
    }

    /// <summary>
    /// Width allows 768/1536 = 0.5 and height allows 480/1200 = 0.4; the narrower 0.4 wins, giving
    /// 614.4 wide, 614 once the fraction is dropped, by 480.
    /// </summary>
    [Fact]
    public void Reducir_toma_la_razon_mas_estrecha()
        => Assert.Equal((614, 480), ImagenesSkia.Medidas(ImagenesSkia.Reducir(Png(1536, 1200, SKColors.Green), 768, 480)!));

    [Fact]
    public void Una_imagen_ilegible_da_null()
    {
        // Four arbitrary bytes do not decode as an image, so both calls return null instead of
        // throwing.
        Assert.Null(ImagenesSkia.FotoArticulo([1, 2, 3, 4]));
        Assert.Null(ImagenesSkia.Medidas([1, 2, 3, 4]));
    }
}
