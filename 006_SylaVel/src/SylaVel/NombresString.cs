namespace SylaVel
{
    /// <summary>
    /// Textos ocultos (sentencias SQL, nombres de parámetros y columnas) que se piden por clave con Get2, que leen: SylaVel/BEExportaciones.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que esas exportaciones no se arman
    /// hasta que se carguen.
    /// </summary>
    public static class NombresString
    {
        public static string Get2(string clave) => null;
    }
}
