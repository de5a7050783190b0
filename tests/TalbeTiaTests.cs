using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.DirectX.DirectInput;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObleZa.SilentHunter5
{
	///<summary>
	///Drives the real TalbeTia as a caller does, with stubs/sh5 standing in for the game and the
	///stand-in mouse's MoveMouse and SetMouseButton for the user's hand.
	///</summary>
	public class TalbeTiaTests : IDisposable
	{
		private Process sh5;
		private TalbeTia mouse;

		// Starts the game's stand-in and attaches TalbeTia to it, with a wheel event "sync"
		// that Hand() reads to know when the polling thread has taken its input.
		private TalbeTia Attach()
		{
			// The relative path climbs from the test output directory to the folder that holds
			// stubs.
			string script = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/sh5");
			this.sh5 = Process.Start(new ProcessStartInfo(Path.GetFullPath(script)));
			this.mouse = new TalbeTia();
			// "sync" accumulates Z, so its delta carries the full wheel motion that Hand compares
			// exactly.
			this.mouse.SetMouseWheelEvent(null, true, "sync");
			return this.mouse;
		}

		public void Dispose()
		{
			// Null when a test never called Attach.
			if (this.mouse != null)
			{
				this.mouse.Destroy();
			}
			for (int button = 0; button < 3; button++)
			{
				Device.SetMouseButton(button, false);
			}
			if (this.sh5 != null)
			{
				this.sh5.Kill();
				// Waiting for exit means the stub is gone before the next test starts another.
				this.sh5.WaitForExit();
			}
		}

		/// <summary>
		/// Polls every 10 ms for up to 5 s, then asserts, so a timeout fails the test instead of
		/// hanging it.
		/// </summary>
		private static void WaitFor(Func<bool> condition)
		{
			Stopwatch waited = Stopwatch.StartNew();
			bool met;
			do
			{
				Thread.Sleep(10);
				met = condition();
			}
			while (!met && waited.Elapsed < TimeSpan.FromSeconds(5));
			Assert.True(met);
		}

		// Moves the mouse by a motion that is not all zero, holds the buttons named and releases
		// the others, then waits until a poll has taken it and that poll's pass has ended.
		private void Hand(int x, int y, int z, params int[] held)
		{
			// The motion must not be all zero, or the wait below would match an empty delta before
			// any poll ran.
			for (int button = 0; button < 3; button++)
			{
				Device.SetMouseButton(button, held.Contains(button));
			}
			Device.MoveMouse(x, y, z);
			// Reading the delta resets it, so the condition holds only once polls have delivered
			// the whole motion, e.g. 3, 1, 120 in full.
			WaitFor(() => this.mouse.GetMouseDelta("sync").SequenceEqual(new float[] { x, y, z }));
			byte[] seen = this.mouse.GetMouseButtons();
			// The != compares array references, so this waits for a later pass to return a new
			// array.
			WaitFor(() => this.mouse.GetMouseButtons() != seen);
		}

		[Fact]
		public void AttachesOnlyWhileTheGameRuns()
		{
			TalbeTia inert = new TalbeTia();
			TalbeTia attached = Attach();
			Hand(1, 0, 0, 0);
			Assert.Equal(0x80, attached.GetMouseButtons()[0]);
			// This TalbeTia was created before the stub started, so it reports a zero delta and no
			// buttons.
			Assert.Equal(new float[3], inert.GetMouseDelta());
			Assert.Null(inert.GetMouseButtons());
			Assert.Null(Record.Exception(() => inert.Destroy()));
		}

		[Fact]
		public void SharedDeltaSumsMotionUntilRead()
		{
			TalbeTia mouse = Attach();
			Hand(3, 1, 120);
			Hand(5, 1, 120);
			float[] delta = mouse.GetMouseDelta();
			Assert.Equal(new float[] { 8, 2 }, delta.Take(2));
			// Without AccumulateMouseZ the shared Z is not the plain sum of 120 and 120.
			Assert.NotEqual(240, delta[2]);
			Assert.Equal(new float[] { 0, 0 }, mouse.GetMouseDelta().Take(2));
			mouse.AccumulateMouseZ(true);
			Hand(1, 0, 120);
			Hand(1, 0, 120);
			// After AccumulateMouseZ(true), Z sums: 120 + 120 = 240.
			Assert.Equal(new float[] { 2, 0, 240 }, mouse.GetMouseDelta());
		}

		[Fact]
		public void EachWheelEventKeepsItsOwnDelta()
		{
			TalbeTia mouse = Attach();
			mouse.SetMouseWheelEvent(null, false, "a");
			mouse.SetMouseWheelEvent(null, false, "b");
			mouse.AccumulateMouseZ(true, "a");
			Hand(2, 3, 120);
			Hand(2, 3, 120);
			Assert.Equal(new float[] { 4, 6, 240 }, mouse.GetMouseDelta("a"));
			// Reading "a" reset it.
			Assert.Equal(new float[] { 0, 0, 0 }, mouse.GetMouseDelta("a"));
			float[] other = mouse.GetMouseDelta("b");
			Assert.Equal(new float[] { 4, 6 }, other.Take(2));
			Assert.NotEqual(240, other[2]);
			// Reading "b" left the shared delta untouched.
			Assert.Equal(new float[] { 4, 6 }, mouse.GetMouseDelta().Take(2));
			// An unregistered name yields three zeros.
			Assert.Equal(new float[3], mouse.GetMouseDelta("unknown"));
		}

		[Fact]
		public void ButtonsShowWhichAreHeld()
		{
			TalbeTia mouse = Attach();
			Hand(1, 0, 0, 1);
			Assert.Equal(new byte[] { 0, 0x80, 0 }, mouse.GetMouseButtons().Take(3));
			Hand(1, 0, 0, 0, 2);
			Assert.Equal(new byte[] { 0x80, 0, 0x80 }, mouse.GetMouseButtons().Take(3));
		}

		[Fact]
		public void WheelEventFiresWithTheDirectionOfEachStep()
		{
			TalbeTia mouse = Attach();
			ConcurrentQueue<bool> fired = new ConcurrentQueue<bool>();
			int ignored = 0;
			mouse.SetMouseWheelEvent(up => fired.Enqueue(up), false, "wheel");
			// A second registration under a name already in use has no effect.
			mouse.SetMouseWheelEvent(up => ignored++, false, "wheel");
			Hand(1, 0, 120);
			Hand(1, 0, -120);
			// A zero wheel step fires nothing, and after the clear neither does 120.
			Hand(1, 0, 0);
			mouse.ClearMouseWheelEvent("wheel");
			Hand(1, 0, 120);
			Assert.Equal(new[] { true, false }, fired);
			Assert.Equal(0, ignored);
		}

		[Fact]
		public void ClickEventFiresOnceWhenItsOwnButtonIsReleased()
		{
			TalbeTia mouse = Attach();
			int[] clicks = new int[3];
			int ignored = 0;
			mouse.SetLeftMouseButtonEvent(() => clicks[0]++, 0, true, "click");
			mouse.SetRightMouseButtonEvent(() => clicks[1]++, 0, true, "click");
			mouse.SetMiddleMouseButtonEvent(() => clicks[2]++, 0, true, "click");
			mouse.SetLeftMouseButtonEvent(() => ignored++, 0, true, "click");
			mouse.SetRightMouseButtonEvent(() => ignored++, 0, true, "click");
			mouse.SetMiddleMouseButtonEvent(() => ignored++, 0, true, "click");
			Hand(1, 0, 0, 0);
			// Holding left alone fires no click.
			Assert.Equal(new[] { 0, 0, 0 }, clicks);
			Hand(1, 0, 0);
			// A second pass without the button adds no click.
			Hand(1, 0, 0);
			Assert.Equal(new[] { 1, 0, 0 }, clicks);
			Hand(1, 0, 0, 1);
			Hand(1, 0, 0);
			Assert.Equal(new[] { 1, 1, 0 }, clicks);
			Hand(1, 0, 0, 2);
			Hand(1, 0, 0);
			Assert.Equal(new[] { 1, 1, 1 }, clicks);
			Assert.Equal(0, ignored);
			mouse.ClearLeftMouseButtonEvent("click");
			mouse.ClearRightMouseButtonEvent("click");
			mouse.ClearMiddleMouseButtonEvent("click");
			Hand(1, 0, 0, 0, 1, 2);
			Hand(1, 0, 0);
			Assert.Equal(new[] { 1, 1, 1 }, clicks);
		}

		[Fact]
		public void DestroyStopsThePolling()
		{
			TalbeTia mouse = Attach();
			int fired = 0;
			// Without delay and click, this event fires on every pass that sees the button held.
			mouse.SetMiddleMouseButtonEvent(() => fired++, 0, false, "held");
			Hand(1, 0, 0, 2);
			mouse.Destroy();
			// A pass under way may still end; after it no pass may run, and none can be awaited.
			Thread.Sleep(300);
			int afterDestroy = fired;
			Thread.Sleep(300);
			// The event must have fired at least once, so the equality below proves more than 0 ==
			// 0.
			Assert.True(afterDestroy > 0);
			Assert.Equal(afterDestroy, fired);
		}

		[Fact]
		public void NonClickEventFiresWhileHeldWhereClickWaitsForRelease()
		{
			TalbeTia mouse = Attach();
			int held = 0;
			int clicks = 0;
			mouse.SetRightMouseButtonEvent(() => held++, 0, false, "held");
			mouse.SetRightMouseButtonEvent(() => clicks++, 0, true, "click");
			Hand(1, 0, 0, 1);
			Assert.True(held > 0);
			Assert.Equal(0, clicks);
			Hand(1, 0, 0);
			Assert.Equal(1, clicks);
			int longPresses = 0;
			mouse.SetLeftMouseButtonEvent(() => longPresses++, 0.3F, false, "long");
			Hand(1, 0, 0, 0);
			// With a delay set, the event is awaited instead of asserted on the first pass.
			WaitFor(() => longPresses > 0);
		}

		[Fact]
		public void AccumulatingWheelEventFiresWithTheDirectionOfEachChange()
		{
			TalbeTia mouse = Attach();
			ConcurrentQueue<bool> fired = new ConcurrentQueue<bool>();
			mouse.SetMouseWheelEvent(up => fired.Enqueue(up), true, "total");
			Hand(1, 0, 240);
			Hand(1, 0, -120);
			Hand(1, 0, -120);
			Hand(1, 0, 0);
			// 240 in one pass fires a single true, not one per 120; the zero step fires nothing.
			Assert.Equal(new[] { true, false, false }, fired);
		}
	}
}
