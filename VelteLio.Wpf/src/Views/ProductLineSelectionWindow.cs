/*
 * Dialog that lists only the active products and asks for a quantity; OK validates both, and the
 * caller reads SelectedProduct and Quantity once the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Views;
/// <summary>
/// Interaction logic for ProductLineSelectionWindow.xaml
/// </summary>
public partial class ProductLineSelectionWindow : Window
{
    public ProductLineSelectionWindow(IReadOnlyList<Product> products)
    {
        InitializeComponent();
        ProductBox.ItemsSource = products.Where(p => p.IsActive).ToList();
        // Preselects the first product so OK works without a click; an empty list leaves nothing
        // selected.
        ProductBox.SelectedIndex = ProductBox.Items.Count > 0 ? 0 : -1;
    }

    public Product? SelectedProduct => ProductBox?.SelectedItem as Product;
    /// <summary>
    /// Stays 1 until OK parses the text box.
    /// </summary>
    public decimal Quantity { get; private set; } = 1m;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (SelectedProduct is null)
            {
                throw new InvalidOperationException(UiText.T("SelectProductRequired"));
            }

            Quantity = WindowHelpers.ParseDecimal(QuantityBox.Text, UiText.T("Quantity"));
            if (Quantity <= 0)
            {
                throw new InvalidOperationException(UiText.T("QuantityPositiveRequired"));
            }

            // Setting DialogResult closes a window opened with ShowDialog and returns true.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Any failure, validation included, shows an error and leaves the dialog open.
            WindowHelpers.Error(this, ex, "QR Faktura");
        }
    }
}
