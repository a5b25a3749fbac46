namespace MideNex
{
    // Перечисление результатов подключения модема
    //--------------------------------------------
    public enum AnswerByServer
    {
       CONNECTED,
       CONNECTED4,
       NOTCONNECTED,
       BUSY,
       NOANSWER,
    }
}
