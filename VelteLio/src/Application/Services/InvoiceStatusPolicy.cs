/*
 * Gives the statuses a user may pick by hand: Draft may move to Open or Sent, Open to Sent, and
 * any other status only keeps itself.
 */
using System.Collections.Generic;
using VelteLio.Domain;

namespace VelteLio.Application.Services;

public static class InvoiceStatusPolicy
{
    public static IReadOnlyList<InvoiceStatus> ManualTargets(InvoiceStatus current) => current switch
    {
        InvoiceStatus.Draft => new[] { InvoiceStatus.Draft, InvoiceStatus.Open, InvoiceStatus.Sent },
        InvoiceStatus.Open => new[] { InvoiceStatus.Open, InvoiceStatus.Sent },
        _ => new[] { current }
    };
}
