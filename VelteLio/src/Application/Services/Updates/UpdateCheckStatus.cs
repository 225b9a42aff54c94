/*
 * Lists update-check outcomes; explicit values pin each status's number regardless of member
 * order.
 */
namespace VelteLio.Application.Services.Updates;

public enum UpdateCheckStatus
{
    UpToDate = 0,
    UpdateAvailable = 1,
    Failed = 2,
    NoReleaseInFeed = 3
}
