using VelteLio.Domain;

namespace VelteLio.Application.Services;

/// <summary>
/// Display texts of the dunning enums, from the keys DunningLevel*, DunningRunResult* and
/// DunningDocumentStatus*.
/// </summary>
public static class DunningText
{
    public static string Level(DunningLevel level) => AppText.T("DunningLevel" + level);

    public static string RunItemResult(DunningRunItemResult result) => AppText.T("DunningRunResult" + result);

    public static string DocumentStatus(DunningDocumentStatus status) => AppText.T("DunningDocumentStatus" + status);
}
