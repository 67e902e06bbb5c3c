// Stand-ins for the product's web service module and its IoC locator (the bindings that
// ValviFen's ServiceModule adds, resolved through CommonServiceLocator), and for the generation
// library's project binary store, which is bound but has no members called.
using System;
using System.Collections.Generic;
using CommonServiceLocator;

namespace Cybevex.Common.Web
{
    public class ServiceModule
    {
        internal readonly Dictionary<Type, Type> Types = new Dictionary<Type, Type>();
        internal readonly Dictionary<Type, object> Singletons = new Dictionary<Type, object>();

        public virtual void Load()
        {
        }

        public void Bind(Type service, Type implementation)
        {
            Types[service] = implementation;
        }

        public void BindSingleton(Type service, object instance)
        {
            Singletons[service] = instance;
        }
    }
}

namespace Cybevex.QAWizard
{
    public class BasicIocLocator : ServiceLocatorImplBase
    {
        private readonly Cybevex.Common.Web.ServiceModule m_Module;

        public BasicIocLocator(Cybevex.Common.Web.ServiceModule module)
        {
            m_Module = module;
            m_Module.Load();
        }

        protected override object DoGetInstance(Type serviceType, string key)
        {
            if (m_Module.Singletons.TryGetValue(serviceType, out var instance))
            {
                return instance;
            }

            return Activator.CreateInstance(m_Module.Types[serviceType]);
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            return new[] { DoGetInstance(serviceType, null) };
        }
    }
}

namespace Cybevex.Generation
{
    public interface IProjectBinaryStore
    {
    }

    public class ProjectBinaryStore : IProjectBinaryStore
    {
    }
}
