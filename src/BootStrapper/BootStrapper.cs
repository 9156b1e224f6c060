/*
 * Builds one static Unity container the first time BootStrapper is used, and maps each contract
 * interface to its concrete manager, service, controller or dialog class. Callers then resolve
 * those contracts from Container.
 */
using GalraNo.AuditMessageRecovery.Common;
using GalraNo.AuditMessageRecovery.Contracts;
using GalraNo.AuditMessageRecovery.Manager;
using GalraNo.AuditMessageRecovery.Services;
using GalraNo.Core.Logging;
using System;
using Unity;

namespace GalraNo.AuditMessageRecovery.BootStrapper
{
    /// <summary>
    /// Class BootStrapper.
    /// </summary>
    public class BootStrapper
    {
        public static IUnityContainer Container { get; set; }

        /// <summary>
        /// Runs once per app domain, before any static member is reached. If registration fails,
        /// the error is logged and rethrown, which surfaces as a TypeInitializationException on
        /// every later access to the class.
        /// </summary>
        static BootStrapper()
        {
            try
            {
                if (Container == null)
                {
                    Container = new UnityContainer();
                }

                RegisterTypes();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
                throw;
            }
        }

        private static void RegisterTypes()
        {
            // RegisterType without a lifetime manager gives transient registrations, so each
            // resolve builds a new instance.
            Container.RegisterType<IAuditMessagingManager, AuditMessagingManager>();
            Container.RegisterType<INavigationController, NavigationController>();
            Container.RegisterType<IAuditFileManager, AuditFileManager>();
            Container.RegisterType<IDialogHelper, DialogHelper>();

            Container.RegisterType<IAuditFileService, AuditFileService>();
            Container.RegisterType<IAuditMessagingService, AuditMessagingService>();
        }
    }
}
