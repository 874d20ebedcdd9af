namespace Comunes
{
    /// <summary>
    /// Textos públicos de resultado. OKAgregado es el texto con que BEImportacionesMasivas informa un alta o
    /// modificación correcta y contra el que compara el resultado de cada bloque; su texto no forma parte del
    /// código: se declara sin él.
    /// </summary>
    public static class Publicos
    {
        public static readonly string OKAgregado;
    }
}
