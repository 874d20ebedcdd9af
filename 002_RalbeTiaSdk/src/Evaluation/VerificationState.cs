namespace RalbeTia.Sdk.Evaluation;

/// <summary>Estado de la verificación de la evidencia citada en la respuesta.</summary>
public enum VerificationState
{
    NoAplica,
    Verificada,
    Parcial,
    NoVerificada,
}
