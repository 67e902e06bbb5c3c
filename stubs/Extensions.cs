// Stand-ins for the product's extension service and identity extension. A directory is a sign-in
// service, so DirectoryStandIn syncs nothing: it records each sync, business unit and UTC time.
using System;
using CommonServiceLocator;
using Cybevex.Data.Service;
using Microsoft.Extensions.Configuration;

namespace Cybevex.ExtensionService
{
    public static class ExtensionService
    {
        private static object s_IdentityExtension;

        /// <summary>
        /// Creates the identity extension whose type the setting IdentityExtension names.
        /// </summary>
        public static void LoadExtensions()
        {
            var typeName = ServiceLocator.Current.GetInstance<IConfigurationRoot>()["IdentityExtension"];
            s_IdentityExtension = string.IsNullOrEmpty(typeName) ? null : Activator.CreateInstance(Type.GetType(typeName, true));
        }

        public static object ActiveIdentityExtension()
        {
            return s_IdentityExtension;
        }
    }
}

namespace Cybevex.Extension.IdentityExtension
{
    public interface IDirectorySync
    {
        void Start(Guid businessUnitGuid);
    }

    public class DirectoryStandIn : IDirectorySync
    {
        public void Start(Guid businessUnitGuid)
        {
            DataService.Execute("INSERT INTO directory_sync (business_unit_guid, synced_utc) VALUES (@p0, @p1)", businessUnitGuid, DateTime.UtcNow);
        }
    }
}
