namespace RalbeTia.Sdk.Core;

public sealed class AgentTurnRunner
{
}
