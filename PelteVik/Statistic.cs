/*
 * Holds one row of the statistic table: an id, a date, a configuration id and six counters, with
 * counters at zero and the date at 2014-01-01 midnight.
 */
using System;
using Finisar.SQLite;
using SyvoZa;

namespace PelteVik
{
    public class Statistic
    {
        public int id = 0;
        public DateTime date = new DateTime(2014,1,1,0,0,0);
        public String id_configuration = "";
        public int save_history_to_rename = 0;
        public int save_history_to_delete = 0;
        public int save_history_to_copy = 0;
        public int apply_history_to_rename = 0;
        public int apply_history_to_delete = 0;
        public int apply_history_to_copy = 0;
    }
}
