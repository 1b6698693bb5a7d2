using System.Windows;

namespace Scriptia
{
    public partial class App : Application
    {
    }
}
