/*
 * Polls one controller at address 1 over a serial line, asking for one register per timer tick and
 * decoding each reply into the matching temperature or pressure field. StartModBusComm opens the
 * port and starts a timer whose ServiceTimer1 callback builds and writes a read request. The
 * DataReceived handler checks the reply's CRC and stores the value according to LastObject, which
 * ServiceTimer1 advances. The register numbers, timer period, port number and enable flag can be
 * saved to or loaded from an XML file in the current directory, and must be loaded before
 * StartModBusComm to take effect.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;                                                                                   // XML-library for settings-file
using System.Runtime.InteropServices;                                                               // to be used with StructLayout
using System.Reflection;                                                                            // for assembly reflection
using System.IO.Ports;                                                                              // serial-comm

namespace ModBus_dll
{
	public class ModBusDll
	{
		#region publicdata
		/// <summary>
		/// Last value decoded from a valid reply, as a signed 16-bit number before any scaling.
		/// </summary>
		public short ModBusResult;
        /// <summary>
        /// Counts every DataReceived event, including ones whose byte count is not 7 and are then
        /// ignored.
        /// </summary>
        public int FrameCounter;
        /// <summary>
        /// Counts replies whose received CRC does not match the one computed over their first five
        /// bytes.
        /// </summary>
        public UInt32 CommErrors;

        private ushort LastSendObj;

        // For controlling which object which answered
        public short CoolTemp;                                                                      // Cooling-water temperature
        public short OilTemp;                                                                       // Lubrication-oil temperature
        public short IntakeTemp;                                                                    // Intake-Manifold temperature
        public short ExhaustTemp;                                                                   // Exhaust-Manifold Temperature
        public double OilPress;                                                                     // Lubrication-oil pressure
        public double MAP;                                                                          // Manifold Air Pressure

        /// <summary>
        /// Register addresses requested in the polling cycle; each is sent high byte first in the
        /// request frame.
        /// </summary>
        public UInt16 CoolTempObj = 10267;
        public UInt16 OilTempObj = 8213;
        public UInt16 OilPressObj = 10268;
        public UInt16 MAPObj = 9160;
        public UInt16 IntakeTempObj = 10267;
        public UInt16 ExhaustTempObj = 10267;
        /// <summary>
        /// Timer period in milliseconds; with six registers in the cycle, each value is refreshed
        /// once every six ticks, e.g. every 600 ms at the default of 100.
        /// </summary>
        public Int16 TimerInterval = 100;
        /// <summary>
        /// Appended to "COM" to name the port, so 2 opens COM2.
        /// </summary>
        public Byte ComPort = 2;
        /// <summary>
        /// Only the value 1 lets StartModBusComm open the port; any other value leaves it returning
        /// 0 without starting.
        /// </summary>
        public Int32 ModBusEnable = 1;
        #endregion
        #region privatedata
        TimerCallback Timer1CallBack;
        Timer Timer1;
        private SerialPort serialPort1 = null;
        /// <summary>
        /// Index of the next request in the six-step cycle; ServiceTimer1 advances it and the
        /// receive handler reads it to tell which register the reply belongs to.
        /// </summary>
        private Int32 LastObject = 0;
        /// <summary>
        /// Request frame: slave address, function, register high/low, count high/low, CRC low/high.
        /// </summary>
        private Byte[] ModBusDataFrame = new Byte[8];

        #endregion

        /********************************************************************************
		 * Class Constructor
		 ********************************************************************************/
		public ModBusDll() 
		{
            this.Timer1CallBack = new TimerCallback(this.ServiceTimer1);
		}// end constructor

        public String DLLversion
        {
            get
            {
                return "ModBus dll version :" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Returns 0 on success or when disabled, and 1 if creating or opening the port, or any
        /// later step, throws, e.g. when the named COM port does not exist.
        /// </summary>
        public Int32 StartModBusComm()
        {
            Int32 result = 0;
            
            if (this.ModBusEnable == 1)
            {

                try
                {
                    this.serialPort1 = new SerialPort("COM" + this.ComPort.ToString(), 9600, Parity.None, 8, StopBits.One);

                    if (!this.serialPort1.IsOpen)
                    {
                        this.serialPort1.Open();
                    }

                    while (!this.serialPort1.IsOpen) ;

                    // Due time 0 makes the first request go out at once, then one every
                    // TimerInterval milliseconds on a thread-pool thread.
                    this.Timer1 = new Timer(Timer1CallBack, null, 0, this.TimerInterval);

                    this.serialPort1.ReadTimeout = 100;
                    // A reply to one request is expected to be 7 bytes, so the event is raised
                    // once that many have arrived.
                    this.serialPort1.ReceivedBytesThreshold = 7;

                    this.serialPort1.DataReceived += new SerialDataReceivedEventHandler(serialPort1_DataReceived);


                }
                catch (Exception)
                {
                    result = 1;
                }
                

            }

            return result;
        }

        /// <summary>
        /// Always returns 0; does nothing if the port was never created or is already closed.
        /// </summary>
        public Int32 StopModBusComm()
        {
            Int32 result = 0;
            if (this.serialPort1 != null && this.serialPort1.IsOpen)
            {

                // Disposing the timer stops new ticks, but a callback already running may still
                // write; the pause gives it and any reply time to finish before the port closes.
                Timer1.Dispose();
                Thread.Sleep(500);

                this.serialPort1.Close();
                
            }
            return result;
        }

        public void SaveModBusSettings()
        {
            // Settings live in the working directory, not beside the assembly, so the path changes
            // with the process's current directory.
            string SettingsFile = Path.Combine(Directory.GetCurrentDirectory(), "ModBusSettings.xml");

            XmlTextWriter writer = new XmlTextWriter(SettingsFile, Encoding.ASCII);

            // start writing
            writer.WriteStartDocument();

            // Element order matters: ReadModBusSettings reads these back by position, not by name,
            // so any reordering here must be mirrored there.
            writer.WriteStartElement("Settings");
            writer.WriteElementString("CoolTempObj", this.CoolTempObj.ToString());
            writer.WriteElementString("OilTempObj", this.OilTempObj.ToString());
            writer.WriteElementString("OilPressObj", this.OilPressObj.ToString());
            writer.WriteElementString("MAPObj", this.MAPObj.ToString());
            writer.WriteElementString("IntakeTempObj", this.IntakeTempObj.ToString());
            writer.WriteElementString("ExhaustTempObj", this.ExhaustTempObj.ToString());
            writer.WriteElementString("TimerInterval", this.TimerInterval.ToString());
            writer.WriteElementString("ComPort", this.ComPort.ToString());
            writer.WriteElementString("ModBusEnable", this.ModBusEnable.ToString());


            // END writing 
            writer.WriteEndElement();

            // finish the document
            writer.Close();
        }

        /// <summary>
        /// Throws if the file is missing, if an element is out of the written order, or if its
        /// content is not an integer.
        /// </summary>
        public void ReadModBusSettings()
        {
            string SettingsFile = Path.Combine(Directory.GetCurrentDirectory(), "ModBusSettings.xml");
            using (XmlTextReader reader = new XmlTextReader(SettingsFile))                          // closed on the exception paths too
            {
                reader.XmlResolver = null;                                                          // no external entities


                reader.ReadStartElement();

                // Outside a checked context the casts wrap rather than fail, e.g. 70000 stored as a
                // UInt16 becomes 70000 - 65536 = 4464.
                this.CoolTempObj = (UInt16)reader.ReadElementContentAsInt();
                this.OilTempObj = (UInt16)reader.ReadElementContentAsInt();
                this.OilPressObj = (UInt16)reader.ReadElementContentAsInt();
                this.MAPObj = (UInt16)reader.ReadElementContentAsInt();
                this.IntakeTempObj = (UInt16)reader.ReadElementContentAsInt();
                this.ExhaustTempObj = (UInt16)reader.ReadElementContentAsInt();
                this.TimerInterval = (Int16)reader.ReadElementContentAsInt();
                this.ComPort = (Byte)reader.ReadElementContentAsInt();
                this.ModBusEnable = reader.ReadElementContentAsInt();

                reader.ReadEndElement();
            }


        }
        
		/********************************/
		/*       Private Methods        */
		/********************************/

        private void GenerateModBusFrame(UInt16 ObjectNumber)
        {
            UIntToByte Convert = new UIntToByte();
            UInt16 CRC = 0;

            // create the instruction frame to send
            this.ModBusDataFrame[0] = 1;                                                            // Always 1 since we only have to talk with ONE device
            this.ModBusDataFrame[1] = 3;                                                            // Always 3 since we only want to read from ONE or MORE registers and we only talk with ONE device
            // Example: register 10267 is 0x281B, giving byte 2 = 0x28 and byte 3 = 0x1B; this
            // split relies on the host storing the low byte first, as little-endian x86 does.
            Convert.Value = ObjectNumber;                                                           // since value is a 16bit unsigned int, and its represented as bytes, 
            this.ModBusDataFrame[2] = Convert.MSB;                                                  // we fake its data structure by first assigning it to the 
            this.ModBusDataFrame[3] = Convert.LSB;                                                  // Union UIntToByte, containing same memory placements but different datatypes,
                                                                                                    // and then we can assigned the Value and its related MSB and LSB
            Convert.Value = 1;                                                                      // Always 1 since we read ONE register, whose TWO bytes represent one signed int
            this.ModBusDataFrame[4] = Convert.MSB;
            this.ModBusDataFrame[5] = Convert.LSB;

            // The CRC covers bytes 0 to 5, because count_CRC skips the last two slots of the array
            // it is given.
            CRC = count_CRC(this.ModBusDataFrame);                                                  // get the CRC checksum

            Convert.Value = CRC;                                                                    // same procedure as above but in the opposite directions...
            // The CRC goes on the wire low byte first, the reverse of the register and count
            // fields.
            this.ModBusDataFrame[6] = Convert.LSB;
            this.ModBusDataFrame[7] = Convert.MSB;

        }

        /// <summary>
        /// Bytes 3 and 4 carry the register value high byte first; e.g. 0x01 then 0x2C gives 300,
        /// and 0xFF then 0xFE gives -2 since the value is signed.
        /// </summary>
        private Int16 AnalyseModBusFrame(Byte[] Frame)
        {
            IntToByte Convert = new IntToByte();

            Convert.MSB = Frame[3];                                                                 // convert result from serial format to normal datavariable format
            Convert.LSB = Frame[4];

            return Convert.Value;
        }

        /// <summary>
        /// Assumes a 7-byte reply whose CRC sits in bytes 5 (low) and 6 (high); the receive handler
        /// only calls it with exactly 7 bytes.
        /// </summary>
        private bool ValidateModBusFrame(Byte[] Frame)
        {
            UInt16 BufferedCRCcounter = 0;
            UIntToByte Convert = new UIntToByte();

            bool ModBusFrameIsValid = false;

            BufferedCRCcounter = this.count_CRC(Frame);

            Convert.LSB = Frame[5];                                                                 // convert received CRC-checksum from serial format to normal UInt datavariable format
            Convert.MSB = Frame[6];

            if (Convert.Value != BufferedCRCcounter)
            {
                ModBusFrameIsValid = false;
                this.CommErrors++;
            }
            else
            {
                ModBusFrameIsValid = true;
            }

            return ModBusFrameIsValid;
        }

        /// <summary>
        /// CRC-16 with initial value 0xFFFF and reflected polynomial 0xA001, taken over every byte
        /// except the last two, which are the slots the CRC itself occupies.
        /// </summary>
        private UInt16 count_CRC(Byte[] Data)
        {
            UInt16 Crc = 0xFFFF;		// default 0xFFFF
            int i = Data.Length;
            // For an 8-byte array, i takes 7 down to 2 inside the loop, so the index Length-1-i
            // runs 0 through 5; for a 7-byte reply it runs 0 through 4.
            while (i-- > 2)
            {
                Crc ^= Data[Data.Length - 1 - i];

                for (int j = 0; j < 8; j++)
                {
                    // If the low bit is set, shift right and fold in the polynomial; otherwise
                    // just shift.
                    if ((Crc & 0x1) >= 1)
                    {
                        Crc >>= 1;
                        Crc ^= 0xA001;
                    }
                    else
                    {
                        Crc >>= 1;
                    }
                }
            }

            return Crc;
        }

        /// <summary>
        /// Reads whatever is buffered at the moment of the call, so the array length follows
        /// BytesToRead, not a fixed frame size.
        /// </summary>
        private byte[] ReadData()
        {
            int Count = this.serialPort1.BytesToRead;

            byte[] Buffer = new byte[Count];
            serialPort1.Read(Buffer, 0, Count);
            return Buffer;
        }

        private void ServiceTimer1(Object ar)
        {
            // Dropping leftover bytes before each request keeps a late or partial reply from being
            // read as the answer to this one.
            this.serialPort1.DiscardInBuffer();

            // Post-increment leaves LastObject holding the index of the next request, e.g. after
            // case 0 sends the coolant register it is 1; case 5 sets it back to 0 instead of 6.
            switch (LastObject++)
            {
                case 0:
                    this.GenerateModBusFrame(this.CoolTempObj);
                    this.LastSendObj = this.CoolTempObj;
                    this.serialPort1.Write(this.ModBusDataFrame, 0, this.ModBusDataFrame.Length);
                    break;

                case 1:
                    this.GenerateModBusFrame(this.OilTempObj);
                    this.LastSendObj = this.OilTempObj;
                    this.serialPort1.Write(this.ModBusDataFrame, 0, this.ModBusDataFrame.Length);
                    break;

                case 2:
                    this.GenerateModBusFrame(this.OilPressObj);
                    this.LastSendObj = this.OilPressObj;
                    this.serialPort1.Write(this.ModBusDataFrame, 0, this.ModBusDataFrame.Length);
                    break;

                case 3:
                    this.GenerateModBusFrame(this.MAPObj);
                    this.LastSendObj = this.MAPObj;
                    this.serialPort1.Write(this.ModBusDataFrame, 0, this.ModBusDataFrame.Length);
                    break;

                case 4:
                    this.GenerateModBusFrame(this.IntakeTempObj);
                    this.LastSendObj = this.IntakeTempObj;
                    this.serialPort1.Write(this.ModBusDataFrame, 0, this.ModBusDataFrame.Length);
                    break;

                case 5:
                    this.GenerateModBusFrame(this.ExhaustTempObj);
                    this.LastSendObj = this.ExhaustTempObj;
                    this.serialPort1.Write(this.ModBusDataFrame, 0, this.ModBusDataFrame.Length);
                    LastObject = 0;
                    break;
            }




        }

        /// <summary>
        /// Runs on a serial-port thread separate from the timer callback; both read and write
        /// LastObject.
        /// </summary>
        private void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            Byte[] ReceivedFrame;
            SerialPort port = (SerialPort)sender;
            this.FrameCounter++;
            
            // Any other count, short or long, is skipped without reading, and the buffer is then
            // cleared by the next timer tick.
            if (port.BytesToRead == 7)                                                              // Check that we have a correct amount of bytes in our port
            {

                ReceivedFrame = this.ReadData();

                if (this.ValidateModBusFrame(ReceivedFrame))
                {
                    this.ModBusResult = this.AnalyseModBusFrame(ReceivedFrame);


                    // LastObject is one past the request just sent, so 1 means the coolant request
                    // went out last, 2 oil temperature, and so on, with 0 meaning the exhaust
                    // request from case 5.
                    if (this.LastObject == 1)
                    {
                        this.CoolTemp = this.ModBusResult;
                    }
                    if (this.LastObject == 2)
                    {
                        this.OilTemp = this.ModBusResult;
                    }

                    if (this.LastObject == 3)
                    {
                        // Pressures are scaled by 1/100, e.g. a raw 300 becomes 3.00; temperatures
                        // are stored raw.
                        this.OilPress = this.ModBusResult / 100.0;
                    }
                    if (this.LastObject == 4)
                    {
                        this.MAP = this.ModBusResult / 100.0;
                    }
                    if (this.LastObject == 5)
                    {
                        this.IntakeTemp = this.ModBusResult;
                    }
                    if (this.LastObject == 0)
                    {
                        this.ExhaustTemp = this.ModBusResult;
                    }
                }


                
            }
            
        }
	}// end class-declaration

    #region UnionStructs

    /// <summary>
    /// Overlays a signed 16-bit value on its two bytes; LSB at offset 0 matches the low byte only
    /// on a little-endian host.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct IntToByte
        {
            [FieldOffset(0)]
            public Int16 Value;

            [FieldOffset(0)]
            public Byte LSB;

            [FieldOffset(1)]
            public Byte MSB;
        }

    /// <summary>
    /// Unsigned twin of IntToByte, used to split request fields and CRCs and to join a received
    /// CRC.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct UIntToByte
        {
            [FieldOffset(0)]
            public UInt16 Value;

            [FieldOffset(0)]
            public byte LSB;

            [FieldOffset(1)]
            public byte MSB;
        }
    #endregion
	
}// end namespace-declaration
