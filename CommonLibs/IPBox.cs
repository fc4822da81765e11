using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace CommonLibs
{
    /// <summary>
    /// A text box for an IPv4 address ("a.b.c.d"; "..." when empty): it takes only digits and dots.
    /// </summary>
    public class IPBox : TextBox
    {
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(c => char.IsDigit(c) || c == '.');
            base.OnPreviewTextInput(e);
        }
    }
}
