/*
 * Enumerations for the database engine and numeric subscription response codes.
 */
namespace SabioAPI.GlobalUsings;

public enum MotorBase
{
    Firebird,
    Postgres
}

public enum eTipoRespuesta
{
    SuscripcionValida = 0,
    SuscripcionNoValida = 1,
    ServicioInexistente = 101,
    ErrorInterno = 999
}
