/*
 * Lists the states an external backup check reports, from unconfigured to failed.
 */
namespace VelteLio.Application.Services;

public enum ExternalBackupHealth
{
    NotConfigured,

    Healthy,

    NeedsBackup,

    DestinationUnavailable,

    Failed
}
