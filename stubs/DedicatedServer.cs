// Stand-in for the game's dedicated server, as far as a server browser sees it: a UDP A2S_INFO
// responder on 127.0.0.1. A plain request gets a challenge (0x41 + 4 bytes); a request carrying
// it gets the info reply (0x49) built from the settings below. Keywords hold CP when crossplay,
// then v (version) and m (world modifiers) in the StringUtils encoding.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

public sealed class DedicatedServerStandIn : IDisposable
{
    public string Name = "Stand-in World";
    public string Map = "Meadows";
    public int Players;
    public int MaxPlayers = 10;
    public string Version = "0.219.16";
    public bool Crossplay;
    /// <summary>Compact world modifiers, e.g. combat=hard.</summary>
    public Dictionary<string, string> Modifiers = new Dictionary<string, string>();
    public bool RequireChallenge = true;
    /// <summary>Extra data flags: 0x80 port, 0x10 SteamID, 0x40 spectator, 0x20 keywords, 0x01 game ID.</summary>
    public byte ExtraDataFlags = 0xB1;

    private readonly UdpClient _udp;
    private readonly byte[] _challenge = new byte[4];

    /// <summary>The UDP query port; 0 picks a free one.</summary>
    public int Port { get; }

    public DedicatedServerStandIn(int queryPort)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, queryPort));
        Port = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
        new Random().NextBytes(_challenge);
        Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (true) {
            UdpReceiveResult request;
            try {
                request = await _udp.ReceiveAsync();
            } catch (ObjectDisposedException) {
                return;
            } catch (SocketException) {
                continue;
            }
            byte[] reply = Answer(request.Buffer);
            if (reply != null) await _udp.SendAsync(reply, reply.Length, request.RemoteEndPoint);
        }
    }

    private byte[] Answer(byte[] request)
    {
        if (request.Length < 25 || request[4] != 0x54) return null;
        bool carriesChallenge = request.Length >= 29 && request.Skip(25).Take(4).SequenceEqual(_challenge);
        if (RequireChallenge && !carriesChallenge) {
            return new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x41 }.Concat(_challenge).ToArray();
        }

        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17 });
        foreach (string s in new[] { Name, Map, "valheim", "Valheim" }) WriteString(w, s);
        w.Write((short)0);
        w.Write(new[] { (byte)Players, (byte)MaxPlayers, (byte)0, (byte)'d', (byte)'l', (byte)0, (byte)0 });
        WriteString(w, Version);
        w.Write(ExtraDataFlags);
        if ((ExtraDataFlags & 0x80) != 0) w.Write((short)(Port - 1));
        if ((ExtraDataFlags & 0x10) != 0) w.Write(90000000000000001L);
        if ((ExtraDataFlags & 0x40) != 0) {
            w.Write((short)0);
            WriteString(w, "spectator");
        }
        if ((ExtraDataFlags & 0x20) != 0) {
            var tags = new Dictionary<string, string> { ["v"] = Version };
            if (Modifiers.Count > 0) tags["m"] = StringUtils.EncodeDictionaryAsString(Modifiers);
            WriteString(w, (Crossplay ? "CP," : "") + StringUtils.EncodeDictionaryAsString(tags));
        }
        if ((ExtraDataFlags & 0x01) != 0) w.Write(892970L);
        return ms.ToArray();
    }

    private static void WriteString(BinaryWriter w, string s)
    {
        w.Write(Encoding.UTF8.GetBytes(s));
        w.Write((byte)0);
    }

    public void Dispose() => _udp.Dispose();
}
