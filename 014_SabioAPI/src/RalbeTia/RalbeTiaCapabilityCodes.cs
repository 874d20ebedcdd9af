namespace SabioAPI.RalbeTia;

/// <summary>
/// Centraliza los códigos de capacidad del menú de Seguridad -> Agentes IA.
/// El backend usa nombres estables; la BD usa claves de 10 caracteres.
/// </summary>
public static class RalbeTiaCapabilityCodes
{
    /// <summary>
    /// These stable names are the keys looked up in Mapa, so each one must match a Mapa key
    /// exactly.
    /// </summary>
    public const string ConciliacionBancaria = "agent.conciliacion.bancaria";
    public const string CargaFacturas = "agent.carga.facturas";
    public const string SoporteCrm = "agent.crm.soporte";
    public const string Reportes = "agent.reportes";
    public const string Importaciones = "agent.importaciones";
    public const string Tableros = "agent.tableros";
    public const string Usuarios = "agent.usuarios";
    public const string Comprobantes = "agent.comprobantes";
    public const string ComprobantesGestion = "agent.comprobantes.gestion";
    public const string Configuracion = "agent.configuracion";
    public const string Cuentas = "agent.cuentas";
    public const string Vendedores = "agent.vendedores";
    public const string CuentaCorriente = "agent.ctacte";
    public const string Agenda = "agent.agenda";
    public const string Planner = "agent.planner";
    public const string ConsolaSql = "agent.consola.sql";
    public const string Logs = "agent.logs";
    public const string Playground = "agent.playground";
    public const string Docs = "agent.docs";
    /// <summary>
    /// Planner, ConsolaSql and Servidores are listed with the rest; only names present as Mapa keys
    /// appear in Capacidades or resolve to a code.
    /// </summary>
    public const string Servidores = "agent.servidores";

    /// <summary>
    /// Agentes que solo se entregan a empresas del equipo Sabio: aparecen en el menú
    /// de agentes pero no se pueden otorgar fuera del equipo.
    /// </summary>
    private static readonly HashSet<string> SoloEquipoSabio = new(StringComparer.Ordinal)
    {
        Tableros,
        Usuarios,
        ComprobantesGestion,
        Configuracion,
        Playground
    };

    /// <summary>
    /// Indica si la capacidad está reservada a empresas del equipo Sabio.
    /// </summary>
    public static bool EsSoloEquipoSabio(string capacidad) =>
        SoloEquipoSabio.Contains(capacidad);

    /// <summary>
    /// La administración de un agente se permite al supervisor o cuando la
    /// configuración de consulta cruzada lo habilita para el alias.
    /// </summary>
    public static bool AdministracionPermitida(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        string alias,
        bool supervisor) =>
        supervisor || EmpresasConsultaCruzada.Permite(configuration, alias);

    /// <summary>
    /// Todas las capacidades que tienen código en el catálogo.
    /// </summary>
    public static IReadOnlyCollection<string> Capacidades => Mapa.Keys;

    /// <summary>Devuelve nombre + descripción para catálogos iniciales.</summary>
    public static CodigoCapacidad Resolver(string capacidad) =>
        Mapa.GetValueOrDefault(capacidad);

    /// <summary>
    /// Each code in this table is exactly 10 characters, padded with underscores (for example
    /// "IAUSAR____"), so it fits the database's 10-character key.
    /// </summary>
    private static readonly Dictionary<string, CodigoCapacidad> Mapa = new(StringComparer.Ordinal)
    {
        ["agent.usar"] = new("IAUSAR____", "IA: usar el agente consultor"),
        ["agent.doc.leer"] = new("IADOCLEER_", "IA: leer documentación del sistema"),
        ["agent.sql.libre"] = new("IASQLLIBRE", "IA: ejecutar consultas SQL de solo lectura"),
        ["agent.codigo.leer"] = new("IACODIGO__", "IA: leer el código fuente del producto"),
        ["agent.datos.costos"] = new("IACOSTOS__", "IA: ver datos de costos y rentabilidad"),
        ["agent.conciliacion.bancaria"] = new("IACONCIBAN", "IA: conciliar el extracto bancario"),
        ["agent.carga.facturas"] = new("IACARGAFAC", "IA: cargar facturas de compra"),
        ["agent.crm.soporte"] = new("IACRMSOPO_", "IA: soporte CRM (analizar ticket y sugerir respuesta)"),
        ["agent.reportes"] = new("IAREPORTES", "IA: armar informes masivos"),
        ["agent.importaciones"] = new("IAIMPORTAR", "IA: curar listas de precios"),
        ["agent.tableros"] = new("IATABLEROS", "IA: diseñar tableros"),
        ["agent.usuarios"] = new("IAUSUARIOS", "IA: usuarios internos (diagnóstico, portal RP, sacar root)"),
        ["agent.comprobantes"] = new("IACOMPROB_", "IA: consultar comprobantes y su circuito"),
        ["agent.comprobantes.gestion"] = new("IACOMPROBW", "IA: gestionar comprobantes (circuitos, tipos, talonarios y documentos)"),
        ["agent.configuracion"] = new("IACONFIGUR", "IA: configurar casos de uso, menú y parámetros generales"),
        ["agent.cuentas"] = new("IACUENTAS_", "IA: maestro de cuentas (clientes, proveedores y contactos)"),
        ["agent.vendedores"] = new("IAVENDEDOR", "IA: maestro de vendedores"),
        ["agent.ctacte"] = new("IACTACTE__", "IA: consultar cuenta corriente"),
        ["agent.agenda"] = new("IAAGENDA__", "IA: manejar la agenda"),
        ["agent.consola.sql"] = new("IACONSOSQL", "IA: armar y revisar SQL de la consola"),
        ["agent.logs"] = new("IALOGS____", "IA: buscar logs del sistema"),
        ["agent.playground"] = new("IAPLAYGROU", "IA: crear y relevar demos del Playground"),
        ["agent.docs"] = new("IADOCSPUBL", "IA: escribir y publicar la ayuda pública")
    };

    /// <summary>
    /// Codigo is the 10-character database key and Descripcion is the text shown in initial
    /// catalogs.
    /// </summary>
    public sealed record CodigoCapacidad(string Codigo, string Descripcion);
}
