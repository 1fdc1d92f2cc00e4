/*
 * Does what a calling program does with ModBusDll: loads the settings, or writes the defaults,
 * polls the controller for a few seconds while printing the six values, then stops.
 */
using System;
using System.IO;
using System.Threading;
using ModBus_dll;

namespace ModBusExample
{
    public class ModBusExample
    {
        public static void Main(String[] args)
        {
            ModBusDll ModBus = new ModBusDll();
            Console.WriteLine(ModBus.DLLversion);

            if (File.Exists("ModBusSettings.xml"))
            {
                ModBus.ReadModBusSettings();
            }
            else
            {
                ModBus.SaveModBusSettings();
            }

            Console.WriteLine("StartModBusComm: " + ModBus.StartModBusComm());
            for (Int32 Second = 0; Second < 5; Second++)
            {
                Thread.Sleep(1000);
                Console.WriteLine("CoolTemp " + ModBus.CoolTemp + ", OilTemp " + ModBus.OilTemp + ", OilPress " + ModBus.OilPress
                    + ", MAP " + ModBus.MAP + ", IntakeTemp " + ModBus.IntakeTemp + ", ExhaustTemp " + ModBus.ExhaustTemp
                    + ", FrameCounter " + ModBus.FrameCounter + ", CommErrors " + ModBus.CommErrors);
            }
            ModBus.StopModBusComm();
        }
    }
}
