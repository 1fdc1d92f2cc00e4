/*
 * Stand-in for the controller that ModBusDll polls (a device, not rebuilt here): it opens one end
 * of a serial line, e.g. a socat pseudo-terminal pair whose other end is linked as COM<n>, and
 * answers Modbus RTU read requests for slave 1, function 3, with as many registers as each asks
 * for, until it is ended.
 * Usage: ModBusDevice <serial device> [register=value ...]; a register not given reads 0.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace ModBusDevice
{
    public class ModBusDevice
    {
        /// <summary>
        /// Register values by register number, as given on the command line.
        /// </summary>
        private Dictionary<UInt16, Int16> Registers = new Dictionary<UInt16, Int16>();
        private SerialPort Port;

        public static void Main(String[] args)
        {
            ModBusDevice Device = new ModBusDevice();
            for (Int32 Index = 1; Index < args.Length; Index++)
            {
                String[] Pair = args[Index].Split('=');
                Device.Registers[UInt16.Parse(Pair[0])] = Int16.Parse(Pair[1]);
            }
            Device.Port = new SerialPort(args[0], 9600, Parity.None, 8, StopBits.One);
            Device.Port.Open();
            Console.WriteLine("ModBusDevice answering on " + args[0]);
            Device.Run();
        }

        /// <summary>
        /// Reads 8-byte requests and answers each valid one with the values of the registers it
        /// counts, each high byte first, in a reply of 5 bytes plus 2 a register.
        /// </summary>
        private void Run()
        {
            Byte[] Request = new Byte[8];
            while (true)
            {
                Int32 Count = 0;
                while (Count < Request.Length)
                {
                    Count += this.Port.Read(Request, Count, Request.Length - Count);
                }
                if (Request[0] != 1 || Request[1] != 3 || CountCrc(Request, 6) != (Request[6] | Request[7] << 8))
                {
                    continue;                                                                       // not for us, or damaged: no answer
                }
                UInt16 Register = (UInt16)(Request[2] << 8 | Request[3]);
                Int32 Quantity = Request[4] << 8 | Request[5];                                      // registers, not bytes
                Byte[] Reply = new Byte[5 + 2 * Quantity];
                Reply[0] = 1;
                Reply[1] = 3;
                Reply[2] = (Byte)(2 * Quantity);
                for (Int32 Index = 0; Index < Quantity; Index++)
                {
                    Int16 Value;
                    this.Registers.TryGetValue((UInt16)(Register + Index), out Value);
                    Reply[3 + 2 * Index] = (Byte)(Value >> 8);
                    Reply[4 + 2 * Index] = (Byte)Value;
                }
                UInt16 ReplyCrc = CountCrc(Reply, Reply.Length - 2);
                Reply[Reply.Length - 2] = (Byte)ReplyCrc;                                           // CRC low byte first
                Reply[Reply.Length - 1] = (Byte)(ReplyCrc >> 8);
                this.Port.Write(Reply, 0, Reply.Length);
                Console.WriteLine("register " + Register + ", count " + Quantity);
            }
        }

        /// <summary>
        /// CRC-16 with initial value 0xFFFF and reflected polynomial 0xA001 over the first Count
        /// bytes.
        /// </summary>
        private static UInt16 CountCrc(Byte[] Data, Int32 Count)
        {
            UInt16 Crc = 0xFFFF;
            for (Int32 Index = 0; Index < Count; Index++)
            {
                Crc ^= Data[Index];
                for (Int32 Bit = 0; Bit < 8; Bit++)
                {
                    Crc = (UInt16)((Crc & 1) != 0 ? (Crc >> 1) ^ 0xA001 : Crc >> 1);
                }
            }
            return Crc;
        }
    }
}
