namespace QuataTia.DTOs.Configuration;

//El menú AdminGlobal del sistema remoto: los árboles de navegación y los casos de uso
public class MenuAdminDTO
{
	//Los árboles de navegación
	public List<RamaMenuDTO> Ramas { get; set; } = [];

	//Los casos de uso
	public List<CasoUsoFilaDTO> Casos { get; set; } = [];

	//Los permisos del menú
	public MenuAdminPermisosDTO Permisos { get; set; } = new();
}

//Cada caso de uso junto a por cuantos grupos y usuarios directos llega a este sistema
public class CasoUsoFilaDTO : CasoUsoDTO
{

	//La cantidad de grupos
	public int Grupos { get; set; }

	//La cantidad de usuarios directos
	public int UsuariosDirectos { get; set; }

	//Indica si el caso de uso está oculto en la web
	public bool OcultaEnWeb { get; set; }
}

//Los permisos sobre el menú
public class MenuAdminPermisosDTO
{
	/// <summary>
	/// One flag per action the user may take on the menu: create, modify or delete use cases and
	/// branches.
	/// </summary>
	public bool AltaCaso { get; set; }
	public bool ModiCaso { get; set; }
	public bool ElimCaso { get; set; }
	public bool AltaRama { get; set; }
	public bool ModiRama { get; set; }
	public bool ElimRama { get; set; }
	/// <summary>
	/// Seguridad allows editing access, and EsSupervisor is reported apart from the action flags.
	/// </summary>
	public bool Seguridad { get; set; }
	public bool EsSupervisor { get; set; }
}

//Los usuarios que llegan al caso de uso y los permisos de cada uno
public class CasoUsoAccesosDTO
{
	//El orden de los permisos
	public List<string> Codigos { get; set; } = [];

	//Todos los grupos de usuario
	public List<AccesoGrupoDTO> Grupos { get; set; } = [];

	//Los usuarios que entran por el caso de uso
	public List<AccesoUsuarioDTO> Usuarios { get; set; } = [];
}

//Un grupo de usuarios del caso de uso y los permisos otorgados
public class AccesoGrupoDTO
{
	/// <summary>
	/// Otorgados lists the permission codes this group holds, using the same strings as Codigos in
	/// CasoUsoAccesosDTO.
	/// </summary>
	public short Numero { get; set; }
	public string Nombre { get; set; } = string.Empty;

	//La cantidad de integrantes del grupo
	public int Integrantes { get; set; }
	public List<string> Otorgados { get; set; } = [];
}

/// <summary>
/// A user reached by the use case, directly or through one of the groups listed in Grupos.
/// </summary>
public class AccesoUsuarioDTO
{
	public short Numero { get; set; }
	public string Nombre { get; set; } = string.Empty;
	#pragma warning disable CA1720
	/// <summary>
	/// The CA1720 warning is turned off only around this property, so Login keeps its name in the
	/// JSON contract.
	/// </summary>
	public string Login { get; set; } = string.Empty;
	#pragma warning restore CA1720

	//Los grupos del usuario
	public List<short> Grupos { get; set; } = [];

	//El estado de cada permiso
	public Dictionary<string, AccesoEstado> Estados { get; set; } = [];

	/// <summary>
	/// EsRoot and Deshabilitado come with each user so the screen can treat those users differently
	/// from the rest.
	/// </summary>
	public bool EsRoot { get; set; }
	public bool Deshabilitado { get; set; }
}

//Un cambio de acceso recibido. Grupo o usuario, uno de los dos
public class CambiarAccesoDTO
{
	/// <summary>
	/// Only one of Grupo and Usuario is meant to be filled in; Otorgar true grants the Codigo
	/// permission and false takes it away.
	/// </summary>
	public string Codigo { get; set; } = string.Empty;
	public short? Grupo { get; set; }
	public short? Usuario { get; set; }
	public bool Otorgar { get; set; }
}
