using System.IO.Pipes;

namespace ProxySwitcher.Core;

public sealed class BrokerSessionHost : IAsyncDisposable
{
    public BrokerSessionHost(NamedPipeClientStream pipe, string appDirectory, string enginePath, string packageRoot, int parentProcessId) => throw new NotImplementedException();
    public Task RunAsync() => throw new NotImplementedException();
    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
