namespace VelteLio.Application.Services.Licensing;

/// <summary>
/// Registrierungsstatus eines Mandanten.
/// </summary>
internal enum TenantRegistrationStatus
{
    /// <summary>Mandant ist registriert.</summary>
    Registered,

    /// <summary>Mandant ist freigegeben.</summary>
    Released
}
