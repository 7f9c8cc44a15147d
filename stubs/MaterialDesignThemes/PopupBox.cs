// Stand-in for MaterialDesignThemes' PopupBox, written from the program's use: a button that
// opens its content (the archive section check boxes) in a popup below it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    [ContentProperty(nameof(PopupContent))]
    public class PopupBox : ContentControl
    {
        readonly Popup popup;

        public PopupBox()
        {
            ToggleButton button = new ToggleButton { Content = "\u22EE", Padding = new Thickness(6, 0, 6, 0) };
            popup = new Popup { PlacementTarget = button, Placement = PlacementMode.Bottom, StaysOpen = false };
            popup.SetBinding(Popup.IsOpenProperty, new Binding(nameof(ToggleButton.IsChecked)) { Source = button, Mode = BindingMode.TwoWay });
            Grid grid = new Grid();
            grid.Children.Add(button);
            grid.Children.Add(popup);
            Content = grid;
        }

        public UIElement PopupContent
        {
            // Reading PopupContent here gives the Border wrapped around the assigned element,
            // unlike MaterialDesignThemes, whose PopupContent returns the value assigned.
            get => popup.Child;
            set => popup.Child = new Border
            {
                Child = value,
                Background = SystemColors.WindowBrush,
                BorderBrush = SystemColors.ActiveBorderBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6),
            };
        }
    }
}
