/*
 * Runs a background thread that connects to the Tangent Hub at localhost:64246 and reads packets,
 * each prefixed by its big-endian length. It decodes the commands in each packet and calls the
 * matching callbacks, answering with ParameterValue, MenuString or ModeValue packets. If
 * connecting fails or the connection ends, the thread waits a second and tries again until Stop.
 * Run and Stop share m_Client and m_Stopped under a lock on m_Stopped. Stop therefore either
 * prevents the next connection or disposes the current one, which ends the blocked read. Callbacks
 * are called only from this thread.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GARTARO.TangentWrapper;

namespace GARTARO.CaptureOneTangent;

// The connector's receive side: connects to the Tangent Hub and hands its commands to the editor's callbacks.
internal sealed class TangentReceiver
{
    private const string HubHost = "localhost";

    private const int HubPort = 64246;

    /// <summary>
    /// Panel type codes from InitiateComms, mapped to names. An unlisted code is passed on as its
    /// decimal number, so 7 arrives as "7".
    /// </summary>
    private static readonly Dictionary<uint, string> PanelNames = new()
    {
        [0x03] = "CP200-BK", [0x04] = "CP200-K", [0x05] = "CP200-TS", [0x09] = "CP200-S", [0x0A] = "Wave",
        [0x0C] = "Element-Tk", [0x0D] = "Element-Mf", [0x0E] = "Element-Kb", [0x0F] = "Element-Bt", [0x11] = "Ripple",
    };

    private readonly ITangentCommandsCallbacks m_Callbacks;

    private readonly Thread m_Thread;

    /// <summary>
    /// Set once, by Stop. It is also the lock object and the one-second wait between attempts, so
    /// Stop cuts that wait short.
    /// </summary>
    private readonly ManualResetEventSlim m_Stopped = new();

    /// <summary>
    /// The latest client, kept so that Stop can close a connection the thread is blocked reading.
    /// </summary>
    private TcpClient m_Client;

    public TangentReceiver(ITangentCommandsCallbacks argCallbacks)
    {
        m_Callbacks = argCallbacks;
        // A background thread does not keep the process alive if Stop is never called.
        m_Thread = new Thread(Run) { IsBackground = true, Name = "Tangent Hub receiver" };
    }

    public void Start()
    {
        // Thread.Start throws ThreadStateException on a second call.
        m_Thread.Start();
    }

    // Closes the connection and waits for the thread to end, so that no callback runs afterwards.
    public void Stop()
    {
        lock (m_Stopped)
        {
            m_Stopped.Set();
            m_Client?.Dispose();
        }
        // Joining a thread that was never started throws ThreadStateException, so Stop before
        // Start only sets the event.
        if (m_Thread.IsAlive)
        {
            m_Thread.Join();
        }
    }

    private void Run()
    {
        while (!m_Stopped.IsSet)
        {
            try
            {
                using TcpClient client = new();
                // The check and the store sit under Stop's lock. If Stop came first, the thread
                // returns without connecting; otherwise Stop will see this client and dispose it.
                lock (m_Stopped)
                {
                    if (m_Stopped.IsSet)
                    {
                        return;
                    }
                    m_Client = client;
                }
                // With nothing listening, this throws SocketException, which is caught below and
                // retried after a second.
                client.Connect(HubHost, HubPort);
                NetworkStream stream = client.GetStream();
                // ReadPacket returns null when the Hub closes between packets, which ends this
                // connection and reconnects. A dispose by Stop surfaces as one of the caught
                // exceptions.
                while (ReadPacket(stream) is byte[] packet)
                {
                    Handle(packet, stream);
                }
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
            {
            }
            // Wait returns at once after Stop sets the event, so the loop ends without further
            // delay.
            m_Stopped.Wait(1000);
        }
    }

    private static byte[] ReadPacket(Stream argStream)
    {
        byte[] size = new byte[4];
        // Fewer than 4 bytes means the stream ended between packets. An end in mid-packet makes
        // ReadExactly throw EndOfStreamException, an IOException caught in Run.
        if (argStream.ReadAtLeast(size, 4, throwOnEndOfStream: false) < 4)
        {
            return null;
        }
        // The length excludes its own 4 bytes, so a ModeValue packet of command and one value has
        // length 8.
        byte[] packet = new byte[BinaryPrimitives.ReadUInt32BigEndian(size)];
        argStream.ReadExactly(packet);
        return packet;
    }

    private void Handle(byte[] argPacket, Stream argStream)
    {
        int offset = 0;
        // Reads the next big-endian 32-bit word and advances offset past it.
        uint Next()
        {
            offset += 4;
            return BinaryPrimitives.ReadUInt32BigEndian(argPacket.AsSpan(offset - 4));
        }
        // A packet may hold several commands back to back. Each case consumes exactly its own
        // arguments, so the next word read is the next command id.
        while (offset < argPacket.Length)
        {
            uint id;
            switch (Next())
            {
                case 0x01: // InitiateComms
                    uint protocol = Next();
                    List<string> devices = new();
                    // Each panel is two words: its type, then a word that is skipped.
                    for (uint count = Next(); count > 0; count--)
                    {
                        uint type = Next();
                        Next();
                        devices.Add(PanelNames.GetValueOrDefault(type, type.ToString()));
                    }
                    m_Callbacks.SetHubConnected(protocol, devices);
                    // The handshake answer is 0x81 with three strings: the name, this assembly's
                    // folder and an empty string. It is followed by 0x85 with the current mode.
                    Send(argStream, 0x81, "Capture One", Path.GetDirectoryName(typeof(TangentReceiver).Assembly.Location), "");
                    Send(argStream, 0x85, m_Callbacks.GetMode());
                    break;
                case 0x02: // ParameterChange
                    // The float travels as its IEEE bit pattern. id is assigned inline so that the
                    // answer names the same parameter after the callback.
                    m_Callbacks.SetParameter(id = Next(), BitConverter.UInt32BitsToSingle(Next()));
                    // Each change or reset is answered with the value GetParameter reports
                    // afterwards.
                    SendParameter(argStream, id);
                    break;
                case 0x03: // ParameterReset
                    m_Callbacks.ResetParameter(id = Next());
                    SendParameter(argStream, id);
                    break;
                case 0x04: // ParameterValueRequest
                    SendParameter(argStream, Next());
                    break;
                case 0x05: // MenuChange
                    // The word is reinterpreted as signed, so 0xFFFFFFFF becomes a delta of -1.
                    m_Callbacks.SetMenu(id = Next(), (int)Next());
                    SendMenu(argStream, id);
                    break;
                case 0x06: // MenuReset
                    m_Callbacks.ResetMenu(id = Next());
                    SendMenu(argStream, id);
                    break;
                case 0x07: // MenuStringRequest
                    SendMenu(argStream, Next());
                    break;
                case 0x08: // ActionOn
                    // Actions get no answer.
                    m_Callbacks.TriggerAction(Next(), argIsOn: true);
                    break;
                case 0x0B: // ActionOff
                    m_Callbacks.TriggerAction(Next(), argIsOn: false);
                    break;
                case 0x09: // ModeChange
                    m_Callbacks.SetMode(Next());
                    Send(argStream, 0x85, m_Callbacks.GetMode());
                    break;
                default: // no callback covers it and its length is unknown: drop the rest of the packet
                    offset = argPacket.Length;
                    break;
            }
        }
        // Called once per packet, after all its commands, even when the rest of the packet was
        // dropped.
        m_Callbacks.CommandsAreReceived();
    }

    private void SendParameter(Stream argStream, uint argParID)
    {
        m_Callbacks.GetParameter(argParID, out float value, out bool isDefault);
        Send(argStream, 0x82, argParID, value, isDefault);
    }

    private void SendMenu(Stream argStream, uint argParID)
    {
        m_Callbacks.GetMenuString(argParID, out string value, out bool isDefault);
        Send(argStream, 0x83, argParID, value, isDefault);
    }

    // One packet of one command: its byte count, the command id, then the arguments, all big-endian.
    private static void Send(Stream argStream, uint argCommand, params object[] argArgs)
    {
        MemoryStream packet = new();
        void Put(uint argValue)
        {
            Span<byte> number = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(number, argValue);
            packet.Write(number);
        }
        // Reserves the length word, which is overwritten once the total is known.
        Put(0);
        Put(argCommand);
        foreach (object arg in argArgs)
        {
            // Arguments of any other type add no bytes.
            switch (arg)
            {
                case uint value:
                    Put(value);
                    break;
                case float value:
                    Put(BitConverter.SingleToUInt32Bits(value));
                    break;
                case bool value:
                    Put(value ? 1u : 0u);
                    break;
                case string value:
                    // A string is its byte count followed by its UTF-8 bytes with no padding, so
                    // "Capture One" takes 4 + 11 bytes.
                    byte[] text = Encoding.UTF8.GetBytes(value);
                    Put((uint)text.Length);
                    packet.Write(text);
                    break;
            }
        }
        byte[] bytes = packet.ToArray();
        // 4 is subtracted because the length excludes itself: a 12-byte ModeValue packet carries
        // 8.
        BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)bytes.Length - 4);
        argStream.Write(bytes);
    }
}
