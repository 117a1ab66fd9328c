namespace BravaTec
{
    /// <summary>
    /// Kinds of InfoWatcher events, stored as Eventlog.type.
    /// </summary>
    public class Messagetype
    {
        /// <summary>
        /// These numbers are stored as Eventlog.type, so existing values keep their meaning only if
        /// left unchanged. New kinds go at the end.
        /// </summary>
        public const int START_WATCHER = 1;
        public const int START_WATCHER_AFTER = 2;
        public const int FOLDER_NOT_FOUND = 3;
        public const int ERROR_COPY = 4;
        public const int ERROR_DELETE = 5;
        public const int ERROR_IOEXCEPTION = 6;
        public const int ERROR_UNKNOW = 7;
        public const int ERROR_RENAME = 8;
        public const int ERROR_RENAME_IOEXCEPTION = 9;
        public const int ERROR_RENAME_UNKNOW = 10;
        public const int ERRORS = 11;
        public const int FLUSH_APPLY_HISTORY_ERROR = 12;
        public const int RESTART_FILEWATCHER = 13;
        public const int FLUSH_SAVE_HISTORY_ERROR = 14;
    }
}
