/*
 * Lists the reasons a licence activation is refused; unrecognised server reasons become Other.
 */
namespace VelteLio.Application.Services.Licensing;

internal enum LicenseActivationRejectionReason
{
    InvalidOrUnknown,
    OrderMismatch,
    Disabled,
    MachineLimit,
    Other
}
