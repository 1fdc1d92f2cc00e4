using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using ModBus_dll;
using Xunit;

namespace ModBus_dll.Tests
{
    /// <summary>
    /// Uses ModBusDll as a calling program does. The tests share the current directory and the
    /// COM7 link, so they stay in this one class, whose tests xunit runs one after another.
    /// </summary>
    public class ModBusDllTests
    {
        /// <summary>
        /// Starts socat with a pseudo-terminal pair linked here as COM7, the library's end, and
        /// CONTROLLER7, the controller's end. The test thread and the port's blocking reads and
        /// writes hold thread-pool threads; with too few, a DataReceived event can wait past the
        /// next tick, whose DiscardInBuffer drops the reply, and .NET on Linux then raises no more.
        /// </summary>
        private static Process StartLine()
        {
            ThreadPool.SetMinThreads(16, 16);
            Process Socat = Process.Start("socat", "pty,raw,echo=0,link=COM7 pty,raw,echo=0,link=CONTROLLER7");
            while (!File.Exists("COM7") || !File.Exists("CONTROLLER7"))
            {
                Thread.Sleep(50);
            }
            return Socat;
        }

        /// <summary>
        /// Ends a process by its id; socat then removes its links.
        /// </summary>
        private static void End(Process Running)
        {
            Process.Start("kill", Running.Id.ToString()).WaitForExit();
            Running.WaitForExit();
        }

        [Fact]
        public void PollingDecodesTheSixValues()
        {
            Process Socat = StartLine();
            Process Device = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ModBusDevice.dll")
                + " CONTROLLER7 101=215 102=-40 103=345 104=1013 105=30 106=550") { RedirectStandardOutput = true });
            ModBusDll ModBus = new ModBusDll { ComPort = 7, CoolTempObj = 101, OilTempObj = 102, OilPressObj = 103,
                MAPObj = 104, IntakeTempObj = 105, ExhaustTempObj = 106 };
            try
            {
                Device.StandardOutput.ReadLine();                                               // the stand-in has opened its end
                Assert.Equal(0, ModBus.StartModBusComm());
                for (Int32 Wait = 0; Wait < 50 && ModBus.ExhaustTemp != 550; Wait++)
                {
                    Thread.Sleep(100);
                }
                Thread.Sleep(700);
                Assert.Equal(0, ModBus.StopModBusComm());
                Assert.Equal(new Object[] { (short)215, (short)-40, 3.45, 10.13, (short)30, (short)550 },
                    new Object[] { ModBus.CoolTemp, ModBus.OilTemp, ModBus.OilPress, ModBus.MAP, ModBus.IntakeTemp, ModBus.ExhaustTemp });
                Assert.Equal(0u, ModBus.CommErrors);
                Assert.True(ModBus.FrameCounter >= 6);
            }
            finally
            {
                End(Device);
                End(Socat);
            }
        }

        [Fact]
        public void BadCrcRepliesAreCountedAndStopEndsThePolling()
        {
            Process Socat = StartLine();
            SerialPort Controller = new SerialPort("CONTROLLER7", 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 2000 };
            ModBusDll ModBus = new ModBusDll { ComPort = 7 };
            try
            {
                Controller.Open();
                Assert.Equal(0, ModBus.StartModBusComm());
                for (Int32 Reply = 0; Reply < 6; Reply++)
                {
                    for (Int32 Count = 0; Count < 8; )
                    {
                        Count += Controller.Read(new Byte[8], 0, 8 - Count);
                    }
                    Controller.Write(new Byte[] { 1, 3, 2, 0, 5, 0, 0 }, 0, 7);               // value 5, CRC 0x0000 is wrong
                }
                Assert.Equal(0, ModBus.StopModBusComm());
                Assert.Equal(6u, ModBus.CommErrors);
                Assert.Equal(0, ModBus.ModBusResult);
                Assert.Equal(0, ModBus.CoolTemp);

                // Stopped: no further request reaches the controller.
                Controller.DiscardInBuffer();
                Thread.Sleep(500);
                Assert.Equal(0, Controller.BytesToRead);
            }
            finally
            {
                Controller.Close();
                End(Socat);
            }
        }

        [Fact]
        public void StartAndStopReturns()
        {
            ModBusDll ModBus = new ModBusDll { ComPort = 9, ModBusEnable = 0 };
            Assert.Equal(0, ModBus.StopModBusComm());
            Assert.Equal(0, ModBus.StartModBusComm());                                          // disabled: COM9 is not even tried
            ModBus.ModBusEnable = 1;
            Assert.Equal(1, ModBus.StartModBusComm());                                          // no port named COM9
        }

        [Fact]
        public void SettingsAreSavedAndReadInTheCurrentDirectory()
        {
            String SettingsFile = Path.Combine(Directory.GetCurrentDirectory(), "ModBusSettings.xml");
            File.Delete(SettingsFile);
            Assert.Throws<FileNotFoundException>(() => new ModBusDll().ReadModBusSettings());

            ModBusDll Saved = new ModBusDll { CoolTempObj = 1, OilTempObj = 2, OilPressObj = 3, MAPObj = 4,
                IntakeTempObj = 5, ExhaustTempObj = 6, TimerInterval = 70, ComPort = 8, ModBusEnable = 0 };
            Saved.SaveModBusSettings();
            Assert.True(File.Exists(SettingsFile));

            ModBusDll Read = new ModBusDll();
            Read.ReadModBusSettings();
            Assert.Equal(new Object[] { (UInt16)1, (UInt16)2, (UInt16)3, (UInt16)4, (UInt16)5, (UInt16)6, (Int16)70, (Byte)8, 0 },
                new Object[] { Read.CoolTempObj, Read.OilTempObj, Read.OilPressObj, Read.MAPObj, Read.IntakeTempObj,
                    Read.ExhaustTempObj, Read.TimerInterval, Read.ComPort, Read.ModBusEnable });
            File.Delete(SettingsFile);

            Assert.Equal("ModBus dll version :" + typeof(ModBusDll).Assembly.GetName().Version, Read.DLLversion);
        }
    }
}
