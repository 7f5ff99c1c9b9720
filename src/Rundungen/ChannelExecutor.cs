/*
 * Wraps calls to a remote ITelrovikService over WCF. The constructor stores the endpoint settings
 * and immediately fetches the server info, throwing unless the server's major and minor version
 * match this client's. A single ChannelFactory is built and opened on first use and shared by
 * every call. Each call runs on a fresh channel that is closed on success, or aborted and rethrown
 * on failure. The booking query, create and delete methods switch between Plan and Forecast DTOs
 * and service operations, and bookings created here carry the source tag that
 * GetExistingBuchungenAsync later filters on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.ServiceModel;
using System.Threading.Tasks;
using Telrovik.BusinessObjects;
using Telrovik.BusinessObjects.Business;
using Telrovik.BusinessObjects.Business.Kostenart;
using Telrovik.BusinessObjects.Business.Kostenstelle;
using Telrovik.BusinessObjects.Business.Kostenträger;
using Telrovik.BusinessObjects.Common;
using Telrovik.BusinessObjects.Controlling;
using Telrovik.BusinessObjects.Controlling.Finanzcontrolling;
using Telrovik.BusinessObjects.Controlling.Finanzcontrolling.Artikel;
using Telrovik.BusinessObjects.Controlling.Finanzcontrolling.Buchungen;
using Serialize.Linq.Extensions;
using Serialize.Linq.Nodes;

namespace Telrovik.Rundungen
{
    public class ChannelExecutor
    {
        /// <summary>
        /// Quelle value written on every booking CreateBuchungAsync builds, and the value
        /// GetExistingBuchungenAsync matches to find those bookings again.
        /// </summary>
        private const string source = "Planungsrundung";

        private readonly string serviceUrl;
        private readonly string spnIdentity;
        private readonly string upnIdentity;
        /// <summary>
        /// Version of the assembly that contains ServerInfo; only its major and minor parts are
        /// compared with the server.
        /// </summary>
        private readonly Version clientVersion = typeof(ServerInfo).Assembly.GetName().Version;

        /// <summary>
        /// Stays null until the ChannelFactory property first needs it, then is reused for all
        /// later calls.
        /// </summary>
        private ChannelFactory<ITelrovikService> channelFactory;

        public ChannelExecutor(string serviceUrl, string spnIdentity, string upnIdentity)
        {
            this.serviceUrl = serviceUrl;
            this.spnIdentity = spnIdentity;
            this.upnIdentity = upnIdentity;

            // Constructing therefore makes a network call, and any exception from that call
            // propagates out of the constructor.
            var serverInfo = Execute(s => s.GetServerInfo());

            // Build and revision may differ: for example, a server at 3.2.5 with a client at 3.2.1
            // passes, while a server at 3.3.0 throws.
            if (serverInfo.VVersion.Major != clientVersion.Major || serverInfo.VVersion.Minor != clientVersion.Minor)
                throw new ArgumentException($"Der telroVik-Server besitzt eine andere Version ({serverInfo.VVersion.Major}.{serverInfo.VVersion.Minor}). " +
                                            $"Dieses Programm kann nur mit der Version {clientVersion.Major}.{clientVersion.Minor} verwendet werden.");
        }

        private ChannelFactory<ITelrovikService> ChannelFactory
        {
            get
            {
                // The first access builds and opens the factory, so the settings read in
                // GetChannelFactory must already be assigned, which the constructor does before
                // its first Execute.
                if (channelFactory == null)
                {
                    channelFactory = GetChannelFactory();
                    channelFactory.Open();
                }
                return channelFactory;
            }
        }

        private ChannelFactory<ITelrovikService> GetChannelFactory()
        {
            var uri = new Uri(serviceUrl);
            EndpointIdentity identity;
            // Identity precedence is SPN if set, otherwise UPN, otherwise a DNS identity taken
            // from the URL's host.
            if (!String.IsNullOrEmpty(spnIdentity))
                identity = EndpointIdentity.CreateSpnIdentity(spnIdentity);
            else if (!String.IsNullOrEmpty(upnIdentity))
                identity = EndpointIdentity.CreateUpnIdentity(upnIdentity);
            else
                identity = EndpointIdentity.CreateDnsIdentity(uri.DnsSafeHost);
            var address = new EndpointAddress(uri, identity);
            // The binding uses transport security with Windows message credentials, and the second
            // argument enables reliable sessions. The unlimited message size lets large results,
            // such as the 10000-row search, be received. Opening times out after 15 seconds and
            // sending after 90 seconds.
            return new ChannelFactory<ITelrovikService>(new WSHttpBinding(SecurityMode.TransportWithMessageCredential, true)
            {
                MaxReceivedMessageSize = Int32.MaxValue,
                OpenTimeout = new TimeSpan(0, 0, 15),
                SendTimeout = new TimeSpan(0, 1, 30),
                Security =
                {
                    Message =
                    {
                        ClientCredentialType = MessageCredentialType.Windows
                    }
                }
            }, address);
        }

        /// <summary>
        /// Close is called only after the action succeeds. On any exception the channel is aborted
        /// instead, so a faulted channel is not closed gracefully, and the original exception is
        /// rethrown with its stack.
        /// </summary>
        private void Execute(Action<ITelrovikService> action)
        {
            var c = ChannelFactory.CreateChannel();
            try
            {
                action(c);
                ((ICommunicationObject)c).Close();
            }
            catch
            {
                ((ICommunicationObject)c).Abort();
                throw;
            }
        }

        /// <summary>
        /// Close runs before the result is returned, so an exception from Close also triggers Abort
        /// and propagates, and the result is lost.
        /// </summary>
        private T Execute<T>(Func<ITelrovikService, T> action)
        {
            var c = ChannelFactory.CreateChannel();
            try
            {
                var t = action(c);
                ((ICommunicationObject)c).Close();
                return t;
            }
            catch
            {
                ((ICommunicationObject)c).Abort();
                throw;
            }
        }

        /// <summary>
        /// Moves the blocking Execute onto a thread-pool thread; any exception surfaces when the
        /// task is awaited.
        /// </summary>
        private async Task<T> ExecuteAsync<T>(Func<ITelrovikService, T> action)
        {
            return await Task.Run(() => Execute(action));
        }

        /// <summary>
        /// Every read makes a remote call; the result is true when the current person's Functions
        /// contain 1.
        /// </summary>
        public bool IsAdmin => Execute(s => s.GetCurrentPerson().Functions.Contains(1u));

        public async Task<ControllingValueCollection> GetRelevantSumsAsync(BasisDto basis)
        {
            // The filter must be sent as a serializable ExpressionNode because a lambda cannot
            // cross the service boundary. Its DTO type, Plan or Forecast, follows basis.Type.
            ExpressionNode exprNode;
            switch (basis.Type)
            {
                case BasisDto.BasisType.Plan:
                    // Keeps only bookings whose Kostenart is not deleted and whose Bilanzgruppe is
                    // Erträge or Aufwendungen.
                    Expression<Func<PlanbuchungDto, bool>> ePlan = b => !b.Kostenart.IsDeleted && (b.Kostenart.Bilanzgruppe == Bilanzgruppe.Erträge || b.Kostenart.Bilanzgruppe == Bilanzgruppe.Aufwendungen);
                    exprNode = ePlan.ToExpressionNode();
                    break;
                case BasisDto.BasisType.Forecast:
                    Expression<Func<ForecastbuchungDto, bool>> eForecast = b => !b.Kostenart.IsDeleted && (b.Kostenart.Bilanzgruppe == Bilanzgruppe.Erträge || b.Kostenart.Bilanzgruppe == Bilanzgruppe.Aufwendungen);
                    exprNode = eForecast.ToExpressionNode();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Sums are grouped by Kostenart and Kostenträger, with the bounds 1 and 12 passed
            // through.
            return await ExecuteAsync(s => s.GetSums(basis, BusinessBaseControllingGroupType.Kostenart, BusinessBaseControllingGroupType.Kostenträger, 1, 12, exprNode));
        }

        public async Task<IEnumerable<PlanungsbuchungDto>> GetExistingBuchungenAsync(BasisDto basis)
        {
            ExpressionNode expressionNode;
            // Half-open year range: for Year 2024 it matches Periode from 2024-01-01 inclusive up
            // to 2025-01-01 exclusive. The captured values are serialized into the expression.
            var from = new DateTime(basis.Year, 1, 1);
            var until = new DateTime(basis.Year + 1, 1, 1);
            switch (basis.Type)
            {
                case BasisDto.BasisType.Plan:
                    Expression<Func<PlanbuchungDto, bool>> ePlan = b => b.Periode >= from && b.Periode < until && b.Quelle == source && (b.Kostenart.Bilanzgruppe == Bilanzgruppe.Erträge || b.Kostenart.Bilanzgruppe == Bilanzgruppe.Aufwendungen);
                    expressionNode = ePlan.ToExpressionNode();
                    break;
                case BasisDto.BasisType.Forecast:
                    Expression<Func<ForecastbuchungDto, bool>> eForecast = b => b.Periode >= from && b.Periode < until && b.Quelle == source && (b.Kostenart.Bilanzgruppe == Bilanzgruppe.Erträge || b.Kostenart.Bilanzgruppe == Bilanzgruppe.Aufwendungen);
                    expressionNode = eForecast.ToExpressionNode();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Fetches at most 10000 results, and OfType keeps only PlanungsbuchungDto instances.
            return await Task.Run(() => Execute(s => s.SearchBuchungen(expressionNode, 10000, false).Objects.OfType<PlanungsbuchungDto>()));
        }

        /// <summary>
        /// Builds one booking for betrag, dated 1 January of basis.Year. Because the method is not
        /// async, an unknown basis.Type throws before any task is returned.
        /// </summary>
        public Task CreateBuchungAsync(BasisDto basis, KostenartListDto kostenart, KostenstelleListDto kostenstelle, KostenträgerListDto kostenträger, int? artikelId, decimal betrag)
        {
            // Fills the fields shared by all four booking types. Kostenart is sent as a new DTO
            // carrying only its Id, while Kostenstelle and Kostenträger are passed as given.
            T createBooking<T>() where T : PlanungsbuchungDto, new()
            {
                var buchung = new T();
                buchung.Betrag = betrag;
                buchung.Kostenart = new ControllingKostenartListDto { Id = kostenart.Id };
                buchung.Kostenstelle = kostenstelle;
                buchung.Kostenträger = kostenträger;
                buchung.Periode = new DateTime(basis.Year, 1, 1);
                buchung.Quelle = source;
                buchung.Text = "○ Rundungsbuchung";
                return buchung;
            }

            Action<ITelrovikService> saveAction;
            switch (basis.Type)
            {
                case BasisDto.BasisType.Plan:
                    PlanbuchungDto buchung;
                    // An article booking is used only when the Kostenart has Artikelplanung and an
                    // artikelId is supplied. Quantity 1 with unit price betrag keeps Menge ×
                    // Einzelpreis equal to betrag; for example, -0.37 becomes 1 × -0.37.
                    if (kostenart.Artikelplanung && artikelId.HasValue)
                    {
                        var artikelbuchung = createBooking<ArtikelplanbuchungDto>();
                        artikelbuchung.Artikel = new ArtikelListDto { Id = artikelId.Value };
                        artikelbuchung.Menge = 1;
                        artikelbuchung.Einzelpreis = betrag;
                        buchung = artikelbuchung;
                    }
                    else
                        buchung = createBooking<PlanbuchungDto>();

                    // The lambda captures the finished booking, and saving happens later on a
                    // thread-pool thread.
                    saveAction = s => s.SavePlanbuchung(buchung);

                    break;
                case BasisDto.BasisType.Forecast:
                    ForecastbuchungDto forecast;
                    if (kostenart.Artikelplanung && artikelId.HasValue)
                    {
                        var artikelforecast = createBooking<ArtikelforecastbuchungDto>();
                        artikelforecast.Artikel = new ArtikelListDto { Id = artikelId.Value };
                        artikelforecast.Menge = 1;
                        artikelforecast.Einzelpreis = betrag;
                        forecast = artikelforecast;
                    }
                    else
                        forecast = createBooking<ForecastbuchungDto>();

                    saveAction = s => s.SaveForecast(forecast);

                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The returned task faults if the service call fails.
            return Task.Run(() => Execute(saveAction));
        }

        /// <summary>
        /// Dispatches on the runtime type, checking PlanbuchungDto first. Any other subtype throws
        /// synchronously before a task exists.
        /// </summary>
        public Task DeleteBuchungAsync(PlanungsbuchungDto buchung)
        {
            Action<ITelrovikService> deleteAction;
            if (buchung is PlanbuchungDto b)
                deleteAction = s => s.DeletePlanbuchung(b.Id, null);
            else if (buchung is ForecastbuchungDto f)
                deleteAction = s => s.DeleteForecastbuchung(f.Id, null);
            else
                throw new ArgumentOutOfRangeException();
            return Task.Run(() => Execute(deleteAction));
        }

        public async Task<IEnumerable<PlanungsbuchungDto>> GetArtikelbuchungen(BasisDto basis, int kostenartId)
        {
            // Fetches the bookings for the given Kostenart id within these dates.
            var from = new DateTime(basis.Year, 1, 1);
            var until = new DateTime(basis.Year, 12, 31);
            switch (basis.Type)
            {
                case BasisDto.BasisType.Plan:
                    // The explicit type argument makes Objects an IEnumerable of PlanbuchungDto,
                    // which converts covariantly to the declared IEnumerable of
                    // PlanungsbuchungDto.
                    return await ExecuteAsync<IEnumerable<PlanbuchungDto>>(s =>
                        s.GetPlanbuchungList(new KostenartListDto { Id = kostenartId }, null, null, null, from, until, null, null, null, null, true, null).Objects);
                case BasisDto.BasisType.Forecast:
                    return await ExecuteAsync<IEnumerable<ForecastbuchungDto>>(s =>
                        s.GetForecastbuchungList(new KostenartListDto { Id = kostenartId }, null, null, null, from, until, null, null, null, null, true, null).Objects);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Each call fetches over a fresh channel on a thread-pool thread.
        /// </summary>
        public async Task<SystemSettingsDto> GetSettingsAsync()
        {
            return await ExecuteAsync(s => s.GetSettings());
        }

        public async Task<BaseObjectsDto> GetBaseObjectsAsync()
        {
            return await ExecuteAsync(s => s.GetBaseObjects());
        }
    }
}
