/*
 * Prepares the path of an SQLite database file inside a working directory, creating the directory
 * when needed, and records whether a usable file is already there. A file shorter than 10 bytes is
 * deleted and counted as absent. Delete errors pile up in error until getLastErrors reads them.
 */
using System;
using Finisar.SQLite;
using System.IO;
using System.Diagnostics;


namespace SyvoZa
{
	public class MADatabase
	{
		private string workDir = "";
		public  string databaseFile = "";
		private bool _isCreated = true;
		public  string error = "";

		public MADatabase(string directory, string dbname)
		{
			try
			{
				this.workDir = directory;
				
				if (!Directory.Exists(workDir))
					Directory.CreateDirectory(workDir);

				this.databaseFile = workDir + "\\" + dbname;

				if (File.Exists (databaseFile) == false) _isCreated = false;
				else {
					FileInfo fi = new FileInfo (databaseFile);
					// Ten bytes is too short to hold an SQLite file header, so such a file is
					// removed, letting a later open create it anew.
					if (fi.Length < 10) {

						Debug.WriteLine ("!!!! BAD Database is deleted !!!");
						File.Delete (databaseFile);
						_isCreated = false;
					}
				}
				
			}
			catch (Exception e) { _isCreated = false; Debug.WriteLine(this.ToString()+":"+e.Message); }
		}

		public bool isCreated() { return  _isCreated ; }
		public DateTime lastChange() { 
			return File.GetLastWriteTime(databaseFile);
		}
		public void deleteDB()
		{
			try	{ File.Delete (databaseFile); }
			catch (Exception e) { error += e.Message; }
		}
		/// <summary>
		/// Reading clears the buffer, so each message is returned once.
		/// </summary>
		public string getLastErrors() {
			string result = error;
			error = "";
			return result;
		}
		
	}
}
