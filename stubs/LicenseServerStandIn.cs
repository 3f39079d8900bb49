// Stand-in for the licence server, which can't be reached here: it always refuses, so the
// trial gate decides alone and nothing passes it once the trial is over.
namespace SelviMex.Infrastructure.Licensing;

public sealed class LicenseServerStandIn : ILicenseService
{
    public bool HasLicense() => false;
}
