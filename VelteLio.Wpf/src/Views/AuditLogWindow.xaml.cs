/*
 * Displays audit log entries by copying the given sequence into a list that becomes the window's
 * data context.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using VelteLio.Domain;

namespace VelteLio.Wpf.Views;

public partial class AuditLogWindow : Window
{
    public AuditLogWindow(IEnumerable<AuditLogEntry> entries)
    {
        InitializeComponent();
        DataContext = entries.ToList();
    }
}
