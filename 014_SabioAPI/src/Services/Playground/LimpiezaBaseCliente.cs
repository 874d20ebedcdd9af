using SabioAPI.Services.Docs;

namespace SabioAPI.Services.Playground;

/// <summary>
/// Lo que el Playground usa para comparar nombres de bases, demos, rubros y archivos de clientes
/// sin que las tildes los separen.
/// </summary>
public static class LimpiezaBaseCliente
{
    /// <summary>El texto sin tildes ni otras marcas de las letras: «Panadería» queda «Panaderia».</summary>
    public static string SinTildes(string texto) => DocsTexto.SinAcentos(texto);
}
