/*
 * A disposable client whose work starts in the background for a given server URL.
 */
namespace Core.WebSocket;

public interface IWebSocketClient : IDisposable
{
    void StartBackgroundTask(string fennonoUrl);
}
