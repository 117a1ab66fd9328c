using System;
using Finisar.SQLite;
using System.Management;

namespace MAOtoConfiguration{
	public class DetectDrive
	{
		public    enum    TypeEvents { PLUG,UNPLUG };
	    public delegate void    DetectDriveEventHandler(object sender, object e);
		public event DetectDriveEventHandler PlugEvent;
		public event DetectDriveEventHandler UnPlugEvent;
		/// <summary>
		/// Subscribers get the WMI watcher as sender and null as event data; the device properties
		/// are only written to the console.
		/// </summary>
		private void    DevicePlugEvent(object sender, EventArrivedEventArgs e)  
		{   
			ManagementBaseObject    o = (ManagementBaseObject)e.NewEvent["TargetInstance"];

			if(this.PlugEvent != null) this.PlugEvent(sender,null)  ;

			foreach (PropertyData p in o.Properties)
				Console.WriteLine(p.Name + " = " + p.Value);
		}

		private void    DeviceUnplugEvent(object sender, EventArrivedEventArgs e) 
		{  
			ManagementBaseObject o = (ManagementBaseObject)e.NewEvent["TargetInstance"];

			if(this.UnPlugEvent != null)	this.UnPlugEvent(sender,null)  ;

			foreach (PropertyData p in o.Properties)
				Console.WriteLine(p.Name + " = " + p.Value);

		}
		  
		ManagementEventWatcher    eventWatcherPlug;
		ManagementEventWatcher    eventWatcherUnPlug;
		public DetectDrive()
		{
			// Default watches USB hubs; both a creation and a deletion watcher are started, each
			// polling WMI every 2 seconds.
			initialize(this, "Win32_USBHub", TypeEvents.PLUG);
			initialize(this, "Win32_USBHub", TypeEvents.UNPLUG);
		}

		public DetectDrive(string    WMIclasse)
		{
			initialize(this, WMIclasse, TypeEvents.PLUG);
			initialize(this, WMIclasse, TypeEvents.UNPLUG);

		}
		/// <summary>
		/// Starts only the watcher for the given event type; the other watcher field stays null.
		/// </summary>
		public DetectDrive(string    WMIclasse,TypeEvents    typeEvents)
		{
			initialize(this, WMIclasse, typeEvents);

		}
		private void initialize(object     sender, string     WMIclasse, TypeEvents typeEvent)
		{
			WqlEventQuery query;
			// The WMI class name is pasted into the WQL text as it is, so it must be a valid WMI
			// class name without quotes.
			if (typeEvent == TypeEvents.PLUG) query    =    new    WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA '" + WMIclasse + "'"); 
			else query = new    WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA '" + WMIclasse + "'"); 
			if (typeEvent == TypeEvents.PLUG)
			{
				// Detaches the handler from a previous watcher before replacing it, so one
				// instance never gets the same event twice.
				if (eventWatcherPlug != null) eventWatcherPlug.EventArrived -= new EventArrivedEventHandler(this.DevicePlugEvent);
				eventWatcherPlug   = new ManagementEventWatcher(query);
				eventWatcherPlug.EventArrived += new EventArrivedEventHandler(this.DevicePlugEvent);  
				// Start listening for events  
				eventWatcherPlug.Start();  
			}
			else
			{
				if (eventWatcherUnPlug != null) eventWatcherUnPlug.EventArrived -= new EventArrivedEventHandler(this.DeviceUnplugEvent);
				eventWatcherUnPlug = new ManagementEventWatcher(query);
				eventWatcherUnPlug.EventArrived += new EventArrivedEventHandler(this.DeviceUnplugEvent);
				eventWatcherUnPlug.Start();
			}
		}
		/// <summary>
		/// Stops the watchers, detaches handlers and drops the references.
		/// </summary>
		public void Close()
		{
			if (eventWatcherUnPlug != null) { eventWatcherUnPlug.Stop(); eventWatcherUnPlug.EventArrived -= new EventArrivedEventHandler(this.DeviceUnplugEvent); }
			if (eventWatcherPlug != null) { eventWatcherPlug.Stop(); eventWatcherPlug.EventArrived -= new EventArrivedEventHandler(this.DevicePlugEvent); }
			eventWatcherPlug = null;
			eventWatcherUnPlug = null;
		}
		
	}

} 
