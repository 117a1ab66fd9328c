using System;
using Finisar.SQLite;
using System.Collections;
using SyvoZa;
using System.IO;


namespace MAOtoConfiguration
{
	public class Configuration
	{
		public string id      = "";
		public string name    = "";
		public string volume_name = "";
		public string sid      = "";
		public int status;
		/// <summary>
		/// Stored as int 1 or 0, matching the recursif column default of 1.
		/// </summary>
		public int recursif = 1;
		public int max_size = 0;
		public string folder_to_save = "";
		public string folder_to_copy = "";
		public string extensions_to_save = "";
		public string extensions_to_ignore = "";
		/// <summary>
		/// Field-by-field copy; sid is copied here even though it is never written to the database.
		/// </summary>
		public static Configuration clone(Configuration src){
			Configuration configuration = new Configuration();
			
			configuration.id  = src.id;
			configuration.name  = src.name;
			configuration.volume_name = src.volume_name;
			configuration.sid = src.sid;
			configuration.status = src.status;
			configuration.recursif = src.recursif;
			configuration.max_size = src.max_size;
			configuration.folder_to_save = src.folder_to_save;
			configuration.folder_to_copy = src.folder_to_copy;
			configuration.extensions_to_save = src.extensions_to_save;
			configuration.extensions_to_ignore = src.extensions_to_ignore;
			
			return configuration;
		}
		
		/// <summary>
		/// Returns true when every stored field matches; sid is left out, and a null string field
		/// in the argument throws.
		/// </summary>
		public bool CompareTo(Configuration configuration)
		{
			
			
			
			if ((configuration.folder_to_copy.CompareTo(this.folder_to_copy) == 0) &&
				(configuration.folder_to_save.CompareTo(this.folder_to_save) == 0) &&
				(configuration.extensions_to_save.CompareTo(this.extensions_to_save) == 0) &&
				(configuration.extensions_to_ignore.CompareTo(this.extensions_to_ignore) == 0) &&
				(configuration.id.CompareTo(this.id) == 0) && 
				(configuration.volume_name.CompareTo(this.volume_name) == 0) && 
				(configuration.name.CompareTo(this.name) == 0) &&
				(configuration.status == this.status) &&
				(configuration.recursif == this.recursif) &&
				(configuration.max_size == this.max_size))
				return true;
			
			return false;
		}
		
	}
	
	public class ConfigurationDB : MADatabase
	{
		private string  fileDatabaseHasChanged = workDir + "configuration.changed";
		
		private SqliteDB sqliteDB;
		
		
		private Hashtable configurations = new Hashtable();
		
		/// <summary>
		/// Database folder under the user's local application data.
		/// </summary>
		private static string	workDir  = 
Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)+@"\MAOtoConfiguration\";
		
		/// <summary>
		/// Builds the table only on first use, when the database file does not exist yet.
		/// </summary>
		public ConfigurationDB():base(workDir,"configuration.db")
		{
			
			sqliteDB = new SqliteDB();
			

	
			if (!isCreated()){
				buildDB();
				System.Diagnostics.Debug.WriteLine("Database has been built");
			}else{
				System.Diagnostics.Debug.WriteLine(" Database has not been re-built");
			}
		}
		/// <summary>
		/// Random ids are checked only against the cached configurations, so the cache should be
		/// loaded with getConfigurations first to avoid clashing with stored ids.
		/// </summary>
		public string newConfigurationId()
		{
			
			
			// Random numbers are non-negative ints, so an id is at most 10 digits, well within
			// char(40).
			System.Random rnd = new System.Random();
			string str;
			do{

			 str =  rnd.Next().ToString(); 
			}while(configurations.ContainsKey(str));
			
			return str;
		}
		
		
		public bool buildDB()
		{
			bool result = false;
			
			try{

				sqliteDB.connect(databaseFile);
				// Column order must match the positional values in the insert in setConfiguration.
				result = sqliteDB.execute("CREATE TABLE configuration (id char(40) NOT NULL DEFAULT '', "+
															"name text DEFAULT '',"+
				                                                    "folder_to_save text DEFAULT '',"+
				                                                   "folder_to_copy text DEFAULT '',"+
				                                                     "extensions_to_save text DEFAULT '',"+
				                                                     "extensions_to_ignore  text DEFAULT '',"+
				                                                     "volume_name text DEFAULT '',"+
				                                                   "max_size int DEFAULT 0,"+
				                                                     "status int DEFAULT 0,"+
				                                                     "recursif int DEFAULT 1,"+
				                                                     "PRIMARY KEY (id))",
				                          1);
				sqliteDB.close();
			}
			catch (Exception ex)
			{
				error += ex.Message;
				System.Diagnostics.Debug.WriteLine( this.ToString()+":"+ex.Message);
			}
			
			return result;
		}
		
		
		public bool delConfiguration(Configuration configuration)
		{
			bool result = false;
			
			try{

				sqliteDB.connect(databaseFile);
				result = sqliteDB.delete(
				                          "delete from configuration "+ 
				                         " where id = '"+ SqliteDB.formatData(configuration.id)+
				                         "'",   1);
				if (result)
				{
					System.Diagnostics.Debug.WriteLine("Deleted:"+configuration.id);
								configurations.Remove(configuration.id);
				}
				sqliteDB.close();
				// Writes the file that signals the database has changed; this happens even when
				// the delete affected no row.
				System.IO.File.CreateText(fileDatabaseHasChanged).Close();
			}
			catch (Exception ex)
			{
				
				error += ex.Message;
				System.Diagnostics.Debug.WriteLine( this.ToString()+":"+ex.Message);
			}
			
			return result;
		}
		
		
		
		/// <summary>
		/// An empty id means insert with a newly made id, and the argument's id is changed in
		/// place; any other id means update. The cache holds the same object, not a copy.
		/// </summary>
		public bool setConfiguration(Configuration configuration)
			
		{
			
			bool result = false;
			
			try{

				sqliteDB.connect(databaseFile);

					if (configuration.id.CompareTo("") == 0)
					{
						//INSERT
					    configuration.id = newConfigurationId();

						System.Diagnostics.Debug.WriteLine("INSERTED");
					    // Value order follows the table columns: id, name, folder_to_save,
					    // folder_to_copy, extensions, volume_name, max_size, status, recursif.
					    result = sqliteDB.insert("insert into configuration Values ('"+SqliteDB.formatData(configuration.id)+
					                                                      "','"+SqliteDB.formatData(configuration.name)+
					                                                      "','"+SqliteDB.formatData(configuration.folder_to_save)+
					                                                      "','"+SqliteDB.formatData(configuration.folder_to_copy)+
					                                                      "','"+SqliteDB.formatData(configuration.extensions_to_save)+
					                                                      "','"+SqliteDB.formatData(configuration.extensions_to_ignore)+
					                                                      "','"+SqliteDB.formatData(configuration.volume_name)+
				                                                      	  "','"+SqliteDB.formatData(configuration.max_size.ToString())+
					                                                      "',"+configuration.status+
				                                                        "," + configuration.recursif +")", 1);
						System.Diagnostics.Debug.WriteLine("INSERTED:"+result);
					}
					else
					{
						
						System.Diagnostics.Debug.WriteLine("UPDATED");
						result = sqliteDB.update(
						                          "update configuration set name = '"+ SqliteDB.formatData(configuration.name)+
						                          "',folder_to_save = '"+ SqliteDB.formatData(configuration.folder_to_save)+
						                          "',folder_to_copy = '" + SqliteDB.formatData(configuration.folder_to_copy)+
						                          "',extensions_to_save = '"+ SqliteDB.formatData(configuration.extensions_to_save)+
					                           "',extensions_to_ignore = '"+ SqliteDB.formatData(configuration.extensions_to_ignore)+
						                          "',volume_name = '" + SqliteDB.formatData(configuration.volume_name)+
				                                  "',max_size = '"+ SqliteDB.formatData(configuration.max_size.ToString()) +
					                          	  "',status = "+ configuration.status+
				                                  ",recursif = " + configuration.recursif +
						                          " where id = '" + SqliteDB.formatData(configuration.id)+
						                          "'", 1);
						 System.Diagnostics.Debug.WriteLine("UPDATED:"+result);
					}

					if (result)
					{
						// Remove before Add, because Hashtable.Add throws on a key that already
						// exists.
						if (configurations.ContainsKey(configuration.id)){ configurations.Remove(configuration.id);}
						configurations.Add(configuration.id , configuration);
	
					}
					sqliteDB.close();
					File.CreateText(fileDatabaseHasChanged).Close();
					
					
			}
			
			catch (Exception ex)
			{
				error += ex.Message;
				System.Diagnostics.Debug.WriteLine( this.ToString()+":"+ex.Message);
			}
			
			return result;
			
		}
		
		/// <summary>
		/// Reads only the cache; returns null until getConfigurations has loaded the id or it was
		/// saved in this session.
		/// </summary>
		public Configuration getConfiguration(string id)
		{
			 
				if (configurations.ContainsKey(id)) return (Configuration)configurations[id];
				
				
			return null;
			
		}
		public Hashtable getConfigurations(){
			
			
			
			SqliteSelect sqlSel = null;
			try{
				
					// Replaces the cache before reading, so after a failure the caller gets an
					// empty or partly filled table.
					configurations = new Hashtable();
					
					
					sqliteDB.connect(databaseFile);

					sqlSel = sqliteDB.select("select * from configuration");

					
					SQLiteDataReader reader = sqlSel.reader;
					
					while( reader.Read() )
					{
						
						
						Configuration configuration = new Configuration();
						
						// The direct string casts assume text columns without NULL values; a NULL
						// raises an exception, which ends the load.
						configuration.id = (string) reader["id"];
						configuration.name = SqliteDB.unFormatData((string) reader["name"]);
						configuration.folder_to_copy = SqliteDB.unFormatData((string) reader["folder_to_copy"]);
						configuration.folder_to_save = SqliteDB.unFormatData((string) reader["folder_to_save"]);
						configuration.extensions_to_save = SqliteDB.unFormatData((string) reader["extensions_to_save"]);
						configuration.extensions_to_ignore = SqliteDB.unFormatData((string) reader["extensions_to_ignore"]);
						configuration.volume_name = SqliteDB.unFormatData((string) reader["volume_name"]);
						configuration.max_size = Convert.ToInt32(reader["max_size"]);
						configuration.status = Convert.ToInt32(reader["status"]);
						configuration.recursif = Convert.ToInt32(reader["recursif"]);

						if (configurations.ContainsKey(configuration.id)){ configurations.Remove(configuration.id);}
						configurations.Add(configuration.id , configuration);
					}
					
					
					sqliteDB.close();
								
			}

			
			catch (Exception ex)
			{
				error +=  ex.Message;
				System.Diagnostics.Debug.WriteLine( this.ToString()+":"+ex.Message);
			}finally{
				
				 if (sqlSel != null) sqlSel.Close();
				
				// Closing again in finally covers the case where an exception skipped the close
				// inside the try.
				sqliteDB.close();
			}
			return configurations;
			
		}
		
	}
	
}
