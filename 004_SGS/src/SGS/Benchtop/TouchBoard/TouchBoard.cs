/*
 * Holds the light and button state of up to five touch-board LEDs and converts it to and from
 * single bytes. In the light byte, bits 0–3 are the white lights of LED1–4 and bits 4–5 the red
 * lights of LED1–2. Bits 6–7 carry the red lights of LED3–4 on Finder2, while on FinderX bit 7 is
 * LED5's white light and bit 6 is unused. The device type chosen in the constructor decides which
 * LEDs are supported and which count as buttons.
 */
using System;
using System.Collections.Generic;

namespace Obrinex.SGS.Benchtop.TouchBoard
{
    public class LED
	{
		internal bool IsButton { get; set; } = true;

		public LED(int id) => this.ID = id;

		/// <summary>
		/// Pink is white and red lit together.
		/// </summary>
		public void SetLightPink()
		{
			LightWhite = true;
			LightRed = true;
		}
		public void SetLightOff()
		{
			LightRed = false;
			LightWhite = false;
		}
		public int ID { get; private set; }
		internal bool IsSupported { get; set; }
		internal bool HardwareManaged { get; set; }

		public bool LightWhite { get; set; }
		public bool LightRed { get; set; }
	}

	public class TouchBoardLEDs
	{
		/// <summary>
		/// Each value equals the number of LEDs the constructor marks as supported for that type;
		/// None leaves every LED unsupported.
		/// </summary>
		public enum DeviceLEDs
		{
			None = 0,
			FinderX = 5,
			Finder2 = 4,
		};

		public LED LED1 { get; private set; } = new LED(1);
		public LED LED2 { get; private set; } = new LED(2);
		public LED LED3 { get; private set; } = new LED(3);
		public LED LED4 { get; private set; } = new LED(4);
		public LED LED5 { get; private set; } = new LED(5);

		private DeviceLEDs DeviceLEDType { get; set; }

		public List<int> ClickedLEDButtons { get; private set; }

		public TouchBoardLEDs(DeviceLEDs device_led_type)
		{
			this.DeviceLEDType = device_led_type;
			this.ClickedLEDButtons = new List<int>();

			switch(DeviceLEDType)
			{
			case DeviceLEDs.Finder2:
				this.LED1.IsSupported = true;
				this.LED2.IsSupported = true;
				this.LED3.IsSupported = true;
				this.LED4.IsSupported = true;
				break;
			// On FinderX only LED1 and LED2 remain buttons.
			case DeviceLEDs.FinderX:
				this.LED1.IsSupported = true;
				this.LED2.IsSupported = true;
				this.LED3.IsSupported = true;
				this.LED4.IsSupported = true;
				this.LED5.IsSupported = true;

				this.LED3.IsButton = false;
				this.LED4.IsButton = false;
				this.LED5.IsButton = false;
				break;
			}
		}

		/// <summary>
		/// Bits 0–3 map to LED1–4, and only supported LEDs are recorded. IDs are appended without
		/// clearing the list, so the result is true if any button has been recorded since
		/// construction. Example: 0x05 on Finder2 adds IDs 1 and 3.
		/// </summary>
		public bool SetClickedTouchButtonIDs(byte clicked_buttons)
		{
			Console.WriteLine((int)clicked_buttons);

			var bits = new System.Collections.BitArray(new byte[] { clicked_buttons });

			if(this.LED1.IsSupported && bits.Get(0))
			{
				this.ClickedLEDButtons.Add(this.LED1.ID);
			}
			if(this.LED2.IsSupported && bits.Get(1))
			{
				this.ClickedLEDButtons.Add(this.LED2.ID);
			}
			if(this.LED3.IsSupported && bits.Get(2))
			{
				this.ClickedLEDButtons.Add(this.LED3.ID);
			}
			if(this.LED4.IsSupported && bits.Get(3))
			{
				this.ClickedLEDButtons.Add(this.LED4.ID);
			}

			return ClickedLEDButtons.Count > 0;
		}
		public void SetTouchBoardLights(byte button_lights)
		{
			var bits = new System.Collections.BitArray(new byte[] { button_lights });

			if(bits.Length > 8) {
				throw new Exception("Cannot handle more than 8 bit");
			}
			
			this.LED1.LightWhite = bits.Get(0);
			this.LED2.LightWhite = bits.Get(1);
			this.LED3.LightWhite = bits.Get(2);
			this.LED4.LightWhite = bits.Get(3);

			this.LED1.LightRed = bits.Get(4);
			this.LED2.LightRed = bits.Get(5);			

			// Bit 6 is read only for Finder2; on FinderX, LED3 and LED4 keep their red state.
			switch(DeviceLEDType)
			{
			case DeviceLEDs.Finder2:
				this.LED3.LightRed = bits.Get(6);
				this.LED4.LightRed = bits.Get(7);
				break;
			case DeviceLEDs.FinderX:
				this.LED5.LightWhite = bits.Get(7);
				break;
			}
        }
        
        /// <summary>
        /// Inverse of SetTouchBoardLights. Example for Finder2 with LED1 white and LED2 red lit:
        /// bits 0 and 5, giving 0x21 (33).
        /// </summary>
        public byte ConvertTouchButtonLightsToByte()
        {
			bool[] array = null;
			switch(DeviceLEDType)
			{
			case DeviceLEDs.Finder2:
				 array = new bool []{ 
				LED1.LightWhite, 
				LED2.LightWhite, 
				LED3.LightWhite, 
				LED4.LightWhite,
				
				LED1.LightRed,
				LED2.LightRed,
				LED3.LightRed,
				LED4.LightRed
			};
			break;
			case DeviceLEDs.FinderX:
				array = new bool []{ 
				LED1.LightWhite, 
				LED2.LightWhite, 
				LED3.LightWhite, 
				LED4.LightWhite,
				
				LED1.LightRed,
				LED2.LightRed,
				false,
				
				LED5.LightWhite
			};
			break;
			}

			return GetByteFromBoolArray(array);
        }
        
        /// <summary>
        /// Each array element assigns the flag to its LED as a side effect. Bits 0–3 and 7 follow
        /// the flag, so true gives 0x8F (143) and false gives 0.
        /// </summary>
        public byte SetHwLinked(bool hardware_managed)
        {
			var array = new bool []{ 
				LED1.HardwareManaged = hardware_managed, 
				LED2.HardwareManaged = hardware_managed, 
				LED3.HardwareManaged = hardware_managed, 
				LED4.HardwareManaged = hardware_managed,
				
				false,
				false,
				false,
				
				LED5.HardwareManaged = hardware_managed
			};

			return GetByteFromBoolArray(array);
        }
        
        /// <summary>
        /// With the default ordering, element i sets bit i.
        /// </summary>
        private byte GetByteFromBoolArray(bool[] bits, bool little_endian = true) {
			byte word = 0;

			if(little_endian)
			{
				for(int i = 0; i < bits.Length; i++) {
					if(bits[i]) {
						word |= (byte) ( 1 << i);
					}
				}
			} else {
				for(int i = bits.Length-1; i > 0; i--) {
					if(bits[i]) {
						word |= (byte) ( 1 << i);
					}
				}
			}
			return word;
        }
	}
}
