// Stand-in for the desktop program's base window: there is no screen here, so a message box writes its text to the log.
using Comunes;
using Microsoft.VisualBasic;

namespace BaseForms
{
    public class FrmBase
    {
        /// <summary>Mensaje al usuario: sin pantalla, va al log (como error si es crítico) y responde Aceptar.</summary>
        public static MsgBoxResult MsgBox(string texto, MsgBoxStyle estilo, string titulo, string boton1, string boton2, int predeterminado, bool recordar)
        {
            if ((estilo & MsgBoxStyle.Critical) == MsgBoxStyle.Critical)
                MyLogger.logger.Error("{Titulo}: {Texto}", titulo, texto);
            else
                MyLogger.logger.Information("{Titulo}: {Texto}", titulo, texto);
            return MsgBoxResult.Ok;
        }
    }
}
