// Stand-in for the DateTimePicker of the Extended WPF Toolkit, which NuGet does not serve here:
// a text box in which the user types a date; Value is that date, or null when Text holds none.
using System;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class DateTimePicker : TextBox
    {
        public DateTime? Value
        {
            get
            {
                DateTime value;
                return DateTime.TryParse(Text, out value) ? value : (DateTime?)null;
            }
        }
    }
}
