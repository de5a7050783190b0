using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.DirectX.DirectInput;

namespace ObleZa.SilentHunter5
{
	///<summary>
	///Reads lines "x y wheel left right middle" from standard input, such as "5 -2 120 1 0 0",
	///hands each to the stand-in mouse and prints the callbacks of TalbeTia that it causes.
	///</summary>
	public static class Example
	{
		public static void Main()
		{
			Trace.Listeners.Add(new ConsoleTraceListener());
			TalbeTia mouse = new TalbeTia();
			mouse.SetMouseWheelEvent(up => Console.WriteLine("wheel " + (up ? "up" : "down")), false, "wheel");
			mouse.SetLeftMouseButtonEvent(() => Console.WriteLine("left click"), 0, true, "left");
			mouse.SetRightMouseButtonEvent(() => Console.WriteLine("right click"), 0, true, "right");
			mouse.SetMiddleMouseButtonEvent(() => Console.WriteLine("middle click"), 0, true, "middle");
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] input = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (input.Length != 6)
				{
					continue;
				}
				for (int button = 0; button < 3; button++)
				{
					Device.SetMouseButton(button, input[3 + button] != "0");
				}
				Device.MoveMouse(int.Parse(input[0]), int.Parse(input[1]), int.Parse(input[2]));
				// The polling thread wakes on the input; a few of its 100 ms passes see it.
				Thread.Sleep(300);
			}
			float[] delta = mouse.GetMouseDelta();
			Console.WriteLine("GetMouseDelta(): " + string.Join(" ", delta));
			delta = mouse.GetMouseDelta("wheel");
			Console.WriteLine("GetMouseDelta(\"wheel\"): " + string.Join(" ", delta));
			mouse.Destroy();
		}
	}
}
