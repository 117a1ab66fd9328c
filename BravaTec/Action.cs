using System;

namespace BravaTec
{
    /// <summary>
    /// The actions OtoWatcher stores in History.action. Inside BravaTec this name is found before
    /// System.Action.
    /// </summary>
    public class Action
    {
        public const String COPY = "copy";
        public const String DELETE = "delete";
        public const String RENAME = "rename";
    }
}
