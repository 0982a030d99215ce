/*
 * Runs a device search once, then prints each found device's text form on its own console line.
 */
using System;

namespace ElmeTro
{
    class Program
    {
        static void Main()
        {
            // Creating a DeviceManager runs the search.
            new DeviceManager();
            // The device table is static, so it is read through the type after the unnamed
            // instance is discarded.
            foreach (DeviceManager.SeanyDeviceData device in DeviceManager.m_devices.Values)
                Console.WriteLine(device);
        }
    }
}
