namespace RalbeTia.Sdk.Providers.OpenAICompatible;

public sealed class OpenAICompatibleOptions
{
}
