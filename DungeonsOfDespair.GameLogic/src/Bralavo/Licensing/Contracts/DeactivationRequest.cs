/*
 * Immutable request record pairing an activation identifier with a device identifier.
 */
using System;

namespace Bralavo.Licensing.Contracts
{
    public sealed record DeactivationRequest(
        Guid ActivationId,
        Guid DeviceId);
}
