namespace MAOtoConfiguration
{
    /// <summary>
    /// Configuration.status and recursif are stored as 1 (ACTIVATE) or 0.
    /// </summary>
    public class ActivateOption
    {
        public const int ACTIVATE = 1;
    }
}
