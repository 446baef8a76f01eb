using System.Windows;

namespace SeraSetup;

public partial class App : Application
{
}
