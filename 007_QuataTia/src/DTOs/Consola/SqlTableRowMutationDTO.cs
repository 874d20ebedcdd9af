/*
 * Keeps KeyValues apart from Values in two string-keyed dictionaries, both starting empty.
 */
namespace QuataTia.DTOs.Consola;

public class SqlTableRowMutationDTO
{
    public Dictionary<string, object?> KeyValues { get; set; } = new();
    public Dictionary<string, object?> Values { get; set; } = new();
}
