using System;
using System.Threading;
using System.Runtime.InteropServices;

using caltatra.DevTools.Logging;

namespace caltatra.DevTools.HostControl
{
	/// <summary>
	/// Use this class to control the LEDs on the dev kits.
	/// </summary>
	public static class LEDControl
	{
		//storage of state
		static bool initialized			= false;
		static object lockObject		= new object();

		// Some default values
		static TimeSpan defaultBlinkTime	= TimeSpan.FromMilliseconds(200);//default blink time for blink led
		static TimeSpan fastBlinkTime		= TimeSpan.FromMilliseconds(100);//fast blink time for blink led



		//DllImports
		#region Dll Imports
		[StructLayout(LayoutKind.Sequential)]
		private struct GPIO_REGS
		{
			uint GPLR_x;
			uint GPLR_y;
			uint GPLR_z;
			uint GPDR_x;
			uint GPDR_y;
			uint GPDR_z;
			uint GPSR_x;
			uint GPSR_y;
			uint GPSR_z;
			uint GPCR_x;
			uint GPCR_y;
			uint GPCR_z;
			uint GRER_x;
			uint GRER_y;
			uint GRER_z;
			uint GFER_x;
			uint GFER_y;
			uint GFER_z;
			uint GEDR_x;
			uint GEDR_y;
			uint GEDR_z;
			uint GAFR0_x;
			uint GAFR1_x;
			uint GAFR0_y;
			uint GAFR1_y;
			uint GAFR0_z;
			uint GAFR1_z;            
		}

		[DllImport("drvlib_app.dll")]unsafe static private extern GPIO_REGS* GPIO_AllocSpace();
		[DllImport("drvlib_app.dll")]static private extern bool GPIO_FreeSpace();
		[DllImport("drvlib_app.dll")]unsafe static private extern void GPIO_Init_Pin(GPIO_REGS* v_pGPIOReg, byte pin, bool isOutput, bool defaultState);
		[DllImport("drvlib_app.dll")]unsafe static private extern bool GPIO_Get_Pin(GPIO_REGS* v_pGPIOReg, byte pin);
		[DllImport("drvlib_app.dll")]unsafe static private extern void GPIO_Set_Pin(GPIO_REGS* v_pGPIOReg, byte pin, bool state);
		[DllImport("drvlib_app.dll")]unsafe static private extern byte GPIO_Test_Pin(GPIO_REGS* v_pGPIOReg, byte pin);
		#endregion

		#region LEDs
		/// <summary>
		/// The values are GPIO pin numbers passed to the driver as a byte.
		/// </summary>
		public enum LEDs
		{
			LEDGreen		= 0,
			LEDRed			= 106,
		}
		#endregion

		#region GPIO Init/Close
		unsafe private static GPIO_REGS* gpioRegs;
		/// <summary>
		/// Returns true at once when already initialized. On an exception it returns false and
		/// leaves initialized false, so the next LED call retries. Both pins become outputs,
		/// starting off. This method takes no lock itself; LEDon, LEDoff and LEDtoggle call it
		/// under lockObject.
		/// </summary>
		public unsafe static bool InitializeGPIO()
		{
			if (initialized)
				return true;

			try
			{
				gpioRegs		= GPIO_AllocSpace();
				GPIO_Init_Pin(gpioRegs, (byte)LEDs.LEDGreen, true, false);
				GPIO_Init_Pin(gpioRegs, (byte)LEDs.LEDRed, true, false);

				initialized		= true;
			}
			catch
			{
				return false;
			}
			return true;
		}
		public static bool FreeGPIO()
		{
			// Under the lock, so pending LED work sets the pins up again before it calls the driver.
			lock (lockObject)
			{
				initialized		= false;
				return GPIO_FreeSpace();
			}
		}
		#endregion

		#region Internal LEDon/LEDoff
		unsafe private static void LEDon(LEDs _led)
		{
			// The lock serializes driver access from thread pool threads.
			lock (lockObject)
			{
				if(!initialized)
					InitializeGPIO();
				
				// Driver exceptions are swallowed, so LED failures never reach the caller.
				try
				{
					GPIO_Set_Pin(gpioRegs, (byte)_led, true);
				}
				catch
				{
				}
			}
		}

		unsafe private static void LEDoff(LEDs _led)
		{
			lock (lockObject)
			{
				if(!initialized)
					InitializeGPIO();
				
				try
				{
					GPIO_Set_Pin(gpioRegs, (byte)_led, false);
				}
				catch
				{
				}
			}
		}
		private unsafe static void LEDtoggle(LEDs _led)
		{
			lock (lockObject)
			{
				if(!initialized)
					InitializeGPIO();
				
				try
				{
					// The read and the write both happen inside the lock, so two toggles cannot
					// interleave.
					bool state		= GPIO_Get_Pin(gpioRegs, (byte)_led);
					GPIO_Set_Pin(gpioRegs, (byte)_led, !state);
				}
				catch
				{
				}
			}
		}
		#endregion

		#region Public LEDon/LEDoff
		/// <summary>
		/// This function will turn on the specified LED permanently.
		/// </summary>
		/// <param name="_LED">The LED to turn on.</param>
		public static void TurnLEDon(LEDs _LED)
		{
			// Public calls queue work on the thread pool and return at once. Queued requests have
			// no guaranteed order, so an off queued after a blink may run first.
			ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadPoolCallback), LEDCallbackInfo.GetOnInfo(_LED));
		}
		/// <summary>
		/// This function will turn on the specified LED permanently with a delay before turning the led on.
		/// </summary>
		/// <param name="_LED">The LED to turn on.</param>
		/// <param name="_delay">The delay as timespan</param>
		public static void TurnLEDon(LEDs _LED, TimeSpan _delay)
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadPoolCallback), LEDCallbackInfo.GetOnInfo(_LED, _delay));
		}
		/// <summary>
		/// This function will turn off the specified LED.
		/// </summary>
		/// <param name="_LED">The LED to turn off.</param>
		public static void TurnLEDoff(LEDs _LED)
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadPoolCallback), LEDCallbackInfo.GetOffInfo(_LED));
		}
		/// <summary>
		/// This function will turn off the specified LED after a delay.
		/// </summary>
		/// <param name="_LED">The LED to turn off.</param>
		/// <param name="_delay">The delay as timespan</param>
		public static void TurnLEDoff(LEDs _LED, TimeSpan _delay)
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadPoolCallback), LEDCallbackInfo.GetOffInfo(_LED, _delay));
		}
		#endregion

		#region ToggleLED
		/// <summary>
		/// This function will toggle the state of the specified LED permanently.
		/// </summary>
		/// <param name="LED">The LED to toggle</param>
		public static void ToggleLED(LEDs LED)
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadPoolCallback), LEDCallbackInfo.GetToggleInfo(LED));
		}
		#endregion

		#region Public BlinkLED
		/// <summary>
		/// Blinks the specified LED by 100ms on 100ms off
		/// </summary>
		/// <param name="_led">The LED to blink</param>
		public static void BlinkLEDFast(LEDs _led)
		{
			// This is a single on-off pulse, not continuous blinking.
			ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadPoolCallback), LEDCallbackInfo.GetBlinkInfo(_led, fastBlinkTime));
		}
		/// <summary>
		/// Blinks the specified LED by 200ms on 200ms off
		/// </summary>
		/// <param name="_led">The LED to blink</param>
		public static void BlinkLED(LEDs _led)
        {
			ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadPoolCallback), LEDCallbackInfo.GetBlinkInfo(_led, defaultBlinkTime));
		}
		/// <summary>
		/// Blinks the specified LED by _durationON ms on _durationON ms off
		/// </summary>
		/// <param name="_led">The LED to blink</param>
		/// <param name="_durationON">The duration in ms the LED should be on for.</param>
		public static void BlinkLED(LEDs _led, TimeSpan _durationON)
        {
			ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadPoolCallback), LEDCallbackInfo.GetBlinkInfo(_led, _durationON));
		}
		#endregion

		#region Internal ThreadPoolCallback
		/// <summary>
		/// Each factory sets exactly one flag. The callback tests them in the order on, off, blink,
		/// toggle.
		/// </summary>
		private class LEDCallbackInfo
		{
			internal bool TurnOn;
			internal bool TurnOff;
			internal bool Toggle;
			internal bool Blink;
			internal LEDs LED;
			internal TimeSpan BlinkSpan;
			internal TimeSpan StartDelaySpan;

			public LEDCallbackInfo(bool _turnOn, bool _turnOff, bool _toggle, bool _blink, LEDs _led, TimeSpan _blinkSpan, TimeSpan _startDelaySpan)
			{
				TurnOn				= _turnOn;
				TurnOff				= _turnOff;
				Toggle				= _toggle;
				Blink				= _blink;

				LED					= _led;
				BlinkSpan			= _blinkSpan;
				StartDelaySpan		= _startDelaySpan;
			}

			public static LEDCallbackInfo		GetBlinkInfo(LEDs _led, TimeSpan _blinkSpan)
			{
				return new LEDCallbackInfo(false, false, false, true, _led, _blinkSpan, TimeSpan.FromMilliseconds(0));
			}
			public static LEDCallbackInfo		GetBlinkInfo(LEDs _led, TimeSpan _blinkSpan, TimeSpan _startDelay)
			{
				return new LEDCallbackInfo(false, false, false, true, _led, _blinkSpan, _startDelay);
			}
			
			public static LEDCallbackInfo		GetOnInfo(LEDs _led)
			{
				return new LEDCallbackInfo(true, false, false, false, _led, TimeSpan.FromMilliseconds(0), TimeSpan.FromMilliseconds(0));
			}
			public static LEDCallbackInfo		GetOnInfo(LEDs _led, TimeSpan _startDelay)
			{
				return new LEDCallbackInfo(true, false, false, false, _led, TimeSpan.FromMilliseconds(0), _startDelay);
			}
			
			public static LEDCallbackInfo		GetOffInfo(LEDs _led)
			{
				return new LEDCallbackInfo(false, true, false, false, _led, TimeSpan.FromMilliseconds(0), TimeSpan.FromMilliseconds(0));
			}
			public static LEDCallbackInfo		GetOffInfo(LEDs _led, TimeSpan _startDelay)
			{
				return new LEDCallbackInfo(false, true, false, false, _led, TimeSpan.FromMilliseconds(0), _startDelay);
			}

			public static LEDCallbackInfo		GetToggleInfo(LEDs _led)
			{
				return new LEDCallbackInfo(false, false, true, false, _led, TimeSpan.FromMilliseconds(0), TimeSpan.FromMilliseconds(0));
			}
		}


		private static void ThreadPoolCallback(object threadContext)
		{
			LEDCallbackInfo taskInfo	= (LEDCallbackInfo)threadContext;
			TimeSpan ts					= taskInfo.StartDelaySpan;
			// Runs on a pool thread; a zero delay does not wait. A delay above int.MaxValue
			// milliseconds makes Convert.ToInt32 throw OverflowException.
			Thread.Sleep(Convert.ToInt32(ts.TotalMilliseconds));

			//switch on
			if (taskInfo.TurnOn)
			{
				LEDon(taskInfo.LED);
			}
			//switch off
			else if (taskInfo.TurnOff)
			{
				LEDoff(taskInfo.LED);
			}
			//blink
			else if (taskInfo.Blink)
			{
				//turn led on
				LEDon(taskInfo.LED);

				//wait
				TimeSpan tsBlink			= taskInfo.BlinkSpan;
				// The lock is not held during this sleep, so other requests can change the LED
				// before it is switched off.
				Thread.Sleep(Convert.ToInt32(tsBlink.TotalMilliseconds));

				//switch off
				LEDoff(taskInfo.LED);
			}
			//toggle
			else if (taskInfo.Toggle)
			{
				LEDtoggle(taskInfo.LED);
			}
		}
		#endregion
	}
}
