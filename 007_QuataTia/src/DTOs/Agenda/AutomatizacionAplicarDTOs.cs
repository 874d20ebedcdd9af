/*
 * Plain data shapes for automations: a configuration with its event, item and Selrovik parts, a
 * runtime state with history and the current send batch, and the request and response envelopes
 * that carry them. The only behavior is property defaults and two JsonIgnore attributes.
 * AutomatizacionConfigDTO and AutomatizacionEstadoDTO extend CuboEnvioConfigDTO and
 * CuboEnvioEstadoDTO, and AutomatizacionDTO ties them together by holding one config and one
 * state. Every List and Dictionary property is created on construction, so a fresh instance has
 * empty collections rather than null ones.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Agenda
{
    // El evento de la regla (tabla + casos + contiene + operaciones + destinatarios).
    public class AutomatizacionEventoDTO
    {
        /// <summary>
        /// Starts as AutomatizacionOido.Grabacion, the string "grabacion"; the other kinds defined
        /// beside it are "falla" and "tabla".
        /// </summary>
        public string Oido { get; set; } = AutomatizacionOido.Grabacion;
        public string Tabla { get; set; }
        /// <summary>
        /// Per the note on AutomatizacionOido.CasosDelSistema, each case watches a table and a
        /// string inside a field, and Contiene is that string.
        /// </summary>
        public List<string> Casos { get; set; } = new();
        public string Contiene { get; set; }
        /// <summary>
        /// AutomatizacionOido.Operaciones names the three operations as "alta", "cambio" and
        /// "baja", for a row that was added, changed or deleted.
        /// </summary>
        public List<string> Operaciones { get; set; } = new();
        // Entre qué columnas del registro se mira (vacía = todas).
        public List<string> Campos { get; set; } = new();
        /// <summary>
        /// Usuarios, Avisar and Destinatarios are separate int lists that all start empty; nothing
        /// here merges them or removes duplicates.
        /// </summary>
        public List<int> Usuarios { get; set; } = new();
        // A quiénes mandarles.
        public List<int> Avisar { get; set; } = new();
        /// <summary>
        /// NoRepetirMinutos defaults to 0 and NoRepetirPor to null; neither is checked here, so any
        /// range rules belong to the code that reads them.
        /// </summary>
        public int NoRepetirMinutos { get; set; }
        public string NoRepetirPor { get; set; }
        public string Resumen { get; set; }
        // Las órdenes o consultas del evento cargado a mano, y a quiénes (número de usuario) se les avisa.
        public List<string> Sentencias { get; set; } = new();
        public List<int> Destinatarios { get; set; } = new();
    }

    public class AutomatizacionItemDTO
    {
        /// <summary>
        /// Defaults to "CUBO", the same value AutomatizacionConfigDTO.Plantilla starts with.
        /// </summary>
        public string Tipo { get; set; } = "CUBO";
        public int Diseno { get; set; }
        public bool TodoAbierto { get; set; }
        public int Informe { get; set; }
        public AutomatizacionFormato Formato { get; set; }
        public List<AutomatizacionEntradaDTO> Entradas { get; set; } = new();
    }

    public class AutomatizacionEntradaDTO
    {
        /// <summary>
        /// Key starts empty rather than null, while Fijo stays null until set.
        /// </summary>
        public string Key { get; set; } = string.Empty;
        public AutomatizacionValorEntrada Valor { get; set; }
        public string Fijo { get; set; }
    }

    /// <summary>
    /// Extends CuboEnvioConfigDTO. Diseno, Informe, Formato and Entradas have the same names and
    /// types as in AutomatizacionItemDTO, which Items holds as a separate list.
    /// </summary>
    public class AutomatizacionConfigDTO : CuboEnvioConfigDTO
    {
        public string Plantilla { get; set; } = "CUBO";
        public string Nombre { get; set; }
        public string Color { get; set; }
        public int Diseno { get; set; }
        public int Informe { get; set; }
        public AutomatizacionFormato Formato { get; set; }
        // La entrada sale de la ficha del diseño.
        public List<AutomatizacionEntradaDTO> Entradas { get; set; } = new();
        /// <summary>
        /// Horizonte defaults to 7 and Porcentaje to 80; Porcentaje is an int, so it holds 80
        /// rather than 0.8.
        /// </summary>
        public int Horizonte { get; set; } = 7;
        public int Porcentaje { get; set; } = 80;
        public bool SoloSiHayAlgo { get; set; }
        public bool PorWhatsApp { get; set; }
        public bool IncluirSuperados { get; set; }
        public AutomatizacionAudiencia Audiencia { get; set; }
        public int Vendedor { get; set; }
        public bool SoloConSaldo { get; set; }
        public bool SoloPendientes { get; set; }
        public string Consulta { get; set; }
        public string Encargo { get; set; }
        public bool SoloSiCambia { get; set; }
        /// <summary>
        /// Groups the Selrovik chat, session and instruction in one object so they travel together.
        /// </summary>
        public AutomatizacionSelrovikDTO Selrovik { get; set; }
        /// <summary>
        /// Responsable is a number and ResponsableNombre its display text; nothing here keeps the
        /// two in step.
        /// </summary>
        public int Responsable { get; set; }
        public string ResponsableNombre { get; set; }
        public List<AutomatizacionItemDTO> Items { get; set; } = new();
        public List<int> Elegidos { get; set; } = new();
        // A quiénes NO mandarles, sea cual sea el criterio.
        public List<int> Excluidos { get; set; } = new();
        public bool Menu { get; set; }
        public string Rama { get; set; }
        /// <summary>
        /// Evento, Selrovik and Formato start null on a new config, unlike the lists, so readers
        /// must check them before use.
        /// </summary>
        public AutomatizacionEventoDTO Evento { get; set; }
        public string DecideSolo { get; set; }
        public string TerminaCuando { get; set; }
        // Segundos que la prueba espera los datos antes de dejarlos leyendo solos (0: lo de siempre).
        public int Plazo { get; set; }
    }

    // Todo lo que toca Selrovik junto.
    public class AutomatizacionSelrovikDTO
    {
        // Donde se anota el turno.
        public string ChatTitulo { get; set; }
        /// <summary>
        /// These three start empty, while ChatTitulo starts null.
        /// </summary>
        public string ChatId { get; set; } = string.Empty;
        public string SesionId { get; set; } = string.Empty;
        public string Instruccion { get; set; } = string.Empty;
    }

    /// <summary>
    /// Ok and EnCurso are independent flags, and ChatId stays null while Texto starts empty.
    /// </summary>
    public class AutomatizacionHistorialDTO
    {
        public DateTime Cuando { get; set; }
        public bool Ok { get; set; }
        public string Texto { get; set; } = string.Empty;
        public string ChatId { get; set; }
        // true mientras le da vuelta.
        public bool EnCurso { get; set; }
        public int PorConfirmar { get; set; }
    }

    /// <summary>
    /// Extends CuboEnvioEstadoDTO with the current batch, the history, and the values used against
    /// repeats: Huella, Veces, UltimoSalto and Saltos.
    /// </summary>
    public class AutomatizacionEstadoDTO : CuboEnvioEstadoDTO
    {
        public AutomatizacionTandaDTO Tanda { get; set; }
        public List<AutomatizacionHistorialDTO> Historial { get; set; } = new();
        // Hash de la última copia mandada, para no repetir aunque la fecha cambie.
        public string Huella { get; set; }
        public int Veces { get; set; }
        /// <summary>
        /// Null until a first time is stored. Saltos instead keeps one time per destination key,
        /// and setting an existing key through the indexer overwrites its time.
        /// </summary>
        public DateTime? UltimoSalto { get; set; }
        // Lo que ya se mandó por destino en los informes activados por un suceso.
        public Dictionary<string, DateTime> Saltos { get; set; } = new();
    }

    public class AutomatizacionTandaDTO
    {
        /// <summary>
        /// The counters start at 0. Total, SinMail, Enviados, SinNovedades and Fallidos are
        /// separate tallies, and nothing here forces them to add up.
        /// </summary>
        public DateTime Inicio { get; set; }
        public int Total { get; set; }
        public int SinMail { get; set; }
        public int Enviados { get; set; }
        public int SinNovedades { get; set; }
        public int Fallidos { get; set; }
        /// <summary>
        /// JsonIgnore keeps UltimoId and EnCurso out of System.Text.Json output and input, so after
        /// a save and reload they come back as 0 and false.
        /// </summary>
        [JsonIgnore] public int UltimoId { get; set; }
        [JsonIgnore] public bool EnCurso { get; set; }
        public string Pausa { get; set; }
        public string Turno { get; set; } = string.Empty;
        public List<string> Fallas { get; set; } = new();
    }

    public class AutomatizacionDTO
    {
        public string Codigo { get; set; } = string.Empty;
        public string Titulo { get; set; } = string.Empty;
        public string Detalle { get; set; } = string.Empty;
        // El cubo de análisis que respalda la automatización.
        public string Cubo { get; set; }
        public bool DeCubos { get; set; }
        /// <summary>
        /// Config and Estado are created with the object, so a new AutomatizacionDTO never starts
        /// with either one null.
        /// </summary>
        public AutomatizacionConfigDTO Config { get; set; } = new();
        public AutomatizacionEstadoDTO Estado { get; set; } = new();
        public bool Editable { get; set; }
        public string NoAplica { get; set; }
        public string CasoDeUso { get; set; }
    }

    public class AutomatizacionRamaDTO
    {
        public string Codigo { get; set; } = string.Empty;
        public string Ruta { get; set; } = string.Empty;
    }

    /// <summary>
    /// Response types derive from ResponseModelDTO and add their own fields on top of whatever it
    /// carries.
    /// </summary>
    public class AutomatizacionDetalleDTO : ResponseModelDTO
    {
        public AutomatizacionDTO Automatizacion { get; set; }
        public int Usuario { get; set; }
        public bool PuedeUsar { get; set; }
    }

    public class AutomatizacionMensajeDTO
    {
        public bool EsUsuario { get; set; }
        public string Texto { get; set; } = string.Empty;
        public int Tarjetas { get; set; }
    }

    public class AutomatizacionCorridaDTO : ResponseModelDTO
    {
        public string Titulo { get; set; } = string.Empty;
        public List<AutomatizacionMensajeDTO> Mensajes { get; set; } = new();
        public bool EsMia { get; set; }
        public string De { get; set; }
        public bool Corriendo { get; set; }
    }

    public class AutomatizacionOpcionDTO
    {
        public int Numero { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string Grupo { get; set; }
        public string Cubo { get; set; }
    }

    public class AutomatizacionPlantillaDTO
    {
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        /// <summary>
        /// Icono defaults to "zap" when a template does not set one.
        /// </summary>
        public string Icono { get; set; } = "zap";
        // Cuando no aplica se explica el porqué, no se deja solo desactivado.
        public bool Aplica { get; set; }
        public string NoAplica { get; set; }
        public bool PuedeMandarAOtros { get; set; }
        public string EtiquetaHorizonte { get; set; }
        public string EtiquetaPorcentaje { get; set; }
        public bool EsAviso { get; set; }
        public bool PorDestinatario { get; set; }
        public bool SoloPorDestinatario { get; set; }
        public bool SoloConSelrovik { get; set; }
        public List<AutomatizacionOpcionDTO> Opciones { get; set; } = new();
    }

    public class AutomatizacionesDTO : ResponseModelDTO
    {
        public int Usuario { get; set; }
        public bool EsRoot { get; set; }
        public string MiMail { get; set; }
        public string AvisoMail { get; set; }
        public bool WhatsAppDisponible { get; set; }
        public bool WhatsAppVinculado { get; set; }
        public string CasoDeUsoCubos { get; set; }
        // Enviar a un grupo entero.
        public bool PuedeEnvioMasivo { get; set; }
        public bool ConAgenda { get; set; }
        public bool PuedeAsignar { get; set; }
        public bool PuedeEscuchar { get; set; }
        public string AvisoBuzones { get; set; }
        public List<AutomatizacionOpcionDTO> Vendedores { get; set; } = new();
        public List<AutomatizacionPlantillaDTO> Plantillas { get; set; } = new();
        public List<AutomatizacionDTO> Automatizaciones { get; set; } = new();
        // A quiénes se les puede mandar un aviso.
        public List<AutomatizacionOpcionDTO> Usuarios { get; set; } = new();
        public List<AutomatizacionRamaDTO> Ramas { get; set; } = new();
        public List<string> Buzones { get; set; } = new();
    }

    public class AutomatizacionEntradaInformeDTO
    {
        public string Key { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// EsFecha marks an input as a date, and PorDefecto stays null when no default text is
        /// given.
        /// </summary>
        public bool EsFecha { get; set; }
        public string PorDefecto { get; set; }
    }

    public class AutomatizacionEntradasDTO : ResponseModelDTO
    {
        public List<AutomatizacionEntradaInformeDTO> Entradas { get; set; } = new();
    }

    public class AutomatizacionGuardarRequestDTO
    {
        public string Codigo { get; set; }
        public AutomatizacionConfigDTO Config { get; set; } = new();
        /// <summary>
        /// ProbarCon defaults to 0 and Codigo stays null unless sent, while Config is created
        /// empty.
        /// </summary>
        public int ProbarCon { get; set; }
    }

    // A quiénes les llega.
    public class AutomatizacionDestinatarioDTO
    {
        public int Id { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public int Codigo { get; set; }
        public string Mail { get; set; }
        /// <summary>
        /// Saldo is nullable, so a missing balance is null rather than 0.
        /// </summary>
        public decimal? Saldo { get; set; }
        // Por qué no le llega.
        public string Motivo { get; set; }
    }

    public class AutomatizacionAudienciaDTO : ResponseModelDTO
    {
        /// <summary>
        /// Reciben is a count kept apart from the Candidatos and Afuera lists; nothing here keeps
        /// it equal to either list's length.
        /// </summary>
        public int Reciben { get; set; }
        public List<AutomatizacionDestinatarioDTO> Candidatos { get; set; } = new();
        public List<AutomatizacionDestinatarioDTO> Afuera { get; set; } = new();
    }

    public class AutomatizacionActivarRequestDTO
    {
        public string Codigo { get; set; } = string.Empty;
        public bool Activo { get; set; }
    }

    public class AutomatizacionRespuestaDTO : ResponseModelDTO
    {
        public AutomatizacionDTO Automatizacion { get; set; }
        public string Mensaje { get; set; }
        public string ChatId { get; set; }
    }
}
