/*
 * Immutable record pairing a RolPortal role with an integer id.
 */
namespace SabioAPI.RalbeTia.Tools
{
    public sealed record IdentidadPortal(RolPortal Rol, int Id);
}
