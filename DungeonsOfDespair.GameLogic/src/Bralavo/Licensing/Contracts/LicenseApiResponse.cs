/*
 * Immutable license API result with a success flag, license state, code and message; Entitlement
 * and ActivationId default to null when not supplied.
 */
using System;
using LicenseState = DungeonsOfDespair.GameLogic.ServerIntegration.LicenseState;

namespace Bralavo.Licensing.Contracts
{
    public sealed record LicenseApiResponse(
        bool Succeeded,
        LicenseState State,
        string Code,
        string Message,
        SignedEntitlement? Entitlement = null,
        Guid? ActivationId = null);
}
