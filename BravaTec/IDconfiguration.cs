/*
 * Base class carrying a Configuration; getId returns its id.
 */
using System;
using MAOtoConfiguration;

namespace BravaTec
{
    public class IDconfiguration
    {
        public Configuration _configuration;

        public String getId()
        {
            return _configuration.id;
        }
    }
}
