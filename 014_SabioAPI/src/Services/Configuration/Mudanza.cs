namespace SabioAPI.Services.Configuration;

/// <summary>
/// Dónde estaba un valor y adónde va: archivo y ruta de origen, archivo y
/// ruta de destino, y cómo se convierte.
/// </summary>
/// <param name="ArchivoOrigen">El archivo del que sale el valor.</param>
/// <param name="Origen">La ruta con colons dentro de ese archivo.</param>
/// <param name="ArchivoDestino">El archivo al que va el valor.</param>
/// <param name="Destino">La ruta con colons dentro de él.</param>
/// <param name="Conversion">Cómo se traduce.</param>
public sealed record Mudanza(
    string ArchivoOrigen,
    string Origen,
    string ArchivoDestino,
    string Destino,
    ConversionMudanza Conversion = ConversionMudanza.Copiar);
