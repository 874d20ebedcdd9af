#nullable enable

namespace QuataTia.DTOs.WhatsAppIA;

public static class WiaRoles
{
    public const string Comercial = "comercial";

    public static string Nombre(string rol)
        => "Ventas y cuenta";
}

public static class WiaModos
{
    /// <summary>
    /// These values are compared ordinally by Normalizar, so case and the hyphen must match
    /// exactly.
    /// </summary>
    public const string Atiende = "atiende";
    public const string FueraDeHorario = "fuera-horario";
    /// <summary>
    /// null, an empty string, "Apagado" and any unknown value all normalize to atiende; only the
    /// exact lower-case strings keep their mode.
    /// </summary>
    public const string Apagado = "apagado";

    /// <summary>
    /// Lo que no sea fuera-horario ni apagado se lee como atiende.
    /// </summary>
    public static string Normalizar(string? modo)
        => string.Equals(modo, FueraDeHorario, StringComparison.Ordinal) ? FueraDeHorario
         : string.Equals(modo, Apagado, StringComparison.Ordinal) ? Apagado
         : Atiende;
}

/// <summary>
/// La política de una línea.
/// </summary>
public class WiaPoliticaDTO
{
    public string NombreAsistente { get; set; } = "";
    public string Trato { get; set; } = "";
    public bool AvisaQueEsAsistente { get; set; }

    /// <summary>DayOfWeek: 0 domingo … 6 sábado.</summary>
    public List<int> DiasHorario { get; set; } = new();
    /// <summary>
    /// Stored as text; with no other value set, the window is 08:00 to 12:00.
    /// </summary>
    public string HoraDesde { get; set; } = "08:00";
    public string HoraHasta { get; set; } = "12:00";

    /// <summary>
    /// An empty Rubros or Marcas list is stored as is; these lists carry no default entries.
    /// </summary>
    public List<int> Rubros { get; set; } = new();
    public List<int> Marcas { get; set; } = new();
    public bool ExcluirSinFoto { get; set; } = true;
    public List<WiaSinonimoDTO> Sinonimos { get; set; } = new();
    /// <summary>
    /// Nullable, so a policy can leave this list unset instead of pointing at number 0.
    /// </summary>
    public short? ListaDesconocidos { get; set; }

    public string MostrarIva { get; set; } = "nunca";
    public string MostrarStock { get; set; } = "si-hay";
    public decimal MontoMinimo { get; set; }
    public decimal MontoMaximo { get; set; }

    /// <summary>
    /// Herramientas apagadas, por nombre: Prendida las compara sin distinguir mayúsculas.
    /// </summary>
    public List<string> HerramientasApagadas { get; set; } = new();

    public string Nunca { get; set; } = "";
    public string LoQueSabe { get; set; } = "inventario-asesor";

    /// <summary>
    /// "Buscar" and "buscar" count as the same tool name. An empty list leaves every tool on.
    /// </summary>
    public bool Prendida(string herramienta)
        => !HerramientasApagadas.Contains(herramienta, StringComparer.OrdinalIgnoreCase);
}

public class WiaSinonimoDTO
{
    public string Dice { get; set; } = "";
    public string Buscar { get; set; } = "";
}

public class WiaLineasDTO
{
    public List<WiaLineaDTO> Lineas { get; set; } = new();
    public List<WiaHerramientaDTO> Herramientas { get; set; } = new();
    public bool PuedeEditar { get; set; }
}

/// <summary>Un solo guardado para toda la vuelta de configuración: política + modo.</summary>
public class WiaGuardarLineaDTO
{
    public WiaPoliticaDTO Politica { get; set; } = new();

    /// <summary>atiende | fuera-horario | apagado.</summary>
    public string Modo { get; set; } = WiaModos.Atiende;
}

public class WiaOpcionDTO
{
    public int Numero { get; set; }
    public string Nombre { get; set; } = "";
}

public class WiaLookupsDTO
{
    public List<WiaOpcionDTO> Rubros { get; set; } = new();
    public List<WiaOpcionDTO> Marcas { get; set; } = new();
    public List<WiaOpcionDTO> Listas { get; set; } = new();
}

public class WiaMensajeDTO
{
    /// <summary>comercial | contacto.</summary>
    public string De { get; set; } = "contacto";
    public string Texto { get; set; } = "";
}

public class WiaProbarRequestDTO
{
    /// <summary>
    /// Nullable, so a test request may omit the account entirely.
    /// </summary>
    public int? Cuenta { get; set; }

    /// <summary>La línea que atiende la prueba.</summary>
    public string LineaId { get; set; } = "";
    public string Alias { get; set; } = "";

    /// <summary>Hilo previo, de más viejo a más nuevo.</summary>
    public List<WiaMensajeDTO> Historial { get; set; } = new();
    public string Mensaje { get; set; } = "";
}

/// <summary>
/// Una vuelta completa de la prueba.
/// </summary>
public class WiaRespuestaDTO
{
    public string Texto { get; set; } = "";
    public List<WiaEnvioDTO> Envios { get; set; } = new();
    public List<WiaTrazaDTO> Trazas { get; set; } = new();
    public string Contacto { get; set; } = "";
    /// <summary>
    /// Elapsed time in seconds as a double, so a turn of 1.25 s keeps its fraction.
    /// </summary>
    public double Segundos { get; set; }
    /// <summary>
    /// Cost as decimal, which keeps small amounts such as 0.0003 exact.
    /// </summary>
    public decimal Usd { get; set; }
}

/// <summary>
/// Cada herramienta usada, y qué devolvió.
/// </summary>
public class WiaTrazaDTO
{
    public string Herramienta { get; set; } = "";
    public string Pedido { get; set; } = "";
    public string Resultado { get; set; } = "";
    public bool Error { get; set; }

    /// <summary>
    /// Null when no policy applies to the call.
    /// </summary>
    public string? Politica { get; set; }
}

/// <summary>
/// Un número disponible en el proveedor, para elegir al crear la línea.
/// </summary>
public class WiaNumeroDisponibleDTO
{
    public string Numero { get; set; } = "";
    public string? Localidad { get; set; }
}

/// <summary>
/// Alta de una línea nueva.
/// </summary>
public class WiaNuevaLineaRequestDTO
{
    public string Alias { get; set; } = "";

    public string NombreVisible { get; set; } = "";

    public string? Numero { get; set; }

    public string? Descripcion { get; set; }

    /// <summary>Código de país de 2 letras del número.</summary>
    public string Pais { get; set; } = "US";

    public string Rol { get; set; } = WiaRoles.Comercial;
}

/// <summary>
/// Línea ya creada + pasos ejecutados de la tarea, con el link de verificación si lo hay.
/// </summary>
public class WiaAltaResultadoDTO
{
    /// <summary>
    /// Set to null! only to satisfy nullable analysis; whoever builds this result must assign a
    /// line before it is read.
    /// </summary>
    public WiaEquipoLineaDTO Linea { get; set; } = null!;
    public List<WiaAltaPasoDTO> Pasos { get; set; } = new();
    /// <summary>
    /// Null when the steps produced no verification link.
    /// </summary>
    public string? LinkVerificacion { get; set; }
}
