/*
 * Builds and parses EtherNet/IP encapsulation frames for a device by marshalling packed structs to
 * and from byte arrays. SendEncapsulation assembles a request from the inside out, prepending each
 * layer with Combine, and returns the frame it also keeps in mSendMsgBufer. ReceiveEncapsulation
 * peels a reply apart layer by layer with BytesToStruct and Separate, checks its fields against
 * what was sent and stores the results in public fields. A valid RegisterSession reply sets
 * mSessionHandle for later requests. Each send draws a new mSenderContext that the next SendRRData
 * reply must echo, and the date in mConfigureData picks which settings layout is written back.
 */
using System.Runtime.InteropServices;

namespace GW7472Utility
{
    public class EipEncapsulationPack
    {
        //EIP Encapsulation Commands
        /// <summary>
        /// Values are the wire command codes. ReceiveEncapsulation casts the reply's Command to
        /// this enum, and codes it does not handle fall through its switch.
        /// </summary>
        public enum EncapsulationCommands : int
        {
            Nop = 0x0000,
            ListServices = 0x0004,
            ListIdentity = 0x0063,
            ListInterfaces = 0x0064,
            RegisterSession = 0x0065,
            UnRegisterSession = 0x0066,
            SendRRData = 0x006F,
            SendUnitData = 0x0070,
        }

        /// <summary>
        /// Every struct here uses Pack = 1, so Marshal.SizeOf is the plain sum of field sizes and
        /// fields map byte for byte onto the wire in host byte order, with no padding. This header
        /// is 2+2+4+4+8+4 = 24 bytes, which is the minimum reply length ReceiveEncapsulation
        /// accepts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct EncapsulationHeader
        {
            public ushort Command;
            public ushort Length;
            public uint SessionHandle;
            public uint Status;
            public ulong SenderContext;
            public uint Options;
        }
        //Register Session Specific Data
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SessionCommandSpecificData
        {
            /// <summary>
            /// The whole body is four bytes. A RegisterSession reply is accepted only with version
            /// 1 and zero flags, the same values the request sends.
            /// </summary>
            public ushort ProtocolVersion;
            public ushort OptionFlags;
        }
        /// <summary>
        /// This is read as a fixed 39-byte block right after the header. NameLength bytes of name
        /// follow it, and ReceiveEncapsulation copies them into Data, so the name itself is not
        /// part of the struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ListIdentityData
        {
            public ushort TypeCode;
            public ushort Length;
            public ushort EncapsulationVersion;
            public ushort SocketAddress;
            public ushort SinFamily;
            public ushort SinPort;
            public uint SinAddr;
            public ulong SinZero;
            public ushort VendorID;
            public ushort DeviceType;
            public ushort ProductCode;
            public byte MajorRevision;
            public byte MinorRevision;
            public ushort Status;
            public uint SerialNumber;
            public byte NameLength;
        }
        /// <summary>
        /// Six bytes, made of a 4-byte interface handle and a 2-byte timeout. It sits directly
        /// after the encapsulation header in SendRRData and SendUnitData frames.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CommandSpecificData
        {
            public uint InterfaceHandle;
            public ushort Timeout;
        }
        
        //SendRRData Sepcific Format
        /// <summary>
        /// This is the 4-byte item header. Length counts only the item data that follows it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CommonPacketFormat
        {
            public ushort TypeID;
            public ushort Length;
            //data[n]
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CIPRequestFormat
        {
            public byte Service;
            public byte PathSize;
        }

        /// <summary>
        /// These are the first four bytes of a reply's data item. A reply passes only when
        /// GeneralStatus and SizeofAdditionalStatus are both zero, so no additional status words
        /// sit before the service data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CIPResposeFormat
        {
            public byte RService;
            public byte Reserved;
            public byte GeneralStatus;
            public byte SizeofAdditionalStatus;
            //Data Start()
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PathData //Don't use ItemCount to parse segment data in class service codes
        {
            public byte Segment;
            public byte Value;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ElectronicKeySegment
        {
            public byte Segment;
            public byte KeyFormat;
            public ushort TVendorID;
            public ushort DeviceType;
            public ushort TProductCode;
            public byte MajorRevision;
            public byte MinorRevision;
        }
        /// <summary>
        /// 36 bytes when packed, ending with ConnectionPathSize. The connection path itself is not
        /// part of the struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ForwardOpenRequestCommandSpecificData
        {
            public byte Time_tick;
            public byte Time_out_tick;
            public uint O2TNetworkConnectionID;
            public uint T2ONetworkConnectionID;
            public ushort ConnectionSerialNumber;
            public ushort OVendorID;
            public uint OSerialNumber;
            public byte ConnectionTimeoutMultiplier;
            public byte Reserved1;
            public byte Reserved2;
            public byte Reserved3;
            public uint O2TRPI;
            public ushort O2TNetworkConnectionParameters;
            public uint T2ORPI;
            public ushort T2ONetworkConnectionParameters;
            public byte TransportTypeTrigger;
            public byte ConnectionPathSize;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ForwardOpenResponseCommandSpecificData
        {
            public uint O2TNetworkConnectionID;
            public uint T2ONetworkConnectionID;
            public ushort ConnectionSerialNumber;
            public ushort OVendorID;
            public uint OSerialNumber;
            public uint O2TAPI;
            public uint T2OAPI;
            public byte ApplicationReplySize;
            public byte Reserved;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ForwardCloseRequestCommandSpecificData
        {
            public byte Time_tick;
            public byte Time_out_tick;
            public ushort ConnectionSerialNumber;
            public ushort OVendorID;
            public uint OSerialNumber;
            public byte ConnectionPathSize;
            public byte Reserved;

        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ForwardCloseResponseCommandSpecificData
        {
            public ushort ConnectionSerialNumber;
            public ushort OVendorID;
            public uint OSerialNumber;
            public byte ApplicationReplySize;
            public byte Reserved;
        }
        /// <summary>
        /// 20 bytes: a 4-byte item header followed by a 16-byte socket address.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SocketAddressInfo
        {
            public ushort TypeID;
            public ushort Length;
            public ushort SinFamily;
            public ushort SinPort;
            public uint SinAddr;
            public ulong SinZero;
        }
        /// <summary>
        /// The device settings record, 588 bytes when marshalled. Each ByValArray is laid out
        /// inline at its SizeConst length, and the two 30-entry MBRequestData tables take 240 bytes
        /// each. Crc16 fills the last two bytes, so the CRC is computed over the first 586.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ConfigureData
        {
            public ushort Year;
            public byte Month;
            public byte Day;
            public uint SerialNumber;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] Mac;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] IPAddress;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] IPNetMask;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] IPGWAddr;
            public byte DHCPEnable;
            public byte ModbusBaudRate;
            public byte ModbusDataBits;
            public byte ModbusStopBits;
            public byte ModbusParity;
            public ushort ModbusScanDelay;
            public ushort EIPInputLength;
            public ushort EIPOutputLength;
            public byte ByteOrder;
            public byte HWMode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] TCP_SVR_IPAddress;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
            public MBRequestData[] ModbusRequestData;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
            public MBRequestData[] ModbusRequestData_TCP;

            public byte ModbusEnable;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public byte[] MVE_PowerOnValue;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] IOM_PowerOnValue;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public byte[] MVE_SafeValue;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] IOM_SafeValue;
            public byte SafeDelay;
            public byte ENABLE_SV;
            public byte ENABLE_POV;
            public byte ENABLE_SafeDelay;
            public ushort Crc16;
        }

        /// <summary>
        /// An alternate settings record of 962 bytes. It ends after ModbusEnable and gives the
        /// second request table 80 entries (640 bytes) instead of 30. Both SendEncapsulation and
        /// ReceiveEncapsulation choose between this layout and ConfigureData.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct v198bfr_ConfigureData
        {
            public ushort Year;
            public byte Month;
            public byte Day;
            public uint SerialNumber;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] Mac;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] IPAddress;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] IPNetMask;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] IPGWAddr;
            public byte DHCPEnable;
            public byte ModbusBaudRate;
            public byte ModbusDataBits;
            public byte ModbusStopBits;
            public byte ModbusParity;
            public ushort ModbusScanDelay;
            public ushort EIPInputLength;
            public ushort EIPOutputLength;
            public byte ByteOrder;
            public byte HWMode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] TCP_SVR_IPAddress;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
            public MBRequestData[] ModbusRequestData;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            public MBRequestData[] ModbusRequestData_TCP;
            public byte ModbusEnable;
            public ushort Crc16;
        }
        /// <summary>
        /// Each entry is eight bytes (1+1+2+2+2), which fixes the table sizes in both settings
        /// records.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct MBRequestData
        {
            public byte ucId;
            public byte ucFunction;
            public ushort usAddress;
            public ushort usCount;
            public ushort usStartData;
        }

        /// <summary>
        /// These fields hold the last value built or parsed. After ReceiveEncapsulation they
        /// reflect the latest reply, even when it returned false partway through.
        /// </summary>
        public EncapsulationHeader mEncapsulationHeader;
        public ushort mItemCount;
        public CommonPacketFormat mAdressCommonPacketFormat;
        public CommonPacketFormat mDataCommonPacketFormat;
        public CommandSpecificData mCommandSpecificData;
        public SessionCommandSpecificData mSessionCommandSpecificData;
        public ListIdentityData mListIdentityData;
        public CIPRequestFormat mCIPRequestFormat;
        public CIPResposeFormat mCIPResposeFormat;
        public ConfigureData mConfigureData;
        public v198bfr_ConfigureData v198bfr_mConfigureData;
        /// <summary>
        /// Holds the name bytes from the last ListIdentity reply, NameLength long; no other reply
        /// fills it.
        /// </summary>
        public byte[] Data;
        /// <summary>
        /// Random.Next is non-negative and below int.MaxValue, so only the low 31 bits can be set.
        /// SendRRData and SendUnitData put this value in the header, and a SendRRData reply must
        /// echo it.
        /// </summary>
        public ulong mSenderContext;
        public byte[] mSendMsgBufer;
        /// <summary>
        /// Stays zero until a valid RegisterSession reply stores the device's handle.
        /// UnRegisterSession, SendRRData and SendUnitData requests carry it, and SendRRData replies
        /// must match it.
        /// </summary>
        public uint mSessionHandle;
        public Crc16 mCrc16;
        /// <summary>
        /// Seeds mSenderContext, although every SendEncapsulation call draws a new value before
        /// building a frame.
        /// </summary>
        public EipEncapsulationPack()
        {
            System.Random rnd = new System.Random();
            mSenderContext = (uint)rnd.Next();
        }
        /// <summary>
        /// Builds one request frame for the given command and returns it; only SendRRData and
        /// SendUnitData use data. Because each call draws a new sender context, a SendRRData reply
        /// must be parsed before the next call. A command value outside the enum matches no case
        /// and returns the previous mSendMsgBufer.
        /// </summary>
        public byte[] SendEncapsulation(EncapsulationCommands command, byte[] data)
        {
            string cmpDate = null;
            //*-------------Initial mEncapsulationHeader and mCommandSpecificData------------*//
            mEncapsulationHeader = new EncapsulationHeader();
            // The header and both command-specific structs are reset so that no field carries over
            // from a previous call. The item structs and mItemCount are not reset here; the
            // SendRRData case sets them in full.
            mCommandSpecificData = new CommandSpecificData();
            mSessionCommandSpecificData = new SessionCommandSpecificData();
            //*-------------Initial SenderContext------------*//
            System.Random rnd = new System.Random();
            mSenderContext = (uint)rnd.Next();
            //---------------------------------------------------
            switch (command)
            {
                // Nop and ListIdentity send only the 24-byte header, with every field zero apart
                // from Command.
                case EncapsulationCommands.Nop:
                    mEncapsulationHeader.Command = (ushort)EncapsulationCommands.Nop;
                    mEncapsulationHeader.Length = 0;
                    mEncapsulationHeader.SessionHandle = 0x00000000;
                    mEncapsulationHeader.Status = 0x00000000;
                    mEncapsulationHeader.SenderContext = 0x0000000000000000;
                    mEncapsulationHeader.Options = 0x00000000;
                    mSendMsgBufer = StructToBytes(mEncapsulationHeader);
                    break;
                case EncapsulationCommands.ListIdentity:
                    mEncapsulationHeader.Command = (ushort)EncapsulationCommands.ListIdentity;
                    mEncapsulationHeader.Length = 0;
                    mEncapsulationHeader.SessionHandle = 0x00000000;
                    mEncapsulationHeader.Status = 0x00000000;
                    mEncapsulationHeader.SenderContext = 0x0000000000000000;
                    mEncapsulationHeader.Options = 0x00000000;
                    mSendMsgBufer = StructToBytes(mEncapsulationHeader);
                    break;
                // Bare headers too; every field but Command stays zero from the reset above.
                case EncapsulationCommands.ListServices:
                case EncapsulationCommands.ListInterfaces:
                    mEncapsulationHeader.Command = (ushort)command;
                    mSendMsgBufer = StructToBytes(mEncapsulationHeader);
                    break;
                // The frame is the 24-byte header plus 4 bytes of version and flags, 28 bytes in
                // all. SenderContext is zero, which is what the reply check in
                // ReceiveEncapsulation expects.
                case EncapsulationCommands.RegisterSession:
                    mSessionCommandSpecificData.ProtocolVersion = 0x0001;
                    mSessionCommandSpecificData.OptionFlags = 0x0000;
                    mEncapsulationHeader.Command = (ushort)EncapsulationCommands.RegisterSession;
                    mEncapsulationHeader.Length = 4;  //Serssion Command Specific Data Length :2+2Bytes
                    mEncapsulationHeader.SessionHandle = 0x00000000; // Conference Sessions,but there is no target to send this command
                    mEncapsulationHeader.Status = 0x00000000; // Client's code Should Always Clear the Status ,and the Server Reply by 
                    mEncapsulationHeader.SenderContext = 0x00000000;
                    mEncapsulationHeader.Options = 0x00000000; //All Bits are revised,should be zero
                    mSendMsgBufer = Combine(mEncapsulationHeader, mSessionCommandSpecificData);
                    break;
                // Sends the stored handle with no body; mSessionHandle itself is not cleared.
                case EncapsulationCommands.UnRegisterSession:
                    mEncapsulationHeader.Command = (ushort)EncapsulationCommands.UnRegisterSession;
                    mEncapsulationHeader.Length = 0;  // No Command Specific Data
                    mEncapsulationHeader.SessionHandle = mSessionHandle; // Conference Sessions,but there is no target to send this command
                    mEncapsulationHeader.Status = 0x00000000; // Client's code Should Always Clear the Status ,and the Server Reply by 
                    mEncapsulationHeader.SenderContext = 0x00000000;
                    mEncapsulationHeader.Options = 0x00000000; //All Bits are revised,should be zero
                    mSendMsgBufer = StructToBytes(mEncapsulationHeader);
                    break;
                // The frame is built inside out: the data item first, then the address item, item
                // count, command-specific data and header are each prepended. For an 8-byte
                // request: 4+8 = 12, plus the 4-byte address item gives 16, plus the 2-byte count
                // gives 18, plus 6 bytes of command-specific data gives 24. That 24 becomes the
                // header Length, giving a 48-byte frame.
                case EncapsulationCommands.SendRRData:
                    //*-------------------Data Command specific Data  Content-------------------------*//
                    mDataCommonPacketFormat.TypeID = 0x00B2;
                    // Length is fixed at 8 rather than taken from data.Length. For 0x33 and 0x99
                    // the settings record size is added to it below.
                    mDataCommonPacketFormat.Length = 8;
                    // 0x33 and 0x99 add the settings. Any other request goes out as it is.
                    switch (data[0])
                    {
                        // data must hold at least one byte, because its first byte picks the case.
                        case 0x32:
                        default:
                            mSendMsgBufer = Combine(mDataCommonPacketFormat, data);
                            break;
                        // The layout depends on the date stored in mConfigureData, which an 0xB2
                        // reply fills. When the year/month/day text equals one fixed date string,
                        // v198bfr_mConfigureData is sent instead. Month and Day are not
                        // zero-padded, so month 3 formats as "3", not "03".
                        case 0x33:
                        case 0x99:
                            mCrc16 = new Crc16();
                            cmpDate = mConfigureData.Year.ToString() + "/" + mConfigureData.Month.ToString() + "/" + mConfigureData.Day.ToString();
                            if (string.Equals(cmpDate, "2019/11/18"))
                            {
                                byte[] v198bfr_Buf = StructToBytes(v198bfr_mConfigureData);
                                // The CRC covers all but the last two bytes, so the stale Crc16
                                // value in this first serialisation is left out, here 962 - 2 =
                                // 960 bytes. Combine then marshals the struct again with the new
                                // value in place.
                                v198bfr_mConfigureData.Crc16 = mCrc16.Start(v198bfr_Buf, 0, (Marshal.SizeOf(v198bfr_mConfigureData) - 2)); //save CRC-16 Value
                                // The item Length becomes 8 + 962 = 970.
                                mDataCommonPacketFormat.Length += (ushort)Marshal.SizeOf(v198bfr_mConfigureData);
                                mSendMsgBufer = Combine(data, v198bfr_mConfigureData);
                                // The record follows the request bytes, and the data item header
                                // goes in front of both.
                                mSendMsgBufer = Combine(mDataCommonPacketFormat, mSendMsgBufer);
                            }
                            else
                            {
                                byte[] mConfigureDataBuf = StructToBytes(mConfigureData);
                                // Same order for the 588-byte layout: the CRC is taken over 586
                                // bytes and stored, then the struct is marshalled again by
                                // Combine. Reversing these steps would send the old CRC.
                                mConfigureData.Crc16 = mCrc16.Start(mConfigureDataBuf, 0, (Marshal.SizeOf(mConfigureData) - 2)); //save CRC-16 Value

                                // The item Length becomes 8 + 588 = 596.
                                mDataCommonPacketFormat.Length += (ushort)Marshal.SizeOf(mConfigureData);
                                mSendMsgBufer = Combine(data, mConfigureData);
                                mSendMsgBufer = Combine(mDataCommonPacketFormat, mSendMsgBufer);
                            }

                            break;
                    }
                    //*-------------------Address Command specific Data  Content-------------------------*//
                    mAdressCommonPacketFormat.TypeID = 0x0000;
                    // An empty address item (type 0, length 0) goes before the data item; the
                    // reply check expects the same pair.
                    mAdressCommonPacketFormat.Length = 0;
                    mSendMsgBufer = Combine(mAdressCommonPacketFormat, mSendMsgBufer);
                    //*-------------------Item Count Content-------------------------*//
                    mItemCount = 0x0002;
                    // A count of 2 matches the address and data items just added.
                    mSendMsgBufer = Combine(mItemCount, mSendMsgBufer);
                    mCommandSpecificData.InterfaceHandle = 0x00000000;
                    mCommandSpecificData.Timeout = 0x0400;
                    mSendMsgBufer = Combine(mCommandSpecificData, mSendMsgBufer);
                    mEncapsulationHeader.Command = (ushort)EncapsulationCommands.SendRRData;
                    // Length counts everything after the 24-byte header. The ushort cast keeps
                    // only the low 16 bits if the total exceeds 65535.
                    mEncapsulationHeader.Length = (ushort)mSendMsgBufer.Length;
                    mEncapsulationHeader.SessionHandle = mSessionHandle;
                    mEncapsulationHeader.Status = 0x00000000; // Client's code Should Always Clear the Status ,and the Server Reply by 
                    mEncapsulationHeader.SenderContext = mSenderContext;
                    mEncapsulationHeader.Options = 0x00000000; //All Bits are revised,should be zero
                    mSendMsgBufer = Combine(mEncapsulationHeader, mSendMsgBufer);
                    break;

                // Only the command-specific data goes in front of data, so data must already
                // contain its item count and items. The header Length is that total.
                case EncapsulationCommands.SendUnitData:
                    mCommandSpecificData.InterfaceHandle = 0x00000000;
                    mCommandSpecificData.Timeout = 0x0400;
                    mSendMsgBufer = Combine(mCommandSpecificData, data);
                    mEncapsulationHeader.Command = (ushort)EncapsulationCommands.SendUnitData;
                    mEncapsulationHeader.Length = (ushort)mSendMsgBufer.Length;
                    mEncapsulationHeader.SessionHandle = mSessionHandle;
                    mEncapsulationHeader.Status = 0x00000000; // Client's code Should Always Clear the Status ,and the Server Reply by 
                    mEncapsulationHeader.SenderContext = mSenderContext;
                    mEncapsulationHeader.Options = 0x00000000; //All Bits are revised,should be zero
                    mSendMsgBufer = Combine(mEncapsulationHeader, mSendMsgBufer);
                    break;
            }

            return mSendMsgBufer;
        }
        /// <summary>
        /// Parses one reply held entirely in rxbuf and returns whether it passed the checks for its
        /// command. A reply whose command has no case here, such as Nop, ListServices or
        /// SendUnitData, returns true with only the header stored. Each case checks lengths before
        /// calling BytesToStruct, so short input gives false instead of an exception.
        /// </summary>
        public bool ReceiveEncapsulation(byte[] rxbuf)
        {
            bool ret = true;
            // Null input, or anything shorter than 24 bytes, is rejected before any field changes.
            if (rxbuf == null || rxbuf.Length < Marshal.SizeOf(typeof(EncapsulationHeader)))
            {
                return false;
            }
            mEncapsulationHeader = (EncapsulationHeader)BytesToStruct(rxbuf, (mEncapsulationHeader.GetType()));
            // Separate returns a new array without the header; for example, a 28-byte
            // RegisterSession reply leaves 4 bytes.
            rxbuf = Separate(rxbuf, Marshal.SizeOf(mEncapsulationHeader));
            switch ((EncapsulationCommands)mEncapsulationHeader.Command)
            {
                case EncapsulationCommands.RegisterSession:
                    // A reply shorter than the 4-byte body returns false and leaves mSessionHandle
                    // as it was.
                    if (rxbuf.Length < Marshal.SizeOf(typeof(SessionCommandSpecificData)))
                    {
                        ret = false;
                        break;
                    }

                    mSessionCommandSpecificData = (SessionCommandSpecificData)BytesToStruct(rxbuf, (mSessionCommandSpecificData.GetType()));
                    // The handle is saved only when every field matches what the request sent and
                    // Length is exactly 4. Otherwise mSessionHandle keeps its previous value.
                    if (mEncapsulationHeader.Command == (ushort)EncapsulationCommands.RegisterSession &&
                        mEncapsulationHeader.Length == 0x0004 &&
                        mEncapsulationHeader.Status == 0x00000000 &&
                        mEncapsulationHeader.SenderContext == 0x0000000000000000 &&
                        mEncapsulationHeader.Options == 0x00000000 &&
                        mSessionCommandSpecificData.ProtocolVersion == 0x0001 &&
                        mSessionCommandSpecificData.OptionFlags == 0x0000)
                    {
                        mSessionHandle = mEncapsulationHeader.SessionHandle;
                    }
                    else
                    {

                        ret = false;
                    }

                    break;
                case EncapsulationCommands.ListIdentity:
                    // The 39-byte block must be present, followed by NameLength bytes of name. For
                    // example, a NameLength of 10 needs at least 49 bytes after the header.
                    if (rxbuf.Length < Marshal.SizeOf(typeof(ListIdentityData)))
                    {
                        ret = false;
                        break;
                    }

                    mListIdentityData = (ListIdentityData)BytesToStruct(rxbuf, (mListIdentityData.GetType()));
                    rxbuf = Separate(rxbuf, Marshal.SizeOf(mListIdentityData));
                    if (rxbuf.Length < mListIdentityData.NameLength)
                    {
                        ret = false;
                        break;
                    }
                    Data = new byte[mListIdentityData.NameLength];
                    System.Buffer.BlockCopy(rxbuf, 0, Data, 0, mListIdentityData.NameLength);
                    rxbuf = Separate(rxbuf, mListIdentityData.NameLength);
                    // Data is already filled by this point, so it keeps the name even when this
                    // header check fails and false is returned.
                    if ((mEncapsulationHeader.Command == (ushort)EncapsulationCommands.ListIdentity &&
                        mEncapsulationHeader.SessionHandle == 0x00000000 &&
                        mEncapsulationHeader.Status == 0x00000000 &&
                        mEncapsulationHeader.SenderContext == 0x0000000000000000 &&
                        mEncapsulationHeader.Options == 0x00000000) == false)
                    {
                        ret = false;
                    }

                    break;
                case EncapsulationCommands.SendRRData:
                    // Needs 6 bytes of command-specific data. After the header checks, at least 2
                    // + 4 + 4 = 10 more bytes must remain for the item count and both item
                    // headers.
                    if (rxbuf.Length < Marshal.SizeOf(typeof(CommandSpecificData)))
                    {
                        ret = false;
                        break;
                    }
                    mCommandSpecificData = (CommandSpecificData)BytesToStruct(rxbuf, (mCommandSpecificData.GetType()));
                    rxbuf = Separate(rxbuf, Marshal.SizeOf(mCommandSpecificData));
                    // SessionHandle must equal mSessionHandle, and SenderContext must equal the
                    // value drawn by the most recent SendEncapsulation call.
                    if (mEncapsulationHeader.Command == (ushort)EncapsulationCommands.SendRRData &&
                        mEncapsulationHeader.SessionHandle == mSessionHandle &&
                        mEncapsulationHeader.Status == 0x00000000 &&
                        mEncapsulationHeader.SenderContext == mSenderContext &&
                        mEncapsulationHeader.Options == 0x00000000 &&
                        mCommandSpecificData.InterfaceHandle == 0x00000000 &&
                        mCommandSpecificData.Timeout == 0x0000 &&
                        rxbuf.Length >= Marshal.SizeOf(typeof(ushort)) + 2 * Marshal.SizeOf(typeof(CommonPacketFormat)))
                    {
                        // The item count is read but not compared; only the two item headers after
                        // it are validated.
                        mItemCount = (ushort)BytesToStruct(rxbuf, (mItemCount.GetType()));
                        rxbuf = Separate(rxbuf, Marshal.SizeOf(mItemCount));
                        mAdressCommonPacketFormat = (CommonPacketFormat)BytesToStruct(rxbuf, (mAdressCommonPacketFormat.GetType()));
                        rxbuf = Separate(rxbuf, Marshal.SizeOf(mAdressCommonPacketFormat));
                        mDataCommonPacketFormat = (CommonPacketFormat)BytesToStruct(rxbuf, (mDataCommonPacketFormat.GetType()));
                        rxbuf = Separate(rxbuf, Marshal.SizeOf(mDataCommonPacketFormat));
                        // Only TypeID is checked on the data item, and at least 4 bytes must
                        // follow for the CIP reply header.
                        if (mAdressCommonPacketFormat.TypeID == 0x0000 &&
                            mAdressCommonPacketFormat.Length == 0x0000 &&
                            mDataCommonPacketFormat.TypeID == 0x00B2 &&
                            rxbuf.Length >= Marshal.SizeOf(typeof(CIPResposeFormat)))
                        {
                            mCIPResposeFormat = (CIPResposeFormat)BytesToStruct(rxbuf, (mCIPResposeFormat.GetType()));
                            rxbuf = Separate(rxbuf, Marshal.SizeOf(mCIPResposeFormat));
                            if (mCIPResposeFormat.GeneralStatus == 0x00 &&
                                mCIPResposeFormat.SizeofAdditionalStatus == 0x00)
                            {
                                // A 0xB2 reply carries a settings record. 0xB3 and any other
                                // service code leave ret true and parse nothing more.
                                switch (mCIPResposeFormat.RService)
                                {
                                    case 0xB2:
                                        mCrc16 = new Crc16();

                                        if (rxbuf.Length < Marshal.SizeOf(typeof(ConfigureData)))
                                        {
                                            ret = false;
                                            break;
                                        }
                                        // mConfigureData is overwritten before its CRC is checked,
                                        // so it holds these bytes even when the alternate layout
                                        // ends up being used.
                                        mConfigureData = (ConfigureData)BytesToStruct(rxbuf, mConfigureData.GetType());
                                        // The 588-byte layout is tried first. A CRC taken over the
                                        // whole record, stored Crc16 included, must come out zero.
                                        // Otherwise the same bytes are reread as the 962-byte
                                        // layout, which needs that many bytes to be present.
                                        if (mCrc16.Start(rxbuf, 0, Marshal.SizeOf(mConfigureData)) != 0)
                                        {
                                            if (rxbuf.Length < Marshal.SizeOf(typeof(v198bfr_ConfigureData)))
                                            {
                                                ret = false;
                                                break;
                                            }
                                            v198bfr_mConfigureData = (v198bfr_ConfigureData)BytesToStruct(rxbuf, v198bfr_mConfigureData.GetType());
                                            // If neither layout checks out, the method returns
                                            // false, and both settings fields keep the bytes just
                                            // read.
                                            if (mCrc16.Start(rxbuf, 0, Marshal.SizeOf(v198bfr_mConfigureData)) != 0)
                                                ret = false;
                                        }
                                        break;
                                    case 0xB3:
                                        break;
                                }
                            }
                            else
                            {
                                ret = false;
                            }
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                    else
                    {
                        ret = false;
                    }
                    break;

            }

            return ret;

        }

        /// <summary>
        /// Marshals a struct through a temporary unmanaged buffer into a new array of exactly
        /// Marshal.SizeOf bytes, for example 24 for an EncapsulationHeader. The finally block frees
        /// the buffer even if marshalling throws.
        /// </summary>
        private static byte[] StructToBytes(object structObj)
        {
            //得到结构体的大小   
            int size = Marshal.SizeOf(structObj);
            //分配结构体大小的内存空间   
            System.IntPtr structPtr = Marshal.AllocHGlobal(size);
            try
            {
                //将结构体拷到分配好的内存空间   
                Marshal.StructureToPtr(structObj, structPtr, false);
                //创建byte数组   
                byte[] bytes = new byte[size];
                //从内存空间拷到byte数组   
                Marshal.Copy(structPtr, bytes, 0, size);
                //返回byte数组   
                return bytes;
            }
            finally
            {
                //释放内存空间   
                Marshal.FreeHGlobal(structPtr);
            }
        }
        /// <summary>
        /// Copies the first Marshal.SizeOf(type) bytes and marshals them into a boxed struct,
        /// ignoring any trailing bytes. A shorter array makes Marshal.Copy throw, which is why
        /// ReceiveEncapsulation checks lengths first.
        /// </summary>
        private static object BytesToStruct(byte[] bytes, System.Type strcutType)
        {
            //得到结构体的大小
            int size = Marshal.SizeOf(strcutType);
            //分配结构体大小的内存空间
            System.IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                //将byte数组拷贝到分配好的内存空间
                Marshal.Copy(bytes, 0, buffer, size);
                //将内存空间转换为目标结构体
                return Marshal.PtrToStructure(buffer, strcutType);
            }
            finally
            {
                //释放内存空间
                Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// Joins two values into a new array, with a first and b after it. A byte array is used as
        /// it is, and any other object, including the boxed item count, goes through StructToBytes.
        /// </summary>
        private static byte[] Combine(object a, object b)
        {
            byte[] first;
            // A byte array's runtime type name is "Byte[]", so this test picks out raw arrays.
            if (a.GetType().Name == "Byte[]")
            {
                first = (byte[])a; //convert obj to type
            }
            else
            {
                first = StructToBytes(a);
            }
            byte[] second;
            if (b.GetType().Name == "Byte[]")
            {
                second = (byte[])b; //convert obj to type
            }
            else
            {
                second = StructToBytes(b);
            }
            byte[] ret = new byte[first.Length + second.Length];
            System.Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            System.Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            return ret;
        }
        /// <summary>
        /// Returns a new array without the first offset bytes; for example, 30 bytes with offset 24
        /// leave 6. An offset equal to the length gives an empty array, and a larger one makes the
        /// size negative and throws.
        /// </summary>
        private static byte[] Separate(byte[] a, int offset)
        {
            byte[] ret = new byte[a.Length - offset];
            System.Buffer.BlockCopy(a, offset, ret, 0, a.Length - offset);
            return ret;
        }
    }
}
