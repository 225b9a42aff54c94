/*
 * Holds the audit action name that marks seeded demo data.
 */
namespace VelteLio.Infrastructure.Database;

internal static class DemoDataMarkers
{
    public const string SeededAuditAction = "DemoSeeded";
}
