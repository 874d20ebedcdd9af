using SylaVel;

namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos de columnas (ver <see cref="SylaVel.dl"/>), que lee Cae.Remcarne por b.dl.
    /// </summary>
    public static class b
    {
        public static readonly dl dl = new dl();
    }
}
