/*
 * Sends Modbus requests and a few plain-text control commands (STOPWORK, FRMWRBYSRVR,
 * STPFRMWRBYSRVR, CHCKFRMWR) over one TCP socket, and reads the replies. Connect must run first,
 * because every other member uses the socket it creates. Each SendFunction variant wraps a body
 * built by the base class in a six-byte Modbus TCP header and passes it to Write. Callers then
 * read the reply through GetResponse, which fills the inherited _buffer shared by all reads. Reads
 * poll socket.Available every 150 ms and give up early once App.AbortingOperation is signalled.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Threading;

namespace MideNex
{
    /// <summary>
    /// Supplies the socket transport for the ModbusGsm overrides: framing, writing and timed
    /// reading.
    /// </summary>
    public sealed class ModbusServer : ModbusGsm
    {      
        /// <summary>
        /// Null until Connect runs; IsOpen, Write and every read assume Connect has already
        /// succeeded.
        /// </summary>
        Socket socket;

        public ModbusServer()
        {

        }

        #region

        public override void Connect(string address, int port)
        {
            // The address is tried first as a literal IP. If IPAddress.Parse throws
            // FormatException, the name is resolved by DNS and the first address returned is used.
            // Connection failures from socket.Connect are not caught and reach the caller.
            try
            {
                IPEndPoint ep = new IPEndPoint(IPAddress.Parse(address), port);
                socket = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect(ep);
            }
            catch (FormatException) // may be name of service
            {
                IPEndPoint ep = new IPEndPoint(Dns.GetHostEntry(address).AddressList[0], port);
                socket = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect(ep);
            }
        }

        public override bool IsOpen
        {
            // Socket.Connected reflects the state after the last send or receive, not a live check
            // of the peer.
            get { return socket.Connected; }
        }

        /// <summary>
        /// Shutdown can throw when the peer is already gone. That is ignored so that Close in
        /// finally always releases the socket.
        /// </summary>
        private void CloseSocket()
        {
            try
            {
                socket.Shutdown(SocketShutdown.Send);
            }
            catch
            {
            }
            finally
            {
                socket.Close();
            }
        }

        public override void Disconnect()
        {
            try
            {
                // STOPWORK goes out before closing. A failed send is swallowed, so the socket is
                // closed either way.
                socket.Send(Encoding.ASCII.GetBytes("STOPWORK"));
            }
            catch
            {
            }
            finally
            {
                CloseSocket();
            }
        }

        /// <summary>
        /// Fire-and-forget: no reply is read and send errors are swallowed.
        /// </summary>
        public void FirmwareByServer()
        {
            try
            {
                socket.Send(Encoding.ASCII.GetBytes("FRMWRBYSRVR"));
            }
            catch (Exception)
            {                
            }
        }

        /// <summary>
        /// Same pattern as FirmwareByServer: one send, no reply read, errors swallowed.
        /// </summary>
        public void StopFirmwareByServer()
        {
            try
            {
                socket.Send(Encoding.ASCII.GetBytes("STPFRMWRBYSRVR"));
            }
            catch (Exception)
            {                
            }
        }

        /// <summary>
        /// Sends CHCKFRMWR and reports whether the reply contains LATEST. Timeout (5 s total, not
        /// reset by traffic), abort, socket errors or a reply without LATEST all yield false.
        /// </summary>
        public bool CheckFirmware()
        {
            byte[] receive = new byte[256];
            Stopwatch st = new Stopwatch();
            try
            {
                socket.Send(Encoding.ASCII.GetBytes("CHCKFRMWR"));

                st.Start();
                while (st.ElapsedMilliseconds < 5000)
                {
                    if (App.AbortingOperation.WaitOne(0))
                    {
                        break;
                    }

                    if (socket.Available > 0)
                    {
                        // Only the first chunk that arrives is examined. The array starts zeroed,
                        // so unused trailing bytes decode as NUL characters and don't affect
                        // Contains.
                        socket.Receive(receive);
                        try
                        {
                            String response = Encoding.ASCII.GetString(receive);
                            return response.Contains("LATEST");
                        }
                        catch (Exception)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Thread.Sleep(150);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Because GetResponse sees this method as its direct caller, the isTCPAnswer four-byte
        /// addition is skipped and count is the exact size. The result is the shared _buffer
        /// itself, which the next read clears, so copy it before sending another request. Returns
        /// null on a short or timed-out read.
        /// </summary>
        public List<byte> GetResponseFirmware(int count)
        {
            _buffer.Clear();

            if (!GetResponse(count))
            {
                return null;
            }

            return _buffer;
        }

        /// <summary>
        /// Collects exactly responseSize bytes (plus any addition below) into _buffer and returns
        /// true only when the count matches. The timeout is 20 s, or 3 s for the 202X caller, and
        /// counts from the last arrival of data.
        /// </summary>
        protected override bool GetResponse(int responseSize)
        {
            int readBytes = 0;
            int timeout = 20000;

            Stopwatch readTimeoutStopWatch = new Stopwatch();
            readTimeoutStopWatch.Reset();
            readTimeoutStopWatch.Start();            
            byte[] receive = new byte[1060];

            _buffer.Clear();

            // The expected size depends on the call chain, read from the stack: frame 1 is the
            // method that called GetResponse, frame 2 its caller. If frame 2's name contains
            // GetEventLog or GetFunction2B, four bytes are always added. Otherwise four are added
            // when isTCPAnswer is set, unless the direct caller is GetResponseFirmware. Example:
            // GetFunctionPackage1013 asks for 8 and, with isTCPAnswer set, waits for 12.
            if (new StackFrame(2).GetMethod().ToString().Contains("GetEventLog") ||
                new StackFrame(2).GetMethod().ToString().Contains("GetFunction2B"))
            {
                responseSize += 4;
            }
            else if (isTCPAnswer && !new StackFrame(1).GetMethod().ToString().Contains("GetResponseFirmware"))
            {
                responseSize += 4;
            }

            // The shorter 3 s limit applies only when the direct caller's name contains
            // GetFunction202XPackage.
            if (new StackFrame(1).GetMethod().ToString().Contains("GetFunction202XPackage"))
            {
                timeout = 3000;
            }                

            // The stopwatch restarts after each burst of data, so a slow but steady stream keeps
            // the loop alive past the nominal timeout.
            while (readTimeoutStopWatch.ElapsedMilliseconds < timeout)
            {
                bool isEvent = App.AbortingOperation.WaitOne(0);

                if (isEvent)
                {
                    break;
                }

                if (socket.Available > 0)
                {
                    while (socket.Available > 0)
                    {
                        // Each Receive asks for only the remaining count, so bytes of a following
                        // message stay in the socket. The adjusted responseSize must not exceed
                        // the 1060-byte array, or Receive throws.
                        readBytes += socket.Receive(receive, readBytes, responseSize - readBytes, SocketFlags.None);

                        if (readBytes == responseSize)
                        {
                            break;
                        }
                    }
                    readTimeoutStopWatch.Reset();
                    readTimeoutStopWatch.Start();
                }
                else
                {
                    Thread.Sleep(150);
                }

                if (readBytes == responseSize)
                {
                    break;
                }
            }

            readTimeoutStopWatch.Stop();

            // Partial data is copied even when the read fails, so callers can still inspect what
            // arrived.
            for (int i = 0; i < readBytes; i++)
            {
                _buffer.Add(receive[i]);
            }            

            return readBytes == responseSize;
        }

        /// <summary>
        /// Appends to _buffer without clearing it, then reads until 5 s pass with no new data or
        /// abort is signalled. It never stops on a complete reply, so it always takes at least 5 s
        /// after the last byte. True means _buffer holds any bytes, including ones present before
        /// the call.
        /// </summary>
        protected override bool GSMGetResponseAfterWait()
        {
            int responseSize = 0;
            Stopwatch readTimeoutStopWatch = new Stopwatch();
            readTimeoutStopWatch.Start();
            byte[] receive = new byte[256];

            while (readTimeoutStopWatch.ElapsedMilliseconds < 5000)
            {
                if (App.AbortingOperation.WaitOne(0))
                {
                    break;
                }

                if (socket.Available > 0)
                {
                    while (socket.Available > 0)
                    {
                        responseSize = socket.Receive(receive);
                        for (int i = 0; i < responseSize; i++)
                        {
                            _buffer.Add(receive[i]);
                        }
                    }
                    readTimeoutStopWatch.Reset();
                    readTimeoutStopWatch.Start();
                }
                else
                {
                    Thread.Sleep(150);
                }
            }

            readTimeoutStopWatch.Stop();

            return _buffer.Count > 0;
        }

        protected override void Write(byte[] bytes, int size)
        {
            // When abort is signalled the request is silently not sent; the following read breaks
            // on the same signal. Send errors are not caught.
            if (App.AbortingOperation.WaitOne(0))
            {
                return;
            }
            socket.Send(bytes, size, SocketFlags.None);
        }

        #endregion

        #region SendFunctions

        protected override void SendFunction(byte address, byte function, byte hiStartAdr, byte lowStartAdr, byte hiQuantity, byte lowQuantity)
        {
            // The header carries transaction id 1, protocol id 0 and a fixed length of 6. The body
            // from GetBodyFunction is therefore expected to be six bytes, filling the twelve-byte
            // frame.
            SendDataPackage package = new SendDataPackage(12);

            package[0] = (byte)0;
            package[1] = (byte)1;
            package[2] = (byte)0;
            package[3] = (byte)0;
            package[4] = (byte)(0);
            package[5] = (byte)(6);

            SendDataPackage packet2 = GetBodyFunction(address, function, hiStartAdr, lowStartAdr, hiQuantity, lowQuantity);
            for (int i = 0; i < packet2.PackageSize; i++)
            {
                package[i + 6] = packet2[i];
            }

            Write(package.Bytes, package.PackageSize);
        }

        protected override void SendFunction(byte address, byte function, byte hiStartAdr, byte lowStartAdr, byte hiQuantity, byte lowQuantity, ICollection<byte> values)
        {
            SendDataPackage package = GetBodyFunction(address, function, hiStartAdr, lowStartAdr, hiQuantity, lowQuantity, values);

            // The length field is the body size, big-endian, in bytes 4 and 5. Example: an 11-byte
            // body gives 0x00 0x0B and a 17-byte frame.
            SendDataPackage package2 = new SendDataPackage(6 + package.PackageSize);

            package2[0] = (byte)0;
            package2[1] = (byte)1;
            package2[2] = (byte)0;
            package2[3] = (byte)0;
            package2[4] = (byte)((package.PackageSize >> 8) & 0xFF);
            package2[5] = (byte)(package.PackageSize & 0xFF);

            for (int i = 0; i < package.PackageSize; i++)
            {
                package2[i + 6] = package[i];
            }

            Write(package2.Bytes, package2.PackageSize);
        }

        protected override void SendFunction14(byte address, byte function, byte byteCount, byte refType, byte hiFileId,
                                               byte lowFileId, byte hiRecordNum, byte lowRecordNum,
                                               byte hiRecordLen, byte lowRecordLen)
        {
            // Same header and copy as the values overload, around the single-record body.
            SendDataPackage package = GetBodyFunction(address, function, byteCount, refType, hiFileId,
                                                      lowFileId, hiRecordNum, lowRecordNum, hiRecordLen, lowRecordLen);

            SendDataPackage package2 = new SendDataPackage(6 + package.PackageSize);

            package2[0] = (byte)0;
            package2[1] = (byte)1;
            package2[2] = (byte)0;
            package2[3] = (byte)0;
            package2[4] = (byte)((package.PackageSize >> 8) & 0xFF);
            package2[5] = (byte)(package.PackageSize & 0xFF);

            for (int i = 0; i < package.PackageSize; i++)
            {
                package2[i + 6] = package[i];
            }

            Write(package2.Bytes, package2.PackageSize);
        }

        protected override void SendFunction14(byte address, byte function, byte byteCount, byte refType1,
                                               byte hiFileId1, byte lowFileId1, byte hiRecordNum1, byte lowRecordNum1,
                                               byte hiRecordLen1, byte lowRecordLen1, byte refType2, byte hiFileId2,
                                               byte lowFileId2, byte hiRecordNum2, byte lowRecordNum2,
                                               byte hiRecordLen2, byte lowRecordLen2)
        {
            // Same framing, around a body carrying two record references.
            SendDataPackage package = GetBodyFunction(address, function, byteCount, refType1, hiFileId1,
                                                      lowFileId1, hiRecordNum1, lowRecordNum1, hiRecordLen1,
                                                      lowRecordLen1, refType2, hiFileId2,
                                                      lowFileId2, hiRecordNum2, lowRecordNum2, hiRecordLen2,
                                                      lowRecordLen2);

            SendDataPackage package2 = new SendDataPackage(6 + package.PackageSize);

            package2[0] = (byte)0;
            package2[1] = (byte)1;
            package2[2] = (byte)0;
            package2[3] = (byte)0;
            package2[4] = (byte)((package.PackageSize >> 8) & 0xFF);
            package2[5] = (byte)(package.PackageSize & 0xFF);

            for (int i = 0; i < package.PackageSize; i++)
            {
                package2[i + 6] = package[i];
            }

            Write(package2.Bytes, package2.PackageSize);
        }

        protected override void SendFunction202X(int address, int blockId, byte bits)
        {
            // Same framing around the 202X body. Its reply is read with the 3 s limit only when
            // GetResponse is called directly from GetFunction202XPackage.
            SendDataPackage package = GetBodyFunction202X(address, blockId, bits);

            SendDataPackage package2 = new SendDataPackage(6 + package.PackageSize);

            package2[0] = (byte)0;
            package2[1] = (byte)1;
            package2[2] = (byte)0;
            package2[3] = (byte)0;
            package2[4] = (byte)((package.PackageSize >> 8) & 0xFF);
            package2[5] = (byte)(package.PackageSize & 0xFF);

            for (int i = 0; i < package.PackageSize; i++)
            {
                package2[i + 6] = package[i];
            }

            Write(package2.Bytes, package2.PackageSize);
        }
        #endregion

        #region Functions

        /// <summary>
        /// Registers two numbers and waits up to 60 s (not reset by traffic) for a one-word answer
        /// that names an AnswerByServer value.
        /// </summary>
        public AnswerByServer SendNumbersAndStayConnection(string ownnumber, string modemnumber)
        {
            byte[] receive = new byte[256];
            byte[] send = new byte[40];

            byte[] temp = Encoding.ASCII.GetBytes(ownnumber);

            // Builds a 40-byte frame: own number from byte 0, modem number from byte 20, unused
            // bytes left zero as padding. A modem number over 20 bytes throws
            // IndexOutOfRangeException here, before the try, so it reaches the caller.
            int i = 0;
            for (i = 0; i < temp.Length; i++)
            {
                send[i] = temp[i];
            }


            temp = Encoding.ASCII.GetBytes(modemnumber);
            for (i = 0; i < temp.Length; i++)
            {
                send[20 + i] = temp[i];
            }

            Stopwatch st = new Stopwatch();

            try
            {
                socket.Send(send);

                st.Start();
                while (st.ElapsedMilliseconds < 60000)
                {
                    if (App.AbortingOperation.WaitOne(0))
                    {
                        break;
                    }

                    if (socket.Available > 0)
                    {
                        int bytes = socket.Receive(receive);
                        try
                        {
                            // The first chunk received must match an AnswerByServer name, ignoring
                            // case. Anything else, and also a timeout or abort, gives NOANSWER.
                            return (AnswerByServer)Enum.Parse(typeof(AnswerByServer), Encoding.ASCII.GetString(receive).Substring(0, bytes), true);
                        }
                        catch (Exception)
                        {
                            return AnswerByServer.NOANSWER;
                        }
                    }
                    else
                    {
                        Thread.Sleep(150);
                    }
                }
            }
            catch (Exception)
            {
            }

            return AnswerByServer.NOANSWER;
        }

        /// <summary>
        /// Sends the 1013 request up to DefaultNumberIteration times, resending on each failed
        /// read. It returns the shared _buffer on the first complete reply, or null if all attempts
        /// fail or abort is signalled.
        /// </summary>
        public override List<byte> GetFunctionPackage1013(int address, byte stationId, byte hronotype)
        {
            bool success = false;
    
            int numberOfReconnections = DefaultNumberIteration;

            while (numberOfReconnections-- > 0)
            {
                if (App.AbortingOperation.WaitOne(0))
                {
                    break;
                }

                _buffer.Clear();

                SendFunction1013(address, stationId, hronotype);

                if (GetResponse(8))
                {
                    success = true;
                    break;
                }  
            }

            if (!success)
            {
                return null;
            }

            return _buffer;
        }

        protected override void SendFunction1019(int address, byte type, int cmdData, List<byte> values)
        {
            // Same framing as the other body-based requests, around the 1019 body.
            SendDataPackage package = GetBodyFunction1019(address, type, cmdData, values);

            SendDataPackage package2 = new SendDataPackage(6 + package.PackageSize);

            package2[0] = (byte)0;
            package2[1] = (byte)1;
            package2[2] = (byte)0;
            package2[3] = (byte)0;
            package2[4] = (byte)((package.PackageSize >> 8) & 0xFF);
            package2[5] = (byte)(package.PackageSize & 0xFF);

            for (int i = 0; i < package.PackageSize; i++)
            {
                package2[i + 6] = package[i];
            }

            Write(package2.Bytes, package2.PackageSize);
        }

        protected override void SendFunction2BPart1(byte address)
        {
            // Function 43 with MEI type 14, read code 1 and object 0. The length of 5 covers the
            // unit id and the four bytes after it.
            SendDataPackage package = new SendDataPackage(11);

            package[0] = (byte)0;
            package[1] = (byte)1;
            package[2] = (byte)0;
            package[3] = (byte)0;
            package[4] = (byte)(0);
            package[5] = (byte)(5);
            package[6] = address;
            package[7] = (byte)(43);
            package[8] = (byte)(14);
            package[9] = (byte)(1);
            package[10] = (byte)(0);

            Write(package.Bytes, package.PackageSize);
        }

        protected override void SendFunction2BPart2(byte address)
        {
            // As part 1, but with read code 3 and object 0x80.
            SendDataPackage package = new SendDataPackage(11);

            package[0] = (byte)0;
            package[1] = (byte)1;
            package[2] = (byte)0;
            package[3] = (byte)0;
            package[4] = (byte)(0);
            package[5] = (byte)(5);
            package[6] = address;
            package[7] = (byte)(43);
            package[8] = (byte)(14);
            package[9] = (byte)(3);
            package[10] = (byte)(0X80);

            Write(package.Bytes, package.PackageSize);
        }

        protected override void SendFunction2BPart3(byte address)
        {
            // As part 2, but with object 0x90.
            SendDataPackage package = new SendDataPackage(11);

            package[0] = (byte)0;
            package[1] = (byte)1;
            package[2] = (byte)0;
            package[3] = (byte)0;
            package[4] = (byte)(0);
            package[5] = (byte)(5);
            package[6] = address;
            package[7] = (byte)(43);
            package[8] = (byte)(14);
            package[9] = (byte)(3);
            package[10] = (byte)(0X90);

            Write(package.Bytes, package.PackageSize);
        }

        protected override void SendFunction1013(int address, byte stationId, byte hronotype)
        {
            // Same framing, around the 1013 body that GetFunctionPackage1013 retries.
            SendDataPackage package = GetBodyFunction1013 (address, stationId, hronotype);

            SendDataPackage package2 = new SendDataPackage(6 + package.PackageSize);

            package2[0] = (byte)0;
            package2[1] = (byte)1;
            package2[2] = (byte)0;
            package2[3] = (byte)0;
            package2[4] = (byte)((package.PackageSize >> 8) & 0xFF);
            package2[5] = (byte)(package.PackageSize & 0xFF);

            for (int i = 0; i < package.PackageSize; i++)
            {
                package2[i + 6] = package[i];
            }

            Write(package2.Bytes, package2.PackageSize);
        }
        #endregion
    }
}
