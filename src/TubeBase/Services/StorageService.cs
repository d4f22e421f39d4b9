/*
 * Keeps one storage object each for the current roll, the system configuration and the current
 * order, and swaps them as production moves on. On an order or roll change, the old storage is
 * first offered to Save subscribers and disposed, then a new one is built and handed to Load
 * subscribers. Article load and save use short-lived storages that are disposed as soon as the
 * handlers return.
 */
using System;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeSystem;
using TubeSystem.Objects.Orders;

namespace TubeBase.Services
{
    public class StorageService : IStorageService
    {
        private bool initialized;
        private Storage rollStorage;
        private Storage systemStorage;
        private Storage orderStorage;

        public StorageService()
        {
            ServiceExtensions.Register(this);
        }

        public bool Initialized
        {
            get { return this.initialized; }
        }

        public ServiceType ServiceType
        {
            get { return ServiceType.Storage; }
        }

        public IStorage RollStorage
        {
            get { return this.rollStorage; }
        }

        public IStorage SystemStorage
        {
            get { return this.systemStorage; }
        }

        public IStorage OrderStorage
        {
            get { return this.orderStorage; }
        }

        /// <summary>
        /// Without a registered serial number service, Initialize returns early: nothing is
        /// subscribed, the storages stay null and Initialized stays false.
        /// </summary>
        public void Initialize()
        {
            var serialNumbers = ServiceExtensions.Registry[ServiceType.SerialNumbers];
            if (serialNumbers is ISerialNumberService == false)
            {
                return;
            }

            this.rollStorage = new Storage(new RollStorageEventArgs(RollTicket.Empty));
            this.systemStorage = new Storage(new StorageEventArgs(nqDirectory.pathNycamConfig));
            GD.SystemProvider.LoadJobEvent += this.OnArticleLoad;
            GD.SystemProvider.SaveJobEvent += this.OnArticleSave;
            tsProductionData.RollChange += this.OnRollChange;
            TubeSystem.Workflow.OrderManagement.OrderChange += this.OnOrderChange;
            this.initialized = true;
        }

        private void OnOrderChange(TubeSystem.Workflow.NetCounters.Order newOrder)
        {
            // OrderStorage is null until the first order change, so the first call has nothing to
            // save.
            if (this.OrderStorage != null)
            {
                // Save runs inside the using block, so handlers see the old order storage before
                // it is disposed.
                using (this.orderStorage)
                {
                    this.OrderSave?.Invoke(this.orderStorage);
                }
            }

            this.orderStorage = new Storage(new OrderStorageEventArgs(newOrder.Directory, newOrder));
            this.OrderLoad?.Invoke(this.orderStorage);
        }

        private void OnRollChange(RollTicket newTicket, bool isInProduction)
        {
            using (this.rollStorage)
            {
                this.RollSave?.Invoke(this.rollStorage);
            }

            // A null ticket still gets a storage, built from RollTicket.Empty, so RollStorage is
            // not left null after a change.
            if (newTicket == null)
            {
                rollStorage = new Storage(new RollStorageEventArgs(RollTicket.Empty));
            }
            else
            {
                this.rollStorage = new Storage(new RollStorageEventArgs(newTicket));
            }

            this.RollLoad?.Invoke(this.rollStorage);
        }

        private void OnArticleSave(string path, string articleName)
        {
            // For the no-job folder, system settings go to a temporary storage at the given path
            // instead of the shared system storage.
            if (articleName == nqDirectory.noJob_subdir)
            {
                using (Storage tmp = new Storage(new StorageEventArgs(path)))
                {
                    this.SystemSave?.Invoke(tmp);
                }
            }
            else
            {
                this.SystemSave?.Invoke(this.systemStorage);
            }

            // The article storage is disposed once the handlers return, so subscribers must not
            // keep the reference.
            using (Storage tmp = new Storage(new ArticleStorageEventArgs(path, articleName)))
            {
                this.ArticleSave?.Invoke(tmp);
            }
        }

        private void OnArticleLoad(string path, string articleName)
        {
            // Loading mirrors saving: for the no-job folder, system settings are read from the
            // given path; for any other article they come from the shared system storage.
            if (articleName == nqDirectory.noJob_subdir)
            {
                using (Storage tmp = new Storage(new StorageEventArgs(path)))
                {
                    this.SystemLoad?.Invoke(tmp);
                }
            }
            else
            {
                this.SystemLoad?.Invoke(this.systemStorage);
            }

            using (Storage tmp = new Storage(new ArticleStorageEventArgs(path, articleName)))
            {
                this.ArticleLoad?.Invoke(tmp);
            }
        }

        /// <summary>
        /// Every event starts with an empty handler, so raising it without subscribers does
        /// nothing.
        /// </summary>
        public event Action<IStorage> ArticleLoad = a => { };

        public event Action<IStorage> ArticleSave = a => { };

        public event Action<IStorage> OrderSave = a => { };

        public event Action<IStorage> OrderLoad = a => { };

        public event Action<IStorage> RollLoad = a => { };

        public event Action<IStorage> RollSave = a => { };

        public event Action<IStorage> SystemLoad = a => { };

        public event Action<IStorage> SystemSave = a => { };
    }
}
