// Stand-in for JRO, the Jet and Replication Objects COM library whose JetEngine class
// TorteVio.Compact creates by CLSID. It declares only the member that Compact calls; the real
// compacting is done by Windows' Jet COM classes, which Mono does not have.
namespace JRO
{
    public interface JetEngine
    {
        void CompactDatabase(string SourceConnection, string Destconnection);
    }
}
