/*
 * Holds one row of the history table: a file change with its names, type, action, user,
 * configuration and date.
 */
using System;


namespace  EvreZa
{
	/// <summary>
	/// Description of History.
	/// </summary>
	public class History
	{
		public int id;
		public DateTime date;
		public string filename = "";
		public string oldfilename = "";
		public string changetype = "";
		public string id_configuration = "";
		public int filetype;
		public string action = "";
		public string user = "";
	}
}
