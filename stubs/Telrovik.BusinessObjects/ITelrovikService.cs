// Stand-in for the telroVik server's contract (Telrovik.BusinessObjects, the maker's own assembly,
// which no registry serves): only the operations and data that Telrovik.Rundungen uses.
// A real installation uses the telroVik client's Telrovik.BusinessObjects.dll in its place.
using System;
using System.ServiceModel;
using Serialize.Linq.Nodes;
using Telrovik.BusinessObjects.Business;
using Telrovik.BusinessObjects.Business.Kostenart;
using Telrovik.BusinessObjects.Business.Kostenstelle;
using Telrovik.BusinessObjects.Business.Kostenträger;
using Telrovik.BusinessObjects.Common;
using Telrovik.BusinessObjects.Controlling;
using Telrovik.BusinessObjects.Controlling.Finanzcontrolling.Artikel;
using Telrovik.BusinessObjects.Controlling.Finanzcontrolling.Buchungen;

namespace Telrovik.BusinessObjects
{
    [ServiceContract]
    public interface ITelrovikService
    {
        [OperationContract]
        ServerInfo GetServerInfo();

        [OperationContract]
        PersonDto GetCurrentPerson();

        [OperationContract]
        ControllingValueCollection GetSums(BasisDto basis, BusinessBaseControllingGroupType aGroup, BusinessBaseControllingGroupType bGroup, int fromPeriode, int untilPeriode, ExpressionNode filter);

        [OperationContract]
        ObjectList<PlanungsbuchungDto> SearchBuchungen(ExpressionNode filter, int maxCount, bool includeDeleted);

        [OperationContract]
        void SavePlanbuchung(PlanbuchungDto buchung);

        [OperationContract]
        void SaveForecast(ForecastbuchungDto buchung);

        [OperationContract]
        void DeletePlanbuchung(int id, string text);

        [OperationContract]
        void DeleteForecastbuchung(int id, string text);

        [OperationContract]
        ObjectList<PlanbuchungDto> GetPlanbuchungList(KostenartListDto kostenart, KostenstelleListDto kostenstelle, KostenträgerListDto kostenträger, ArtikelListDto artikel,
            DateTime from, DateTime until, string quelle, string text, decimal? betragFrom, decimal? betragUntil, bool withArtikel, int? maxCount);

        [OperationContract]
        ObjectList<ForecastbuchungDto> GetForecastbuchungList(KostenartListDto kostenart, KostenstelleListDto kostenstelle, KostenträgerListDto kostenträger, ArtikelListDto artikel,
            DateTime from, DateTime until, string quelle, string text, decimal? betragFrom, decimal? betragUntil, bool withArtikel, int? maxCount);

        [OperationContract]
        SystemSettingsDto GetSettings();

        [OperationContract]
        BaseObjectsDto GetBaseObjects();
    }

    public class ServerInfo
    {
        public Version VVersion { get; set; }
    }
}

namespace Telrovik.BusinessObjects.Common
{
    public class PersonDto
    {
        public uint[] Functions { get; set; }
    }

    public class SystemSettingsDto
    {
        public int SystemYear { get; set; }
    }

    public class BaseObjectsDto
    {
        public KostenstelleListDto[] Kostenstellen { get; set; }
    }

    public class ObjectList<T>
    {
        public T[] Objects { get; set; }
    }
}
