/*
 * Routes every call made on a proxy: the StateKeeper getter is answered from the keeper held here,
 * and everything else runs on the wrapped entity. The keeper is created with that same entity, so
 * reflection reads see the values the forwarded setters wrote.
 */
using System;
using LinFu.DynamicProxy;

namespace StatefullEntityProxies
{
    public class StatefullEntityProxyInterceptor: IInterceptor
    {
        #region Private variables
        private StateKeeper stateKeeper;
        private object entity;
        #endregion

        #region Constructors
        public StatefullEntityProxyInterceptor(object entity)
        {
            this.stateKeeper = new StateKeeper(entity);
            this.entity      = entity;
        }
        #endregion

        #region IInterceptor Members

        public object Intercept(InvocationInfo info)
        {
            if (info.TargetMethod.Name == "get_StateKeeper")
                return stateKeeper;            
             
            // Calls go to the wrapped instance by reflection, so its members, not the proxy's,
            // hold the data the StateKeeper later reads.
            return info.TargetMethod.Invoke(entity, info.Arguments);
        }

        #endregion

        #region Equals and HashCode
        public override int GetHashCode()
        {
            // Hashing and equality defer to the wrapped entity.
            return entity.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return entity.Equals(obj);
        }
        #endregion  
    }
}
