/*
 * Plays a binary JTAG programming stream against a device reached through ICommandInterface,
 * sending every action as an ASCII hex command string. ProcessXsvfFile sends an initialise
 * command, then reads one instruction byte at a time and dispatches it in ProcessNextCommand until
 * the stream position reaches its length. Instructions such as XSDRSIZE, XRUNTEST, XREPEAT and
 * XTDOMASK only update shared fields, which later shift instructions read. XSIR and XSDRTDO drive
 * TAP state changes and data shifts, and XSDRTDO compares the returned bits against expected
 * values under the current mask, retrying with growing delays. An optional BackgroundWorker
 * receives progress and can cancel between instructions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using JetBrains.Annotations;

//Based on the Xilinx XAPP058 guide & http://www.svfTools.org - however, The XSVF format specifies an early ending for XREPEAT streams
namespace WelroNia.FPGA
{
    // For info on the XSVF spec, see http://www.xilinx.com/support/documentation/application_notes/xapp058.pdf
    public class XSVFReader
    {
        /// <summary>
        /// Numeric values are the instruction bytes read from the stream and also the first byte of
        /// each 'J' command sent. XSTATE works out to 18 (0x12), and XINITIALISE is 0xFF.
        /// </summary>
        [UsedImplicitly(ImplicitUseTargetFlags.Members)]
        enum Instruction
        {
            XCOMPLETE = 0,
            XTDOMASK,
            XSIR,
            XSDR,
            XRUNTEST,
            XREPEAT = 7,
            XSDRSIZE,
            XSDRTDO,
            XSETSDRMASKS,
            XSDRINC,
            XSDRB,
            XSDRC,
            XSDRE,
            XSDRTDOB,
            XSDRTDOC,
            XSDRTDOE,
            XSTATE,
            XENDIR,
            XENDDR,
            XSIR2,
            XCOMMENT,
            XWAIT,
            XINITIALISE = 0xFF
        };

        /// <summary>
        /// Values are cast to a byte and sent after XSTATE. IRSTATES is an alias equal to SELECTIR
        /// (9), so SELECTIR and every later IR state are 9 or above.
        /// </summary>
        [UsedImplicitly(ImplicitUseTargetFlags.Members)]
        enum TapState
        {
            RESET,
            RUNTEST,
            SELECTDR,
            CAPTUREDR,
            SHIFTDR,
            EXIT1DR,
            PAUSEDR,
            EXIT2DR,
            UPDATEDR,
            IRSTATES,
            SELECTIR = IRSTATES,
            CAPTUREIR,
            SHIFTIR,
            EXIT1IR,
            PAUSEIR,
            EXIT2IR,
            UPDATEIR
        };
        private const TapState _endState = TapState.RUNTEST;


        private readonly ICommandInterface _commandInterface;
        private Stream _dataStream;

        /// <summary>
        /// Set by XSDRSIZE and read by SdrByteLength, XTDOMASK, SetTDOMask and XSDRTDO, so XSDRSIZE
        /// must precede those instructions in the stream.
        /// </summary>
        private int _currentSdrBitLength;
        private byte[] _currentTdoMask;

        private int _runTestTime;
        private int _maxRetries;

        BackgroundWorker _backgroundWorker;
        string _activity = "Starting";

        public XSVFReader(ICommandInterface commandInterface)
        {
            _commandInterface = commandInterface;

            // Starts as 64 KiB of all-one bytes, so every bit is compared until an XTDOMASK
            // instruction replaces it with an array sized to the current SDR length.
            _currentTdoMask = new byte[1024 * 64];
            for (var i = 0; i < _currentTdoMask.Length; i++)
                _currentTdoMask[i] = 0xff; // Default mask is all-1s, i.e. don't ignore anything
        }

        public byte[] TDOMask
        {
            get { return _currentTdoMask; }
        }

        /// <summary>
        /// Rounds the current SDR bit count up to whole bytes; for example 13 bits gives 2 bytes.
        /// </summary>
        private int SdrByteLength
        {
            get { return ConvertBitLengthToWholeBytes(_currentSdrBitLength); }
        }

        /// <summary>
        /// When true, DoSDRTDO treats every read as matching, so it never retries or throws on TDO
        /// data.
        /// </summary>
        public bool IgnoreTdoChecks { get; set; }
        public bool IgnoreDelays { get; set; }


        /// <summary>
        /// Throws NullReferenceException when the named manifest resource is absent from the
        /// executing assembly.
        /// </summary>
        internal static Stream ReadXsvfDataFromResource()
        {
            var assembly = Assembly.GetExecutingAssembly();
            Stream stream = assembly.GetManifestResourceStream("WelroNia.FPGA.cola.xsvf");
            if (stream == null)
                throw new NullReferenceException("Can't find the fpga image which should be embedded");
            return stream;
        }

        /// <summary>
        /// Runs with no BackgroundWorker, so no progress is reported and the run cannot be
        /// cancelled.
        /// </summary>
        public void ProcessXsvfFile(byte[] fileData)
        {
            using (var stream = new MemoryStream(fileData))
            {
                ProcessXsvfFile(stream, null);
            }
        }


        private void ProcessXsvfFile(Stream stream, [CanBeNull] BackgroundWorker backgroundWorker)
        {
            _backgroundWorker = backgroundWorker;

            // Initialisation is sent before the stream is read, so the device is prepared even for
            // an empty stream.
            BuildAndSendCommand(Instruction.XINITIALISE);

            // Use file data
            _dataStream = stream;


            // Process
            while (_dataStream.Position < _dataStream.Length)
            {
                ProcessNextCommand();
                if (UpdateWorkerProgress()) return;
            }
        }

        /// <summary>
        /// Returns true only when a worker is attached and has cancellation pending. The percentage
        /// is computed on the long Position and Length, so a position of 500 in a stream of 2000
        /// bytes reports 25.
        /// </summary>
        private bool UpdateWorkerProgress()
        {
            if (_backgroundWorker != null)
            {
                _backgroundWorker.ReportProgress((int) (100*_dataStream.Position/_dataStream.Length),
                    string.Format("FPGA {2} - {0}/{1}", _dataStream.Position, _dataStream.Length, _activity));
                if (_backgroundWorker.CancellationPending) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads exactly the operand bytes each instruction needs, so the stream stays aligned on
        /// the next instruction byte. Any byte not handled below, including those defined in
        /// Instruction but not listed, throws JTagException.
        /// </summary>
        private void ProcessNextCommand()
        {
            var instruction = (Instruction) _dataStream.ReadByte();

            switch (instruction)
            {
                case Instruction.XSTATE:
                    var tapState = (TapState) _dataStream.ReadByte();
                    ChangeState(tapState);
                    break;
                case Instruction.XSIR:
                    ProcessSIRCommand();
                    break;
                case Instruction.XSDRTDO:
                    var data = GetStreamData(SdrByteLength);
                    var expectedResponse = GetStreamData(SdrByteLength);
                    DoSDRTDO(data, expectedResponse, _currentSdrBitLength);
                    break;
                case Instruction.XRUNTEST:
                    _runTestTime = Read4ByteNumber(_dataStream);
                    break;
                case Instruction.XSDRSIZE:
                    _currentSdrBitLength = Read4ByteNumber(_dataStream);
                    break;
                // The mask is read using the current SDR byte length, so XTDOMASK depends on a
                // preceding XSDRSIZE.
                case Instruction.XTDOMASK:
                    var tdoMask = new byte[SdrByteLength];
                    _dataStream.Read(tdoMask, 0, tdoMask.Length);
                    SetTDOMask(tdoMask, 0);
                    break;
                case Instruction.XREPEAT:
                    _maxRetries = _dataStream.ReadByte();
                    Debug.Print("MaxRetries {0} @ {1}", _maxRetries, _dataStream.Position);
                    break;
                // Only relabels the activity, and the loop keeps reading while bytes remain.
                case Instruction.XCOMPLETE:
                    _activity = "Complete";
                    break;
                default:
                    throw new JTagException("Unknown XSVF instruction 0x" + ((int) instruction).ToString("x2"));
            }
        }


        /// <summary>
        /// Sizes the new mask from the current SDR bit length, not from data.Length, so data must
        /// hold at least that many bytes after dataOffset or Array.Copy throws.
        /// </summary>
        public void SetTDOMask(byte[] data, int dataOffset)
        {
            _currentTdoMask = new byte[ConvertBitLengthToWholeBytes(_currentSdrBitLength)];
            Array.Copy(data, dataOffset, _currentTdoMask, 0, _currentTdoMask.Length);
        }

        private byte[] GetStreamData(int numberOfBytes)
        {
            var data = new byte[numberOfBytes];
            _dataStream.Read(data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// Shifts data through the DR and compares the result with expectedResponse under the
        /// current mask. On a mismatch it moves through PAUSEDR back to SHIFTDR, raises the delay
        /// by a quarter and shifts again. For example, a delay of 100 becomes 125, then 156, then
        /// 195. With _maxRetries at 0, the first mismatch throws.
        /// </summary>
        public byte[] DoSDRTDO(byte[] data, byte[] expectedResponse, int bitLength)
        {
            var retryCount = 0;
            var currentDelay = _runTestTime;

            bool hasMismatch;
            byte[] readBuffer;

            do
            {
                readBuffer = DoShiftOperation(data, bitLength, TapState.SHIFTDR);

                hasMismatch = !MaskedArraysMatch(expectedResponse, readBuffer, _currentTdoMask) && !IgnoreTdoChecks;
                if (hasMismatch)
                {
                    Debug.Print(@"JTag: TDO mismatch, retry {0}, max {1}, delay {2}", retryCount, _maxRetries, _runTestTime);
                    Debug.Print(@"JTag: bitLength {0}/{1}, byteLength {2}",
                        bitLength, data.Length*8, data.Length);
                    if (retryCount >= _maxRetries)
                        throw new JTagException(
                            string.Format("Mismatch on TDO read - read {0}, expected {1}/{2}",
                                BitConverter.ToString(readBuffer),
                                BitConverter.ToString(expectedResponse),
                                BitConverter.ToString(_currentTdoMask)));
                    ChangeState(TapState.PAUSEDR);
                    ChangeState(TapState.SHIFTDR);
                    currentDelay += currentDelay/4;
                    retryCount++;
                }
                else ChangeState(TapState.RUNTEST);
                // The delay runs after every attempt, both after a match and before each retry.
                DoRunTestDelay(currentDelay);
            } while (hasMismatch);

            return readBuffer;
        }

        private void ChangeState(TapState tapState)
        {
            BuildAndSendCommand(Instruction.XSTATE, (byte) tapState);
        }

        /// <summary>
        /// Enters the shift state, then shifts every bit of data. The last chunk is asked to leave
        /// the shift state whenever the post-shift state differs from shiftoutState, which holds
        /// for SHIFTDR and SHIFTIR since that state is RUNTEST.
        /// </summary>
        private byte[] DoShiftOperation(byte[] data, int bitLength, TapState shiftoutState)
        {
            ChangeState(shiftoutState);
            return ShiftDataBlock(data, 0, bitLength, CalculatePostShiftState() != shiftoutState);
        }

        private void EndShiftOperation(int delayMicroseconds)
        {
            var state = CalculatePostShiftState();

            ChangeState(state);
            DoRunTestDelay(delayMicroseconds);
        }

        /// <summary>
        /// Zero, or IgnoreDelays, sends nothing. Delays up to 100000 µs are sent as one XRUNTEST
        /// with the count as a 4-byte number. Longer delays are slept on the host in steps of up to
        /// one second. For example, 2500000 µs gives 2500 ms, so the loop sends XRUNTEST 1 and
        /// sleeps 1000, 1000 and 500 ms.
        /// </summary>
        private void DoRunTestDelay(int delayMicroseconds)
        {
            Stopwatch sw = Stopwatch.StartNew();
            if (delayMicroseconds != 0 && !IgnoreDelays)
            {
                if (delayMicroseconds > 100000)
                {
                    // quite long delay, 1/10 of a sec so we should be conservative
                    UpdateWorkerProgress();
                    var millisecondsDelay = (delayMicroseconds + 999)/1000;
                    while (millisecondsDelay > 0)
                    {
                        BuildAndSendCommand(Instruction.XRUNTEST, Write4ByteNumber(1));
                        Thread.Sleep(Math.Min(1000, millisecondsDelay));
                        millisecondsDelay -= 1000;
                    }
                }
                else
                {
                    // short delay, microsecond timer is fine
                    BuildAndSendCommand(Instruction.XRUNTEST, Write4ByteNumber(delayMicroseconds));
                }
            }
            Debug.Print("RTDelay: {0}, actual {1}", delayMicroseconds, sw.ElapsedMilliseconds);
        }


        /// <summary>
        /// Both branches yield RUNTEST because _endState is RUNTEST.
        /// </summary>
        private TapState CalculatePostShiftState()
        {
            return _runTestTime != 0 ? TapState.RUNTEST : _endState;
        }

        /// <summary>
        /// The length byte is in bits, and the data occupies that many bits rounded up to bytes.
        /// Only an 8-bit instruction updates the activity label shown in progress reports.
        /// </summary>
        private void ProcessSIRCommand()
        {
            var bitLength = (byte) _dataStream.ReadByte();
            var data = GetStreamData(ConvertBitLengthToWholeBytes(bitLength));
            if (bitLength == 8)
                UpdateActivityFromSIR(data[0]);

            DoSIR(data, bitLength);
        }

        /// <summary>
        /// Unlisted opcodes leave the previous label in place.
        /// </summary>
        private void UpdateActivityFromSIR(byte opcode)
        {
            switch (opcode)
            {
                case 0xFE:
                    _activity = "Checking ID";
                    break;

                case 0xEC:
                    _activity = "Erasing";
                    break;

                case 0xED:
                    _activity = "Writing";
                    break;

                case 0xEF:
                    _activity = "Verifying";
                    break;
            }
        }

        public void DoSIR(byte[] data, byte bitLength)
        {
            DoShiftOperation(data, bitLength, TapState.SHIFTIR);
            EndShiftOperation(_runTestTime);
        }

        /// <summary>
        /// Big-endian: 1000 becomes 00 00 03 E8, matching the order Read4ByteNumber reassembles.
        /// </summary>
        private byte[] Write4ByteNumber(int data)
        {
            return new byte[] {(byte) (data >> 24), (byte) (data >> 16), (byte) (data >> 8), (byte) data};
        }

        /// <summary>
        /// Builds the value most significant byte first, so bytes 00 00 03 E8 yield 1000.
        /// </summary>
        private int Read4ByteNumber(Stream stream)
        {
            var data = 0;
            for (var i = 0; i < 4; i++)
            {
                data <<= 8;
                data |= stream.ReadByte();
            }
            return data;
        }

        private static int ConvertBitLengthToWholeBytes(int bitLength)
        {
            return (bitLength + 7)/8;
        }

        /// <summary>
        /// Sends the buffer from its last byte to its first, in chunks of up to eight bytes. The
        /// chunk's bit count is capped by the bits still remaining. For example, 80 bits in 10
        /// bytes sends bytes 9 down to 2 as 64 bits, then bytes 1 and 0 as 16 bits, and only that
        /// final chunk carries exitStateAtEnd. For 13 bits the single 2-byte chunk is sent as 13
        /// bits.
        /// </summary>
        public byte[] ShiftDataBlock(byte[] data, int offset, int bitLength, bool exitStateAtEnd)
        {
            var chunkBuffer = new List<byte>();
            var requestedByteLength = ConvertBitLengthToWholeBytes(bitLength);
            var remainingBitLength = bitLength;

            var readBuffer = new byte[requestedByteLength];

            for (var j = requestedByteLength - 1; j >= 0; j--)
            {
                chunkBuffer.Add(data[offset + j]);
                if (chunkBuffer.Count >= 8 || j == 0)
                {
                    var bitlenThisCall = Math.Min(remainingBitLength, chunkBuffer.Count*8);
                    var hexResult = SendShiftStreamCommand(chunkBuffer.ToArray(), bitlenThisCall, j == 0 && exitStateAtEnd);
                    var chunkLength = chunkBuffer.Count;
                    chunkBuffer.Clear();
                    for (int i = 0; i < chunkLength; i++)
                    {
                        var nextByte = byte.Parse(hexResult.Substring(i*2, 2), NumberStyles.HexNumber);

                        // Each reply holds two hex characters per byte in the order the bytes were
                        // sent, so it is reversed back into positions j to j+chunkLength-1. A reply
                        // shorter than 2*chunkLength characters makes Substring throw.
                        readBuffer[j+chunkLength-1 - i] = nextByte;
                    }
                    remainingBitLength -= bitlenThisCall;
                }
            }

            return readBuffer;
        }

        /// <summary>
        /// Prefixes the chunk with its bit count, which fits one byte because chunks hold at most
        /// 64 bits. 'k' requests leaving the shift state after the chunk and 'j' stays in it; the
        /// reply string is returned for parsing.
        /// </summary>
        private string SendShiftStreamCommand(byte[] chunkBuffer, int bitLength, bool exitStateAtEnd)
        {
            var bytesToSend = new byte[chunkBuffer.Length + 1];
            bytesToSend[0] = (byte) bitLength;
            chunkBuffer.CopyTo(bytesToSend, 1);
            return SendCommand(exitStateAtEnd ? 'k' : 'j', bytesToSend);
        }

        /// <summary>
        /// Produces a 'J' command whose first byte is the instruction. For example, XSTATE with
        /// SHIFTDR (4) is sent as "J1204".
        /// </summary>
        private void BuildAndSendCommand(Instruction instruction, params byte[] data)
        {
            var bytesToSend = new byte[data.Length + 1];
            bytesToSend[0] = (byte) instruction;
            data.CopyTo(bytesToSend, 1);

            SendJTagCommand(bytesToSend);
        }

        /// <summary>
        /// The reply from the interface is discarded, unlike SendCommand, which returns it to the
        /// shift code.
        /// </summary>
        private void SendJTagCommand(byte[] command)
        {
            _commandInterface.SendAsciiCommand(BuildCommandString('J', command));
        }

        private string SendCommand(char typeChar, byte[] command)
        {
            return _commandInterface.SendAsciiCommand(BuildCommandString(typeChar, command));
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits after the type character, so bytes 0x08 and
        /// 0xAB with 'j' give "j08AB".
        /// </summary>
        private static string BuildCommandString(char typeChar, byte[] command)
        {
            var hex = string.Join("", Array.ConvertAll(command, by => by.ToString("X2")));
            return typeChar + hex;
        }

        /// <summary>
        /// Only bits set in the mask are compared. For example, expected 0xA5 against actual 0xA4
        /// with mask 0xFE differs only in bit 0, which the mask clears, so the bytes match. The
        /// mask must be at least as long as expected, or indexing throws.
        /// </summary>
        public static bool MaskedArraysMatch(byte[] expected, byte[] actual, byte[] mask)
        {
            if (expected.Length != actual.Length)
                throw new ArgumentException("Expected and actual arrays are different lengths");
            for (var i = 0; i < expected.Length; i++)
            {
                if (((expected[i] ^ actual[i]) & mask[i]) != 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The resource stream is disposed once processing ends, whether it completes, is cancelled
        /// through the worker, or throws.
        /// </summary>
        public void ProcessBuiltInFpgaConfiguration(BackgroundWorker backgroundWorker)
        {
            using (var data = ReadXsvfDataFromResource())
            {
                ProcessXsvfFile(data, backgroundWorker);
            }
        }
    }
}
