/*
 * A WPF TextBox subclass that adds no members of its own.
 */
using System.Windows.Controls;

namespace BrilaLix.Common
{
    public class CustomTextBox : TextBox { }
}
