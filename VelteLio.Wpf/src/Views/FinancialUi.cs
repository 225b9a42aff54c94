using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Views;

/// <summary>
/// A choice in a financial combo box: Value is selected, Label is shown.
/// </summary>
public sealed record FinancialOption<T>(T Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// Labels and choice lists of the bookkeeping windows, read from the "FinancialEntryType_",
/// "FinancialPaymentMethod_", "FinancialYearPositionType_" and "FinancialCategory_" texts.
/// </summary>
internal static class FinancialUi
{
    public static string EntryTypeLabel(FinancialEntryType type) => UiText.T("FinancialEntryType_" + type);

    public static string PaymentMethodLabel(FinancialPaymentMethod method) => UiText.T("FinancialPaymentMethod_" + method);

    public static string PositionTypeLabel(FinancialYearPositionType type) => UiText.T("FinancialYearPositionType_" + type);

    /// <summary>
    /// Every category except None and the income category, in stored order.
    /// </summary>
    public static IReadOnlyList<FinancialOption<FinancialCategory>> ExpenseCategories() => Enum.GetValues<FinancialCategory>()
        .Where(category => category is not (FinancialCategory.None or FinancialCategory.OtherIncome))
        .Select(category => new FinancialOption<FinancialCategory>(category, UiText.T("FinancialCategory_" + category)))
        .ToArray();

    /// <summary>
    /// Private payment applies to expenses only: a business expense paid from private money.
    /// </summary>
    public static IReadOnlyList<FinancialOption<FinancialPaymentMethod>> PaymentMethods(bool isExpense = false) => Enum.GetValues<FinancialPaymentMethod>()
        .Where(method => isExpense || method != FinancialPaymentMethod.Private)
        .Select(method => new FinancialOption<FinancialPaymentMethod>(method, PaymentMethodLabel(method)))
        .ToArray();
}
