#define TRACE
using System;
using System.Collections.Generic;
using Microsoft.DirectX.DirectInput;
using System.Diagnostics;
using System.Threading;

namespace ObleZa.SilentHunter5
{
	///<summary>
	///Access to mouse and listeners for button and mouse wheel events.
	///PROPERTY:
	///With this class you can grab mouse state without need to share DirectX device, so you can get the mouse state data 
	///whenever you want even if you are in a different thread.
	///You can also listen to button pressed events to obtain a click or long events and mousewheel increase and decrease 
	///events to trigger code whenever a button is pressed and whenever the mousewheel is used
	///METHOD:
	///Use GetMouseDelta() to get delta x, y, z since previous call to GetMouseDelta()
	///To set whether to accumulate the Z coordinate, use AccumulateMouseZ()
	///To detect mouse wheel event, use SetMouseWheelEvent() 
	///To detect mouse button push, use SetLeftMouseButtonEvent(), SetRightMouseButtonEvent() or SetMiddleMouseButtonEvent()
	///Other such as GetMouseButtons()&ClearMouseWheelEvent()&ClearLeftMouseButtonEvent()&ClearRightMouseButtonEvent()&ClearMiddleMouseButtonEvent()
	///Use TalbeTia.Destroy to release resources before exiting application.
	///</summary>
	public class TalbeTia
	{   
        //This nested class is used to hold the name of the event and whether the observer is wanting 
        //to accumulate the Z axis coordinates.
        private class cMouseWheelEvent{
            public MouseWheelEvent mwe;
            public bool accumulatez;
			public string name;
			/// <summary>
			/// These totals are per event and are read and reset by GetMouseDelta(name).
			/// </summary>
			public float[] mouseXYZ = new float[3];
			public float[] oldmouseXYZ = new float[3];
			public  cMouseWheelEvent(MouseWheelEvent mwe_passed, bool accumulatez_passed, string name_passed){
				this.mwe =mwe_passed;
				this.accumulatez = accumulatez_passed;
				this.name = name_passed;
			}
		}
		//This nested class is used to hold the name of the event as well as if the event is a button click or 
		//long button event.  It stores the time at which the event becomes due.
		private class cMouseButtonEvent{
			public MouseButtonEvent mbe;
			/// <summary>
			/// The delay is in seconds and is added to the current time by the poll that first sees
			/// the button down.
			/// </summary>
			public float delay;
			public bool isclick;
			public bool delayset;
			public DateTime delaytime = new DateTime();
			public string name = "";
			public cMouseButtonEvent(MouseButtonEvent mbe_passed, float delay_passed, bool isclick_passed, DateTime delaytime_passed, bool delayset_passed, string name_passed){
				this.mbe = mbe_passed;
				this.delay = delay_passed;
				this.isclick = isclick_passed;
				this.delaytime = delaytime_passed;
				this.delayset = delayset_passed;
				this.name = name_passed;
			}
		}
		private Device device = null;
		private AutoResetEvent deviceUpdated;
		private ManualResetEvent appShutdown;
        private byte[] mouseButtons = null;
		private float[] mouseXYZ = new float[3];
		private float[] oldmouseXYZ = new float[3];
        private MouseState mousestate;
		private bool accumulatez = false;
		private Process sh5process = null;
		private List<cMouseWheelEvent> mousewheelevents = new List<cMouseWheelEvent>();
		private List<cMouseButtonEvent> rightmousebuttonevents = new List<cMouseButtonEvent>();
		private List<cMouseButtonEvent> leftmousebuttonevents = new List<cMouseButtonEvent>();
		private List<cMouseButtonEvent> middlemousebuttonevents = new List<cMouseButtonEvent>();
		private bool ermbdown = false;
		private bool elmbdown = false;
        private bool emmbdown = false;
		private bool pausemouse=false;
		#region CONSTRUCTOR / DESTRUCTOR
		
		public TalbeTia()
		{
			Trace.WriteLine("TalbeTia constructor");
			foreach(Process p in Process.GetProcesses()){
				// Only a process named exactly "sh5" is used. If none is running, no device,
				// events or thread are created, and the constructor still returns normally.
				if(p.ProcessName == "sh5"){
					Trace.WriteLine("Found the SH5 process");
					this.sh5process = p;
                    Trace.WriteLine("Creating the mouse device");
                    this.device = new Device(SystemGuid.Mouse);
                    Trace.WriteLine("Setting cooperation level");
                    try
                    {
                        // Each failure retries with fewer flags, ending with NonExclusive alone.
                        // Only the last failure is rethrown to the caller.
                        this.device.SetCooperativeLevel(p.MainWindowHandle, CooperativeLevelFlags.NoWindowsKey | CooperativeLevelFlags.Background | CooperativeLevelFlags.NonExclusive);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Exception while setting cooperation level for mouse\r\n" +
                            "Exception is " + ex.ToString());
                        Trace.WriteLine("Retrying with different flags...");
                        try
                        {
                            this.device.SetCooperativeLevel(p.MainWindowHandle, CooperativeLevelFlags.Background | CooperativeLevelFlags.NonExclusive);
                        }
                        catch (Exception ex2)
                        {
                            Trace.WriteLine("Exception while setting cooperation level for mouse\r\n" +
                                "Exception is " + ex2.ToString());
                            Trace.WriteLine("Retrying with different flags...");
                            try
                            {
                                this.device.SetCooperativeLevel(p.MainWindowHandle, CooperativeLevelFlags.NonExclusive);
                            }
                            catch (Exception ex3)
                            {
                                Trace.WriteLine("Exception while setting cooperation level for mouse\r\n" +
                                "Exception is " + ex3.ToString());
                                Trace.WriteLine("Unable to set cooperation level for mouse");
                                throw ex3;
                            }
                        }
                    }
			        Trace.WriteLine("Creating new threads");
			        deviceUpdated = new AutoResetEvent(false);
			        appShutdown = new ManualResetEvent(false);

			        Trace.WriteLine("Setting event notification");
			        // Notification is attached before the thread starts, so the first wait can
			        // already be signalled by the device.
			        device.SetEventNotification(deviceUpdated);

			        Trace.WriteLine("Creating bootstrap thread");            
			        Thread bootstrapperthread = new Thread(new ThreadStart(ThreadFunction));
			        Trace.WriteLine("Starting bootstrap thread");
			        // The thread starts before Acquire. Polls made before the device is acquired
			        // throw inside UpdateInputState and are swallowed there.
			        bootstrapperthread.Start();

			        Trace.WriteLine("Acquiring mouse");
			        try
			        {
				        this.device.Acquire();
			        }
			        catch(Exception e)
			        {
				        Trace.WriteLine("Unable to acquire mouse");
				        Destroy();
				        throw e;
			        }
			        Trace.WriteLine("Mouse acquired");
					break;
				}				
			}
			Trace.WriteLine("TalbeTia constructor end");
		}	
		#endregion
		#region MAIN LOOP
		private void ThreadFunction()
		{
			WaitHandle[] handles;
			handles = new WaitHandle[] { deviceUpdated, appShutdown };
			for(;;)
			{
				// Index 1 is appShutdown, so only shutdown ends the loop. A device signal or the
				// 100 ms timeout both fall through, so state is polled at least about ten times a
				// second even with no input.
				if (WaitHandle.WaitAny(handles, 100, false) == 1)
				{
					return;
				}
				if(this.pausemouse==false){
					UpdateInputState();
					UpdateMouseButtonEvents();
					UpdateMouseMouseWheelEvents();
				}
			}
		}
		#endregion
		#region UPDATE INPUT STATE
		private void UpdateInputState()
		{
			try{
                // Any failure here leaves the previous state and totals untouched; the next wake
                // simply tries again.
                this.mousestate = this.device.CurrentMouseState;
                this.mouseButtons = this.mousestate.GetMouseButtons();
				// DirectInput reports relative motion, so X and Y are summed until GetMouseDelta()
				// takes them. For example, polls of X=3 then X=5 are returned as 8.
				this.mouseXYZ[0] += this.mousestate.X;//accumulate in case a new event is added and current poll is behind
				this.mouseXYZ[1] += this.mousestate.Y;
				if(this.accumulatez==true){
					this.mouseXYZ[2] += this.mousestate.Z;//accumulate in case a new event is added and current poll is behind			
				}
				else{
					// Without accumulation, Z holds only the last poll's wheel step, and earlier
					// steps since the last GetMouseDelta() are lost.
					this.mouseXYZ[2] = this.mousestate.Z;					
				}
				if(this.pausemouse==false){
					// Each wheel event keeps its own totals, so one caller reading its delta does
					// not reset another's.
					foreach(cMouseWheelEvent mwe in this.mousewheelevents){
						mwe.mouseXYZ[0] +=this.mousestate.X;
						mwe.mouseXYZ[1] +=this.mousestate.Y;
						if(mwe.accumulatez==true){
							mwe.mouseXYZ[2] +=this.mousestate.Z;
						}
						else{
							mwe.mouseXYZ[2] = this.mousestate.Z;
						}
					}
				}
			}
			catch{}
		}
		#endregion
		#region UPDATE BUTTON EVENTS
		//check button events
		public void UpdateMouseButtonEvents(){
			// The button-down flags are recomputed on every pass from the current poll.
			this.ermbdown = false;
			this.elmbdown = false;
			if(this.pausemouse==false){
				try{
					foreach(cMouseButtonEvent mbe in this.rightmousebuttonevents){
						try{
							if(mbe.mbe!=null){
								// DirectInput's button array puts left at index 0, right at index
								// 1 and middle at index 2.
								if(this.mouseButtons[1]>0){
									// The deadline is set to now + delay by the poll that first sees
									// the button down, so with delay 0.5 a non-click fires once the
									// button has been held 0.5 s, and again 0.5 s after each firing
									// while it stays held. With delay 0 and isclick false, it fires
									// on every poll while the button is held.
									if(mbe.delayset==false){
										mbe.delaytime = DateTime.Now.AddSeconds(mbe.delay);
									}
									mbe.delayset=true;
									this.ermbdown=true; //right mouse button down
								}
								else{
									this.ermbdown=false;
								}
								if(mbe.delayset==true && (DateTime.Now>=mbe.delaytime)){//time expired
									// A click waits for the button to be up. A non-click fires as
									// soon as the deadline has passed.
									if((mbe.isclick==false || (mbe.isclick==true && this.ermbdown==false ))){
										try{
											Trace.WriteLine("TalbeTia: Firing right mouse button event " + mbe.name);
											//fire event
											mbe.mbe(); 
										}
										catch{
											Trace.WriteLine("TalbeTia: Exception while firing right mouse button event " + mbe.name);								
										}
										// Clearing the pending flag limits the event to one firing
										// until the next poll that sees the button down.
										mbe.delayset = false;
									}
								}						
							}
						}
						catch{}
					}
					foreach(cMouseButtonEvent mbe in this.leftmousebuttonevents){
						try{
							if(mbe.mbe!=null){
								if(this.mouseButtons[0]>0){
									if(mbe.delayset==false){
										mbe.delaytime = DateTime.Now.AddSeconds(mbe.delay);
									}
									mbe.delayset=true;
									this.elmbdown = true; //left mouse button down
								}
								else{
									this.elmbdown = false;
								}
								if(mbe.delayset==true && (DateTime.Now>=mbe.delaytime)){//time expired
									// elmbdown was set in this same iteration from the same poll,
									// so every left event sees the same value.
									if((mbe.isclick==false || (mbe.isclick==true && this.elmbdown==false ))){
										try{
											Trace.WriteLine("TalbeTia: Firing left mouse button event " + mbe.name);
											//fire event
											mbe.mbe(); 
										}
										catch{
											Trace.WriteLine("TalbeTia: Exception while firing left mouse button event " + mbe.name);								
										}
										mbe.delayset = false;
									}
								}
							}
						}
						catch{}
					}
                    foreach (cMouseButtonEvent mbe in this.middlemousebuttonevents)
                    {
                        try
                        {
                            if (mbe.mbe != null)
                            {
								if(this.mouseButtons[2]>0){
									if(mbe.delayset==false){
										mbe.delaytime = DateTime.Now.AddSeconds(mbe.delay);
									}
									mbe.delayset=true;
									this.emmbdown = true; //middle mouse button down
								}
								else{
									this.emmbdown = false;
								}
								if(mbe.delayset==true && (DateTime.Now>=mbe.delaytime)){//time expired
									if((mbe.isclick==false || (mbe.isclick==true && this.emmbdown==false ))){
										try{
											Trace.WriteLine("TalbeTia: Firing middle mouse button event " + mbe.name);
											//fire event
											mbe.mbe(); 
										}
										catch{
											Trace.WriteLine("TalbeTia: Exception while firing middle mouse button event " + mbe.name);								
										}
										mbe.delayset = false;
									}
								}
                            }
                        }
                        catch { }
                    }
				}
				catch{}
			}
		}
		#endregion
		#region UPDATE MOUSE WHEEL EVENTS
		//check mousewheel events
		public void UpdateMouseMouseWheelEvents(){
		    if(this.pausemouse==false){
				try{
					foreach(cMouseWheelEvent mwe in this.mousewheelevents){
						try{
							if(mwe.mwe!=null){
								// Without accumulation, the old Z is reset to 0 each pass, so the
								// event fires on every poll with a non-zero wheel step. With
								// accumulation, it fires when the running total changes.
								if(mwe.oldmouseXYZ[2]!=mwe.mouseXYZ[2]){
									try{									
										bool incdir = false;
										// The direction comes from the change since the last pass,
										// which for an accumulating event is the latest step
										// rather than the sign of the running total.
										if(mwe.mouseXYZ[2]>mwe.oldmouseXYZ[2]){
											incdir = true;
										}
										//fire event passing in the direction
										mwe.mwe(incdir); 
									}
									catch{
										Trace.WriteLine("TalbeTia: Exception while firing mousewheel event " + mwe.name);								
									}
								}
							}
							//store old values and reset to zero depending on whether Z was accumulated for this event
							mwe.oldmouseXYZ[0] = mwe.mouseXYZ[0];
							mwe.oldmouseXYZ[1] = mwe.mouseXYZ[1];
							// The old values are stored even when the delegate is null, so adding
							// a delegate later does not replay old movement.
							if(mwe.accumulatez==false){
								mwe.oldmouseXYZ[2] = 0;
							}
							else{
								mwe.oldmouseXYZ[2] = mwe.mouseXYZ[2];
							}
						}
						catch{}
					}
				}
				catch{}
			}
		}
        #endregion
        #region ACCUMULATE
        /// <summary>
        /// If the name is unknown, this returns zeros. If several events share the name, the last
        /// one's values are returned and all of them are reset.
        /// </summary>
        public float[] GetMouseDelta(string name)
        {
            float[] delta = new float[3];

			foreach(cMouseWheelEvent mwe in this.mousewheelevents){
				if(mwe.name == name){
					delta[0] = mwe.mouseXYZ[0];
					delta[1] = mwe.mouseXYZ[1];
					delta[2] = mwe.mouseXYZ[2];					
					// The fresh array also zeroes Z, so an accumulating event sees a change on its
					// next pass and may fire.
					mwe.mouseXYZ = new float[3];				
				}
			}
            return delta;
        }
        public float[] GetMouseDelta()
        {
            float[] delta = new float[3];
			delta[0] = this.mouseXYZ[0];
			delta[1] = this.mouseXYZ[1];
			delta[2] = this.mouseXYZ[2];
			// The fresh array becomes the new shared running total starting from zero.
			this.mouseXYZ = new float[3];		
            return delta;
        }
        /// <summary>
        /// This returns the live array, which is replaced on each poll. It is null until the first
        /// successful poll.
        /// </summary>
        public byte[] GetMouseButtons()
        {
            return this.mouseButtons;
        }
		/// <summary>
		/// This only affects the per-event Z handling of the named event; an unknown name has no
		/// effect.
		/// </summary>
		public void AccumulateMouseZ(bool val, string name){
			foreach(cMouseWheelEvent mwe in this.mousewheelevents){
				if(mwe.name == name){
					mwe.accumulatez = val;
				}
			}
		}
		/// <summary>
		/// This only affects the shared totals returned by GetMouseDelta().
		/// </summary>
		public void AccumulateMouseZ(bool val){
			this.accumulatez = val;
		}
        #endregion
        #region DECLARATIONS
		#region MOUSEWHEEL
		/// <summary>
		/// Names are unique per list. A second registration under an existing name is ignored, and
		/// the first one is kept.
		/// </summary>
		public void SetMouseWheelEvent(MouseWheelEvent mwe_passed, bool accumulate_passed, string name_passed){
			foreach(cMouseWheelEvent mwe in this.mousewheelevents){
				if(mwe.name == name_passed){
					Trace.WriteLine("Mousewheel event " + name_passed + " already added");
					return;
				}
			}
			cMouseWheelEvent tmpmwe = new cMouseWheelEvent(mwe_passed, accumulate_passed, name_passed);
			// The pause flag makes the polling thread skip its update pass while the list is being
			// changed.
			this.pausemouse = true;
			try{
				this.mousewheelevents.Add(tmpmwe);
			}
			catch{}
			this.pausemouse =false;
			Trace.WriteLine("Mousewheel event " + name_passed + " added");
		}
		/// <summary>
		/// The index counts positions up to the first match, so only the first entry with this name
		/// is removed.
		/// </summary>
		public void ClearMouseWheelEvent(string name){
			int ndx = 0;
			bool found = false;
			foreach(cMouseWheelEvent mwe in this.mousewheelevents){
				if(mwe.name == name){
					found = true;
					break;
				}
				ndx++;
			}
			if(found == false){
				Trace.WriteLine("Mousewheel event " + name + " not found to remove!");
				return;
			}

			this.pausemouse = true;
			try{
				//remove from collection
				this.mousewheelevents.RemoveAt(ndx);	
			}
			catch{}
			this.pausemouse=false;
			Trace.WriteLine("Mousewheel event " + name + " removed");
		}
		#endregion
		#region MOUSE BUTTONS
		#region SET
		public void SetRightMouseButtonEvent(MouseButtonEvent rmbe, float delay, bool isclick, string name)
		{
			foreach(cMouseButtonEvent rmb in this.rightmousebuttonevents){
				if(rmb.name == name){
					Trace.WriteLine("Right mouse button event " + name + " already added");
					return;
				}
			}
			// The pending flag starts false, so nothing fires until the button is first seen down.
			cMouseButtonEvent tmprmb = new cMouseButtonEvent(rmbe, delay, isclick, new DateTime(), false, name);			
			this.pausemouse = true;
			try{
				this.rightmousebuttonevents.Add(tmprmb);
			}
			catch{}
			this.pausemouse =false;
			Trace.WriteLine("Right mouse button event " + name + " added");
		}
		public void SetLeftMouseButtonEvent(MouseButtonEvent lmbe, float delay, bool isclick, string name)
		{
			foreach(cMouseButtonEvent lmb in this.leftmousebuttonevents){
				if(lmb.name == name){
					Trace.WriteLine("Left mouse button event " + name + " already added");
					return;
				}
			}
			cMouseButtonEvent tmplmb = new cMouseButtonEvent(lmbe, delay, isclick, new DateTime(), false, name);			
			this.pausemouse = true;
			try{
				this.leftmousebuttonevents.Add(tmplmb);
			}
			catch{}
			this.pausemouse =false;
			Trace.WriteLine("Left mouse button event " + name + " added");
        }


        public void SetMiddleMouseButtonEvent(MouseButtonEvent mmbe, float delay, bool isclick, string name)
        {
            foreach (cMouseButtonEvent mmb in this.middlemousebuttonevents)
            {
                if (mmb.name == name)
                {
                    Trace.WriteLine("Middle mouse button event " + name + " already added");
                    return;
                }
            }
            cMouseButtonEvent tmpmmb = new cMouseButtonEvent(mmbe, delay, isclick, new DateTime(), false, name);
            this.pausemouse = true;
            try
            {
                this.middlemousebuttonevents.Add(tmpmmb);
            }
            catch { }
            this.pausemouse = false;
            Trace.WriteLine("Middle mouse button event " + name + " added");
        }
		#endregion
		#region CLEAR
		public void ClearRightMouseButtonEvent(string name){
			int ndx = 0;
			bool found = false;
			foreach(cMouseButtonEvent rmb in this.rightmousebuttonevents){
				if(rmb.name == name){
					found = true;
					break;
				}
				ndx++;
			}
			if(found == false){
				Trace.WriteLine("Mouse right button event " + name + " not found to remove!");
				return;
			}

			this.pausemouse = true;
			try{
				//remove from collection
				this.rightmousebuttonevents.RemoveAt(ndx);	
			}
			catch{}
			this.pausemouse=false;
			Trace.WriteLine("Right mouse button event " + name + " removed");
		}
		public void ClearLeftMouseButtonEvent(string name){
			int ndx = 0;
			bool found = false;
			foreach(cMouseButtonEvent lmb in this.leftmousebuttonevents){
				if(lmb.name == name){
					found = true;
					break;
				}
				ndx++;
			}
			if(found == false){
				Trace.WriteLine("Mouse left button event " + name + " not found to remove!");
				return;
			}

			this.pausemouse = true;
			try{
				//remove from collection
				this.leftmousebuttonevents.RemoveAt(ndx);	
			}
			catch{}
			this.pausemouse=false;
			Trace.WriteLine("Left mouse button event " + name + " removed");
		}

        public void ClearMiddleMouseButtonEvent(string name)
        {
            int ndx = 0;
            bool found = false;
            foreach (cMouseButtonEvent mmb in this.middlemousebuttonevents)
            {
                if (mmb.name == name)
                {
                    found = true;
                    break;
                }
                ndx++;
            }
            if (found == false)
            {
                Trace.WriteLine("Mouse middle button event " + name + " not found to remove!");
                return;
            }

            this.pausemouse = true;
            try
            {
                //remove from collection
                this.middlemousebuttonevents.RemoveAt(ndx);
            }
            catch { }
            this.pausemouse = false;
			Trace.WriteLine("Middle mouse button event " + name + " removed");
		}
		#endregion
		#endregion
		#endregion
		#region RELEASE RESOURCES / CLEAR EVENTS
		/// <summary>
		/// Setting appShutdown ends the polling thread on its next wake. If no game process was
		/// found, the device is null and the failing Dispose call is caught.
		/// </summary>
		public void Destroy()
		{
			// Tell our thread we're no longer in business
			if (appShutdown != null)
			{
				appShutdown.Set();
			}

			// Dispose the DirectInput device
			try
			{
				device.Dispose();
			}
			catch{}
			device = null;
			this.sh5process=null;
			this.rightmousebuttonevents.Clear();
			this.leftmousebuttonevents.Clear();
			this.middlemousebuttonevents.Clear();
			this.mousewheelevents.Clear();
		}
		#endregion
		#region PUBLIC DELEGATES SIGNATURE
		/// <summary>
		/// Button callbacks take no arguments. Wheel callbacks receive true when the wheel value
		/// rose since the last pass.
		/// </summary>
		public delegate void MouseButtonEvent();
		public delegate void MouseWheelEvent(bool increasedirection);
		#endregion
	}
}
