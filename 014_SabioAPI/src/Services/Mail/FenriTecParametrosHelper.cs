using Comunes;
using QuataTia.DTOs.Mail;

namespace SabioAPI.Services.Mail
{
    /// <summary>
    /// Parámetros SMTP fijos de Sabio Mail, con el destino de respuestas y el
    /// nombre del remitente, para la capa SMTP que trabaja con IParametrosHelper.
    /// </summary>
    public sealed class FenriTecParametrosHelper : IParametrosHelper
    {
        /// <summary>
        /// These fields are fixed and empty, and DESCRI_ and MEMO2_ are the only values that change
        /// per instance.
        /// </summary>
        public string TEXTO1_ { get; } = "";
        public string TEXTO2_ { get; } = "";
        public string MEMO1_ { get; } = "";
        public string MEMO2_ { get; }
        public string CONFIG_ { get; } = "";

        public FenriTecParametrosHelper(string replyTo, string fromName)
        {
            MEMO2_ = replyTo ?? "";
            DESCRI_ = string.IsNullOrWhiteSpace(fromName) ? FenriTecRemitenteHelper.FromNamePorDefecto : fromName.Trim();
        }

        public short EMPRES_ { get; }
        /// <summary>
        /// This is the fixed code of the SMTP row. Setear accepts only "MAIL", case-insensitive, the code
        /// FuncionesComunes.EnviarFenriTec asks for; nothing else exists to load, which is why Reset does nothing.
        /// </summary>
        public string CODIGO_ => "SMTPSERVER";
        public string DESCRI_ { get; }
        public decimal NUMER1_ { get; }
        /// <summary>
        /// This is a fixed numeric setting that the SMTP layer reads. The shown code does not
        /// define its meaning.
        /// </summary>
        public decimal NUMER2_ => 3m;
        public System.DateTime FECHA1_ { get; }
        public System.DateTime FECHA2_ { get; }
        public bool BOOLE1_ { get; }
        public bool BOOLE2_ { get; }

        public bool Setear(string sCodigo) => string.Equals(sCodigo, "MAIL", System.StringComparison.OrdinalIgnoreCase);

        public void Reset() { }
    }
}
