/*
 * Declares a single-method contract for views that can reload their data on request.
 */
namespace VelteLio.Wpf.Views;

internal interface IRefreshableView
{
    void RefreshData();
}
