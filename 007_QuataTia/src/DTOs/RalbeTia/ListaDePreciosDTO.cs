using QuataTia.DTOs.Articulos;

namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// Lo que el agente manda de vuelta, y lo que se guarda como propuesta. Estos DTOs son el
/// "Propuesta" de la familia — lo que se lee y se modifica hasta que se aplica — así que llevan
/// todo lo que el usuario necesita ver para decidir.
/// </summary>
public class ListaPreciosPropuestaDTO
{
    public string Id { get; set; } = "";
    public string Archivo { get; set; } = "";
    public string Hoja { get; set; } = "";
    public string Rubro { get; set; }
    /// <summary>
    /// Null until the category text in Rubro is tied to a master number.
    /// </summary>
    public short? RubroNumero { get; set; }
    public string Recordado { get; set; }
    public string Explicacion { get; set; } = "";
    public string CampoDestino { get; set; } = "";
    public string CampoEtiqueta { get; set; } = "";
    public string CodigoPor { get; set; } = "";
    public ListaPreciosAlcanceDTO Alcance { get; set; } = new();
    /// <summary>
    /// Defaults to 1, so a proposal that never sets it keeps prices as read. For example, a Factor
    /// of 1.21 turns a file price of 100 into 121.
    /// </summary>
    public decimal Factor { get; set; } = 1m;
    public string EtiquetaUseCase { get; set; } = "";
    public string Pedido { get; set; } = "";
    public string Proveedor { get; set; } = "";
    public List<string> Equivalencias { get; set; } = new();

    /// <summary>
    /// Las filas del archivo, como se leyeron sin tocar nada (código + precio). Vive en la
    /// propuesta — no en la sesión del agente — porque la propuesta es la que el usuario
    /// revisa hasta aplicar. Sigue el patrón de <see cref="InformePropuestaDTO"/>.
    /// </summary>
    public List<ListaPreciosFilaDTO> Filas { get; set; } = new();

    /// <summary>Filas leídas del archivo.</summary>
    public int Leidas { get; set; }
    /// <summary>Cuántos precios distintos tenían.</summary>
    public int Cambian { get; set; }
    public int Iguales { get; set; }
    public int NoEstan { get; set; }
    public int Ambiguas { get; set; }
    public int Repetidas { get; set; }

    /// <summary>
    /// Qué se hace con los artículos nuevos: no tocarlos, crearlos con los datos que vinieron
    /// yendo de a grupos, o elegir cada uno. Por defecto no se crean.
    /// </summary>
    public const string NuevosNoCrear = "no";
    public const string NuevosCrear = "crear";
    public const string NuevosElegir = "elegir";
    /// <summary>
    /// Holds one of the three constants above. Any other text is not covered by them.
    /// </summary>
    public string Nuevos { get; set; } = NuevosNoCrear;
    public List<ListaPreciosGrupoDTO> Grupos { get; set; } = new();

    /// <summary>Si ya se aplicó al maestro — no se vuelve a guardar, pero sí se puede revisar.</summary>
    public bool Aplicado { get; set; }
    /// <summary>Con qué número versionó el MTODO0062 al aplicarla.</summary>
    public int? ImportacionNumero { get; set; }
}

public class ListaPreciosGrupoDTO
{
    public int Cantidad { get; set; }
    public string Linea { get; set; } = "";
    /// <summary>
    /// Groups are created by default; the user turns off the ones to skip.
    /// </summary>
    public bool Crear { get; set; } = true;
    public short? RubroNumero { get; set; }
    public string Subrubro { get; set; } = "";
    public short? SubrubroNumero { get; set; }
    public bool SubrubroNuevo { get; set; }
    public string Molde { get; set; }
    public string MoldeDescripcion { get; set; }
    public List<ListaPreciosDatoDTO> DatosMolde { get; set; } = new();
    public string PrefijoCodigo { get; set; } = "";
    public string Sugerencia { get; set; }
    public int ConProblemas { get; set; }
}

public class ListaPreciosDatoDTO
{
    public string Rotulo { get; set; } = "";
    public string Valor { get; set; } = "";
    /// <summary>
    /// Qué campo es, cuando le hace falta una manija al código y no está en el texto:
    /// rubro/subrubro (el maestro los pasa a número aparte), marca o modelo.
    /// Queda null para el resto — graba el valor tal cual.
    /// </summary>
    public string Campo { get; set; }
    /// <summary>
    /// The table number chosen for this field. Null when the value is saved as text only.
    /// </summary>
    public int? Numero { get; set; }
    /// <summary>
    /// Marks a value the template needs but the file did not provide.
    /// </summary>
    public bool Falta { get; set; }
}

/// <summary>
/// Las tablas entre las que uno ha de elegir — se traen del maestro, no de la memoria.
/// Atan <see cref="ListaPreciosDatoDTO.Numero"/> a su nombre, que es lo único que se le muestra
/// al usuario. Rubro/subrubro van aparte.
/// </summary>
public class ListaPreciosTablasDTO
{
    public List<ArticuloABMOpcionDTO> Rubros { get; set; } = new();
    public List<ArticuloABMOpcionDTO> Subrubros { get; set; } = new();
    /// <summary>Por campo del molde.</summary>
    public Dictionary<string, List<ArticuloABMOpcionDTO>> Opciones { get; set; } = new();
    /// <summary>Todas las marcas del maestro.</summary>
    public List<ArticuloABMOpcionDTO> Marcas { get; set; } = new();
    public List<ArticuloABMOpcionDTO> Modelos { get; set; } = new();
}

/// <summary>
/// A qué artículos del maestro alcanza la lista, por rubro, subrubro, marca y modelo.
/// <c>Marcas: []</c> significa "todas las marcas".
/// </summary>
public class ListaPreciosAlcanceDTO
{
    public List<short> Rubros { get; set; } = new();
    public List<short> Subrubros { get; set; } = new();
    public List<int> Marcas { get; set; } = new();
    public List<int> Modelos { get; set; } = new();
    /// <summary>
    /// True only when all four lists are empty, which means no limit by category, brand or model.
    /// </summary>
    public bool Vacio => Rubros.Count == 0 && Subrubros.Count == 0 && Marcas.Count == 0 && Modelos.Count == 0;
}

public class ListaPreciosCandidatoDTO
{
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; }
    public decimal? Valor { get; set; }
}

public class ListaPreciosFilaDTO
{
    /// <summary>
    /// The possible values of Estado. They are stored as plain strings, so comparisons must use
    /// these constants.
    /// </summary>
    public const string Cambia = "cambia";
    public const string Igual = "igual";
    public const string NoEsta = "no_esta";
    public const string Ambiguo = "ambiguo";

    public string TextoArchivo { get; set; }
    public string CodigoInterno { get; set; }
    public string Descripcion { get; set; }
    public string Linea { get; set; }
    public string Rubro { get; set; }
    public string Subrubro { get; set; }
    public string Marca { get; set; }
    public string Modelo { get; set; }
    /// <summary>
    /// Both are null when the row matched no article, so there is no current or new price to show.
    /// </summary>
    public decimal? Antes { get; set; }
    public decimal? Despues { get; set; }
    public string CodigoProveedor { get; set; } = "";
    public string Estado { get; set; } = "";
    public string UnidoPor { get; set; }
    public List<ListaPreciosCandidatoDTO> Candidatos { get; set; }
    /// <summary>
    /// Null until the user chooses among Candidatos for an ambiguous row.
    /// </summary>
    public List<string> Elegidos { get; set; }
    public string CodigoNuevo { get; set; }
    public string Problema { get; set; }
    public short? SubrubroAlta { get; set; }
    /// <summary>
    /// Included by default; the user removes rows instead of adding them.
    /// </summary>
    public bool Incluida { get; set; } = true;
    /// <summary>Subrubro that the new article opens with, when none was suggested.</summary>
    public short? Abre { get; set; }
    /// <summary>Code of the article the new one copies its record from.</summary>
    public string Molde { get; set; }
    /// <summary>Most used values of the subrubro for the new article (unit, profile, ...).</summary>
    public List<ListaPreciosPropiedadDTO> Propiedades { get; set; }
}

/// <summary>
/// Las decisiones que el usuario tomó con la propuesta abierta. Va aparte de la
/// propuesta completa porque lo que cambia es poco — solo qué filas cuentan y a qué
/// equivalen — así que no hace falta mandar otra vez lo que el agente ya trajo.
/// </summary>
public class ListaPreciosDecisionesDTO
{
    public List<ListaPreciosFilaDecisionDTO> Filas { get; set; } = new();
    /// <summary>
    /// Null leaves the choice in the proposal unchanged; otherwise it takes one of the Nuevos
    /// constants.
    /// </summary>
    public string Nuevos { get; set; }
    public List<ListaPreciosGrupoDTO> Grupos { get; set; } = new();
}

public class ListaPreciosFilaDecisionDTO
{
    public bool Incluida { get; set; } = true;
    public List<string> Elegidos { get; set; }
    public string CodigoNuevo { get; set; }
    /// <summary>
    /// Text as read from the file, which links each decision back to its row in the proposal.
    /// </summary>
    public string TextoArchivo { get; set; }
    public short? SubrubroAlta { get; set; }
    public string CodigoProveedor { get; set; } = "";
}

public class ListaPreciosGuardadaDTO
{
    public int Numero { get; set; }
    public string Proveedor { get; set; } = "";
    public string Campo { get; set; } = "";
    public string Cruce { get; set; }
    public DateTime? Ultima { get; set; }
}

/// <summary>
/// Confirmación del usuario para crear en el maestro lo que le faltaba a la propuesta. Cruza
/// en la sesión — no como argumento de la herramienta.
/// </summary>
public class ListaPreciosAceptarDTO
{
    public bool Acepta { get; set; }
}

/// <summary>
/// Resultado de <c>cambiar_precios</c> o <c>corregir_lista_precios</c>: hasta qué versión llegó,
/// y si al tocar el maestro las altas que hicieron falta también están versionadas.
/// </summary>
public class ListaPreciosAccionDTO
{
    public bool Ok { get; set; }
    /// <summary>
    /// Actualizados counts changed prices, while Creados and TablasCreadas count new master records
    /// made along the way.
    /// </summary>
    public int Actualizados { get; set; }
    public int? Version { get; set; }
    public int Creados { get; set; }
    public int TablasCreadas { get; set; }
    /// <summary>
    /// Null when no new records were needed, so there is nothing to version.
    /// </summary>
    public int? VersionAltas { get; set; }
    public string Mensaje { get; set; } = "";
    public List<string> Fallas { get; set; } = new();
}
