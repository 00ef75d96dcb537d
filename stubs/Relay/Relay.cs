// Stand-in for the platform's lobbies and peer-to-peer packets and for the online room server: a loopback TCP relay
// that several example processes on this machine meet through (they connect when SCORERACE_RELAY=host:port is set).
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

var rooms = new Photon.Realtime.RoomServer();
var lobbies = new Steamworks.LobbyServer();
var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 7777);
listener.Start();
Console.WriteLine("relay listening on " + listener.LocalEndpoint);
while (true)
{
    var client = listener.AcceptTcpClient();
    client.NoDelay = true;
    // The first byte says which service the connection is for: 'P' rooms, 'S' lobbies and packets.
    new Thread(() =>
    {
        using (client)
        {
            var s = client.GetStream();
            switch (s.ReadByte())
            {
                case 'P': Photon.Realtime.RelayPeer.Serve(s, rooms); break;
                case 'S': Steamworks.RelayPeer.Serve(s, lobbies); break;
            }
        }
    }) { IsBackground = true }.Start();
}
