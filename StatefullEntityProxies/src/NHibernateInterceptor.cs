/*
 * Hooks NHibernate's interceptor callbacks so that the entities it instantiates are proxies
 * carrying a StateKeeper, and lets that keeper decide dirtiness and transience. A load records a
 * baseline, flush-time dirty checking compares against it, and PostFlush makes the flushed values
 * the new baseline. Every callback casts the entity to IStatefullProxy, so an entity not built
 * through Instantiate makes those casts throw.
 */
using System;
using System.Collections.Generic;

using NHibernate;
using NHibernate.Cfg;
using NHibernate.Connection;
using NHibernate.Engine;
using NHibernate.Driver;
using NHibernate.Criterion;
using NHibernate.Dialect;
using NHibernate.Transaction;
using NHibernate.Transform;
using System.Linq.Expressions;
using System.Collections;
using System.Runtime.CompilerServices;
using NHibernate.Util;

namespace StatefullEntityProxies
{
    public class NHibernateInterceptor : EmptyInterceptor
    {
        public NHibernateInterceptor(ISessionFactory sessionFactory)
        {
            this.Factory = sessionFactory as ISessionFactoryImplementor;
        }

        private ISessionFactoryImplementor Factory { get; set; }

        public override object    Instantiate(string    clazz, object id)
        {           
           
            // The persister builds the plain entity with its id; NHibernate receives the proxy
            // wrapping it, not the entity itself.
            var entity = Factory.GetEntityPersister(clazz).Instantiate(id);

            return new StatefullEntityProxyFactory().InstantiateEntityProxy(entity);
        }
       
        public override bool OnLoad(object entity, object id, object[] state, string[] propertyNames, NHibernate.Type.IType[] types)
        {
            var proxy = (IStatefullProxy)entity;
            // The loaded values become the baseline and the keeper stops counting as new, so
            // IsTransient answers false afterwards.
            proxy.StateKeeper.InitState(propertyNames, state);
            return base.OnLoad(entity, id, state, propertyNames, types);
        }

        public override int[] FindDirty(object entity, object id, object[] currentState, object[] previousState, string[] propertyNames, NHibernate.Type.IType[] types)
        {
            var proxy = (IStatefullProxy)entity;
            // NHibernate's snapshot replaces whatever current state the keeper held; a keeper
            // still marked new yields an empty array, meaning nothing is dirty.
            proxy.StateKeeper.SetCurrentState(propertyNames, currentState);
            return proxy.StateKeeper.FindDirtyIndexes(propertyNames);
        }

        public override bool? IsTransient(object entity)
        {
            var proxy = (IStatefullProxy)entity;
            // Stays true until a load or a flush has run InitState on this keeper.
            return proxy.StateKeeper.IsNew;
        }

        public override void PostFlush(System.Collections.ICollection entities)
        {
            foreach (IStatefullProxy proxy in entities)
            {
                // The snapshot captured during dirty checking becomes the baseline for the next
                // flush.
                proxy.StateKeeper.InitState();
            }
        }

        public override string GetEntityName(object entity)
        {
            // The proxy type derives from the entity class, so its base type's full name is the
            // mapped entity name.
            return entity.GetType().BaseType.FullName;
        }
    }

}
