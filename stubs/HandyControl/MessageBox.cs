// Stand-in for HandyControl's MessageBox (the HandyControl package is not served here): hands on to WPF's own.
using System.Windows;

namespace HandyControl.Controls
{
    public class MessageBox
    {
        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon) =>
            owner == null
                ? System.Windows.MessageBox.Show(messageBoxText, caption, button, icon)
                : System.Windows.MessageBox.Show(owner, messageBoxText, caption, button, icon);
    }
}
