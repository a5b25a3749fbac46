namespace MideNex
{
    /// <summary>
    /// Перечисления для окна сообщения
    /// </summary>
    public enum MessageBoxType
    { ConfirmationWithYesNo = 0, ConfirmationWithYesNoCancel, Information, Error, Warning };

    /// <summary>
    /// Values run from 0 in declaration order, so reordering members changes their numbers.
    /// </summary>
    public enum MessageBoxImage
    { Warning = 0, Question, Information, Error, None };
}
