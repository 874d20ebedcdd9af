using System.Collections.Generic;

namespace QuataTia.DTOs.CRM
{
    /// <summary>
    /// Each type carries its own labels. The defaults are used only when nothing sets them.
    /// </summary>
    public class CrmComercialTipoDTO
    {
        public int Numero { get; set; }
        public string Nombre { get; set; } = string.Empty;

        /// <summary>Tipo de cuenta sobre el que se muestra y elige el contacto (cuentas.Tipo); null si no aplica.</summary>
        public int? TipoCuenta { get; set; }

        // Rótulos propios del tipo (proyectos.Problemalabel / Solucionlabel /
        // Finalizadolabel). Vienen del dato configurable y varían de un tipo a otro; el
        // front los muestra como le llegan, sin nombrarlos como unos dados.
        public string RotuloProblema { get; set; } = "Problema";
        public string RotuloSolucion { get; set; } = "Solución";
        public string RotuloResultado { get; set; } = "Realizada";
    }

    /// <summary>
    /// Option lists for the sales forms, sent together so the front end can fill its selectors in
    /// one request.
    /// </summary>
    public class CrmComercialCatalogosDTO
    {
        public List<CrmComercialTipoDTO> Tipos { get; set; } = new();
        public List<CrmOpcionDTO> Estados { get; set; } = new();
        public List<CrmOpcionDTO> Responsables { get; set; } = new();
        public List<CrmOpcionDTO> Motivos { get; set; } = new();
        public List<CrmOpcionDTO> Usuarios { get; set; } = new();

        /// <summary>Las etapas del embudo del comercial, en orden.</summary>
        public List<CrmEtapaDTO> Etapas { get; set; } = new();

        /// <summary>Los tipos de orden de planificación.</summary>
        public List<CrmPlannerOrdenTipoDTO> Ordenes { get; set; } = new();
    }

    /// <summary>
    /// One pipeline stage. The stage order comes from the Etapas list, not from Numero.
    /// </summary>
    public class CrmEtapaDTO
    {
        public int Numero { get; set; }
        public string Nombre { get; set; } = string.Empty;

        public string Etiqueta { get; set; } = string.Empty;

        public int Tipo { get; set; }

        public int Momento { get; set; }

        public string? Color { get; set; }

        /// <summary>Cuántas oportunidades tiene enganchadas esta etapa.</summary>
        public int Tareas { get; set; }
    }

    /// <summary>
    /// One count row, used both per state and per person in charge. Numero is the id of whichever
    /// of the two is grouped.
    /// </summary>
    public class CrmComercialConteoDTO
    {
        public int Numero { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public int Cantidad { get; set; }
        /// <summary>Cuántos de esos están vencidos (vence antes de hoy y siguen abiertos).</summary>
        public int Vencidas { get; set; }
    }
}
