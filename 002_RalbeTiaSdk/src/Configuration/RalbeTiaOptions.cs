namespace RalbeTia.Sdk.Configuration;

public sealed class RalbeTiaOptions
{
}
