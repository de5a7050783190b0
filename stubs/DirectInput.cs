// Stand-in for the DirectInput mouse of Managed DirectX (Microsoft.DirectX.DirectInput), which is
// Windows-only and served by no registry. It is not the real device: it holds only what
// src/TalbeTia.cs calls and behaves as a relative mouse, moved by Device.MoveMouse and
// Device.SetMouseButton, which stand in for the user's hand.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.DirectX.DirectInput
{
	[Flags]
	public enum CooperativeLevelFlags
	{
		NonExclusive = 1,
		Background = 2,
		NoWindowsKey = 4
	}

	public static class SystemGuid
	{
		public static readonly Guid Mouse = Guid.NewGuid();
	}

	public struct MouseState
	{
		private byte[] buttons;

		internal MouseState(int x, int y, int z, byte[] buttons)
		{
			this.X = x;
			this.Y = y;
			this.Z = z;
			this.buttons = buttons;
		}

		public int X { get; }
		public int Y { get; }
		public int Z { get; }

		///<summary>One byte a button, left at 0, right at 1, middle at 2; non-zero while held.</summary>
		public byte[] GetMouseButtons()
		{
			return this.buttons;
		}
	}

	public class Device : IDisposable
	{
		// The open devices, each fed the same hand; also the lock for all device state.
		private static readonly List<Device> devices = new List<Device>();
		private static readonly byte[] heldButtons = new byte[8];
		private int x, y, z;
		private bool acquired;
		private EventWaitHandle notification;

		public Device(Guid deviceGuid)
		{
			lock (devices)
			{
				devices.Add(this);
			}
		}

		// The stand-in has no window to share the mouse with, so any level is granted.
		public void SetCooperativeLevel(IntPtr windowHandle, CooperativeLevelFlags flags)
		{
		}

		public void SetEventNotification(WaitHandle deviceEvent)
		{
			this.notification = (EventWaitHandle)deviceEvent;
		}

		public void Acquire()
		{
			lock (devices)
			{
				this.acquired = true;
			}
		}

		///<summary>The motion since this device's previous read, and the buttons held now.</summary>
		public MouseState CurrentMouseState
		{
			get
			{
				lock (devices)
				{
					if (!this.acquired)
					{
						throw new InvalidOperationException("The mouse is not acquired");
					}
					MouseState state = new MouseState(this.x, this.y, this.z, (byte[])heldButtons.Clone());
					this.x = this.y = this.z = 0;
					return state;
				}
			}
		}

		public void Dispose()
		{
			lock (devices)
			{
				this.acquired = false;
				devices.Remove(this);
			}
		}

		///<summary>The user's hand: moves the mouse by x and y and turns the wheel by z.</summary>
		public static void MoveMouse(int x, int y, int z)
		{
			lock (devices)
			{
				foreach (Device device in devices)
				{
					device.x += x;
					device.y += y;
					device.z += z;
				}
				Notify();
			}
		}

		///<summary>The user's hand: presses or releases a button, left 0, right 1, middle 2.</summary>
		public static void SetMouseButton(int button, bool held)
		{
			lock (devices)
			{
				heldButtons[button] = held ? (byte)0x80 : (byte)0;
				Notify();
			}
		}

		private static void Notify()
		{
			foreach (Device device in devices)
			{
				if (device.notification != null)
				{
					device.notification.Set();
				}
			}
		}
	}
}
