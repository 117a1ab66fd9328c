using System;

namespace BravaTec
{
    /// <summary>
    /// What the workers report; the fields are those of an Eventlog row.
    /// </summary>
    public class InfoWatcher : EventArgs
    {
        public int type = 0;
        public String message = "";
        public String action = "";
        public String file = "";
        public String oldfile = "";
    }
}
