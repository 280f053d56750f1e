// Remplacement simple du serveur de réplication « RepGestionBase » : il n'est pas reconstruit, seul son type est fourni.
namespace RepGestionBase
{
    public class ReplicationDaemon
    {
    }
}
