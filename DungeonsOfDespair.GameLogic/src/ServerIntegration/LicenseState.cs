global using DungeonsOfDespair.GameLogic.ServerIntegration;

namespace DungeonsOfDespair.GameLogic.ServerIntegration;

/// <summary>
/// Travels as a number in LicenseApiResponse.State, so each member keeps its number; a reply
/// without a state reads as Unlicensed.
/// </summary>
public enum LicenseState
{
    Unlicensed = 0,
    NotActivated = 1,
    Active = 2,
    ActivationRequired = 3,
    Expired = 4,
    Revoked = 5,
    InvalidLicense = 6,
    InvalidSignature = 7,
    WrongProduct = 8,
    WrongMajorVersion = 9,
    ServiceUnavailable = 10
}
