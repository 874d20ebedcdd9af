namespace Comunes.LogComunes
{
    /// <summary>
    /// Textos ocultos que lee el Entorno (Texto: el juego de caracteres con que crea la base).
    /// Se declara sin su texto: su valor no forma parte del código.
    /// </summary>
    public static class Recursos
    {
        public static string Texto() => null;
    }
}
