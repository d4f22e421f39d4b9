/*
 * Checks how services register in the shared service registry, and how the async event queue and
 * the settings service behave. Every service constructed here registers itself by its ServiceType,
 * and a later one of the same type replaces the earlier one in the lookup. Each queue started in a
 * test is stopped before the test ends. The settings tests use a small file-backed setting to
 * follow registration, saving and loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeBase.Services;
using Xunit;

namespace TubeBase.Tests
{
    /// <summary>
    /// Same collection as RegistryServiceTests, whose scopes empty and refill the registry that
    /// this class uses.
    /// </summary>
    [Collection("ServiceRegistry")]
    public class ServiceTests
    {
        [Fact]
        public void ServiceRegistersItselfAndIsFoundByItsType()
        {
            var queue = new AsyncEventQueueService();
            try
            {
                Assert.Same(queue, ServiceExtensions.Registry[ServiceType.AsyncEventQueueService]);
                Assert.Same(ServiceExtensions.Registry, queue.GetRegistry());
                var later = new AsyncEventQueueService();
                // A second queue of the same type replaces the first in the registry, so both must
                // be stopped.
                Assert.Same(later, ServiceExtensions.Registry[ServiceType.AsyncEventQueueService] as IAsyncEventQueueService);
                later.Stop();
            }
            finally
            {
                queue.Stop();
            }
        }

        [Fact]
        public void AsyncEventQueueRunsActionsInOrderOnItsOwnThreadUntilStopped()
        {
            var queue = (IAsyncEventQueueService)new AsyncEventQueueService();
            var order = new List<int>();
            int testThread = Thread.CurrentThread.ManagedThreadId;
            int workerThread = testThread;
            var done = new ManualResetEventSlim();
            // The first action records its thread, so the test can check it is not the test's own
            // thread.
            queue.Enqueue(() => { workerThread = Thread.CurrentThread.ManagedThreadId; order.Add(1); });
            queue.Enqueue(() => { throw new InvalidOperationException("a failing action does not stop the queue"); });
            queue.Enqueue(() => order.Add(2));
            queue.Enqueue(() => { order.Add(3); done.Set(); });

            // Waits up to 5 s; the throwing action in between must not keep 2 and 3 from running
            // in order.
            Assert.True(done.Wait(5000));
            Assert.Equal(new[] { 1, 2, 3 }, order);
            Assert.NotEqual(testThread, workerThread);

            queue.Stop();
            // Polls for up to 5 s until Enqueue returns false, so the test does not depend on Stop
            // taking effect at once.
            Assert.True(SpinWait.SpinUntil(() => !queue.Enqueue(() => { }), 5000));
        }

        [Fact]
        public void SettingsServiceFindsRegisteredSettingsByTypeAndRaisesEvents()
        {
            var service = new SettingsService();
            var registered = new List<ISerializableSetting>();
            var unregistered = new List<ISerializableSetting>();
            service.RegisteredEvent += registered.Add;
            service.UnregisteredEvent += unregistered.Add;
            string file = Path.Combine(Path.GetTempPath(), "svc_setting_" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                Assert.False(service.HasSetting(SettingType.User));
                // Constructing a setting registers it with the service. The duplicate of the same
                // type is not registered, as the single-entry list shows.
                using (var setting = new TextSetting(file) { Text = "saved" })
                using (var duplicate = new TextSetting(file))
                {
                    Assert.Same(setting, service[SettingType.User]);
                    Assert.Equal(new ISerializableSetting[] { setting }, registered);

                    // Save and Load go through the service's lookup, so the text comes back from
                    // the file.
                    service[SettingType.User].Save();
                    setting.Text = null;
                    service[SettingType.User].Load();
                    Assert.Equal("saved", setting.Text);
                }

                // Disposing both settings unregisters the first one, leaving no User setting.
                Assert.False(service.HasSetting(SettingType.User));
                Assert.Null(service[SettingType.User]);
                Assert.Contains(registered[0], unregistered);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SettingsServiceIsInitializedOnlyWithAConfigurationService()
        {
            var service = new SettingsService();
            // No configuration service is registered, so Initialize leaves the service
            // uninitialized.
            service.Initialize();
            Assert.False(service.Initialized);
        }

        private class TextSetting : SerializableSetting
        {
            private readonly string m_File;

            public TextSetting(string file)
            {
                m_File = file;
            }

            public string Text { get; set; }

            public override SettingType Type => SettingType.User;

            public override void Load()
            {
                // ReadAllText throws if the file does not exist, so Save must have run first.
                Text = File.ReadAllText(m_File);
            }

            public override void Save()
            {
                File.WriteAllText(m_File, Text);
            }
        }
    }
}
