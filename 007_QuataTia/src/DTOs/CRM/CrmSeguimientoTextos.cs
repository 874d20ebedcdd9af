namespace QuataTia.DTOs.CRM;

/// <summary>
/// Textos del seguimiento y los contactos.
/// DELIBERADAMENTE no exige la variable: un texto corto es lo normal por WhatsApp,
/// y obligarla a mano era en la práctica exigir que no se usara.
/// </summary>
public static class CrmSeguimientoTextos
{
    /// <summary>
    /// Left plain on purpose: Armar still works if {{contacto}} ends up empty, because "Hola ," is
    /// collapsed to "Hola,".
    /// </summary>
    public const string RecordatorioPorDefecto = "Hola {{contacto}}, ¿pudiste ver lo que te mandamos? Si ya quedó resuelto avisanos y cerramos la consulta.";
    public const string LoEstoyViendo = "Hola {{contacto}}, ya estoy viendo tu consulta. En un rato te escribo.";

    /// <summary>
    /// Fills {{contacto}} and {{ticket}} case-insensitively. When the first name comes back empty,
    /// "Hola {{contacto}}, ..." would read "Hola , ..." and the third Replace turns that into
    /// "Hola, ...". Throws if texto is null.
    /// </summary>
    public static string Armar(string texto, string contacto, int ticket)
    {
        return texto.Replace("{{contacto}}", PrimerNombre(contacto), StringComparison.OrdinalIgnoreCase)
                    .Replace("{{ticket}}", ticket.ToString(), StringComparison.OrdinalIgnoreCase)
                    .Replace("Hola ,", "Hola,", StringComparison.Ordinal)
                    .Trim();
    }

    /// <summary>
    /// El nombre de la pila con una mayúscula correcta.
    /// </summary>
    public static string PrimerNombre(string contacto)
    {
        // A null or blank contact gives an empty name, never an exception.
        var nombre = contacto?.Trim();
        if (string.IsNullOrEmpty(nombre))
            return string.Empty;

        // Splitting drops repeated spaces, so "  ana   perez " gives ["ana", "perez"].
        var partes = nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Demasiadas palabras, un punto, una sigla societaria o un número en la primera palabra:
        // no es un nombre de pila sino otra cosa escrita en el contacto.
        if (partes.Length > 3 || partes.Any(p => p.Contains('.') || p.Equals("SRL", StringComparison.OrdinalIgnoreCase)
                                              || p.Equals("SA", StringComparison.OrdinalIgnoreCase) || p.Equals("SAS", StringComparison.OrdinalIgnoreCase))
                              || partes[0].Any(char.IsDigit))
            return string.Empty;

        // Only the first word is used; "MARIA JOSE" returns "Maria".
        var primero = partes[0];

        // Si no viene entero en mayúsculas no se toca:
        // hay nombres con mayúsculas adentro y no se les puede borrar ni una.
        if (!primero.All(c => !char.IsLetter(c) || char.IsUpper(c)) || primero.Length <= 1)
            return primero;

        // Only text that is entirely upper case gets here, at least two characters long: "JUAN"
        // becomes "Juan".
        return char.ToUpper(primero[0]) + primero[1..].ToLowerInvariant();
    }
}
