namespace RalbeTia.Sdk.Tools;
//este es el envoltorio de las tools en grupos (para agrupar las de la skill y mandarselas en un conjunto especial, de preferencia)

/// <summary>
/// A named set a host turns on alongside the base tools (<see cref="IToolRegistry.GetToolset"/>).
/// </summary>
/// <param name="DeSkill">
/// False for hand-wired groups the host assembled itself. True when a skill manifest names the group.
/// The host flips this — it knows which groups a skill turn actually wired.
/// </param>
public sealed record ToolGroup(string Nombre, string Descripcion, bool DeSkill = false);
