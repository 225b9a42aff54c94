/*
 * Lets the user pick one customer from a list, with the first entry preselected when any exist. OK
 * or a double-click closes the dialog with a true result only if a customer is selected. The
 * caller then reads that customer from SelectedCustomer.
 */
using VelteLio.Domain;
using System.Windows;
using System.Windows.Input;

namespace VelteLio.Wpf.Views;

public partial class CustomerPickerWindow : Window
{
    public Customer? SelectedCustomer => CustomerList?.SelectedItem as Customer;

    public CustomerPickerWindow(IReadOnlyList<Customer> customers)
    {
        InitializeComponent();
        CustomerList.ItemsSource = customers;
        CustomerList.SelectedIndex = customers.Count > 0 ? 0 : -1;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedCustomer is not null)
            DialogResult = true;
    }

    private void CustomerList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        => Ok_Click(sender, e);
}
