using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MAOtoConfiguration;
using EvreZa;

namespace BravaTec
{
    /// <summary>
    /// The filter built from the configuration's extensions_to_save, extensions_to_ignore and
    /// max_size. The lists hold patterns separated by ';', such as "*.doc;*.txt", with * and ?
    /// as wildcards, compared without regard to case; a blank list restricts nothing.
    /// </summary>
    public class Eligible
    {
        private Configuration _configuration;

        public Eligible(Configuration configuration)
        {
            this._configuration = configuration;
        }

        private static bool match(String patterns, String name)
        {
            return patterns.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0).Any(p =>
                Regex.IsMatch(name, "^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// A folder always passes, since folders carry no extension.
        /// </summary>
        private bool isEligible(String filename, int filetype)
        {
            if (filetype == FileType.FOLDER || Directory.Exists(filename))
                return true;

            String name = Path.GetFileName(filename);
            if (match(_configuration.extensions_to_ignore ?? "", name))
                return false;

            String toSave = _configuration.extensions_to_save ?? "";
            return toSave.Trim().Length == 0 || match(toSave, name);
        }

        /// <summary>
        /// Looks at names only. A delete always passes, and a rename passes when its new or its
        /// old name is eligible, so a rename that brings a file into the patterns is kept.
        /// </summary>
        public bool canBeListHistory(History history)
        {
            if (history.action.CompareTo(Action.DELETE) == 0)
                return true;
            if (history.action.CompareTo(Action.RENAME) == 0)
                return isEligible(history.filename, history.filetype) || isEligible(history.oldfilename, history.filetype);
            return isEligible(history.filename, history.filetype);
        }

        /// <summary>
        /// The same rule, and a copy of an existing file larger than max_size megabytes (when
        /// max_size is above 0) is refused.
        /// </summary>
        public bool canBeApplyHistory(History history)
        {
            if (!canBeListHistory(history))
                return false;
            if (_configuration.max_size > 0 && history.action.CompareTo(Action.COPY) == 0 && File.Exists(history.filename))
                return new FileInfo(history.filename).Length <= (long)_configuration.max_size * 1024 * 1024;
            return true;
        }
    }
}
