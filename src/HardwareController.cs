/*
 * Keeps a name-to-GPIO-number map and one GpioController, so callers can drive or read pins either
 * by raw number or by a logical name such as "Sleep". SetUpPinHardware must run first: until then
 * both the map and the controller are null, and every other method throws.
 */
using System.Device.Gpio;
using System;
using System.Collections.Generic;

namespace SatelliteManager
{
    public class HardwareController
    {
        private Dictionary<string, int> hardware;
        private GpioController _controller;
        public HardwareController() { }

        public bool IsPinSupported(string pinName)
        {
            return hardware.ContainsKey(pinName);
        }
        public void SetUpPinHardware(Dictionary<string, int> gpios)
        {
            // The caller's dictionary is kept by reference, so later changes to it change which
            // names resolve.
            hardware = gpios;
            _controller = new GpioController();
            foreach (KeyValuePair<string, int> kvp in hardware)
            {
                _controller.OpenPin(kvp.Value);
            }
        }

        public void SetPin(int pin, PinValue value)
        {
            _controller.Write(pin, value);
        }

        public PinValue GetPin(int pin)
        {
            return _controller.Read(pin);
        }

        public bool SetPin(string name, PinValue value)
        {
            int pin;
            // An unknown name returns false without touching the controller, instead of throwing.
            if (!hardware.TryGetValue(name, out pin)) 
            {
                return false;
            }
            
            _controller.Write(pin, value);
            return true;
        }

        public Tuple<bool, PinValue> GetPin(string name)
        {
            int pin;
            if (!hardware.TryGetValue(name, out pin))
            {
                // Low here only fills the tuple; callers must check Item1 before using Item2.
                return new Tuple<bool, PinValue>(false, PinValue.Low);
            }

            return new Tuple<bool, PinValue>(true, _controller.Read(pin));
        }

    }
}
