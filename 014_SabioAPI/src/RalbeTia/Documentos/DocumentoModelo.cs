namespace SabioAPI.RalbeTia.Documentos;

/// <summary>
/// Fragmento inmutable de texto con formato inline aplicable dentro de cualquier bloque.
/// </summary>
/// <param name="Texto">Contenido textual del fragmento.</param>
/// <param name="Negrita">Indica si el fragmento va en negrita.</param>
/// <param name="Cursiva">Indica si el fragmento va en cursiva.</param>
/// <param name="Codigo">Indica si el fragmento va con tipografia monoespaciada (<c>`codigo`</c> inline).</param>
/// <param name="Link">URL del hipervinculo; <see langword="null"/> si el fragmento no es un enlace.</param>
public sealed record Tramo(
    string Texto,
    bool Negrita = false,
    bool Cursiva = false,
    bool Codigo = false,
    string? Link = null);

/// <summary>
/// Bloque estructural de un documento tipado al que el agente produce directamente y que los
/// exportadores especificos trasladan al formato destino. El documento completo es una
/// secuencia ordenada de bloques.
/// </summary>
public abstract record BloqueDoc;

/// <summary>
/// Titulo o seccion del documento imprimible.
/// </summary>
/// <param name="Nivel">Nivel del titulo.</param>
/// <param name="Texto">Texto del titulo con formato inline.</param>
public sealed record TituloDoc(int Nivel, IReadOnlyList<Tramo> Texto) : BloqueDoc;

/// <summary>
/// Parrafo de texto corrido.
/// </summary>
/// <param name="Texto">Fragmentos que componen el parrafo.</param>
public sealed record ParrafoDoc(IReadOnlyList<Tramo> Texto) : BloqueDoc;

/// <summary>
/// Item de una <see cref="ListaDoc"/>.
/// </summary>
/// <param name="Nivel">Nivel de anidamiento del item.</param>
/// <param name="Numerado">Indica si el item se renderiza con numeracion; false lo renderiza con vineta.</param>
/// <param name="Texto">Fragmentos que componen el item.</param>
public sealed record ItemLista(int Nivel, bool Numerado, IReadOnlyList<Tramo> Texto);

/// <summary>
/// Lista de nivel de anidamiento arbitrario, compuesta por items anotados con su nivel y por si
/// cada uno es vineta o numerado.
/// </summary>
/// <param name="Inicio">Numero inicial de los items numerados.</param>
/// <param name="Items">Items de la lista en orden.</param>
public sealed record ListaDoc(int Inicio, IReadOnlyList<ItemLista> Items) : BloqueDoc;

/// <summary>
/// Cita de bloque de uno o varios parrafos.
/// </summary>
/// <param name="Parrafos">Parrafos de la cita, cada uno con sus fragmentos inline.</param>
public sealed record CitaDoc(IReadOnlyList<IReadOnlyList<Tramo>> Parrafos) : BloqueDoc;

/// <summary>
/// Bloque de codigo con formato propio y tipografia monoespaciada.
/// </summary>
/// <param name="Texto">Contenido preformateado del bloque, con sus saltos de linea.</param>
public sealed record CodigoDoc(string Texto) : BloqueDoc;

/// <summary>
/// Separador horizontal entre bloques.
/// </summary>
public sealed record SeparadorDoc : BloqueDoc;

/// <summary>
/// Quiebre de pagina que continua el documento en una pagina nueva en los formatos paginados.
/// </summary>
public sealed record SaltoDePaginaDoc : BloqueDoc;
