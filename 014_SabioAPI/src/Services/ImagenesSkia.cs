/*
 * Decodes image bytes with SkiaSharp, turns the picture upright from its EXIF origin, resizes it
 * and re-encodes it as JPEG. Each processing method builds an SKCodec from the bytes, decodes a
 * bitmap, passes it through Enderezar and then scales and encodes it, either inline or through
 * Escalar and Jpeg. Medidas only reads the codec header. Unreadable input, and the exception types
 * each method catches, come back as null instead of an exception.
 */
using System;

using SkiaSharp;

namespace SabioAPI.Services
{
    /// <summary>
    /// Pipeline de imágenes sobre SkiaSharp: enderezar por EXIF, achicar y
    /// normalizar a cuadrado sin deformar para publicar.
    /// </summary>
    public static class ImagenesSkia
    {
        // Enderezar una foto del celular: rotar según la orientación EXIF para mirar el
        // producto parado (180, 90 o 270 grados; el resto queda como está).
        public static SKBitmap Enderezar( SKBitmap original, SKEncodedOrigin origen)
        {
            // Only the quarter-turn origins swap the sides: a 4000x3000 photo tagged RightTop gets
            // a 3000x4000 canvas and 90 degrees. TopLeft, the mirrored origins and any other value
            // get 0 degrees, so they are copied without flipping.
            var (grados, anchoNuevo, altoNuevo) = origen switch
            {
                SKEncodedOrigin.BottomRight => (180, original.Width, original.Height),
                SKEncodedOrigin.RightTop => (90, original.Height, original.Width),
                SKEncodedOrigin.LeftBottom => (270, original.Height, original.Width),
                _ => (0, original.Width, original.Height)
            };
            // The caller owns the returned bitmap; every caller here disposes it with using.
            var destino = new SKBitmap(anchoNuevo, altoNuevo);
            using var pincel = new SKCanvas(destino);
            // The three transforms put the original's center on the destination's center. For the
            // 4000x3000 RightTop case, the original's top-left corner ends up at the destination's
            // top-right corner (3000, 0).
            pincel.Translate(anchoNuevo / 2f, altoNuevo / 2f);
            pincel.RotateDegrees(grados);
            pincel.Translate(-original.Width / 2f, -original.Height / 2f);
            pincel.DrawBitmap(original, 0, 0);
            return destino;
        }

        // Normalizar para guardar/publicar: enderezada y en JPG de calidad alta.
        public static byte[]? FotoArticulo( byte[] bytes, int ladoMaximo = 1600, int calidad = 82)
        {
            try
            {
                // The codec is kept, not only the decoded bitmap, because EncodedOrigin is read
                // from it later. It is null when the format is not recognized.
                using var datos = SKCodec.Create(new MemoryStream(bytes));
                if (datos is null)
                    return null;
                using var original = SKBitmap.Decode(datos);
                if (original is null)
                    return null;
                using var enderezada = Enderezar(original, datos.EncodedOrigin);
                // The ratio is capped at 1, so the photo is never enlarged. A 4000x3000 photo with
                // ladoMaximo 1600 gives 0.4 and 1600x1200, while 1200x800 stays the same size.
                var ladoMaximo_ = Math.Min(1f, (float)ladoMaximo / Math.Max(enderezada.Width, enderezada.Height));
                // The minimum of 1 keeps a very thin side from rounding to a zero-size bitmap.
                var ancho = Math.Max(1, (int)Math.Round(enderezada.Width * ladoMaximo_));
                var alto = Math.Max(1, (int)Math.Round(enderezada.Height * ladoMaximo_));
                using var escalada = new SKBitmap(ancho, alto);
                using (var pincel = new SKCanvas(escalada))
                using (var paint = new SKPaint { IsAntialias = true })
                {
                    // JPEG has no alpha, so transparent areas are painted white first instead of
                    // being left undefined.
                    pincel.Clear(SKColors.White);
                    using (var fuente = SKImage.FromBitmap(enderezada)) pincel.DrawImage(fuente, new SKRect(0, 0, ancho, alto), new SKSamplingOptions(SKCubicResampler.Mitchell), paint);
                }
                using var imagen = SKImage.FromBitmap(escalada);
                using var jpg = imagen.Encode(SKEncodedImageFormat.Jpeg, calidad);
                // Encode can return null, and then the method returns null too.
                return jpg?.ToArray();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OutOfMemoryException)
            {
                // imagen ilegible: el llamador sigue sin foto.
                return null;
            }
        }

        // Normalizar para publicar en Mercado Libre: cuadrada sin deformar, lado entre los dos
        // pedidos, con la foto centrada sobre blanco.
        public static byte[]? FotoMercadoLibre( byte[] bytes, int ladoMinimo = 600, int ladoMaximo = 1600, int calidad = 88)
        {
            try
            {
                using var datos = SKCodec.Create(new MemoryStream(bytes));
                if (datos is null)
                    return null;
                using var original = SKBitmap.Decode(datos);
                if (original is null)
                    return null;
                using var enderezada = Enderezar(original, datos.EncodedOrigin);
                var mayor = Math.Max(enderezada.Width, enderezada.Height);
                // The square side is the longer side, kept within the two limits. A 400x300 photo
                // gives lado 600 and escala 1.5, so it becomes 600x450. If ladoMinimo is greater
                // than ladoMaximo, Math.Clamp throws ArgumentException, which the catch turns into
                // null.
                var lado = Math.Clamp(mayor, ladoMinimo, ladoMaximo);
                var escala = (float)lado / mayor;
                var ancho = Math.Max(1, (int)Math.Round(enderezada.Width * escala));
                var alto = Math.Max(1, (int)Math.Round(enderezada.Height * escala));
                using var cuadrada = new SKBitmap(lado, lado);
                using (var pincel = new SKCanvas(cuadrada))
                using (var paint = new SKPaint { IsAntialias = true })
                {
                    pincel.Clear(SKColors.White);
                    // The offsets center the photo and may be fractional. With 3000x2000 and lado
                    // 1600 the photo becomes 1600x1067, so x is 0 and y is 266.5.
                    var x = (lado - ancho) / 2f;
                    var y = (lado - alto) / 2f;
                    using (var fuente = SKImage.FromBitmap(enderezada)) pincel.DrawImage(fuente, new SKRect(x, y, x + ancho, y + alto), new SKSamplingOptions(SKCubicResampler.Mitchell), paint);
                }
                using var imagen = SKImage.FromBitmap(cuadrada);
                using var jpg = imagen.Encode(SKEncodedImageFormat.Jpeg, calidad);
                return jpg?.ToArray();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OutOfMemoryException)
            {
                return null;
            }
        }

        // Medidas en píxeles sin decodificar la imagen completa, para juzgar resolución.
        public static (int Ancho, int Alto)? Medidas( byte[] bytes)
        {
            try
            {
                using var datos = SKCodec.Create(new MemoryStream(bytes));
                // Only the header is read, nothing is decoded. OutOfMemoryException is not caught
                // here, unlike in the other methods.
                return datos is null ? null : (datos.Info.Width, datos.Info.Height);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                return null;
            }
        }

        // Reducir una foto enderezada para que entre en el ancho y alto máximos, sin agrandarla.
        public static byte[]? Reducir( byte[] bytes, int anchoMaximo = 768, int altoMaximo = 480, int calidad = 70)
        {
            try
            {
                using var datos = SKCodec.Create(new MemoryStream(bytes));
                if (datos is null)
                    return null;
                using var original = SKBitmap.Decode(datos);
                if (original is null)
                    return null;
                using var enderezada = Enderezar(original, datos.EncodedOrigin);
                // The smaller of the two ratios makes the photo fit both limits. A 4000x3000 photo
                // at 768x480 gives 0.192 and 0.16, so it becomes 640x480. A result above 1 is
                // capped, so the photo is never enlarged.
                var escala = Math.Min(1f, Math.Min((float)anchoMaximo / enderezada.Width, (float)altoMaximo / enderezada.Height));
                using var reducida = Escalar(enderezada, escala);
                return Jpeg(reducida, calidad);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OutOfMemoryException)
            {
                return null;
            }
        }

        // Mejorar la legibilidad de una foto: enderezar por EXIF, agrandar si es chica y
        // aplicar enfoque leve. Devuelve un JPG, bajando la calidad hasta no pasar el peso
        // máximo, o null ante una imagen ilegible.
        public static byte[]? Mejorar( byte[] bytes, int ladoObjetivo = 1600, float factorMaximo = 2f, float enfoque = 0.6f, int pesoMaximo = 450000)
        {
            try
            {
                using var datos = SKCodec.Create(new MemoryStream(bytes));
                if (datos is null)
                    return null;
                using var original = SKBitmap.Decode(datos);
                if (original is null)
                    return null;
                using var enderezada = Enderezar(original, datos.EncodedOrigin);
                // The factor only enlarges and is limited by factorMaximo. An 800x600 photo gives
                // 2 and becomes 1600x1200. A photo whose longer side is already at least 1600
                // keeps factor 1.
                var factor = Math.Clamp((float)ladoObjetivo / Math.Max(enderezada.Width, enderezada.Height), 1f, factorMaximo);
                using var escalada = Escalar(enderezada, factor);
                // The blur radius follows the enlargement, from 0.8 at factor 1 up to 1.6 at
                // factor 2, and never goes past 1.8.
                var radio = Math.Clamp(0.8f * factor, 0.8f, 1.8f);
                using var salida = new SKBitmap(escalada.Width, escalada.Height);
                using (var pincel = new SKCanvas(salida))
                using (var filtro = SKImageFilter.CreateBlur(radio, radio))
                using (var nitidez = SKImageFilter.CreateArithmetic(0f, 1f + enfoque, -enfoque, 0f, true, filtro))
                using (var paint = new SKPaint { ImageFilter = nitidez })
                {
                    pincel.Clear(SKColors.White);
                    pincel.DrawBitmap(escalada, 0, 0, paint);
                }
                // Quality goes 88, 82, 76, 70, 64, so there are at most five encodings. At 64 the
                // loop stops and returns that JPEG even if it is still over pesoMaximo.
                var calidad = 88;
                var jpg = Jpeg(salida, calidad);
                while (jpg is not null && jpg.Length > pesoMaximo && calidad > 64)
                {
                    calidad -= 6;
                    jpg = Jpeg(salida, calidad);
                }
                return jpg;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OutOfMemoryException)
            {
                return null;
            }
        }

        /// <summary>
        /// Scales with the same rounding, minimum of 1, white background and Mitchell sampling as
        /// the inline code in FotoArticulo. It returns a new bitmap that the caller must dispose.
        /// </summary>
        private static SKBitmap Escalar( SKBitmap origen, float escala)
        {
            var ancho = Math.Max(1, (int)Math.Round(origen.Width * escala));
            var alto = Math.Max(1, (int)Math.Round(origen.Height * escala));
            var destino = new SKBitmap(ancho, alto);
            using var pincel = new SKCanvas(destino);
            using var paint = new SKPaint { IsAntialias = true };
            pincel.Clear(SKColors.White);
            using (var fuente = SKImage.FromBitmap(origen)) pincel.DrawImage(fuente, new SKRect(0, 0, ancho, alto), new SKSamplingOptions(SKCubicResampler.Mitchell), paint);
            return destino;
        }

        /// <summary>
        /// Returns null when Skia cannot encode the bitmap.
        /// </summary>
        private static byte[]? Jpeg( SKBitmap bitmap, int calidad)
        {
            using var imagen = SKImage.FromBitmap(bitmap);
            using var datos = imagen.Encode(SKEncodedImageFormat.Jpeg, calidad);
            return datos?.ToArray();
        }
    }
}
