namespace SylaVel
{
    public partial class Entorno
    {
        /// <summary>
        /// Textos ocultos de columnas (ver <see cref="SylaVel.dl"/>), que lee BEComproCon.GenerarDetalleAutoAsiento por EN.dl.
        /// </summary>
        public dl dl { get; } = new dl();
    }
}
