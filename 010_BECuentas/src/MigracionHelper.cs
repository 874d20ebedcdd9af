using BE_Ventas;
using BE_Tesoreria;
using BE_Comprobantes;
using Comunes;
using Dapper;
using UtilData;
using Serilog;
using SqlKata.Compilers;
using SqlKata.Execution;
using BE_Stock;

namespace BE_Cuentas
{
    public partial class MigracionHelper
    {

        /// <summary>
        /// Remark text written on opening bank balance records at the cutover date; changing it
        /// changes how those records read and how any comparison against this exact text matches.
        /// </summary>
        private const string ObservSaldoInicialBanco = "Saldo inicial corte";

        /// <summary>
        /// NROCOM_ the opening bank balance movement is written with (MigracionHelper.SaldosCuentas: empty), which
        /// YaExisteSaldoInicialBanco looks for so a second run does not write it again.
        /// </summary>
        private const string SALDO_INICIAL_BANCO = "";

        #region eventos
        /// <summary>
        /// Each migration stage has its own output event, so a subscriber only hears the stage it
        /// attached to.
        /// </summary>
        public event EstructuraOutputEventHandler EstructuraOutput;
        public event EstructuraOutputEventHandler EstructuraOutput_ASIENTOS;
        public event EstructuraOutputEventHandler EstructuraOutput_DETASIENTOS;
        public event EstructuraOutputEventHandler EstructuraOutput_MOVCONTABLES;
        public event EstructuraOutputEventHandler EstructuraOutput_DETMOVCONTABLES;
        public event EstructuraOutputEventHandler EstructuraOutput_LOGS;
        public event EstructuraOutputEventHandler EstructuraOutput_MOVNOCONTABLES;
        public event EstructuraOutputEventHandler EstructuraOutput_DETMOVNOCONART; 
        #endregion
    }
}
