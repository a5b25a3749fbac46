// Заглушка WPF для тестов: WPF не загружается вне Windows, а App (App.xaml.cs) наследует Application,
// и ModbusGsm.cs подключает пространство имен System.Windows.Controls.
namespace System.Windows
{
    public class Application { }
}

namespace System.Windows.Controls
{
}
