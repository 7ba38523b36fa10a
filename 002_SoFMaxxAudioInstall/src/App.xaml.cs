using System.Windows;

namespace SoFMaxxAudioInstall
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
    }
}
