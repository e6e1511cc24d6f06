/*
 * Numbers clans from 1 by a shared counter and points the owner's Clan back at the new clan.
 */
using System.Collections.Generic;

namespace Room
{
public class Clan
{
    static int lastID;

    public int ID { get; }
    public string Name { get; }
    public Player Owner { get; }
    public List<Player> Members = new List<Player>();

    public Clan(string name, Player owner)
    {
        ID = ++lastID;
        Name = name;
        Owner = owner;
        owner.Clan = this;
    }
}
}
