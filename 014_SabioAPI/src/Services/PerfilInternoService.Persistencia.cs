namespace SabioAPI.Services;

using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.GestionUsuarios;
using SabioDbContext;
using SkiaSharp;

/// <summary>
/// La foto, su armado y su guardado en PARAMETROS.
/// </summary>
public sealed partial class PerfilInternoService
{
    /// <summary>Arma la respuesta con la foto.</summary>
    private static PerfilFotoDTO Foto(string? base64, string origen) => new()
    {
        Success = true,
        DataUrl = string.IsNullOrEmpty(base64) ? null : "data:image/jpeg;base64," + base64,
        Origen = string.IsNullOrEmpty(base64) ? null : origen,
    };

    /// <summary>
    /// Guarda la foto del usuario en su parámetro de foto: null para dejarlo sin la suya.
    /// Lo crea si no existe.
    /// </summary>
    private async Task GuardarAsync(string alias, int usuario, byte[]? jpeg, string origen)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        var codigo = Codigo(usuario);
        var parametro = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigo);

        if (parametro is null)
        {
            // A new row uses the first company number found, or 1 if the Empresas table is empty.
            var empresa = await db.Empresas.AsNoTracking()
                .Select(e => (short?)e.Numero)
                .FirstOrDefaultAsync();

            parametro = new ParametrosModel
            {
                Empres = empresa ?? 1,
                Codigo = codigo,
                Descri = "Foto de perfil del usuario",
            };
            db.Parametros.Add(parametro);
        }

        var base64 = jpeg is null ? null : Convert.ToBase64String(jpeg);
        // Splits the base64 into two blocks of up to 20,480 characters. Example: 30,000 characters
        // become 20,480 in Memo1 and 9,520 in Memo2. A 30 KB JPEG is about 40,960 characters, so
        // it fits exactly.
        parametro.Memo1 = base64 is null ? null : base64[..Math.Min(base64.Length, TramoMemo)];
        parametro.Memo2 = base64 is null || base64.Length <= TramoMemo ? null : base64[TramoMemo..];
        parametro.Texto1 = origen;
        // Fecha1 is set on every save, including uploads and removals, and the Microsoft expiry is
        // measured from this date.
        parametro.Fecha1 = DateTime.Now;

        await db.SaveChangesAsync();
    }

    /// <summary>Endereza, recorta al centro y achica una imagen a un JPEG cuadrado de 192 píxeles.</summary>
    private static byte[]? Achicar(byte[] bytes)
    {
        try
        {
            // SKCodec.Create returns null for formats it cannot recognise, and the method reports
            // that as an unreadable image.
            using var codec = SKCodec.Create(new MemoryStream(bytes));
            if (codec is null)
            {
                return null;
            }

            using var bitmap = SKBitmap.Decode(codec);
            if (bitmap is null)
            {
                return null;
            }

            // Se endereza según la orientación que guardó la cámara, para verla como se sacó.
            using var enderezada = ImagenesSkia.Enderezar(bitmap, codec.EncodedOrigin);

            // Crops the largest centered square. Example: 1200×800 keeps the 800×800 square
            // starting at x=200.
            var lado = Math.Min(enderezada.Width, enderezada.Height);
            var recorte = new SKRect(
                (enderezada.Width - lado) / 2f,
                (enderezada.Height - lado) / 2f,
                (enderezada.Width - lado) / 2f + lado,
                (enderezada.Height - lado) / 2f + lado);

            using var achicada = new SKBitmap(192, 192);
            using var lienzo = new SKCanvas(achicada);
            using var calidad = new SKPaint { IsAntialias = true };

            // The white background fills transparent areas, which JPEG cannot store.
            lienzo.Clear(SKColors.White);
            using var fuente = SKImage.FromBitmap(enderezada);
            lienzo.DrawImage(fuente,
                recorte,
                new SKRect(0, 0, 192, 192), new SKSamplingOptions(SKCubicResampler.Mitchell), calidad);

            // Primero la mejor calidad, y se baja hasta que entre en 30 KB:
            // si no entra ni con la peor, se queda sin foto.
            using var image = SKImage.FromBitmap(achicada);
            // Tries qualities 88, 80, 72, 64, 56, 48 and 40; if none fits within 30 KB, the result
            // is null, the same as an unreadable image.
            for (var cality = 88; cality >= 40; cality -= 8)
            {
                using var data = image.Encode(SKEncodedImageFormat.Jpeg, cality);
                if (data is not null && data.Size <= 30 * 1024)
                {
                    return data.ToArray();
                }
            }

            return null;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OutOfMemoryException)
        {
            return null;
        }
    }
}
