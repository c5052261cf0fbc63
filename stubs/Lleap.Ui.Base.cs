// Stand-in for the outside library Lleap.Ui.Base, which can't be had: the base window and the two
// controls that the program's windows are built from, made of plain WPF parts.

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;

namespace Lleap.Ui.Base.Bases.Windows
{
    /// <summary>A window of the program, given its event service.</summary>
    public class LleapBaseWindow : Window
    {
        // The XAML compiler needs a default constructor for a named root element.
        public LleapBaseWindow() : this(null)
        {
        }

        public LleapBaseWindow(LleapEventHubHandlerService eventHubHandlerService)
        {
        }
    }
}

namespace Lleap.Ui.Base.Resources.Life.WPFComponents
{
    /// <summary>
    /// The header of a window: its title, and a close button bound to the CloseCommand of the
    /// window's data context.
    /// </summary>
    public class LifeWindowHeader : DockPanel
    {
        public LifeWindowHeader()
        {
            Background = Brushes.Gainsboro;
            var closeButton = new Button { Content = "\u2715", Padding = new Thickness(10, 2, 10, 2) };
            closeButton.SetBinding(Button.CommandProperty, new Binding("CloseCommand"));
            SetDock(closeButton, Dock.Right);
            var title = new TextBlock { Margin = new Thickness(10, 5, 10, 5), FontWeight = FontWeights.Bold };
            title.SetBinding(TextBlock.TextProperty, new Binding("Title")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Window), 1)
            });
            Children.Add(closeButton);
            Children.Add(title);
        }
    }

    /// <summary>WPF's PasswordBox is sealed, so this control holds one and passes its Password on.</summary>
    public class LifePasswordBox : ContentControl
    {
        private readonly PasswordBox _passwordBox = new PasswordBox();

        public LifePasswordBox()
        {
            Content = _passwordBox;
            Focusable = false;
        }

        public string Password
        {
            get => _passwordBox.Password;
            set => _passwordBox.Password = value;
        }
    }
}
