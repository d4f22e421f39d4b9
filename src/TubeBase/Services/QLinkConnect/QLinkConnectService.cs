/*
 * Handles requests from an external connect client against the current production order and sends
 * inspection notifications back. Each request first checks the licensed mode: most operations need
 * press mode, and only LoadRoll is for rewinder mode. Requests read and change shared production
 * state through GD.Production. Actions the service does not perform itself (loading a roll,
 * changing system state, applying a repeat layout, splicing) are raised as events for subscribers
 * to carry out. Initialize must succeed before any mode check, because both checks read the
 * license service that it fetches.
 */
using System;
using System.Linq;
using NLog;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeResources;
using TubeSystem.Workflow.NetCounters;

namespace TubeBase.Services.QLinkConnect
{
    public class QLinkConnectService : IQLinkConnectService, IQLinkConnectNotificationService
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private bool m_initialized;

        private ILicenseService m_licenseService;

        public ServiceType ServiceType
        {
            get { return ServiceType.QLinkConnectService; }
        }

        public bool Initialized
        {
            get { return m_initialized; }
        }

        /// <summary>
        /// Once initialization has succeeded, further calls return at once; while the license
        /// service is missing from the registry the flag stays false, so a later call can try
        /// again.
        /// </summary>
        public void Initialize()
        {
            if (m_initialized)
            {
                return;
            }

            m_licenseService = ServiceExtensions.Registry[ServiceType.LicenseService] as ILicenseService;
            if (m_licenseService != null)
            {
                m_initialized = true;
            }
            else
            {
                logger.Info("License Service missing for initialisation.");
            }
        }

        /// <summary>
        /// The instance goes into the service registry as soon as it is built; Initialize is a
        /// separate, later step.
        /// </summary>
        public QLinkConnectService()
        {
            ServiceExtensions.Register(this);
        }

        public AddOrderResponse AddOrder(AddOrderRequest request)
        {
            this.AssertPress();
            // Switching orders is refused during production, so the running roll keeps its order.
            if (GD.Production.State.IsInProduction)
            {
                throw new QLinkConnectException(UserMessages.ORDER_CHANGE_DURING_PRODUCTION);
            }

            GD.Production.OrderManagement.Change(request.OrderID);
            IOrder order = GD.Production.OrderManagement.Current;
            // Change may leave another order current; comparing the IDs afterwards catches a
            // switch that did not take effect.
            if (order.OrderID != request.OrderID)
            {
                throw new QLinkConnectException("Couldn't switch order.");
            }

            order.OrderDescription = request.OrderDescription;
            return new AddOrderResponse
            {
                OrderID = order.OrderID
            };
        }

        public AddOrderPositionResponse AddOrderPosition(AddOrderPositionRequest request)
        {
            this.AssertPress();

            if (GD.Production.State.IsInProduction)
            {
                throw new QLinkConnectException("Can't add Article during production.");
            }

            IOrder order = GD.Production.OrderManagement.Current;
            if (order.OrderID != request.OrderID)
            {
                throw new QLinkConnectException($"Wrong Order active ({order.OrderID}). Please switch to order '{request.OrderID}' before adding position.");
            }

            var article = request.Article;
            // The code then treats CurrentPosition as the position just added, and stores the PDF
            // references and description on it.
            order.AddPosition(article.ArticleID);
            var pos = order.CurrentPosition;
            pos.PdfReference = article.PdfReferences;
            pos.ArticleDescription = article.ArticleDescription;
            // The article's repeat layout goes out as an event for subscribers to apply;
            // RepeatWidth is not part of it.
            this.RepeatConfigurationChangeRequest(article.RepeatHeight, article.ImagesPerLane, article.LaneOffset, article.Lanes);

            return new AddOrderPositionResponse
            {
                OrderID = order.OrderID,
                Pos = pos.Index
            };
        }

        public GetOrderResponse GetOrder(GetOrderRequest request)
        {
            this.AssertPress();
            // Only the order that is already current can be reported; any other ID is rejected
            // with the same message the position calls use.
            IOrder order = GD.Production.OrderManagement.Current;
            if (order.OrderID != request.OrderID)
            {
                throw new QLinkConnectException($"Wrong Order active ({order.OrderID}). Please switch to order '{request.OrderID}' before adding position.");
            }

            GetOrderResponse response = new GetOrderResponse()
            {
                Order = new ConnectOrder()
            };

            var positions = order.OrderPositions.ToArray();
            response.Order.OrderDescription = order.OrderDescription;
            response.Order.OrderID = order.OrderID;
            response.Order.Positions = new ConnectPosition[positions.Length];

            for (int i = 0; i < positions.Length; i++)
            {
                var rollCounters = positions[i].RollCounters.ToArray();
                var pos = new ConnectPosition
                {
                    Pos = positions[i].Index,
                    Rolls = new ConnectRollBase[rollCounters.Length]
                };

                // A position without rolls gets an empty Rolls array and no Article, since the
                // article data is read from the first roll's ticket.
                if (rollCounters.Length != 0)
                {
                    pos.Article = new ConnectArticle(rollCounters[0].Roll, positions[i]);
                    for (int j = 0; j < rollCounters.Length; j++)
                    {
                        // Each roll entry uses the counter together with the ticket stored on it,
                        // so the state and the counts describe the same roll.
                        pos.Rolls[j] = new ConnectRoll(rollCounters[j], rollCounters[j].Roll);
                    }
                }

                response.Order.Positions[i] = pos;
            }

            return response;
        }

        /// <summary>
        /// Builds a request for the current order's ID and delegates to GetOrder, so the press-mode
        /// check still applies.
        /// </summary>
        public GetOrderResponse GetCurrentOrder()
        {
            IOrder order = GD.Production.OrderManagement.Current;

            if (order == null)
            {
                throw new QLinkConnectException("No current order available");
            }

            GetOrderRequest request = new GetOrderRequest()
            {
                OrderID = order.OrderID,
            };

            return GetOrder(request);
        }

        public bool IsPress()
        {
            // Press mode needs the Connect feature and no rewinder licence; IsRewinder ignores the
            // Connect feature, so both checks can be false at once but never both true.
            return m_licenseService.IsLicenseFeatureEnabled(Licenses.Connect) &&  !m_licenseService.IsQLinkRewinder();
        }

        public bool IsRewinder()
        {
            return m_licenseService.IsQLinkRewinder();
        }

        public RollResponse LoadRoll(RollRequest request)
        {
            if (!this.IsRewinder())
            {
                throw new QLinkConnectException("Only supported for rewinder mode.");
            }

            // LoadRollRequest has no default handler, so LoadRoll needs a subscriber; with several
            // subscribers, the last one's return value decides.
            if (!this.LoadRollRequest(request.OrderID, request.Pos, request.RollID, request.InspectionMachineName))
            {
                throw new QLinkConnectException("Roll not found.");
            }

            return new RollResponse
            {
                OrderID = request.OrderID,
                Pos = request.Pos,
                RollID = request.RollID,
                InspectionMachineName = request.InspectionMachineName,
            };
        }

        public RollResponse NameRoll(RollRequest request)
        {
            this.AssertPress();
            IOrder order = GD.Production.OrderManagement.Current;
            if (order.OrderID != request.OrderID)
            {
                throw new QLinkConnectException($"Wrong Order active ({order.OrderID}). Please switch to order '{request.OrderID}' before adding position.");
            }

            var pos = order.CurrentPosition;
            if (pos.Index != request.Pos)
            {
                throw new QLinkConnectException("Orderposition not matching");
            }

            // Outside production, only the ID is kept, as the ID for the next roll; the
            // description and the machine name are applied only to a roll already in production.
            if (!GD.Production.State.IsInProduction)
            {
                GD.Production.OrderManagement.NextRollID = request.RollID;
            }
            else
            {
                GD.Production.CurrentRollTicket.RollID = request.RollID;
                GD.Production.CurrentRollTicket.RollDescription = request.RollDescription;
                GD.Production.CurrentRollTicket.InspectionMachineName = request.InspectionMachineName;
            }

            return new RollResponse
            {
                OrderID = order.OrderID,
                Pos = pos.Index,
                RollID = request.RollID,
                InspectionMachineName = request.InspectionMachineName,
            };
        }

        public SystemStates ChangeSystemState(SystemStates request)
        {
            this.AssertPress();
           
            // The event is raised only when ChangeRequired reports a difference; the reply is a
            // fresh snapshot, so it shows whatever the handlers applied before returning.
            if (GetCurrentSystemState().ChangeRequired(request))
            {
                this.SystemStateRequest(request);
            }

            return GetCurrentSystemState();
        }

        public SpliceResponse Splice(SpliceRequest request)
        {
            this.AssertPress();
            IOrder order = GD.Production.OrderManagement.Current;
            if (order.OrderID != request.OrderID)
            {
                throw new QLinkConnectException($"Wrong Order active ({order.OrderID}). Please switch to order '{request.OrderID}' before adding position.");
            }

            var pos = order.CurrentPosition;
            if (pos.Index != request.Pos)
            {
                throw new QLinkConnectException("Orderposition not matching");
            }

            // Order and position are validated first; the splice itself is left to SpliceRequest
            // subscribers, and the response carries no data.
            this.SpliceRequest();

            return new SpliceResponse();
        }

        public void RaiseInspectionEvent(ConnectNotificationBase notification)
        {
            this.InspectionEvent(notification);
        }

        private void AssertPress()
        {
            if (!this.IsPress())
            {
                throw new QLinkConnectException("Only supported for press mode.");
            }
        }

        private static SystemStates GetCurrentSystemState()
        {
            // Reference counts as active when the reference is valid or a new one has been
            // requested.
            return new SystemStates
            {
                Camera = GD.Production.CameraAcquisitionEnabled ? SystemState.Active : SystemState.Inactive,
                Reference = GD.Production.ReferenceIsValid || GD.Production.TakeNewReference ? SystemState.Active : SystemState.Inactive,
                Inspection = GD.Production.InspectionEnabled ? SystemState.Active : SystemState.Inactive,
                Production = GD.Production.State.IsInProduction ? SystemState.Active : SystemState.Inactive
            };
        }

        public event Func<string, int, string, string, bool> LoadRollRequest;

        /// <summary>
        /// Every event except LoadRollRequest starts with an empty handler, so raising it with no
        /// subscribers does nothing.
        /// </summary>
        public event Action<ConnectNotificationBase> InspectionEvent = a => { };

        public event Action<SystemStates> SystemStateRequest = a => { };

        public event Action<double, int, double, double[]> RepeatConfigurationChangeRequest = (a, b, c, d) => { };

        public event Action SpliceRequest = () => { };
    }
}
