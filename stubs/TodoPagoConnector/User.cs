// Stand-in for TodoPagoConnector.Model.User (the TodoPago gateway's user and its credentials).
namespace TodoPagoConnector.Model;

public class User
{
    private readonly string usuario;
    private readonly string clave;
    private string apiKey = string.Empty;
    private string merchant = string.Empty;

    public User(string user, string password)
    {
        usuario = user;
        clave = password;
    }

    public string getUser() => usuario;

    public string getPassword() => clave;

    public string getApiKey() => apiKey;

    public string getMerchant() => merchant;

    public void setApiKey(string value) => apiKey = value ?? string.Empty;

    public void setMerchant(string value) => merchant = value ?? string.Empty;
}
