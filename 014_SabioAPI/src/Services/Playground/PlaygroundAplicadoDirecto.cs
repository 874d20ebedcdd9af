namespace SabioAPI.Services.Playground;

// Un ajuste aplicado: cuándo, quién lo pidió, con qué herramienta, en qué perfil, sesión y
// turno, y con qué resultado.
public sealed record PlaygroundAplicadoDirecto(DateTime Fecha, string Usuario, string Herramienta, string Perfil, string Sesion, string Turno, bool Ok, string Resultado);
