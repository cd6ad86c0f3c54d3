// Stand-in for the historian's servers (its SQL Server database Runtime and, later, its HTTP services), for tests
// and the example; not part of the library. This file: the HTTP side (placeholder until it is written).
namespace Historian;

public sealed class HttpSide
{
    public HttpSide(Settings settings, HistorianData data, ISqlEngine engine) {}
    public void Start() {}
    public void Stop() {}
}
