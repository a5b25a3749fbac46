using System.Threading;
using System.Windows;

namespace MideNex
{
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public partial class App : Application
  {
    /// <summary>
    /// Starts unsignaled; once Set, stays signaled for every waiter until Reset.
    /// </summary>
    public static ManualResetEvent AbortingOperation = new ManualResetEvent(false);
  }
}
