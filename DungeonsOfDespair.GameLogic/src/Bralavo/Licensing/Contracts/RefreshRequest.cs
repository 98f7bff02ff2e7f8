/*
 * Immutable refresh request that names an activation, product, major version, device and
 * application version.
 */
using System;

namespace Bralavo.Licensing.Contracts
{
    public sealed record RefreshRequest(
        Guid ActivationId,
        string ProductId,
        int MajorVersion,
        Guid DeviceId,
        string ApplicationVersion);
}
