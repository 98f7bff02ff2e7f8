// A stand-in for the licence server that always refuses: every request (activate, refresh,
// deactivate or anything else) gets a refusal and never an entitlement.
using System.Net;
using System.Text;

namespace DungeonsOfDespair.Stubs;

public sealed class LicenseServerStandIn(string prefix) : StandInServer(prefix)
{
    // The client's LicenseApiResponse; state 6 is LicenseState.InvalidLicense.
    private static readonly byte[] Refusal = Encoding.UTF8.GetBytes(
        """{"succeeded":false,"state":6,"code":"refused","message":"Activation refused by the stand-in licence server, which never grants a licence.","entitlement":null,"activationId":null}""");

    protected override Task Handle(HttpListenerContext context) => Reply(context, 403, Refusal);
}
