using System;
using MAOtoConfiguration;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
namespace BravaTec{
	
	/// <summary>
	/// Result of a drive search: the drive root (such as "F:\"), the folder on it and its volume
	/// label; all stay null when no drive matches.
	/// </summary>
	public class DriveToCopy
	{
		public string folder;
		public string drive;
		public string volume_name;

	}
	
	public class DirToCopy
	{
		/// <summary>
		/// Greedy, so it strips everything up to the last colon: "E:\backup" becomes "\backup".
		/// </summary>
		static Regex    regex_drive    =  new Regex("^.+:"   );    
		/// <summary>
		/// Collapses each run of backslashes into one: "F:\\backup" becomes "F:\backup".
		/// </summary>
		static Regex    regex_slash    =  new Regex(@"\\+"   );    
		
		public static string    cleanDrive(string folder)
		{
			return regex_drive.Replace(folder, "");
		}
		public static string    cleanSlash(string folder)
		{
			
			if (folder == null) return null;
			
			return regex_slash.Replace(folder, @"\");
		}		
		
		private Configuration _configuration;
		private string folder;
		/// <summary>
		/// Reset at the start of findDrive, createID, deleteID and exist, so getLastError reports
		/// only the latest of these calls.
		/// </summary>
		private string error = "";
		
		public DirToCopy(Configuration configuration){
			
			_configuration = configuration;
			

		}
		
		public string getLastError()
		{
		    return error;
		}
		public DriveToCopy findDrive()
		{
			return findDrive(true);
		}
		public DriveToCopy findUsbDrive()
		{
			return findDrive(false);
		}
		/// <summary>
		/// With true, looks on every drive for the marker file at the configured relative path;
		/// with false, takes the first removable or network drive that is not the drive of
		/// folder_to_save.
		/// </summary>
		private DriveToCopy findDrive(bool forThatConfiguration)
		{
			error = "";
			DriveInfo[] Drives = DriveInfo.GetDrives();
			DriveToCopy drive = new DriveToCopy();
			// Example: folder_to_copy "E:\backup" and id "tag" give "\backup\tag", which is then
			// appended to each drive root.
			string id   =    _configuration.folder_to_copy+@"\"+_configuration.id;
			
			id    =    cleanDrive(id);
			id    =    cleanSlash(id);
			
			
			// With no id there is no marker to look for, so the empty result comes back without
			// scanning.
			if (forThatConfiguration && (_configuration.id.CompareTo("") == 0))	 { return drive;    }
			
			foreach (DriveInfo drv in Drives) {
				
				 // A failure on one drive, such as reading the label of a drive that is not ready,
				 // is logged and the scan moves on to the next drive.
				 try{		
			
				if (forThatConfiguration)
				{
				
					if (File.Exists(drv.Name+id))
					{
						drive.drive = drv.Name;
						drive.folder = drv.Name    +  cleanDrive(_configuration.folder_to_copy);
						drive.volume_name = drv.VolumeLabel;
												
						drive.folder    =    cleanSlash(drive.folder);
						
						return drive;
				    } 
				}
				else
				{
					// we dont search on the same folder_to_save
					if (_configuration.folder_to_save.Length >= 3)
					{
						string folder_to_save;
						// "c:\save" gives "C:\", the same form as DriveInfo.Name, so the two can
						// be compared.
						folder_to_save = (_configuration.folder_to_save).Substring(0,3).ToUpper();
						
						if (folder_to_save.CompareTo(drv.Name) != 0)
						{
						
							if ((drv.DriveType == DriveType.Removable) || (drv.DriveType == DriveType.Network))
							{
								drive.drive = drv.Name;
								drive.folder = "";
								drive.volume_name = drv.VolumeLabel;
								return drive;
							}
						}
				
						
					}
				}
				 }catch (Exception ex){
				 	
				 	Debug.WriteLine(this+ " findDrive()"+ex.Message);
				 	
				 }
			}
			return drive;
			
		}
		
		public string findPath()
		{
			// exist() fills the folder field when the marker is in the configured folder itself;
			// otherwise the other drives are searched. The result can be null.
			if (exist()) return folder;
			
			DriveToCopy drive = findDrive();
			
			return cleanSlash(drive.folder);
		}
		
		public bool createID()
		{
			bool	result	=	false;
			error = "";
			
			try{
				
			  	 if (_configuration.id.CompareTo("") == 0) 
			  	 {
			  	 	Debug.WriteLine(this+"CreatID configuration à id à '' ?");
			  	 	return result;
			  	 }
				 
				string id   =    _configuration.folder_to_copy+@"\"+_configuration.id;
				 
				// Deleting first avoids opening an existing hidden marker for overwrite, which
				// File.Create refuses.
				if(File.Exists(id))
					File.Delete(id);
						
		         FileStream fs = File.Create(id);
		         // The handle must be closed before the attributes are changed.
		         fs.Close();
		         File.SetAttributes(id, File.GetAttributes(id) | FileAttributes.Hidden);  
				
		         result = true;
				
			}
			catch (IOException ioex){
				error += ioex.Message;
				Debug.WriteLine("createID()"+ioex.Message);
			}
			catch(Exception ex){
				error += ex.Message;
				Debug.WriteLine("createID()"+ex.Message);
			}

			return result;
		}
		
		public bool deleteID()
		{
			
			error = "";
			bool	result	=	false;
			
			try{
				
			  	 string id   =    _configuration.folder_to_copy+@"\"+_configuration.id;
				 
			  	 if (_configuration.id.CompareTo("") == 0) 
			  	 {
			  	 	Debug.WriteLine(this+"deleteID configuration à id à '' ?");
			  	 	return result;
			  	 }
				 
				if(File.Exists(id))
					File.Delete(id);
				
				// findPath returns the folder of a marker on another drive; the marker is in it.
				id    =    findPath();
				// The local marker is already gone, so exist() fails and findPath searches the
				// other drives.
				if (id != null) File.Delete(id+@"\"+_configuration.id);

		         result = true;
				
			}
			catch (IOException ioex){
				error += ioex.Message;
				Debug.WriteLine("deleteID()"+ioex.Message);
			}
			catch (Exception ex){
				error += ex.Message;
				Debug.WriteLine("deleteID()"+ex.Message);
			}

			
			
			return result;
		}
		
		
		public bool    exist()
		{
			
			bool result = false;
			error = "";
			folder = null;
			
			try{
				
			  	 if (_configuration.id.CompareTo("") == 0) return result;
				
				if (Directory.Exists(_configuration.folder_to_copy) && (File.Exists (_configuration.folder_to_copy+@"\"+_configuration.id)))
				{
					result = true;
					folder = cleanSlash(_configuration.folder_to_copy);
				} 
			}catch (Exception ex){
				error += ex.Message;
				
			}
						
			return result;
			
		}
		
		public static void changeCurrentDir()
		{
			string[] vars   =  System.Environment.GetCommandLineArgs();
			string apppath  = vars[0];
			string startPath = ".";
			// Sets the working directory to the executable's folder; a bare program name leaves it
			// as ".".
			if (vars[0].Contains(@"\")) startPath = apppath.Substring(0, apppath.LastIndexOf('\\'));
			
			System.Environment.CurrentDirectory = startPath;
		}
	}	
}
