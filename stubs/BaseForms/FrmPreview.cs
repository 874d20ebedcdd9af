// Stand-in for the desktop program's report preview window: there is no screen here, so showing a report prepares its pages and nothing is displayed.
using System.ComponentModel;
using System.Data;
using Comunes;
using FastReport;

namespace BaseForms
{
    /// <summary>Ventana de vista previa de un informe, con los datos para mandarlo por mail.</summary>
    public class FrmPreview
    {
        public IParametrosHelper PH { get; set; }

        /// <summary>El componente de informes que abrió la vista previa.</summary>
        public Component FR { get; set; }

        public DataTable dt { get; set; }

        public string Titulo { get; set; }

        public string Destinatarios { get; set; }

        public string CC { get; set; }

        public string Asunto { get; set; }

        public string Archivo { get; set; }

        public string Body { get; set; }

        /// <summary>Arma las páginas del informe; sin pantalla, no se muestra.</summary>
        public void Mostrar(ref Report report, bool modoDialogo)
        {
            report.Prepare();
        }
    }
}
