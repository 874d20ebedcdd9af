namespace QuataTia.Implementaciones;

/// <summary>
/// Los motores de base de datos donde corre el sistema de Selrovik.
/// </summary>
public static class ImplementacionMotores
{
    public const string Firebird = "FIREBIRD";
    public const string Postgres = "POSTGRES";

    /// <summary>
    /// Only Firebird and Postgres are valid, and null or blank comes out false.
    /// </summary>
    public static bool Vale(string motor)
    {
        var normalizado = Normalizar(motor);
        return normalizado is Firebird or Postgres;
    }

    public static string Normalizar(string motor) => (motor ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Anything not recognised, including null, shows up as "Sin elegir" rather than an error.
    /// </summary>
    public static string Nombre(string motor) => Normalizar(motor) switch
    {
        Firebird => "Firebird",
        Postgres => "Postgres",
        _ => "Sin elegir",
    };
}
