namespace RalbeTia.Sdk.Skills;

/// <summary>Origen de las skills que el <see cref="SkillCatalog"/> ofrece al agente.</summary>
public interface ISkillSource
{
    IReadOnlyList<SkillDescriptor> Skills();
}
