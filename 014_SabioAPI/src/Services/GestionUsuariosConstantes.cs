namespace SabioAPI.Services;

/// <summary>
/// Valores fijos de la gestión de usuarios (GestionUsuariosService).
/// </summary>
internal static class GestionUsuariosConstantes
{
	/// <summary>VALORSDEF.VALOR1 del usuario que no pide doble factor.</summary>
	public const string ValorExentoDoblefactorNo = "N";

	/// <summary>ACTIVO de un usuario dado de baja lógica.</summary>
	public static readonly DateTime FechaBajaLogica = new(1900, 1, 1);

	/// <summary>Caso de uso auditado al reiniciar el doble factor (el mismo que ReiniciarDobleFactorAsync).</summary>
	public const string OperacionReiniciarMfa = "MODIUSUARI";
}
