// Stand-in for the system's autostart registration (the Windows Run key): nothing calls a member of it yet.
namespace SelviMex.Infrastructure.Autostart;

public sealed class AutostartStandIn : IAutostartRegistrar
{
}
