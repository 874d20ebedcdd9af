using System;

namespace Comunes
{
    /// <summary>
    /// Una fila de parámetros del sistema, elegida por su código con Setear.
    /// </summary>
    public interface IParametrosHelper
    {
        bool BOOLE1_ { get; }
        bool BOOLE2_ { get; }
        string CODIGO_ { get; }
        string CONFIG_ { get; }
        string DESCRI_ { get; }
        short EMPRES_ { get; }
        DateTime FECHA1_ { get; }
        DateTime FECHA2_ { get; }
        string MEMO1_ { get; }
        string MEMO2_ { get; }
        decimal NUMER1_ { get; }
        decimal NUMER2_ { get; }
        string TEXTO1_ { get; }
        string TEXTO2_ { get; }
        void Reset();
        bool Setear(string sCodigo);
    }
}
