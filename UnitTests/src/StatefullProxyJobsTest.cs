/*
 * Exercises the proxy library through NHibernate sessions that each carry an NHibernateInterceptor
 * and share one lazily built session factory. The detached-save test gives new father and child
 * proxies Ids one above the current maxima and saves them. It then saves again after a change, and
 * again after another session's change, and reads the stored name back in a fresh session each
 * time. The other two tests drive StateKeeper and the proxy factory directly, with no database.
 */
using System;
using System.Linq;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using StatefullEntityProxies;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Criterion;

namespace UnitTests
{
    /// <summary>
    /// Tests that fail when a job of the library breaks. Each saved father keeps a child, so
    /// the father with the highest Id has one, as DynamicStatefullEntityProxyTest expects.
    /// </summary>
    [TestClass]
    public class StatefullProxyJobsTest
    {
        /// <summary>
        /// Built on first use from the default configuration file, then shared by every helper and
        /// test in the class.
        /// </summary>
        private static readonly Lazy<ISessionFactory> sessionFactory =
            new Lazy<ISessionFactory>(() => new Configuration().Configure().BuildSessionFactory());

        private static ISession OpenSession()
        {
            // Each session gets a new interceptor over the same factory, so every save and read
            // below goes through it.
            return sessionFactory.Value.OpenSession(new NHibernateInterceptor(sessionFactory.Value));
        }

        private static int MaxId<T>(ISession ses) where T : class
        {
            return ses.CreateCriteria<T>().SetProjection(Projections.Max("Id")).UniqueResult<int>();
        }

        private static void SaveOrUpdate(Father f)
        {
            using (var ses = OpenSession())
            using (var tr = ses.BeginTransaction())
            {
                // The father is detached here, so SaveOrUpdate hands it to a session that never
                // loaded it, and the commit writes whatever gets flushed.
                ses.SaveOrUpdate(f);
                tr.Commit();
            }
        }

        private static string StoredName(int fatherId)
        {
            using (var ses = OpenSession())
            {
                // A new session has an empty first-level cache, so the name comes from the
                // database and not from the proxy in memory.
                return ses.Get<Father>(fatherId).Name;
            }
        }

        [TestMethod]
        public void DetachedSaveWritesExactlyTheChange()
        {
            var fact = new StatefullEntityProxyFactory();
            var f = fact.InstantiateEntityProxy<Father>();
            var ch = fact.InstantiateEntityProxy<Child>();
            using (var ses = OpenSession())
            {
                f.Id = MaxId<Father>(ses) + 1;
                ch.Id = MaxId<Child>(ses) + 1;
            }
            f.Name = "saved";
            // Both directions of the link are set before the first save, with the child keyed by
            // its own Id.
            f.Children.Add(ch.Id, ch);
            ch.Father = f;
            SaveOrUpdate(f);

            // Changed while detached: the change is written.
            f.Name = "changed";
            SaveOrUpdate(f);
            Assert.AreEqual("changed", StoredName(f.Id));

            // Unchanged while detached: nothing is written over another session's change.
            using (var ses = OpenSession())
            using (var tr = ses.BeginTransaction())
            {
                // A separate session writes directly, while the detached proxy still holds
                // "changed" from its last save.
                ses.Get<Father>(f.Id).Name = "other";
                tr.Commit();
            }
            SaveOrUpdate(f);
            Assert.AreEqual("other", StoredName(f.Id));
        }

        [TestMethod]
        public void StateKeeperRules()
        {
            var keeper = new StateKeeper(new Father());
            Assert.IsFalse(keeper.FindDirty().Any(), "a new keeper reports nothing dirty");
            Assert.IsFalse(keeper.IsModified, "nor is it modified before it has a baseline");

            var names = new[] { "Id", "Name" };
            // Names and values are positional, so index i of each array describes the same
            // property.
            keeper.InitState(names, new object[] { 1, "a" });
            // A value changed to null is dirty, and is reported at its position in names.
            keeper.SetCurrentState(names, new object[] { 1, null });
            // Index 1 is "Name", the only value that moved from its baseline.
            CollectionAssert.AreEqual(new[] { 1 }, keeper.FindDirtyIndexes(names));
        }

        [TestMethod]
        public void ProxyFactoryWrapsTheInstance()
        {
            var father = new Father { Name = "a" };
            var proxy = new StatefullEntityProxyFactory().InstantiateEntityProxy(father);
            // The baseline holds "a", so the later setter call is what makes the keeper report a
            // modification.
            proxy.StateKeeper.InitState(new[] { "Name" }, new object[] { "a" });

            ((Father)proxy).Name = "b";
            // The setter goes through to the wrapped instance rather than to a copy.
            Assert.AreEqual("b", father.Name);
            Assert.IsTrue(proxy.StateKeeper.IsModified);

            // string has no public parameterless constructor.
            Assert.Throws<Exception>(() => new StatefullEntityProxyFactory().InstantiateEntityProxy(typeof(string)));
        }
    }
}
