/*
 * Holds one invoice's dunning evaluation: the matched level rule, dates, days overdue and open
 * amount, plus whether it qualifies and the reason for that outcome.
 */
using System;

namespace VelteLio.Domain;

public sealed class DunningCandidate
{
    public required Invoice Invoice { get; init; }

    public required DunningLevelRule Rule { get; init; }

    public DunningLevel CurrentLevel { get; init; }

    public DateOnly TriggerDate { get; init; }

    public DateOnly PaymentDeadline { get; init; }

    public int DaysOverdue { get; init; }

    public decimal OpenAmount { get; init; }

    public bool IsEligible { get; init; }

    public string Reason { get; init; }
}
