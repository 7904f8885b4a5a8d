/*
 * Tests drive EipEncapsulationPack through request and reply pairs: each builds packets with
 * SendEncapsulation, feeds hand-built device replies to ReceiveEncapsulation, and checks bytes and
 * parsed fields. Registered opens a session first, since later requests carry the handle it
 * stores. Settings and Reply build a settings reply whose CRC and sender context must match what
 * the pack expects. Offsets follow the 24-byte little-endian header: command at 0, length at 2,
 * session handle at 4, status at 8, sender context at 12.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;
using Commands = GW7472Utility.EipEncapsulationPack.EncapsulationCommands;

namespace GW7472Utility.Tests
{
    public class EipEncapsulationPackTests
    {
        /// <summary>
        /// Session handle the simulated device assigns; later requests are checked to carry it at
        /// offset 4.
        /// </summary>
        private const uint Handle = 0x11223344;
        /// <summary>
        /// Eight-byte requests that differ only in their first byte; a write request gets the last
        /// read settings appended after it.
        /// </summary>
        private static readonly byte[] ReadRequest = { 0x32, 0, 0, 0, 0, 0, 0, 0 };
        private static readonly byte[] WriteRequest = { 0x33, 0, 0, 0, 0, 0, 0, 0 };

        /// <summary>
        /// A pack whose session was registered by the device's echo of the request with Handle.
        /// </summary>
        private static EipEncapsulationPack Registered()
        {
            EipEncapsulationPack pack = new EipEncapsulationPack();
            byte[] reply = pack.SendEncapsulation(Commands.RegisterSession, null);
            // Writing Handle into bytes 4 to 7 of the echoed request is how the device reports the
            // handle it assigned.
            BitConverter.GetBytes(Handle).CopyTo(reply, 4);
            Assert.True(pack.ReceiveEncapsulation(reply));
            return pack;
        }

        /// <summary>
        /// Settings of the given size with a date, filler bytes and a valid CRC in the last two bytes.
        /// </summary>
        private static byte[] Settings(int size, ushort year, byte month, byte day)
        {
            byte[] settings = new byte[size];
            BitConverter.GetBytes(year).CopyTo(settings, 0);
            settings[2] = month;
            settings[3] = day;
            // Filler is i * 7 truncated to a byte, so bytes vary; index 40 gives 280, stored as
            // 24.
            for (int i = 4; i < size - 2; i++)
            {
                settings[i] = (byte)(i * 7);
            }
            // The CRC covers all bytes but the last two and is stored little-endian there, so
            // flipping any earlier byte makes the check fail.
            BitConverter.GetBytes(new Crc16().Start(settings, 0, size - 2)).CopyTo(settings, size - 2);
            return settings;
        }

        /// <summary>
        /// The device's SendRRData reply: header, interface handle and timeout 0, two items and a
        /// 0xB2 response carrying settings.
        /// </summary>
        private static byte[] Reply(EipEncapsulationPack pack, ulong context, byte generalStatus, byte[] settings)
        {
            List<byte> reply = new List<byte>();
            reply.AddRange(BitConverter.GetBytes((ushort)Commands.SendRRData));
            // 20 = interface handle 4 + timeout 2 + item count 2 + null item 4 + data item header
            // 4 + response header 4.
            reply.AddRange(BitConverter.GetBytes((ushort)(20 + settings.Length)));
            reply.AddRange(BitConverter.GetBytes(pack.mSessionHandle));
            reply.AddRange(new byte[4]);
            reply.AddRange(BitConverter.GetBytes(context));
            // Four bytes of options end the header, then the interface handle (4) and timeout (2)
            // of the command data.
            reply.AddRange(new byte[4 + 6]);
            reply.AddRange(BitConverter.GetBytes((ushort)2));
            reply.AddRange(new byte[4]);
            reply.AddRange(BitConverter.GetBytes((ushort)0xB2));
            reply.AddRange(BitConverter.GetBytes((ushort)(4 + settings.Length)));
            // Response header: reply service 0xB2, a reserved byte, the general status, and a zero
            // additional status size.
            reply.AddRange(new byte[] { 0xB2, 0, generalStatus, 0 });
            reply.AddRange(settings);
            return reply.ToArray();
        }

        [Fact]
        public void SessionIsOpenedByTheEchoedHandleAndClosedWithIt()
        {
            EipEncapsulationPack pack = new EipEncapsulationPack();
            byte[] request = pack.SendEncapsulation(Commands.RegisterSession, null);
            // RegisterSession is the header plus 4 bytes of data, with protocol version 1 at
            // offset 24.
            Assert.Equal(28, request.Length);
            Assert.Equal(0x65, BitConverter.ToUInt16(request, 0));
            Assert.Equal(4, BitConverter.ToUInt16(request, 2));
            Assert.Equal(1, BitConverter.ToUInt16(request, 24));

            byte[] reply = (byte[])request.Clone();
            BitConverter.GetBytes(Handle).CopyTo(reply, 4);
            Assert.True(pack.ReceiveEncapsulation(reply));

            // Changing the handle and setting the status byte at 8 makes the pack reject the
            // reply.
            BitConverter.GetBytes(0x55667788u).CopyTo(reply, 4);
            reply[8] = 1;
            Assert.False(pack.ReceiveEncapsulation(reply));

            byte[] close = pack.SendEncapsulation(Commands.UnRegisterSession, null);
            // UnRegisterSession is a bare header carrying the stored handle.
            Assert.Equal(24, close.Length);
            Assert.Equal(0x66, BitConverter.ToUInt16(close, 0));
            Assert.Equal(Handle, BitConverter.ToUInt32(close, 4));
        }

        [Fact]
        public void IdentityAndNopAreBareHeadersAndIdentityReplyGivesVendorAndName()
        {
            EipEncapsulationPack pack = new EipEncapsulationPack();
            // Nop is an all-zero header; ListIdentity sets only its command 0x63.
            Assert.Equal(new byte[24], pack.SendEncapsulation(Commands.Nop, null));
            byte[] header = new byte[24];
            header[0] = 0x63;
            Assert.Equal(header, pack.SendEncapsulation(Commands.ListIdentity, null));

            byte[] name = Encoding.ASCII.GetBytes("Gateway");
            // The identity item has 39 bytes of fields before the name: vendor ID at data offset
            // 24 and the name length at 38.
            byte[] reply = new byte[24 + 39 + name.Length];
            reply[0] = 0x63;
            BitConverter.GetBytes((ushort)(39 + name.Length)).CopyTo(reply, 2);
            BitConverter.GetBytes((ushort)0x1234).CopyTo(reply, 24 + 24);
            reply[24 + 38] = (byte)name.Length;
            name.CopyTo(reply, 24 + 39);
            Assert.True(pack.ReceiveEncapsulation(reply));
            Assert.Equal(0x1234, pack.mListIdentityData.VendorID);
            Assert.Equal(name, pack.Data);

            // Dropping the last byte leaves fewer bytes than the length field claims, so the reply
            // is rejected.
            Assert.False(pack.ReceiveEncapsulation(reply.Take(reply.Length - 1).ToArray()));
        }

        [Fact]
        public void ReadSettingsRequestAndReplies()
        {
            EipEncapsulationPack pack = Registered();
            byte[] request = pack.SendEncapsulation(Commands.SendRRData, ReadRequest);
            // 48 = 24 header + 24 command data, which ends with the 8-byte request at offset 40.
            Assert.Equal(48, request.Length);
            Assert.Equal(0x6F, BitConverter.ToUInt16(request, 0));
            Assert.Equal(24, BitConverter.ToUInt16(request, 2));
            Assert.Equal(Handle, BitConverter.ToUInt32(request, 4));
            Assert.Equal(pack.mSenderContext, BitConverter.ToUInt64(request, 12));
            Assert.Equal(2, BitConverter.ToUInt16(request, 30));
            Assert.Equal(0u, BitConverter.ToUInt32(request, 32));
            Assert.Equal(0xB2, BitConverter.ToUInt16(request, 36));
            Assert.Equal(8, BitConverter.ToUInt16(request, 38));
            Assert.Equal(ReadRequest, request.Skip(40));

            ulong context = pack.mSenderContext;
            // 588-byte settings are parsed into mConfigureData.
            Assert.True(pack.ReceiveEncapsulation(Reply(pack, context, 0, Settings(588, 2020, 1, 2))));
            Assert.Equal(2020, pack.mConfigureData.Year);
            // 962-byte settings go to v198bfr_mConfigureData, whose Crc16 comes from the last two
            // bytes at 960.
            byte[] older = Settings(962, 2018, 5, 6);
            Assert.True(pack.ReceiveEncapsulation(Reply(pack, context, 0, older)));
            Assert.Equal(BitConverter.ToUInt16(older, 960), pack.v198bfr_mConfigureData.Crc16);

            // Three rejections: a flipped byte breaks the CRC, a sender context off by one, and
            // general status 1.
            byte[] broken = Settings(588, 2020, 1, 2);
            broken[100] ^= 1;
            Assert.False(pack.ReceiveEncapsulation(Reply(pack, context, 0, broken)));
            Assert.False(pack.ReceiveEncapsulation(Reply(pack, context + 1, 0, Settings(588, 2020, 1, 2))));
            Assert.False(pack.ReceiveEncapsulation(Reply(pack, context, 1, Settings(588, 2020, 1, 2))));
        }

        [Fact]
        public void WriteSettingsSendsBackWhatWasReadWithItsCrc()
        {
            foreach (byte[] settings in new[] { Settings(588, 2020, 1, 2), Settings(962, 2019, 11, 18) })
            {
                EipEncapsulationPack pack = Registered();
                pack.SendEncapsulation(Commands.SendRRData, ReadRequest);
                Assert.True(pack.ReceiveEncapsulation(Reply(pack, pack.mSenderContext, 0, settings)));

                byte[] write = pack.SendEncapsulation(Commands.SendRRData, WriteRequest);
                // Both length fields grow by the settings appended after the 8-byte request.
                Assert.Equal(24 + settings.Length, BitConverter.ToUInt16(write, 2));
                Assert.Equal(8 + settings.Length, BitConverter.ToUInt16(write, 38));
                Assert.Equal(WriteRequest, write.Skip(40).Take(8));
                Assert.Equal(settings, write.Skip(48));
            }
        }

        [Fact]
        public void UnitDataFollowsTheCommandSpecificDataAndIsCounted()
        {
            EipEncapsulationPack pack = Registered();
            byte[] items = { 1, 2, 3, 4, 5 };
            byte[] packet = pack.SendEncapsulation(Commands.SendUnitData, items);
            Assert.Equal(0x70, BitConverter.ToUInt16(packet, 0));
            // 6 = interface handle 4 + timeout 2; the items follow them at offset 30.
            Assert.Equal(6 + items.Length, BitConverter.ToUInt16(packet, 2));
            Assert.Equal(Handle, BitConverter.ToUInt32(packet, 4));
            Assert.Equal(items, packet.Skip(30));
        }

        [Fact]
        public void CrcHasTheModbusCheckValueFromAnOffset()
        {
            // 0x4B37 is the CRC-16/MODBUS check value of "123456789"; the leading x shows the
            // offset is honoured.
            byte[] data = Encoding.ASCII.GetBytes("x123456789");
            Assert.Equal(0x4B37, new Crc16().Start(data, 1, 9));
        }
    }
}
