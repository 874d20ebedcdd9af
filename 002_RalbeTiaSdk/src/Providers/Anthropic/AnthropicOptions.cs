namespace RalbeTia.Sdk.Providers.Anthropic;

public sealed class AnthropicOptions
{
}
