using System.Windows;

namespace GenLicenseW
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
    }
}
