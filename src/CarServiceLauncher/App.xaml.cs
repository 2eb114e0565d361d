using System.Windows;
using Application = System.Windows.Application;

namespace CarServiceLauncher
{
    public partial class App : Application
    {

    }
}
