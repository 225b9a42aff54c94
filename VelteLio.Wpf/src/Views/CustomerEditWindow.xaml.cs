/*
 * Edits one customer in a modal dialog. The constructor copies the customer's fields into the
 * form. On save, the inputs are checked in a fixed order, and the first failure shows a warning
 * box and moves focus to that field. Only when every check passes are the trimmed values written
 * back onto the same customer object and the dialog closed with a true result. Until then the
 * customer object stays untouched.
 */
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using System.Windows;
using System.Windows.Controls;

namespace VelteLio.Wpf.Views;

public partial class CustomerEditWindow : Window
{
    private readonly Customer _customer;
    private readonly Func<string, int?, bool> _numberExists;

    public Customer Customer => _customer;

    public CustomerEditWindow(Customer customer, Func<string, int?, bool> numberExists)
    {
        InitializeComponent();
        UnsavedChangesGuard.Attach(this);
        _customer = customer;
        _numberExists = numberExists;
        Title = UiText.T(customer.Id == 0 ? "CustomerCreate" : "CustomerEdit");
        // Each option's ToString returns the localized name, so the language box displays that
        // text rather than the enum name.
        LanguageBox.ItemsSource = Enum.GetValues<CustomerLanguage>()
            .Select(x => new LanguageOption(x, UiText.LanguageName(x)))
            .ToArray();
        NumberBox.Text = customer.CustomerNo;
        NameBox.Text = customer.Name;
        ContactBox.Text = customer.ContactPerson;
        StreetBox.Text = customer.Street;
        HouseNoBox.Text = customer.HouseNo;
        PostalCodeBox.Text = customer.PostalCode;
        CityBox.Text = customer.City;
        CountryBox.Text = customer.CountryCode;
        EmailBox.Text = customer.Email ?? string.Empty;
        PhoneBox.Text = customer.Phone ?? string.Empty;
        VatBox.Text = customer.VatNumber ?? string.Empty;
        LanguageBox.SelectedValue = customer.Language;
        NotesBox.Text = customer.Notes ?? string.Empty;
        ActiveCheck.IsChecked = customer.IsActive;
        Loaded += (_, _) =>
        {
            NumberBox.Focus();
            NumberBox.SelectAll();
        };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var number = NumberBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(number))
        {
            ShowValidation(UiText.T("CustomerNoRequired"), NumberBox);
            return;
        }

        // The delegate gets the trimmed number plus the customer's own id, or null when the id is
        // 0 (a new customer). This lets an existing customer keep its current number without
        // tripping the duplicate check.
        if (_numberExists(number, _customer.Id == 0 ? null : _customer.Id))
        {
            ShowValidation(AppText.Format("CustomerNoAlreadyExists", number), NumberBox, selectAll: true);
            return;
        }
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            ShowValidation(UiText.T("NameRequired"), NameBox);
            return;
        }
        if (string.IsNullOrWhiteSpace(PostalCodeBox.Text))
        {
            ShowValidation(UiText.T("PostalCodeRequired"), PostalCodeBox);
            return;
        }
        if (string.IsNullOrWhiteSpace(CityBox.Text))
        {
            ShowValidation(UiText.T("CityRequired"), CityBox);
            return;
        }
        // The country code is trimmed and upper-cased before checking. So " de " becomes "DE" and
        // passes, while "D1" or "DEU" fail the two-letter A–Z rule below.
        var country = CountryBox.Text.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(country))
        {
            ShowValidation(UiText.T("CountryRequired"), CountryBox);
            return;
        }
        if (country.Length != 2 || country.Any(c => c is < 'A' or > 'Z'))
        {
            ShowValidation(UiText.T("CountryCodeInvalid"), CountryBox, selectAll: true);
            return;
        }

        _customer.CustomerNo = number;
        _customer.Name = NameBox.Text.Trim();
        _customer.ContactPerson = ContactBox.Text.Trim();
        _customer.Street = StreetBox.Text.Trim();
        _customer.HouseNo = HouseNoBox.Text.Trim();
        _customer.PostalCode = PostalCodeBox.Text.Trim();
        _customer.City = CityBox.Text.Trim();
        _customer.CountryCode = country;
        // Optional fields are stored as null when blank or whitespace-only, and trimmed otherwise.
        // The required fields were already proven non-blank above.
        _customer.Email = EmptyToNull(EmailBox.Text);
        _customer.Phone = EmptyToNull(PhoneBox.Text);
        _customer.VatNumber = EmptyToNull(VatBox.Text);
        // With nothing selected, the enum's default value is stored.
        _customer.Language = LanguageBox.SelectedValue is CustomerLanguage language
            ? language
            : default;
        _customer.Notes = EmptyToNull(NotesBox.Text);
        _customer.IsActive = ActiveCheck.IsChecked == true;
        // Setting DialogResult closes the modal window and tells the caller the customer object
        // now holds the edited values.
        DialogResult = true;
    }

    private void ShowValidation(string message, TextBox field, bool selectAll = false)
    {
        ThemeMessageBox.Show(this, message, UiText.T("Validation"),
            MessageBoxButton.OK, MessageBoxImage.Warning);
        // Select-all is requested where the field already holds text the user will likely retype,
        // such as a duplicate number or a bad country code.
        field.Focus();
        if (selectAll)
            field.SelectAll();
    }

    private static string? EmptyToNull(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private sealed record LanguageOption(CustomerLanguage Value, string Text)
    {
        public override string ToString() => Text;
    }
}
