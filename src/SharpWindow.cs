using System.Windows;

namespace MD11InstallManager
{
    /// <summary>
    /// Base class of the installer's windows
    /// </summary>
    public class SharpWindow : Window
    {
    }
}
