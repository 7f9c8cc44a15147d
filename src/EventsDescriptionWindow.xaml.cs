/*
 * Shows the event text passed to the constructor in the window's text box, which is filled once
 * after InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace CytaVel
{
    /// <summary>
    /// Логика взаимодействия для EventsDescriptionWindow.xaml
    /// </summary>
    public partial class EventsDescriptionWindow : Window
    {
        public EventsDescriptionWindow(string eventsText)
        {
            InitializeComponent();
            tbCurrentErrors.Text = eventsText;
        }
    }
}
