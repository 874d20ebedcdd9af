using Comunes;

namespace SylaVel
{
    /// <summary>
    /// Códigos de tesorería que BE_Tesoreria lee a través del Entorno (Environment.CTZ): tipos de movimiento
    /// (AUTOASIENTO.AUTONUM, MOVBANCOS.TIPMOV), estados de MOVCHEQUES3 y los lados de un renglón de asiento.
    /// Los valores salen de los comentarios de quien los lee; los que ningún archivo da quedan sin valor.
    /// </summary>
    public class CTZ
    {
        public TIPMOV _TIPMOV_ { get; } = new TIPMOV();
        public ESTADO _ESTADO_ { get; } = new ESTADO();

        /// <summary>Lado Debe de DETASIENTOS.TIPO_.</summary>
        public string T_DEBE => Entorno.DebeHaber[0];
        /// <summary>Lado Haber de DETASIENTOS.TIPO_.</summary>
        public string T_HABER => Entorno.DebeHaber[1];

        public class TIPMOV
        {
            /// <summary>CTZ.TIPMOV = 10 Canjeado.</summary>
            public int CANJEADO => 10;
            /// <summary>CTZ.TIPMOV = 9 Diferencia Canje.</summary>
            public int DIFERENCIA_CANJE => 9;
            /// <summary>Depósito bancario (MOVBANCOS.TIPMOV_ = 9).</summary>
            public int DEPOSITO => 9;
            /// <summary>Ningún archivo da su número: sin valor.</summary>
            public int? MOVIMIENTO_NEGATIVO_CHEQUE_TERCEROS { get; }
        }

        public class ESTADO
        {
            /// <summary>Cheque canjeado (MOVCHEQUES3.ESTADO_).</summary>
            public int CANJEADO => (int)FuncionesComunes.EEstadosCheques.ecCanjeado;
            /// <summary>Ningún archivo da su número: sin valor.</summary>
            public int? TERCERO { get; }
        }
    }
}
