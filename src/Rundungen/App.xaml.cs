using System.Windows;

namespace Telrovik.Rundungen
{
    public partial class App : Application
    {
    }
}
