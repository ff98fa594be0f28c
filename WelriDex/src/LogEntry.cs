/*
 * Plain record for one log line: time text, message, level and color.
 */
namespace WelriDex
{
    sealed class LogEntry
    {
        public string TimeText;
        public string Message;
        public string Level;
        public string HexColor;
    }
}
