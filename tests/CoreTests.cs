/*
 * Tests the parts that run without the hosted services: the services ini file read from a
 * temporary data folder, the terminal register's waiting and active lists with their events, the
 * string encoding round trip, and the TCP provider against a listener that plays the device. Each
 * test builds its objects directly with null loggers. The ini test swaps the static data folder
 * and puts it back afterwards. The TCP test binds the provider's fixed port on loopback, so that
 * port must be free.
 */
using System.Net;
using System.Net.Sockets;
using Core.Common;
using Core.Core;
using Core.Crypto;
using Core.Network.Model;
using Microsoft.Extensions.Logging.Abstractions;
using Ralvirix.Core;

namespace RalvirixCore.Tests;

public class CoreTests
{
    [Fact]
    public void ServicesIniValuesLoseTheirQuotesAndAMissingFileGivesTheDefaults()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var previous = PathManager.PathToFennonoData;
        // PathToFennonoData is static and shared by every test in the process, so the finally
        // block puts the old value back even when an assertion fails.
        PathManager.PathToFennonoData = folder;
        try
        {
            File.WriteAllText(Path.Combine(folder, ServicesIniFileHandler.FileName),
                "[Services]\nproxy.port = \"9191\"\nplatform.messages.scheme = \"ws\n");
            var handler = new ServicesIniFileHandler(NullLogger<ServicesIniFileHandler>.Instance);
            handler.LoadFile();
            Assert.Equal(9191, handler.GetInt(ServicesIniFileHandler.ProxyPort, 8090));
            Assert.Equal("\"ws", handler[ServicesIniFileHandler.MessagesScheme]);
            Assert.Null(handler[ServicesIniFileHandler.MessagesUrl]);

            File.Delete(Path.Combine(folder, ServicesIniFileHandler.FileName));
            // Loading again after the file is gone is expected to forget the earlier 9191, so both
            // getters fall back to the defaults passed in.
            handler.LoadFile();
            Assert.Equal(8090, handler.GetInt(ServicesIniFileHandler.ProxyPort, 8090));
            Assert.Equal("none", handler.GetString(ServicesIniFileHandler.MessagesScheme, "none"));
        }
        finally
        {
            PathManager.PathToFennonoData = previous;
        }
    }

    [Fact]
    public async Task RegisterMovesTerminalsFromWaitingToActiveAndResetsThemBack()
    {
        var register = new TerminalRegister(NullLogger<TerminalRegister>.Instance);
        var (connection, _) = await TestServices.ConnectAsync("t-1");
        var waitingChanges = 0;
        var activeChanges = 0;
        register.WaitingTerminalsChanges += _ => waitingChanges++;
        register.ActiveTerminalsStatusChanges += _ => activeChanges++;

        await register.AddWaitingTerminal(connection);
        Assert.Same(connection, await register.GetTerminalAsync("t-1"));
        Assert.Equal(new[] { connection }, await register.ClearWaitingTerminalsAsync());

        connection.ConnectionStatus.Hello = HelloResultResult.Success;
        connection.ConnectionStatus.Heartbeat = HeartbeatResultResult.Failure;
        await register.AddActiveTerminal(connection);
        Assert.True(register.IsTerminalActive("t-1"));
        Assert.Equal(1, activeChanges);

        // Reset is expected to take the terminal off the active list, set hello back to Unknown
        // and heartbeat to Success, and put it on the waiting list again, as the second clear
        // shows.
        await register.ResetTerminal("t-1");
        Assert.False(register.IsTerminalActive("t-1"));
        Assert.Equal(HelloResultResult.Unknown, connection.ConnectionStatus.Hello);
        Assert.Equal(HeartbeatResultResult.Success, connection.ConnectionStatus.Heartbeat);
        Assert.Equal(new[] { connection }, await register.ClearWaitingTerminalsAsync());
        Assert.Equal(2, waitingChanges);

        await register.RemoveTerminalAsync("t-1");
        Assert.Null(await register.GetTerminalAsync("t-1"));
    }

    [Fact]
    public void CryptoRoundTripGivesBackTheText()
    {
        const string text = "Geheim: äöü €";
        var encoded = text.EncodeDecodeString(true);

        Assert.NotEqual(text, encoded);
        Assert.Equal(text, encoded.EncodeDecodeString());
        // Input that is not base64 is expected to raise FormatException rather than return a
        // value.
        Assert.Throws<FormatException>(() => "not base64!".EncodeDecodeString());
    }

    [Fact]
    public async Task TcpProviderReadsTheTerminalsAnswerAndFailsOnAClosedConnection()
    {
        var listener = new TcpListener(IPAddress.Loopback, RalvirixTcpProvider.Port);
        listener.Start();
        try
        {
            var terminal = TestServices.NewElraNo("t-1", "127.0.0.1");
            using var provider = terminal.GetTcpProvider()!;
            // The request starts before the listener accepts, so the provider's connect is what
            // AcceptTcpClientAsync completes on. The task is awaited only after the answer has
            // been written.
            var capabilities = provider.GetCapabilities();
            using (var device = await listener.AcceptTcpClientAsync())
            {
                var reader = new StreamReader(device.GetStream());
                var writer = new StreamWriter(device.GetStream()) { AutoFlush = true };
                Assert.Equal("{\"command\":\"capabilities\",\"data\":null}", await reader.ReadLineAsync());
                await writer.WriteLineAsync("{\"fwVersion\":\"7.1\",\"buildDate\":\"2026-01-02\"}");
                Assert.Equal("7.1", (await capabilities).FwVersion);
            }

            // The device socket was disposed at the end of the using block, so the next call on
            // the same provider is expected to fail with IOException.
            await Assert.ThrowsAsync<IOException>(() => provider.ReconfigureAsync());
        }
        finally
        {
            listener.Stop();
        }
    }
}
