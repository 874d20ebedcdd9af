using QuataTia.DTOs.CRM;
using QuataTia.DTOs.Cuentas.ABM;
using QuataTia.DTOs.DTOModels;
using QuataTia.Relevamiento;
using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.Implementaciones
{
    /// <summary>Implementadores y modelos base que propone la plantilla del rubro.</summary>
    public class ImplementacionesOpcionesDTO : ResponseModelDTO
    {
        /// <summary>
        /// Each list starts empty rather than null, so a response with nothing to offer still
        /// serializes as empty arrays the page can loop over.
        /// </summary>
        public List<ImplementacionOpcionDTO> Implementadores { get; set; } = new();

        public List<ImplementacionOpcionDTO> Plantillas { get; set; } = new();

        public List<ImplementacionOpcionDTO> TiposPlan { get; set; } = new();

        public List<ImplementacionOpcionDTO> DemosLibres { get; set; } = new();

        /// <summary>Si la base accesible puede crear bases.</summary>
        public bool PostgresDisponible { get; set; }

        /// <summary>
        /// Kept apart from PostgresDisponible, so demos can be refused even when the base itself
        /// can create bases.
        /// </summary>
        public bool PuedeCrearDemos { get; set; }

        /// <summary>Si ya se cargó la IA de demos.</summary>
        public bool IaDeDemosCargada { get; set; }

        public int Usuario { get; set; }
    }

    /// <summary>Lo que aparece para elegir la empresa a la que se adjunta la demo.</summary>
    public class ImplementacionCuentasDTO : ResponseModelDTO
    {
        public List<CuentaAgendaItemDTO> Cuentas { get; set; } = new();
    }

    public class ImplementacionesListaDTO : ResponseModelDTO
    {
        public List<ImplementacionDTO> Implementaciones { get; set; } = new();
    }

    public class ImplementacionFichaDTO : ResponseModelDTO
    {
        /// <summary>
        /// Null when the implementation was not found; Plan, Faltan, Eventos and Avance are still
        /// sent as empty values.
        /// </summary>
        public ImplementacionDTO? Implementacion { get; set; }

        /// <summary>
        /// Null while no demo is linked to the implementation.
        /// </summary>
        public ImplementacionDemoDTO? Demo { get; set; }

        public ImplementacionPlanDTO Plan { get; set; } = new();

        public List<ImplementacionFaltaDTO> Faltan { get; set; } = new();

        public List<ImplementacionEventoDTO> Eventos { get; set; } = new();

        public ImplementacionAvanceDTO Avance { get; set; } = new();
    }

    /// <summary>Cantidad de preguntas y de piezas, y cuántas están hechas, para que el implementador
    /// avance de a poco en vez de tenerlo todo delante.</summary>
    public class ImplementacionAvanceDTO
    {
        // over the relevamiento questions
        public int Preguntas { get; set; }
        /// <summary>
        /// Respondidas counts answered questions and can hold answers still pending confirmation,
        /// so the confirmed count is Respondidas minus SinConfirmar, e.g. 12 answered with 3
        /// unconfirmed leaves 9.
        /// </summary>
        public int Respondidas { get; set; }
        public int SinConfirmar { get; set; }

        // over the significant fields
        public int Configurar { get; set; }
        /// <summary>
        /// Configuradas is out of Configurar, the same way Respondidas is out of Preguntas.
        /// </summary>
        public int Configuradas { get; set; }

        // over the modules
        public int PiezasLleva { get; set; }
        public int PiezasConectadas { get; set; }

        /// <summary>
        /// Counted apart from the totals above, since those questions do not show on the web.
        /// </summary>
        public int FueraDeLaWeb { get; set; }
    }

    public class ImplementacionDemoDTO
    {
        /// <summary>
        /// Unlike the other strings here it has no default, so it is null unless the server sets
        /// it.
        /// </summary>
        public string ModeloNombre { get; set; }

        public string Alias { get; set; } = string.Empty;

        public string Nombre { get; set; } = string.Empty;

        public string Base { get; set; } = string.Empty;

        public string Tipo { get; set; } = string.Empty;

        public string Motor { get; set; } = string.Empty;

        public DateTime Creada { get; set; }

        public DateTime Vence { get; set; }

        /// <summary>
        /// Sent alongside Vence so the page need not compute the difference against its own clock.
        /// </summary>
        public int DiasParaVencer { get; set; }

        public bool Lista { get; set; }

        public int Respondidas { get; set; }

        public int Preguntas { get; set; }

        public bool Trabajando { get; set; }

        public bool APedido { get; set; }

        public bool ConIa { get; set; }

        /// <summary>
        /// Null until access has been generated; AccesoEnviado stays null until it has also been
        /// sent.
        /// </summary>
        public DateTime? AccesoGenerado { get; set; }

        public DateTime? AccesoEnviado { get; set; }
    }

    public class ImplementacionPlanDTO
    {
        /// <summary>Id of sa.tipofuncionalidad.</summary>
        public int? Tipo { get; set; }

        public string? TipoNombre { get; set; }

        /// <summary>All tasks of the plan, every stage.</summary>
        public int Tareas { get; set; }

        /// <summary>
        /// Hechas is out of Tareas, counting every stage, so the plan is complete when both are
        /// equal.
        /// </summary>
        public int Hechas { get; set; }

        /// <summary>Open tasks whose date has already passed.</summary>
        public int Vencidas { get; set; }

        /// <summary>Title of the next open task of the current stage, empty when nothing is open.</summary>
        public string? Proxima { get; set; }

        public DateTime? ProximaVence { get; set; }

        /// <summary>Id of the plan's first task for the current stage, or null if none exists.</summary>
        public int? PrimeraTarea { get; set; }

        /// <summary>Why the plan cannot be worked, null when it can.</summary>
        public string? Aviso { get; set; }
    }

    public class ImplementacionPreguntaDTO : IPreguntaRelevamiento
    {
        public string Id { get; set; } = string.Empty;

        /// <summary>What the questionnaire asks.</summary>
        public string Texto { get; set; } = string.Empty;

        /// <summary>Group (madre / sub-madre). The UI draws a heading when it changes.</summary>
        public string? Madre { get; set; }

        /// <summary>
        /// Starts as "texto", so a question whose type was never set is drawn as free text.
        /// </summary>
        public string Tipo { get; set; } = "texto";

        public List<string> Opciones { get; set; } = new();

        public string? Ayuda { get; set; }

        /// <summary>Allowed answers that don't depend on what was answered.</summary>
        public List<string> Fijas { get; set; } = new();

        /// <summary>Conditions a question carries as a whole.</summary>
        public List<RelevamientoCondicionDTO> Cuando { get; set; } = new();

        /// <summary>Answers that are only allowed when something else was answered a certain way.</summary>
        public Dictionary<string, List<RelevamientoCondicionDTO>> OpcionesCuando { get; set; } = new();

        /// <summary>
        /// Respuesta and Origen have no default and are null until the question is answered.
        /// </summary>
        public string Respuesta { get; set; }

        public string Origen { get; set; }

        public bool Confirmada { get; set; }

        /// <summary>
        /// Starts true, so a question applies unless the server marks it otherwise.
        /// </summary>
        public bool Aplica { get; set; } = true;

        public string Destino { get; set; } = string.Empty;

        public DateTime? Fecha { get; set; }

        public string? Usuario { get; set; }

        /// <summary>Screen and module behind an answer. These names are what the implementer reads,
        /// the ids go back to the server.</summary>
        public string? Pantalla { get; set; }

        public string? PantallaNombre { get; set; }

        public string? Pieza { get; set; }

        public string? PiezaNombre { get; set; }

        /// <summary>In which platforms it must not appear at all.</summary>
        public List<string> FueraDeLaWeb { get; set; } = new();

        public bool PorConfigurar { get; set; }

        public bool Configurada { get; set; }

        /// <summary>When it was confirmed.</summary>
        public DateTime? ConfiguradaFecha { get; set; }
    }

    /// <summary>A module: a functional unit the implementer turns on — new sections, reports or actions,
    /// or confirms it is already there.</summary>
    public class ImplementacionPiezaDTO
    {
        public string Id { get; set; } = string.Empty;

        public string Nombre { get; set; } = string.Empty;

        public string Resumen { get; set; } = string.Empty;

        /// <summary>
        /// Con and Sin describe the outcome with and without the module, so the implementer can
        /// choose between them.
        /// </summary>
        public string Con { get; set; } = string.Empty;

        public string Sin { get; set; } = string.Empty;

        public bool DelRubro { get; set; }

        public string? Pregunta { get; set; }

        /// <summary>The question's text, resolved through Pregunta.</summary>
        public string? PreguntaTexto { get; set; }

        public string? Respuesta { get; set; }

        /// <summary>What has to be turned on for it to work.</summary>
        public string SePrendeCon { get; set; }

        public bool Lleva { get; set; }

        public string? Prueba { get; set; }

        public DateTime? PruebaFecha { get; set; }

        /// <summary>
        /// True for modules that get connected without the implementer's action.
        /// </summary>
        public bool SeConectaSola { get; set; }

        public DateTime? Fecha { get; set; }

        public string? Usuario { get; set; }

        /// <summary>Why it was left out, when it was.</summary>
        public string Motivo { get; set; } = string.Empty;

        public string Estado { get; set; } = string.Empty;

        public List<ImplementacionPantallaDTO> Pantallas { get; set; } = new();

        public string Destino { get; set; } = string.Empty;
    }

    /// <summary>What the questionnaire produced, arranged for the implementer's work.</summary>
    public class ImplementacionRelevamientoDTO : ResponseModelDTO
    {
        public int Numero { get; set; }

        /// <summary>Alias of the base the implementation runs in.</summary>
        public string? Base { get; set; }

        public string? Rubro { get; set; }

        public ImplementacionFichaDTO? Ficha { get; set; }

        /// <summary>The questions the model defined and how they were answered.</summary>
        public List<ImplementacionSeccionDTO> Secciones { get; set; } = new();

        public List<ImplementacionPiezaDTO> Piezas { get; set; } = new();

        public ImplementacionAvanceDTO Avance { get; set; } = new();

        public bool Abierta { get; set; }

        public ImplementacionPiezaResultadoDTO? Resultado { get; set; }
    }

    public class ImplementacionResponderDTO
    {
        /// <summary>Question id to answer.</summary>
        public Dictionary<string, string> Respuestas { get; set; } = new();
    }

    public class ImplementacionArcaDTO : ResponseModelDTO
    {
        /// <summary>What was stored for this cliente's AFIP certificate.</summary>
        public CuentaABMInscripcionAfipDTO? Constancia { get; set; }

        public List<ImplementacionArcaSugerenciaDTO> Sugerencias { get; set; } = new();

        public string? RubroSugerido { get; set; }

        public string? RubroMotivo { get; set; }

        public string? RubroActual { get; set; }
    }

    /// <summary>What to answer for one AFIP question, and why.</summary>
    public class ImplementacionArcaSugerenciaDTO
    {
        public string Pregunta { get; set; } = string.Empty;

        /// <summary>The question's own wording, so the page shows a sentence rather than an identifier.</summary>
        public string Texto { get; set; } = string.Empty;

        /// <summary>What the relevamiento would take.</summary>
        public string Respuesta { get; set; } = string.Empty;

        /// <summary>Where it came from, for the page to show next to the hint.</summary>
        public string Motivo { get; set; } = string.Empty;

        /// <summary>What the relevamiento holds now, empty when it still needs one.</summary>
        public string? Actual { get; set; }

        /// <summary>True when a person stood behind what is already stored.</summary>
        public bool ActualConfirmada { get; set; }
    }

    /// <summary>Saves the certificate the customer filled in and answers what it is enough to answer.</summary>
    public class ImplementacionArcaCargarDTO
    {
        public CuentaABMInscripcionAfipDTO? Constancia { get; set; }

        /// <summary>
        /// Ids of the questions the certificate should answer.
        /// </summary>
        public List<string> Preguntas { get; set; } = new();
    }

    public class ImplementacionConfigurarDTO
    {
        /// <summary>
        /// Applied to every question listed in Preguntas at once.
        /// </summary>
        public bool Hecha { get; set; }

        public List<string> Preguntas { get; set; } = new();
    }

    /// <summary>Changes one module. Only what is present is changed.</summary>
    public class ImplementacionPiezaCambioDTO
    {
        /// <summary>Whether it is used. Absent leaves the answer as it is.</summary>
        public bool? Lleva { get; set; }

        /// <summary>
        /// Null, like every member of this class, leaves that part of the module as it is.
        /// </summary>
        public string? Estado { get; set; }

        public string? Prueba { get; set; }

        public string? Accion { get; set; }
    }

    /// <summary>Updates one implementation's own data, not the questionnaire.</summary>
    public class ImplementacionGuardarDTO
    {
        /// <summary>Absent changes nothing.</summary>
        public string? Nombre { get; set; }

        /// <summary>
        /// Every nullable member follows the same rule as Nombre: null leaves the stored value
        /// untouched.
        /// </summary>
        public int? Cuenta { get; set; }

        public string? Cuit { get; set; }

        public string? Contacto { get; set; }

        public string? Plantilla { get; set; }

        public string? Motor { get; set; }

        public int? Implementador { get; set; }

        public DateTime? Salida { get; set; }

        /// <summary>Optional order number from the customer. Not required.</summary>
        public string? Pedido { get; set; }
    }

    public class ImplementacionEstadoDTO
    {
        public string Estado { get; set; } = string.Empty;

        public string? Motivo { get; set; }
    }

    public class ImplementacionPasoCambioDTO
    {
        public string Estado { get; set; } = string.Empty;
    }

    public class ImplementacionDemoVinculoDTO
    {
        /// <summary>
        /// Alias of the demo to link.
        /// </summary>
        public string? Alias { get; set; }
    }

    public class ImplementacionPlanArmarDTO
    {
        /// <summary>Id of sa.tipofuncionalidad.</summary>
        public int Tipo { get; set; }
    }

    public class ImplementacionNotaDTO
    {
        public string Texto { get; set; } = string.Empty;
    }
}
