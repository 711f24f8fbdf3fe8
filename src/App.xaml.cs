using System.Windows;

namespace LinqToXmlWpf;

public partial class App : Application
{
}
