/*
 * Integration tests that create, load, change and re-save Father/Child entities through
 * NHibernate, each session opened with an NHibernateInterceptor built from the shared factory.
 * Most tests load or build objects in one session, then reattach them in a fresh session with
 * SaveOrUpdate and commit. IsModifiedTest needs no database: it checks which members a StateKeeper
 * reports as changed after each InitState. Father, Child and GrandChild are the entities the tests
 * persist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using StatefullEntityProxies;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Criterion;

namespace UnitTests
{
    [TestClass]
    public class DynamicStatefullEntityProxyTest
    {
        private TestContext testContextInstance;
        /// <summary>
        /// Built lazily by sessionFactory, because reading the configuration and building the
        /// factory is costly and only the database tests need it.
        /// </summary>
        private ISessionFactory factory = null;
        private object lockingFlag = new object();
        

        public DynamicStatefullEntityProxyTest()
        {
            
        }

        public TestContext TestContext
        {
            get
            {
                return testContextInstance;
            }
            set
            {
                testContextInstance = value;
            }
        }

        /// <summary>
        /// Double-checked locking: the outer null test skips the lock once the factory exists, and
        /// the inner test stops a second thread that waited on the lock from building another one.
        /// Configure() with no argument loads the default NHibernate configuration.
        /// </summary>
        protected ISessionFactory sessionFactory
        {
            get
            {
                if (factory == null)
                {
                    lock (lockingFlag)
                    {
                        if (factory == null)
                        {
                            var c = new Configuration();
                            factory = c.Configure().BuildSessionFactory();
                        }
                    }
                }
                return factory;
            }
        }

        [TestMethod]
        public void SaveNewFatherWithChildrenThenUpdateInDifferentSession()
        {
            // Read first so the new rows can take the next Ids, e.g. a largest Father Id of 7
            // makes the new Father 8.
            int maxFatherId = 0;
            int maxChildId = 0;

            // This transaction is never committed, since it only reads the two maxima.
            using (var ses = sessionFactory.OpenSession(new NHibernateInterceptor(sessionFactory)))
            {
                using (var tr = ses.BeginTransaction())
                {
                    maxFatherId = ses.CreateCriteria<Father>().SetProjection(Projections.Max("Id")).UniqueResult<int>();
                    maxChildId = ses.CreateCriteria<Child>().SetProjection(Projections.Max("Id")).UniqueResult<int>();
                }
            }

            Father f = null;

            using (var ses = sessionFactory.OpenSession(new NHibernateInterceptor(sessionFactory)))
            {
                using (var tr = ses.BeginTransaction())
                {
                    // Entities come from the proxy factory and are not built with new, so this
                    // path exercises the proxies.
                    var fact = new StatefullEntityProxyFactory();
                   
                    f = fact.InstantiateEntityProxy<Father>();
                    f.Id = maxFatherId + 1;
                    Child ch = fact.InstantiateEntityProxy<Child>();
                    ch.Id = maxChildId + 1;
                    // Both sides of the link are set: the dictionary is keyed by the child's Id,
                    // and the child points back at its father.
                    f.Children.Add(ch.Id, ch);
                    f.Name = "ggg";
                    ch.Father = f;
                    ses.SaveOrUpdate(f);
                    tr.Commit();
                }
            }
            // f is detached once the previous session is disposed, so SaveOrUpdate here reattaches
            // it before the rename to "eee" is committed.
            using (var ses = sessionFactory.OpenSession(new NHibernateInterceptor(sessionFactory)))
            {
                using (var tr = ses.BeginTransaction())
                {
                    f.Name = "eee";
                    ses.SaveOrUpdate(f);
                    tr.Commit();
                }
            }

        }

      

        [TestMethod]
        public void FetchThenUpdateInDifferentSession()
        {
            Father f = null;
            Father f2 = null;
            using (var ses = sessionFactory.OpenSession(new NHibernateInterceptor(sessionFactory)))
            {
                using (var tr = ses.BeginTransaction())
                {

                    // Ordered by Id, so Last() is the father with the highest Id and First() the
                    // lowest; both throw if the table is empty.
                    var fathers = ses.CreateCriteria<Father>().AddOrder(NHibernate.Criterion.Order.Asc("Id")).List<Father>();
                    f = fathers.Last();
                    f2 = fathers.First();

                    f.Name = "12345";
                    // Changes are made inside a transaction that is never committed, so they reach
                    // the database only through the SaveOrUpdate calls in the next session.
                    f.Children.First().Value.Name = "r";
                    
                }
            }
            using (var ses = sessionFactory.OpenSession(new NHibernateInterceptor(sessionFactory)))
            {
                using (var tr = ses.BeginTransaction())
                {                    
                    ses.SaveOrUpdate(f);
                    ses.SaveOrUpdate(f2);
                    tr.Commit();
                }
            }
        }


        [TestMethod]
        public void FetchThenRemoveChild()
        {
            Father f = null;
            Father f2 = null;
            using (var ses = sessionFactory.OpenSession(new NHibernateInterceptor(sessionFactory)))
            {
                using (var tr = ses.BeginTransaction())
                {
                    int maxChildId = ses.CreateCriteria<Child>().SetProjection(Projections.Max("Id")).UniqueResult<int>();
                    // IsNotEmpty keeps only fathers that have children, so f.Children.First()
                    // below has an element.
                    var fathers = ses.CreateCriteria<Father>().AddOrder(NHibernate.Criterion.Order.Asc("Id")).Add(Restrictions.IsNotEmpty("Children")).List<Father>();
                    f = fathers.Last();

                    var ch = f.Children.First().Value;
                    // The child's back reference is cleared before it leaves the dictionary, so
                    // neither side still points at the other.
                    ch.Father = null;
                    f.Children.Remove(ch.Id);
                    f2 = fathers.First();
                                        
                    var c = new StatefullEntityProxyFactory().InstantiateEntityProxy<Child>();
                    c.Id = maxChildId + 1;
                    c.Name = "yabayey2";
                    // The new child gets the next free Id and is attached to the lowest-Id father,
                    // with both sides linked as in the save test.
                    f2.Children.Add(c.Id, c);
                    c.Father = f2;

                }
            }
            using (var ses = sessionFactory.OpenSession(new NHibernateInterceptor(sessionFactory)))
            {
                using (var tr = ses.BeginTransaction())
                {
                    // Both fathers were loaded in the closed session, and the removal and the
                    // addition are saved here by reattaching them.
                    ses.SaveOrUpdate(f);
                    ses.SaveOrUpdate(f2);
                    tr.Commit();
                }
            }

        }

        [TestMethod]
        public void IsModifiedTest()
        {
            var f = new Father();
            f.Name = "father";
            // Sets the private JustNumber to 1 and fieldNumber to 2, matching the values given to
            // InitState.
            f.SetPrivateFields(1, 2);
            var keeper = new StateKeeper(f);
            // The snapshot holds Name = "father", JustNumber = 1, fieldNumber = 2, so the next
            // assert expects no change.
            keeper.InitState(new string[] {"Name", "JustNumber", "fieldNumber"}, new object[] { f.Name, 1, 2 });
            Assert.IsFalse(keeper.IsModified);
            f.Name = "1";
            Assert.IsTrue(keeper.IsModified);

            Assert.AreEqual(1, keeper.FindDirty().Count());

            // Called with no arguments, this should make the current values the new baseline,
            // since the next check counts only the field change.
            keeper.InitState();

            // JustNumber stays 1 while fieldNumber goes from 2 to 3, so only "fieldNumber" should
            // be dirty.
            f.SetPrivateFields(1, 3);

            Assert.IsTrue(keeper.IsModified);

            Assert.AreEqual(1, keeper.FindDirty().Count());

            Assert.AreEqual("fieldNumber", keeper.FindDirty().First());

            keeper.InitState();
            // Against the 1/3 baseline, only JustNumber changes (1 to 2), so only it should be
            // reported.
            f.SetPrivateFields(2, 3);
            Assert.AreEqual(1, keeper.FindDirty().Count());
            Assert.AreEqual("JustNumber", keeper.FindDirty().First());
        }

        [TestMethod]
        public void LazyFatherProxy()
        {
            using (var sess = sessionFactory.OpenSession(new NHibernateInterceptor(sessionFactory)))
            {
                using (var tr = sess.BeginTransaction())
                {
                    var c = sess.CreateCriteria<Child>().List<Child>().First();
                    // Reads the Father of a loaded child while the session is still open, then
                    // commits, so the rename is flushed with it.
                    c.Father.Name = "_";

                    tr.Commit();
                }
            }
        }
        
    }

    /// <summary>
    /// Test entity with one-to-many collection inside
    /// </summary>
    public class Father
    {
        /// <summary>
        /// Private and set only by SetPrivateFields; IsModifiedTest uses it to check that changes
        /// to private fields are seen.
        /// </summary>
        private int fieldNumber;

        public Father()
        {
            Children = new Dictionary<int, Child>();
        }

        public virtual int Id { get; set; }

        /// <summary>
        /// Members are virtual so NHibernate can generate proxies that override them.
        /// </summary>
        public virtual IDictionary<int, Child> Children { get; set; }

        public virtual string Name { get; set; }


        public virtual IDictionary<int, Child> GetChildren()
        {
            return this.Children;
        }

        /// <summary>
        /// Two Fathers are equal when their Ids match, whatever their other state, so two new ones
        /// still at Id 0 compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Father)
            {
                return this.Id == ((Father)obj).Id;
            }
            else
                return false;
        }

        private int JustNumber { get; set; }

        public virtual void SetPrivateFields(int prop, int field)
        {
            this.JustNumber = prop;
            fieldNumber = field;
        }
    }

    /// <summary>
    /// Has many-to-one association inside
    /// </summary>
    public class Child
    {
        

        public virtual int Id { get; set; }

        public virtual Father Father { get; set; }

        public virtual IDictionary<int, GrandChild> GrandChildren { get; set; }

        public virtual string Name { get; set; }

        public Child()
        {
            this.GrandChildren = new Dictionary<int, GrandChild>();
        }

        /// <summary>
        /// Returns one Father per distinct father Id, in order of first appearance; First() runs
        /// within each loop pass, so the lambda reads the current i. Any child whose Father is null
        /// throws.
        /// </summary>
        public static Father[] GetAllFathers(IList<Child> children)
        {
            var fatherIds = children.Select(c => c.Father.Id).Distinct().ToList();
            var result = new Father[fatherIds.Count];
            for (int i = 0; i < fatherIds.Count; i++)
            {
                result[i] = children.Where(c => c.Father.Id == fatherIds[i]).Select(c => c.Father).First();
            }
            return result;
        }

        /// <summary>
        /// Equality by Id alone, as in Father.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Child)
            {
                return this.Id == ((Child)obj).Id;
            }
            else
                return false;
        }
    }

    public class GrandChild
    {
        public  int Id { get; set; }
        
        public  Child Child { get; set; }

        public string JustString { get; set; }

        /// <summary>
        /// Works like Child.GetAllFathers, returning one Child per distinct child Id among the
        /// grandchildren.
        /// </summary>
        public static Child[] GetAllChildren(IList<GrandChild> grandchildren)
        {
            var childrenIds = grandchildren.Select(c => c.Child.Id).Distinct().ToList();
            var result = new Child[childrenIds.Count];
            for (int i = 0; i < childrenIds.Count; i++)
            {
                result[i] = grandchildren.Where(c => c.Child.Id == childrenIds[i]).Select(c => c.Child).First();
            }
            return result;
        }
       
    }
}
