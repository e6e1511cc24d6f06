/*
 * Holds a host number and a connection number, both fixed at construction.
 */
namespace Room
{
public class Listener
{
    public int Host { get; }
    public int Connection { get; }

    public Listener(int host, int connection)
    {
        Host = host;
        Connection = connection;
    }
}
}
