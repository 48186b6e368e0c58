/*
 * Builds LinFu dynamic proxies that subclass an entity's type and also implement IStatefullProxy,
 * each with its own interceptor and StateKeeper around one real instance. The Type and generic
 * overloads first create that instance, then wrap it the same way.
 */
using System;
using LinFu.DynamicProxy;

namespace StatefullEntityProxies
{
    public class StatefullEntityProxyFactory
    {
        #region Private variables

        /// <summary>
        /// One shared LinFu factory serves every instance of this class.
        /// </summary>
        static readonly ProxyFactory factory = new ProxyFactory();
        #endregion
       
        public IStatefullProxy InstantiateEntityProxy(object entity)
        {
            var interceptor = new StatefullEntityProxyInterceptor(entity);

           
            return (IStatefullProxy)factory.CreateProxy(
           
                entity.GetType(),
                interceptor,
                new Type[] { typeof(IStatefullProxy) }
            );
        }

        public IStatefullProxy InstantiateEntityProxy(Type objectType)
        {
            // Requires a public parameterless constructor on the type.
            var @object = objectType
                    .GetConstructor(new Type[0])
                    .Invoke(new object[0]);
            return InstantiateEntityProxy(@object);
        }

        public TEntity InstantiateEntityProxy<TEntity>()
            where TEntity : class
        {
            // The cast holds because the proxy subclasses TEntity.
            return (TEntity)InstantiateEntityProxy(typeof(TEntity));
        }
    }
}
