namespace SelviMex.Infrastructure.Autostart;

/// <summary>Registers SelviMex to start with the user's session. No member is called yet.</summary>
public interface IAutostartRegistrar
{
}
