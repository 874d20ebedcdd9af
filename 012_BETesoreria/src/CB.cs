using System;

namespace BE_Tesoreria
{
    /// <summary>
    /// Literales SQL que arma la tesorería al componer sus consultas: los valores lógicos y las fechas con hora.
    /// </summary>
    public static class CB
    {
        /// <summary>El literal SQL de un valor lógico.</summary>
        public static string Str(bool valor) => valor ? "TRUE" : "FALSE";

        public static string True() => Str(true);

        public static string False() => Str(false);

        /// <summary>Una fecha con hora como literal SQL entre comillas.</summary>
        public static string DateAndTime(DateTime fecha) => "'" + fecha.ToString("yyyy-MM-dd HH:mm:ss") + "'";
    }
}
