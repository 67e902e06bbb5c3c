/*
 * Adds to the base module's bindings, registering ProjectBinaryStore as the implementation for
 * IProjectBinaryStore once the base bindings load.
 */
using Cybevex.Generation;

namespace ValviFen
{
    public class ServiceModule : Cybevex.Common.Web.ServiceModule
    {
        public override void Load()
        {
            base.Load();
            Bind(typeof(IProjectBinaryStore), typeof(ProjectBinaryStore));
        }
    }
}
