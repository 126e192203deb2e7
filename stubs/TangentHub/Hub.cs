// Stand-in for the Tangent Hub, the host program that drives the Tangent panels: it plays the Hub's side of
// the protocol on this machine for the console program and the tests. It drives no panels.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TangentHub;

public sealed class Hub : IDisposable
{
    public const uint ProtocolRevision = 5;

    // Hub to application: the word typed, the command id and its arguments (u unsigned, i signed, f float).
    private static readonly Dictionary<string, (uint Id, string Args)> Commands = new()
    {
        ["change"] = (0x02, "uf"), ["reset"] = (0x03, "u"), ["value"] = (0x04, "u"),
        ["menu"] = (0x05, "ui"), ["menureset"] = (0x06, "u"), ["menustring"] = (0x07, "u"),
        ["on"] = (0x08, "u"), ["mode"] = (0x09, "u"), ["transport"] = (0x0A, "ii"), ["off"] = (0x0B, "u"),
    };

    // Application to Hub: the command's name and its arguments (u unsigned, f float, b bool, s string).
    private static readonly Dictionary<uint, (string Name, string Args)> Answers = new()
    {
        [0x81] = ("ApplicationDefinition", "sss"), [0x82] = ("ParameterValue", "ufb"),
        [0x83] = ("MenuString", "usb"), [0x85] = ("ModeValue", "u"),
    };

    private readonly TcpListener m_Listener = new(IPAddress.Loopback, 64246);

    private readonly int m_Timeout;

    private TcpClient m_Client;

    private NetworkStream m_Stream;

    public Hub(int argTimeout = System.Threading.Timeout.Infinite)
    {
        m_Timeout = argTimeout;
        m_Listener.Start();
    }

    // Waits for the application and sends it InitiateComms with the given panel types.
    public void Accept(params uint[] argPanelTypes)
    {
        var accept = m_Listener.AcceptTcpClientAsync();
        if (!accept.Wait(m_Timeout))
        {
            throw new TimeoutException("the application did not connect");
        }
        m_Client = accept.Result;
        m_Stream = m_Client.GetStream();
        m_Stream.ReadTimeout = m_Timeout;
        var initiate = new List<uint> { 0x01, ProtocolRevision, (uint)argPanelTypes.Length };
        for (int i = 0; i < argPanelTypes.Length; i++)
        {
            initiate.AddRange([argPanelTypes[i], (uint)i + 1]);
        }
        Write(initiate);
    }

    // Sends one packet of commands separated by ';', such as "change 38 0.5; value 38".
    public void Send(string argLine)
    {
        var packet = new List<uint>();
        foreach (string command in argLine.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!Commands.TryGetValue(words[0], out var known) || words.Length != known.Args.Length + 1)
            {
                throw new FormatException($"unknown command: {command}");
            }
            packet.Add(known.Id);
            for (int i = 0; i < known.Args.Length; i++)
            {
                packet.Add(known.Args[i] switch
                {
                    'u' => uint.Parse(words[i + 1]),
                    'i' => (uint)int.Parse(words[i + 1]),
                    _ => BitConverter.SingleToUInt32Bits(float.Parse(words[i + 1], CultureInfo.InvariantCulture)),
                });
            }
        }
        Write(packet);
    }

    // Reads the application's next packet and decodes its command, such as "ParameterValue 38 0.5 False";
    // null when the application has closed the connection.
    public string Receive()
    {
        byte[] size = new byte[4];
        if (m_Stream.ReadAtLeast(size, 4, throwOnEndOfStream: false) < 4)
        {
            return null;
        }
        byte[] packet = new byte[BinaryPrimitives.ReadUInt32BigEndian(size)];
        m_Stream.ReadExactly(packet);
        int offset = 0;
        uint Next()
        {
            offset += 4;
            return BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(offset - 4));
        }
        string Text()
        {
            int length = (int)Next();
            offset += length;
            return $"\"{Encoding.UTF8.GetString(packet, offset - length, length)}\"";
        }
        uint id = Next();
        if (!Answers.TryGetValue(id, out var answer))
        {
            return $"unknown command 0x{id:X2}";
        }
        var text = new StringBuilder(answer.Name);
        foreach (char type in answer.Args)
        {
            text.Append(' ').Append(type switch
            {
                'u' => Next().ToString(),
                'f' => BitConverter.UInt32BitsToSingle(Next()).ToString(CultureInfo.InvariantCulture),
                'b' => (Next() != 0).ToString(),
                _ => Text(),
            });
        }
        return text.ToString();
    }

    private void Write(List<uint> argNumbers)
    {
        byte[] packet = new byte[4 * argNumbers.Count + 4];
        BinaryPrimitives.WriteUInt32BigEndian(packet, (uint)packet.Length - 4);
        for (int i = 0; i < argNumbers.Count; i++)
        {
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4 * i + 4), argNumbers[i]);
        }
        m_Stream.Write(packet);
    }

    public void Dispose()
    {
        m_Client?.Dispose();
        m_Listener.Stop();
    }
}
