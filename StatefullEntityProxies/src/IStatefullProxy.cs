/*
 * Marks an entity proxy that exposes the StateKeeper tracking its persisted state.
 */
using NHibernate;

namespace StatefullEntityProxies
{
    public interface IStatefullProxy
    {
        StateKeeper StateKeeper{  get; }
    }
 
}
