using System.Windows;

namespace CytaVel
{
    public partial class App : Application
    {
    }
}
