using System.Windows;

namespace LorreVik
{
    public partial class App : Application
    {
    }
}
