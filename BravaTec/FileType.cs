namespace BravaTec
{
    public class FileType
    {
        /// <summary>
        /// Kind not known yet: the default of History.filetype and of its column.
        /// </summary>
        public const int FILE_DIRECTORY = 0;
        public const int FILE = 1;
        public const int FOLDER = 2;
    }
}
