namespace MideNex
{
    /// <summary>
    /// Окно сообщения программы: системный MessageBox со значком из перечисления MessageBoxImage
    /// (вызывается и из рабочего потока, поэтому не окно WPF)
    /// </summary>
    public static class MyMessageBox
    {
        /// <summary>
        /// Показать сообщение и вернуть выбор пользователя
        /// </summary>
        public static System.Windows.MessageBoxResult Show(string text, string caption, System.Windows.MessageBoxButton button,
            MessageBoxImage image = MessageBoxImage.None)
        {
            System.Windows.MessageBoxImage icon;
            switch (image)
            {
                case MessageBoxImage.Warning: icon = System.Windows.MessageBoxImage.Warning; break;
                case MessageBoxImage.Question: icon = System.Windows.MessageBoxImage.Question; break;
                case MessageBoxImage.Information: icon = System.Windows.MessageBoxImage.Information; break;
                case MessageBoxImage.Error: icon = System.Windows.MessageBoxImage.Error; break;
                default: icon = System.Windows.MessageBoxImage.None; break;
            }
            return System.Windows.MessageBox.Show(text, caption, button, icon);
        }
    }
}
