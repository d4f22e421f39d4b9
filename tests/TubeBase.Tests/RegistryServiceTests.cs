/*
 * Drives the registry-backed services (storage, input conversion, QLink connect, settings and
 * serial numbers) against an emptied service registry and fresh global system objects, so each
 * test sees only the services it constructs itself. GlobalScope saves the registry contents,
 * global system provider, system settings, production data and editor settings file name, swaps in
 * new ones, and puts the saved ones back on Dispose. Every test wraps its work in one. Services
 * register on construction and are then looked up by ServiceType through the registry. The storage
 * test also hooks the static roll and order change events, which GlobalScope removes again at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeBase.Licensing;
using TubeBase.Services;
using TubeBase.Services.QLinkConnect;
using TubeBase.Services.SerialNumbers;
using TubeBase.SystemSettings.QLink;
using TubeContracts.Enums;
using TubeRollHistory;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow;
using TubeSystem.Workflow.NetCounters;
using Xunit;

namespace TubeBase.Tests
{
    /// <summary>
    /// Shares the xUnit collection with ServiceTests, so tests that touch the static registry never
    /// run in parallel with each other.
    /// </summary>
    [Collection("ServiceRegistry")]
    public class RegistryServiceTests
    {
        [Fact]
        public void StorageServiceLoadsWhatWasSavedUnderNameAndVersionFromTheSystemAndOrderFolders()
        {
            using (var scope = new GlobalScope())
            {
                // Constructing the serial number service is enough to put it into the emptied
                // registry before the storage service initializes.
                new SerialNumberService();
                var service = new StorageService();
                service.Initialize();
                // Handing the service to the scope lets Dispose unsubscribe it from the static
                // roll and order events, so it does not outlive the test.
                scope.Detach(service);
                var storage = (IStorageService)ServiceExtensions.Registry[ServiceType.Storage];
                Assert.True(storage.Initialized);
                var loaded = new List<StoredLanes>();

                // System data is saved and loaded under the no-job subfolder of the temp folder.
                // Version 2 is used both ways, so the load accepts the file.
                storage.SystemSave += s => s.Save("lanes", 2, new StoredLanes { Lanes = 4, Name = "system" });
                storage.SystemLoad += s => loaded.Add(s.Load<StoredLanes>("lanes", 2));
                GD.SystemProvider.RaiseSaveJobEvent(scope.Folder, nqDirectory.noJob_subdir);
                GD.SystemProvider.RaiseLoadJobEvent(scope.Folder, nqDirectory.noJob_subdir);

                IStorage firstOrder = null;
                // Each order save tags its data with the order ID from the event info, so each
                // load shows whose data came back.
                storage.OrderSave += s => s.Save("lanes", 2, new StoredLanes { Lanes = 6, Name = ((OrderStorageEventArgs)s.Info).OrderID });
                storage.OrderLoad += s => { firstOrder = firstOrder ?? s; loaded.Add(s.Load<StoredLanes>("lanes", 2)); };
                var orders = new OrderManagement(Path.Combine(scope.Folder, "orders"));
                // Switching O-1, O-2, O-1 works as follows. The first two loads find nothing and
                // give null, and each switch away saves the previous order. The return to O-1
                // loads the 6 lanes saved for it.
                orders.Change("O-1");
                orders.Change("O-2");
                orders.Change("O-1");

                Assert.Equal(new[] { "system", null, null, "O-1" }, loaded.ConvertAll(l => l?.Name));
                Assert.Equal(6, loaded[3].Lanes);
                // The storage handed to a handler is valid only during that event; kept
                // afterwards, it reports itself as invalid.
                Assert.False(firstOrder.IsValid);
                // The file name joins the test assembly name, the key and the stored type name,
                // inside the order's own folder.
                Assert.True(File.Exists(Path.Combine(scope.Folder, "orders", "O-1", "TubeBase.Tests_lanes_StoredLanes.xml")));
            }
        }

        [Fact]
        public void StorageRefusesAMissingOrTooNewFile()
        {
            using (var scope = new GlobalScope())
            using (var storage = new Storage(new StorageEventArgs(scope.Folder)))
            {
                storage.Save("lanes", 3, new StoredLanes { Lanes = 2 });

                Assert.Null(storage.Load<StoredLanes>("other", 3));
                // Asking for version 2 of data saved as version 3 is refused with
                // NotSupportedException, while a missing key simply gives null.
                Assert.Throws<NotSupportedException>(() => storage.Load<StoredLanes>("lanes", 2));
                Assert.Equal(2, storage.Load<StoredLanes>("lanes", 3).Lanes);

                // Disposing inside the using block means Dispose runs twice, so a second call must
                // not throw. After the first call, Info throws InvalidOperationException.
                storage.Dispose();
                Assert.Throws<InvalidOperationException>(() => storage.Info);
            }
        }

        [Fact]
        public void UserInputConversionConvertsMetricAndImperialAndGivesTheDefaultForInvalidInput()
        {
            using (new GlobalScope())
            {
                new UserInputConversion().Initialize();
                var conversion = (IUserInputConversionService)ServiceExtensions.Registry[ServiceType.InputConversion];
                int changes = 0;
                // Counts UserFormatChanged so the test can check that one unit change raises it
                // exactly once.
                conversion.UserFormatChanged += () => changes++;
                GD.SystemSettings.bMetric = true;

                Assert.Equal("mm", conversion.UserUnitMM);
                // Replace(',', '.') makes the check independent of the thread culture's decimal
                // separator.
                Assert.Equal("12.5", conversion.MMToUser(12.5, "{0:0.0}").Replace(',', '.'));
                Assert.Equal(12.0, conversion.UserToMM("12", 1));
                Assert.Equal(3.0, conversion.UserToM("3", 1));
                // Text that is not a number gives back the default passed as the second argument.
                Assert.Equal(7.0, conversion.UserToMM("no number", 7));

                GD.SystemSettings.bMetric = false;
                // The unit switch is announced through the system provider, and the conversion
                // picks it up from there.
                GD.SystemProvider.RaiseUpdateUnitChangedEvent();

                Assert.Equal(1, changes);
                Assert.Equal("inch", conversion.UserUnitMM);
                Assert.Equal("ft", conversion.UserUnitM);
                // 25.4 mm is 1 inch and 3.048 m is 10 ft, and the reverse conversions below give
                // the same pairs back.
                Assert.Equal("1.000", conversion.MMToUser(25.4, "{0:0.000}").Replace(',', '.'));
                Assert.Equal("10.000", conversion.MToUser(3.048, "{0:0.000}").Replace(',', '.'));
                Assert.Equal(25.4, conversion.UserToMM("1", 0), 9);
                Assert.Equal(3.048, conversion.UserToM("10", 0), 9);
                Assert.Equal(12.7, conversion.UserToMM("abc", 12.7));
                Assert.Equal(10.0, conversion.UserToM("ten", 10));
            }
        }

        [Fact]
        public void QLinkConnectWithoutLicenceRefusesPressAndRewinderCalls()
        {
            using (new GlobalScope())
            {
                new QLinkConnectService().Initialize();
                var connect = (IQLinkConnectService)ServiceExtensions.Registry[ServiceType.QLinkConnectService];
                // Without a licence service in the registry, Initialize leaves the service
                // uninitialized. Registering one and calling Initialize again succeeds.
                Assert.False(connect.Initialized);

                new LicenseService();
                connect.Initialize();
                Assert.True(connect.Initialized);
                // With a freshly built licence service the machine is neither press nor rewinder,
                // so each mode-specific call below is refused.
                Assert.False(connect.IsPress());
                Assert.False(connect.IsRewinder());

                // GetCurrentOrder fails with its own message, because no order has been selected.
                var noOrder = Assert.Throws<QLinkConnectException>(() => connect.GetCurrentOrder());
                Assert.Equal("No current order available", noOrder.Message);

                var article = new ConnectArticleBase { ArticleID = "A1", Lanes = new double[] { 80 }, PdfReferences = new string[0] };
                var refusals = new Action[]
                {
                    () => connect.AddOrder(new AddOrderRequest { OrderID = "O-1", OrderDescription = "order" }),
                    () => connect.AddOrderPosition(new AddOrderPositionRequest { OrderID = "O-1", Article = article }),
                    () => connect.GetOrder(new GetOrderRequest { OrderID = "unknown" }),
                    () => connect.NameRoll(new RollRequest { OrderID = "O-1", Pos = 1, RollID = "R1" }),
                    () => connect.Splice(new SpliceRequest { OrderID = "O-1", Pos = 1 }),
                    () => connect.ChangeSystemState(new SystemStates())
                };
                // Every press call in the list, reads and writes alike, fails with the same
                // press-mode message.
                foreach (Action call in refusals)
                {
                    Assert.Equal("Only supported for press mode.", Assert.Throws<QLinkConnectException>(call).Message);
                }
                // LoadRoll is the one rewinder call, and it fails with the rewinder message
                // instead.
                var load = Assert.Throws<QLinkConnectException>(() => connect.LoadRoll(new RollRequest { OrderID = "O-1", Pos = 1, RollID = "R1" }));
                Assert.Equal("Only supported for rewinder mode.", load.Message);
            }
        }

        [Fact]
        public void QLinkConnectRaisesTheInspectionNotificationOfTheRollInProduction()
        {
            using (new GlobalScope())
            {
                // Constructing the service registers it under QLinkConnectService, and it is
                // fetched here as its notification interface. No Initialize is called before
                // raising a notification.
                new QLinkConnectService();
                var notifications = (IQLinkConnectNotificationService)ServiceExtensions.Registry[ServiceType.QLinkConnectService];
                var raised = new List<ConnectNotificationBase>();
                notifications.InspectionEvent += raised.Add;

                // Order O-7 gets positions A1 and A2. The roll ticket goes to the current
                // position, which is the one the notification reports.
                var orders = new OrderManagement("orders");
                orders.Change("O-7");
                orders.Current.AddPosition("A1");
                orders.Current.AddPosition("A2");
                var ticket = new RollTicket("A2", 1, new RepeatConfig(300, 180, 0.1, 2, 1, false, new[] { new LaneSize(10, 80), new LaneSize(95, 80) })) { OrderID = "O-7", RollID = "R1" };
                ((OrderPosition)orders.Current.CurrentPosition).AddRoll(ticket);
                var history = new PdfRollDefectHistory(100, 4, 3, 1);
                history.AddRepeat(2, 5, 0, false);
                history.AddRepeat(2, 5, 0x2, false);
                history.AddRepeat(2, 5, 0x1, true);

                // One RollFinished notification, built from the defect history, the ticket and the
                // current order, goes out through InspectionEvent.
                notifications.RaiseInspectionEvent(new ConnectNotification(ConnectNotificationType.RollFinished, history, ticket, orders.Current));

                var notification = Assert.Single(raised);
                Assert.Equal("O-7", notification.OrderID);
                // Pos 2 counts positions from 1, and A2 was added second.
                Assert.Equal(2, notification.Pos);
                Assert.Equal("A2", notification.Article.ArticleID);
                Assert.Equal("R1", notification.Roll.RollID);
                // 30 labels on 2 lanes: 5 defective while inspecting, 10 with inspection off; of 3 repeats only the first is good
                Assert.Equal(new long[] { 30, 15, 15, 10 }, new[] { notification.Roll.TotalLabelCount, notification.Roll.GoodLabelCount, notification.Roll.BadLabelCount, notification.Roll.NotInspectedLabelCount });
                Assert.Equal(new long[] { 3, 1, 2, 1 }, new[] { notification.Roll.TotalRepeatCount, notification.Roll.GoodRepeatCount, notification.Roll.BadRepeatCount, notification.Roll.NotInspectedRepeatCount });
            }
        }

        [Fact]
        public void QLinkEditorSettingsAreSavedAndReadBackThroughTheSettingsService()
        {
            using (var scope = new GlobalScope())
            {
                // Points the editor settings file into the temp folder; GlobalScope restores the
                // original name afterwards.
                nqFile.QLinkEditorSettingsFileName = Path.Combine(scope.Folder, "QLinkEditorSettings.xml");
                new SettingsService();
                var settings = (ISettingsService)ServiceExtensions.Registry[ServiceType.SettingsService];
                var editor = new EditorConfiguration { AutoSave = true, AutoSaveInterval_min = 9, RollDirection = RollDirections.Backward, SettingsCode = "S-42" };
                editor.RollTicketSourceInfos.Add(new RollTicketSourceInfo("Press 1", scope.Folder, SourceKind.Local, true));
                // Once added, the editor configuration is the setting found under
                // SettingType.User, so the Save and Load below go through it.
                settings.Add(editor);

                settings[SettingType.User].Save();
                // This change made after saving must be undone by Load, which shows that Load
                // reads the file back.
                editor.AutoSaveInterval_min = 1;
                settings[SettingType.User].Load();
                // A separate instance loading the same file must see the same values, including
                // the roll ticket source list.
                var other = new EditorConfiguration();
                other.Load();

                foreach (var loaded in new[] { editor, other })
                {
                    Assert.True(loaded.AutoSave);
                    Assert.Equal(9, loaded.AutoSaveInterval_min);
                    Assert.Equal(RollDirections.Backward, loaded.RollDirection);
                    Assert.Equal("S-42", loaded.SettingsCode);
                    Assert.Equal("Press 1", Assert.Single(loaded.RollTicketSourceInfos).Name);
                }
                bool? shown = null;
                // The change event passes the new value, so setting false must raise it with
                // false.
                editor.ShowDefectImageWindowChanged += aShown => shown = aShown;
                editor.ShowDefectImageWindow = false;
                Assert.False(shown);
                // Removing the editor unregisters it from the settings service before the scope
                // restores the registry.
                settings.Remove(editor);
            }
        }

        [Fact]
        public void SerialNumberServiceWithoutLicenceFileOrCameraAnswersTheSystemIDAndTheDefaults()
        {
            using (new GlobalScope())
            {
                // The service is built after the scope emptied the registry, so the lookup must
                // return this exact instance.
                var service = new SerialNumberService();
                var serialNumbers = (ISerialNumberService)ServiceExtensions.Registry[ServiceType.SerialNumbers];

                serialNumbers.Initialize();
                Assert.Same(service, serialNumbers);
                Assert.True(serialNumbers.Initialized);
                // The system ID is eight uppercase hex digits and equals the CPU-based ID.
                Assert.Matches("^[0-9A-F]{8}$", serialNumbers.SystemID);
                Assert.Equal(nqCpuID.SystemID, serialNumbers.SystemID);
                // Without a licence file, the editor's licence ID is the system ID marked as
                // automatic.
                Assert.Equal(serialNumbers.SystemID + " (Automatic)", new EditorConfiguration().LicenseID);
                Assert.Equal("00.000", serialNumbers.MachineSerialNumber);
                // No cameras are attached during the test, so every camera lookup gives an empty
                // or negative answer.
                Assert.Empty(CameraCheck.GetCameraInfos());
                Assert.Empty(serialNumbers.CameraSerialNumbers);
                Assert.Equal(string.Empty, serialNumbers.GetCameraModel("4102858123"));
                Assert.False(serialNumbers.IsStripeCamera("4102858123"));
            }
        }

        /// <summary>
        /// Data written by the storage tests; its type name appears in the stored file name.
        /// </summary>
        public class StoredLanes
        {
            public int Lanes { get; set; }

            public string Name { get; set; }
        }

        /// A temp folder and an empty registry; the registry, system provider, production data, system settings and editor file name restored afterwards.
        private sealed class GlobalScope : IDisposable
        {
            /// <summary>
            /// Reads the registry's private service dictionary by reflection, because the scope has
            /// to empty and refill it in place.
            /// </summary>
            private static readonly FieldInfo RegistryField = typeof(ServiceRegistry).GetField("m_Services", BindingFlags.Instance | BindingFlags.NonPublic);
            private readonly Dictionary<ServiceType, IService> m_Registry;
            private readonly nqSystemProvider m_SystemProvider = GD.SystemProvider;
            private readonly nqSystemSettings m_SystemSettings = GD.SystemSettings;
            /// <summary>
            /// The production data is only read here. Dispose writes it back through GD.Production,
            /// so any replacement made during a test is undone.
            /// </summary>
            private readonly object m_Production = typeof(GD).GetField("production", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            private readonly string m_EditorFileName = nqFile.QLinkEditorSettingsFileName;
            private StorageService m_Storage;

            public GlobalScope()
            {
                // Copies the registered services before clearing, so Dispose can refill the same
                // dictionary.
                m_Registry = new Dictionary<ServiceType, IService>(Services);
                Services.Clear();
                GD.SystemProvider = new nqSystemProvider();
                GD.SystemSettings = new nqSystemSettings();
                // A unique folder per scope keeps separate runs and leftovers of earlier runs
                // apart.
                Folder = Path.Combine(Path.GetTempPath(), "RegistryServiceTests_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Folder);
            }

            public string Folder { get; }

            private static Dictionary<ServiceType, IService> Services => (Dictionary<ServiceType, IService>)RegistryField.GetValue(ServiceExtensions.Registry);

            /// The storage service listens to the static roll and order changes: it stops listening when the scope ends.
            public void Detach(StorageService aService)
            {
                m_Storage = aService;
            }

            public void Dispose()
            {
                if (m_Storage != null)
                {
                    // Unsubscribing needs delegates equal to the ones the service added, meaning
                    // the same target and method. They are rebuilt here by reflection from the
                    // private handler methods.
                    tsProductionData.RollChange -= (tsProductionData.RollChangeHandler)Handler(typeof(tsProductionData.RollChangeHandler), "OnRollChange");
                    OrderManagement.OrderChange -= (Action<Order>)Handler(typeof(Action<Order>), "OnOrderChange");
                }
                // Clears whatever the test registered before putting the saved services back.
                Services.Clear();
                foreach (var service in m_Registry)
                {
                    Services.Add(service.Key, service.Value);
                }
                GD.SystemProvider = m_SystemProvider;
                GD.SystemSettings = m_SystemSettings;
                GD.Production = (tsProductionData)m_Production;
                nqFile.QLinkEditorSettingsFileName = m_EditorFileName;
                // Deletes the temp folder and everything saved into it.
                Directory.Delete(Folder, true);
            }

            private Delegate Handler(Type aType, string aMethod)
            {
                // Binds a delegate of the given type to the stored storage service instance, for
                // one of its non-public instance methods.
                return Delegate.CreateDelegate(aType, m_Storage, typeof(StorageService).GetMethod(aMethod, BindingFlags.Instance | BindingFlags.NonPublic));
            }
        }
    }
}
